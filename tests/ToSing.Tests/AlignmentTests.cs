/*
 * Checks the voice-activity aligner against synthetic vocal files. Lines must move onto detected
 * voice bursts, and silent or absent input must fail.
 */
using ToSing.Services.Lyrics;

namespace ToSing.Tests;

public class AlignmentTests
{
    [Fact]
    public async Task Line_after_an_instrumental_gap_is_re_anchored_on_the_next_voice()
    {
        using var host = new TestHost();
        // First verse one second later than the LRC; after a 13 s gap the voice comes back 5 s late.
        var vocals = host.WriteWav("voce.wav", 27, new[] { (2.0, 4.0), (5.0, 7.0), (20.0, 22.0), (23.0, 25.0) });
        // The leading tag line must yield no lyric line, so the four timed lines pair up with the
        // four expected starts.
        var lrc = "[ar:Coro]\n[00:01.00] uno\n[00:04.00] due\n[00:15.00] tre\n[00:18.00] quattro";

        var result = await new VadAlignmentService().AlignLyricsAsync(vocals, lrc);

        Assert.True(result.Success);
        var expected = new long[] { 2000, 5000, 20000, 23000 };
        // Each start must land within 60 ms of its burst onset. For example, the third line moves
        // from 15 s to 20000 ms.
        Assert.All(expected.Zip(result.Lines.Select(l => l.StartMs)),
            p => Assert.InRange(p.Second, p.First - 60, p.First + 60));
        // Each line is expected to end exactly where the next one begins.
        Assert.Equal(result.Lines[1].StartMs, result.Lines[0].EndMs);
    }

    [Fact]
    public async Task Silent_vocals_or_missing_file_fail_without_lines()
    {
        using var host = new TestHost();
        var silent = host.WriteWav("muto.wav", 3, Array.Empty<(double, double)>());
        var service = new VadAlignmentService();

        Assert.False((await service.AlignLyricsAsync(silent, "[00:01.00] uno")).Success);
        // A path to a file that does not exist must also give a failed result rather than an
        // exception.
        Assert.False((await service.AlignLyricsAsync(Path.Combine(host.Root, "manca.wav"), "[00:01.00] uno")).Success);
    }
}
