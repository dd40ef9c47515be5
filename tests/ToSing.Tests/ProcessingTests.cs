/*
 * Exercises the processing that follows a scan: separation into vocals and instrumental, the
 * LRCLIB lookup, optional VAD re-timing, reprocessing, the stages shown by the main window, and
 * the pause toggle. Voice bursts start half a second after each LRC line, so LRCLIB times and VAD
 * times differ by about 500 ms.
 */
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using ToSing.Data;
using ToSing.Data.Entities;
using ToSing.Services;
using ToSing.ViewModels;

namespace ToSing.Tests;

public class ProcessingTests
{
    private const string Lrc = "[00:02.00] Prima\n[00:05.00] Seconda\n[00:13.00] Terza\n[00:16.00] Ultima";
    /// <summary>
    /// Each burst begins 0.5 s after its line: 2→2.5, 5→5.5, 13→13.5 and 16→16.5 s.
    /// </summary>
    private static readonly (double, double)[] Bursts = { (2.5, 4.5), (5.5, 7.5), (13.5, 15.5), (16.5, 19) };

    /// <summary>
    /// The callers rely on the awaited scan returning only once the track is processed. The pause
    /// test shows the scan held until processing resumes.
    /// </summary>
    private static async Task<Track> ScanOne(TestHost host, string title, string artist, double seconds = 20)
    {
        host.WriteWav(title + ".wav", seconds, Bursts, title, artist);
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        await host.Get<IMusicLibraryWatcher>().ScanNowAsync();
        return await LoadTrack(host, title);
    }

    private static async Task<Track> LoadTrack(TestHost host, string title)
    {
        await using var db = await host.Get<IDbContextFactory<ToSingDbContext>>().CreateDbContextAsync();
        // Lines are loaded eagerly because the context is disposed when this helper returns.
        return await db.Tracks.Include(t => t.SyncedLyrics).ThenInclude(l => l!.Lines)
            .SingleAsync(t => t.Title == title);
    }

    /// <summary>
    /// Sorted by LineIndex, since the query itself sets no order.
    /// </summary>
    private static long[] Starts(Track track) =>
        track.SyncedLyrics!.Lines.OrderBy(l => l.LineIndex).Select(l => l.StartTimeMs).ToArray();

    [AvaloniaFact]
    public async Task New_track_is_separated_gets_its_lyrics_and_the_window_shows_the_stages()
    {
        using var host = new TestHost(new LrcRecord("Canzone", "Coro", 20, Lrc));
        var main = host.Get<MainWindowViewModel>();
        var stages = new List<string>();
        main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainWindowViewModel.CurrentProcessingStage))
                stages.Add($"{main.CurrentProcessingTrack}: {main.CurrentProcessingStage}");
        };

        var track = await ScanOne(host, "Canzone", "Coro");
        // Ignoto has no LRC record, so its run must end as CompletedNoLyrics. Waiting for its
        // final stage also lets all of Canzone's stages be recorded.
        host.WriteWav("ignoto.wav", 3, Bursts, "Ignoto", "Nessuno");
        await host.Get<IMusicLibraryWatcher>().ScanNowAsync();
        await TestHost.WaitFor(() => stages.Contains("Ignoto: Completato"));

        Assert.Equal(TrackProcessingStatus.Completed, track.ProcessingStatus);
        Assert.True(File.Exists(track.InstrumentalPath) && File.Exists(track.VocalsPath));
        // Separated files are written under the processed folder.
        Assert.StartsWith(host.ProcessedFolder, track.VocalsPath);
        Assert.Equal("LRCLIB", track.SyncedLyrics!.Source);
        Assert.Equal(new long[] { 2000, 5000, 13000, 16000 }, Starts(track));
        Assert.Equal(TrackProcessingStatus.CompletedNoLyrics, (await LoadTrack(host, "Ignoto")).ProcessingStatus);
        Assert.Contains("Canzone: Separazione tracce...", stages);
        Assert.Contains("Canzone: Ricerca testi...", stages);
    }

    [Fact]
    public async Task Vad_method_retimes_lines_from_the_vocals_and_reprocessing_replaces_them()
    {
        using var host = new TestHost(new LrcRecord("Canzone", "Coro", 20, Lrc));
        // Set before the scan, so the first processing already uses VAD.
        await host.Settings.SetValueAsync("LyricsSyncMethod", (int)LyricsSyncMethod.WhisperForceAlign);

        var track = await ScanOne(host, "Canzone", "Coro");
        Assert.Equal("LRCLIB + VAD", track.SyncedLyrics!.Source);
        // VAD moves each line onto its burst onset, 500 ms after the LRCLIB time, within 60 ms.
        var expected = new long[] { 2500, 5500, 13500, 16500 };
        Assert.All(expected.Zip(Starts(track)), p => Assert.InRange(p.Second, p.First - 60, p.First + 60));

        await host.Settings.SetValueAsync("LyricsSyncMethod", (int)LyricsSyncMethod.LrcLib);
        // Reprocessing reads the method again and replaces the lines with the unshifted LRCLIB
        // times.
        await host.Get<ITrackProcessingService>().ReprocessLyricsAsync(track.Id);
        track = await LoadTrack(host, "Canzone");
        Assert.Equal("LRCLIB", track.SyncedLyrics!.Source);
        Assert.Equal(new long[] { 2000, 5000, 13000, 16000 }, Starts(track));
    }

    [AvaloniaFact]
    public async Task Pause_button_holds_processing_until_resumed()
    {
        using var host = new TestHost();
        var main = host.Get<MainWindowViewModel>();
        // Paused before any file exists, so the first scanned track has to wait.
        main.ToggleProcessingPauseCommand.Execute(null);
        await TestHost.WaitFor(() => main.IsProcessingPaused);

        host.WriteWav("a.wav", 1, Bursts, "Uno", "X");
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        // Runs off the test thread because the scan is expected to block while processing is
        // paused.
        var scan = Task.Run(() => host.Get<IMusicLibraryWatcher>().ScanNowAsync());
        await Task.Delay(1500);
        // Still Pending after 1.5 s shows nothing was processed during the pause.
        Assert.Equal(TrackProcessingStatus.Pending, (await LoadTrack(host, "Uno")).ProcessingStatus);

        main.ToggleProcessingPauseCommand.Execute(null);
        // Resuming must let the held scan finish within 20 s.
        await scan.WaitAsync(TimeSpan.FromSeconds(20));
        await TestHost.WaitFor(() => !main.IsProcessingPaused);
        // This track has no LRC match, so it ends as CompletedNoLyrics.
        Assert.Equal(TrackProcessingStatus.CompletedNoLyrics, (await LoadTrack(host, "Uno")).ProcessingStatus);
    }
}
