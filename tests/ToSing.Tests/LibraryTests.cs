/*
 * Drives the library end to end through the test host. Each test writes WAV files into the host's
 * music folder, points the settings at it, runs the watcher, and then checks the library view
 * model, the database or the queue. The first test covers listing, search, the karaoke filter,
 * sorting, favourites and queueing. The others cover rescans of changed and deleted files, scans
 * that run in turn despite a failed save and a cancel, and live file events while the watcher
 * runs.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using ToSing.Data;
using ToSing.Data.Entities;
using ToSing.Services;
using ToSing.Services.Audio;
using ToSing.ViewModels;

namespace ToSing.Tests;

public class LibraryTests
{
    [AvaloniaFact]
    public async Task Library_lists_scanned_tracks_and_searches_filters_sorts_and_saves_favourites()
    {
        // The single LRC record matches Alba by Coro at 3 s, so only that track is expected to end
        // up karaoke.
        using var host = new TestHost(new LrcRecord("Alba", "Coro", 3, "[00:00.50] Prima\n[00:01.50] Seconda"));
        host.WriteWav("a.wav", 3, new[] { (0.5, 2.5) }, "Alba", "Coro");
        // No tags. The title is expected from the file name, and the artist from a placeholder.
        host.WriteWav("senza titolo.wav", 2, Array.Empty<(double, double)>());
        host.WriteWav("z.wav", 4, Array.Empty<(double, double)>(), "Zenit", "Banda");
        // The scanner takes its folder from settings, so the folder is set before any scan.
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);

        await host.Get<IMusicLibraryWatcher>().ScanNowAsync();
        var library = host.Get<LibraryViewModel>();
        await library.LoadTracksCommand.ExecuteAsync(null);

        Assert.Equal("3 brani", library.TrackCountText);
        Assert.Equal(new[] { "Alba", "senza titolo", "Zenit" }, library.Tracks.Select(t => t.Title));
        var alba = library.Tracks[0];
        Assert.Equal(("Coro", "0:03", true), (alba.Artist, alba.DurationFormatted, alba.IsKaraoke));
        Assert.Equal("Artista sconosciuto", library.Tracks[1].Artist);

        // The search matches the artist and ignores case: "banda" finds Zenit by Banda.
        library.SearchQuery = "banda";
        Assert.Equal("Zenit", Assert.Single(library.Tracks).Title);
        library.SearchQuery = "";
        // Only Alba is fully processed, so the karaoke filter leaves just that row.
        library.ShowOnlyKaraoke = true;
        Assert.Equal("Alba", Assert.Single(library.Tracks).Title);
        library.ShowOnlyKaraoke = false;
        // The sort is chosen by a ComboBoxItem's text, so a fresh item labelled Durata is enough.
        // Durations of 2, 3 and 4 s give the expected order.
        library.SortOption = new ComboBoxItem { Content = "Durata" };
        Assert.Equal(new[] { "senza titolo", "Alba", "Zenit" }, library.Tracks.Select(t => t.Title));

        // Both commands take the row object. The favourite must reach the database, and the track
        // must reach the queue.
        await library.ToggleFavoriteCommand.ExecuteAsync(alba);
        await library.AddToQueueCommand.ExecuteAsync(alba);
        // A fresh context reads what was persisted, not cached entities.
        await using var db = await host.Get<IDbContextFactory<ToSingDbContext>>().CreateDbContextAsync();
        Assert.True((await db.Tracks.SingleAsync(t => t.Title == "Alba")).IsFavorite);
        Assert.Equal("Alba", Assert.Single(host.Get<IPlaybackQueueService>().Queue).Title);
    }

    [Fact]
    public async Task Rescan_updates_changed_files_and_removes_missing_ones()
    {
        using var host = new TestHost();
        host.WriteWav("a.wav", 1, Array.Empty<(double, double)>(), "Uno", "X");
        host.WriteWav("b.wav", 1, Array.Empty<(double, double)>(), "Due", "X");
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        var watcher = host.Get<IMusicLibraryWatcher>();
        await watcher.ScanNowAsync();

        // Rewriting a.wav with a new title and length must update its row in place.
        host.WriteWav("a.wav", 2, Array.Empty<(double, double)>(), "Uno bis", "X");
        File.Delete(Path.Combine(host.MusicFolder, "b.wav"));
        await watcher.ScanNowAsync();

        await using var db = await host.Get<IDbContextFactory<ToSingDbContext>>().CreateDbContextAsync();
        var track = await db.Tracks.SingleAsync();
        // SingleAsync also proves the row for b was removed. Truncating to whole seconds tolerates
        // a few extra milliseconds, so 2040 ms compares as 2000.
        Assert.Equal(("Uno bis", 2000L), (track.Title, track.DurationMs / 1000 * 1000));
    }

    [Fact]
    public async Task Scans_take_turns_and_outlast_a_failed_save_and_a_cancel()
    {
        using var host = new TestHost();
        foreach (var name in new[] { "a", "b", "c" })
            host.WriteWav(name + ".wav", 1, Array.Empty<(double, double)>(), name, "X");
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        var watcher = host.Get<IMusicLibraryWatcher>();
        var factory = host.Get<IDbContextFactory<ToSingDbContext>>();
        // Opens a new context on each call, so the count sees rows written by other contexts.
        int Count() { using var db = factory.CreateDbContext(); return db.Tracks.Count(); }

        // Another writer stores the first file while it is scanned: its save fails, the rest are saved.
        EventHandler<ScanProgressEventArgs> storeFirst = (_, e) =>
        {
            using var db = factory.CreateDbContext();
            // Acts only on the first report while the database is empty. It inserts a row for the
            // file about to be saved, so that file's own save fails. The expected count of 3 is
            // this foreign row plus b and c.
            if (e.ProcessedFiles > 0 || db.Tracks.Any()) return;
            db.Tracks.Add(new Track { OriginalFilePath = e.CurrentFile, Title = "Altro" });
            db.SaveChanges();
        };
        watcher.ScanProgress += storeFirst;
        await watcher.ScanNowAsync();
        // Detached so the later scans run undisturbed.
        watcher.ScanProgress -= storeFirst;
        Assert.Equal(3, Count());

        // Two scans at once run one after the other.
        var reports = new List<bool>();
        watcher.ScanProgress += (_, e) => { lock (reports) reports.Add(e.IsComplete); };
        await Task.WhenAll(watcher.ScanNowAsync(), watcher.ScanNowAsync());
        // Each scan reports its three files and then completion. If the two scans overlapped, the
        // flags would interleave, so this exact sequence shows they ran one after the other.
        Assert.Equal(new[] { false, false, false, true, false, false, false, true }, reports);

        // A scan cancelled at its first file reports and removes none of the files it did not reach.
        using var cts = new CancellationTokenSource();
        var removed = 0;
        watcher.TrackRemoved += (_, _) => removed++;
        // Cancels on the very first progress report. The report-collecting handler stays attached
        // as well.
        watcher.ScanProgress += (_, _) => cts.Cancel();
        await watcher.ScanNowAsync(cts.Token);
        // No TrackRemoved events were raised, and all three rows are still stored.
        Assert.Equal((0, 3), (removed, Count()));
    }

    [Fact]
    public async Task Running_watcher_follows_files_added_renamed_and_removed()
    {
        using var host = new TestHost();
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        var watcher = host.Get<IMusicLibraryWatcher>();
        var scanned = new TaskCompletionSource();
        // The first completed scan signals that the watcher is live before any file is touched.
        watcher.ScanProgress += (_, e) => { if (e.IsComplete) scanned.TrySetResult(); };
        await watcher.StartAsync();
        // The bounded wait makes a watcher that never scans fail the test instead of hanging it.
        await scanned.Task.WaitAsync(TimeSpan.FromSeconds(10));
        var factory = host.Get<IDbContextFactory<ToSingDbContext>>();
        async Task<string[]> Paths()
        {
            await using var db = await factory.CreateDbContextAsync();
            return await db.Tracks.Select(t => t.OriginalFilePath).ToArrayAsync();
        }

        var added = host.WriteWav("nuovo.wav", 1, Array.Empty<(double, double)>(), "Nuovo", "X");
        // Waits until the stored paths are exactly the new file.
        await TestHost.WaitFor(() => Paths().Result.SequenceEqual(new[] { added }));
        var renamed = Path.Combine(host.MusicFolder, "rinominato.wav");
        // A rename must replace the stored path rather than add a second row.
        File.Move(added, renamed);
        await TestHost.WaitFor(() => Paths().Result.SequenceEqual(new[] { renamed }));
        File.Delete(renamed);
        await TestHost.WaitFor(() => Paths().Result.Length == 0);
        await watcher.StopAsync();
    }
}
