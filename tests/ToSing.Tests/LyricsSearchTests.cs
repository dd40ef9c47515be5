/*
 * Runs the lyrics search against a fake LRCLIB handler that serves the given records and logs each
 * request path. The tests check that the exact lookup comes first, duration tiers and stretching,
 * the fallback to plain text, clean-up of title and artist, and a search on the title alone.
 */
using ToSing.Services.Lyrics;

namespace ToSing.Tests;

public class LyricsSearchTests
{
    /// <summary>
    /// Each test builds its own client on a fresh handler, so request logs never mix.
    /// </summary>
    private static LyricsSearchService Service(LrcLibHandler handler) => new(new HttpClient(handler));

    /// <summary>
    /// Default lines sit at 10 s and 100 s. The stretch cases read the scaled start of the first
    /// line.
    /// </summary>
    private static LrcRecord Record(string marker, double duration, string track = "Luna", string artist = "Coro") =>
        new(track, artist, duration, $"[00:10.00] {marker}\n[01:40.00] fine");

    [Fact]
    public async Task Exact_match_is_asked_first_with_the_duration_in_seconds()
    {
        var handler = new LrcLibHandler(new[] { Record("esatto", 200) });
        var result = await Service(handler).SearchLyricsAsync("Luna (Live)", "Coro", 200_900);

        Assert.Equal(("esatto", SyncQuality.Excellent), (result.Lines[0].Text, result.Quality));
        // The single request drops "(Live)" from the title and sends 200900 ms as 200 whole
        // seconds.
        Assert.Equal("/api/get?track_name=Luna&artist_name=Coro&duration=200", Assert.Single(handler.Requests));
    }

    /// <summary>
    /// Fuzzy tiers: within 5 s; within 15 s and a stretch of 0.90-1.10; stretch alone.
    /// </summary>
    [Theory]
    [InlineData(204, "a:200 b:230", "a", 10_200)]
    [InlineData(200, "a:225 b:190", "b", 10_526)]
    [InlineData(330, "a:370 b:310", "b", 10_645)]
    public async Task Fuzzy_search_picks_by_duration_tier_and_stretches_in_range(
        int trackSeconds, string records, string expected, long expectedFirstLineMs)
    {
        var handler = new LrcLibHandler(records.Split(' ').Select(r => r.Split(':'))
            .Select(r => Record(r[0], double.Parse(r[1]))).ToArray());
        // Case 1: track 204 s, and record a at 200 s is within 5 s, giving 10 s × 204/200 = 10200
        // ms. Case 2: track 200 s, and a at 225 s is 25 s off with ratio 1.125, which is out of
        // range. b at 190 s is within 15 s with ratio 1.0526, giving 10526 ms. Case 3: track 330
        // s, and a at 370 s has ratio 0.89. b at 310 s is 20 s off but its ratio 1.0645 is in
        // range, giving 10645 ms.
        var result = await Service(handler).SearchLyricsAsync("Luna", "Coro", trackSeconds * 1000L);

        Assert.True(result.Found);
        Assert.Equal(expected, result.Lines[0].Text);
        // The ±2 ms window absorbs rounding of the scaled time.
        Assert.InRange(result.Lines[0].StartTimeMs, expectedFirstLineMs - 2, expectedFirstLineMs + 2);
    }

    [Fact]
    public async Task Plain_lyrics_are_taken_when_no_record_is_synced()
    {
        var handler = new LrcLibHandler(new[] { new LrcRecord("Luna", "Coro", 100, null, "riga uno\nriga due") });
        // The only record has plain text, and the test expects it to be accepted despite a 200 s
        // duration gap.
        var result = await Service(handler).SearchLyricsAsync("Luna", "Coro", 300_000);

        Assert.Equal((true, false, SyncQuality.NotSynced, 2), (result.Found, result.IsSynced, result.Quality, result.Lines.Count));
    }

    [Fact]
    public async Task Title_and_artist_variants_drop_featured_parts()
    {
        var handler = new LrcLibHandler(new[] { Record("variante", 180, "Sole", "Banda") });
        var result = await Service(handler).SearchLyricsAsync("Sole feat. Ospite", "Banda & Amici", 180_000);

        Assert.Equal("variante", result.Lines[0].Text);
        // The last request has lost both "feat. Ospite" and "& Amici".
        Assert.EndsWith("track_name=Sole&artist_name=Banda", handler.Requests[^1]);
    }

    [Fact]
    public async Task Title_only_search_takes_the_closest_duration_and_nothing_found_says_so()
    {
        var handler = new LrcLibHandler(new[] { Record("lontano", 100, artist: "Altro"), Record("vicino", 180, artist: "Altro") });
        var service = Service(handler);

        // No record has this artist, so the final query uses the title alone and takes the record
        // nearest 175 s: 180 s (5 s away) beats 100 s.
        var result = await service.SearchLyricsAsync("Luna", "Sconosciuto", 175_000);
        Assert.Equal("vicino", result.Lines[0].Text);
        Assert.EndsWith("/api/search?track_name=Luna", handler.Requests[^1]);

        // No record is titled Mare, so every lookup misses and the error text is checked.
        result = await service.SearchLyricsAsync("Mare", "Sconosciuto", 175_000);
        Assert.Equal((false, "Testi non trovati in nessun database"), (result.Found, result.ErrorMessage));
    }
}
