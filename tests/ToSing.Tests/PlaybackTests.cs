/*
 * Plays tracks through the full service graph on Avalonia's headless platform. The tests scan
 * tone-burst WAVs and load the library, then drive the player view model, the queue and the
 * karaoke window. They check lyric following and seeking, volumes and their stored values,
 * keyboard control, previous and next at the ends of the queue, removing the playing track, and
 * auto-advance at the end of a track.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using ToSing.Services;
using ToSing.Services.Audio;
using ToSing.ViewModels;
using ToSing.Views;

namespace ToSing.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Only a track titled Canzone finds the LRC record. Each file carries voice from 0.5 s until
    /// half a second before its end.
    /// </summary>
    private static async Task<TestHost> HostWithTracks(params (string Title, double Seconds)[] tracks)
    {
        var host = new TestHost(new LrcRecord("Canzone", "Coro", 6, "[00:01.00] uno\n[00:02.00] due\n[00:04.00] tre"));
        foreach (var (title, seconds) in tracks)
            host.WriteWav(title + ".wav", seconds, new[] { (0.5, seconds - 0.5) }, title, "Coro");
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        await host.Get<IMusicLibraryWatcher>().ScanNowAsync();
        // The library is loaded here so callers can pick rows by title.
        await host.Get<LibraryViewModel>().LoadTracksCommand.ExecuteAsync(null);
        return host;
    }

    private static async Task QueueUnoAndDue(TestHost host)
    {
        var library = host.Get<LibraryViewModel>();
        // Uno is queued before Due, so they take indexes 0 and 1.
        await library.AddToQueueCommand.ExecuteAsync(library.Tracks.Single(t => t.Title == "Uno"));
        await library.AddToQueueCommand.ExecuteAsync(library.Tracks.Single(t => t.Title == "Due"));
    }

    [AvaloniaFact]
    public async Task Play_now_plays_with_vocals_follows_the_lyrics_and_obeys_the_controls()
    {
        using var host = await HostWithTracks(("Canzone", 6));
        var main = host.Get<MainWindowViewModel>();
        var player = main.PlayerViewModel;
        var audio = host.Get<IAudioPlayerService>();

        await host.Get<LibraryViewModel>().PlayNowCommand.ExecuteAsync(host.Get<LibraryViewModel>().Tracks[0]);
        // The first line starts at 1 s, so index 0 means playback has reached it.
        await TestHost.WaitFor(() => player.IsPlaying && player.CurrentLyricIndex == 0);
        Assert.Equal(("Canzone", "Coro", true, true, true, true),
            (player.CurrentTitle, player.CurrentArtist, player.HasLyrics, player.HasSeparatedVocals,
             main.IsPlayerVisible, main.IsExpandedKaraokeMode));
        Assert.True(player.LyricLines[0].IsCurrent);

        // 75% of 6 s is 4.5 s, which is past the third line at 4 s. That gives index 2 and a clock
        // of 0:04.
        player.ProgressPercent = 75;
        await TestHost.WaitFor(() => player.CurrentLyricIndex == 2 && player.CurrentTimeText == "0:04");
        Assert.Equal(new[] { false, false, true }, player.LyricLines.Select(l => l.IsCurrent));
        // The range allows for playback moving on while the wait runs.
        Assert.InRange(audio.CurrentPosition.TotalSeconds, 4.4, 5.5);
        // Back to the start, so the track does not end during the steps below.
        player.ProgressPercent = 0;

        player.Volume = 50;
        player.VocalsVolume = 40;
        Assert.Equal((50, 40), (audio.MasterVolume, audio.VocalsVolume));
        // The first toggle mutes the vocal stem, and the second restores the previous 40.
        player.ToggleOriginalVocalsCommand.Execute(null);
        Assert.Equal(0, audio.VocalsVolume);
        player.ToggleOriginalVocalsCommand.Execute(null);
        Assert.Equal(40, audio.VocalsVolume);
        // Polled rather than read once, as the value may be stored after the property changes.
        await TestHost.WaitFor(() => host.Settings.GetIntAsync("VocalsVolume", 0).Result == 40);
        Assert.Equal(50, await host.Settings.GetIntAsync("MasterVolume", 0));

        // The main window's full-screen button holds the focus when the karaoke window opens.
        var mainWindow = new MainWindow { DataContext = main };
        mainWindow.Show();
        mainWindow.GetVisualDescendants().OfType<Button>().Single(b => b.Command == main.OpenFullscreenPlayerCommand).Focus();
        var window = new KaraokeWindow { DataContext = main };
        window.Show();
        // Space in the karaoke window must pause both the view model and the audio service.
        window.KeyPress(Key.Space, RawInputModifiers.None, PhysicalKey.Space, " ");
        await TestHost.WaitFor(() => !player.IsPlaying && audio.State == PlaybackState.Paused);
        await player.PlayPauseCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => player.IsPlaying);
        // Escape must hide the karaoke window.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task Previous_and_next_move_through_the_queue_and_stop_at_its_ends()
    {
        using var host = await HostWithTracks(("Uno", 5), ("Due", 5));
        var player = host.Get<PlayerViewModel>();
        var queue = host.Get<IPlaybackQueueService>();
        await QueueUnoAndDue(host);
        await queue.PlayFromQueueAsync(0);
        await TestHost.WaitFor(() => player.IsPlaying);
        // No LRC record matches Uno, so it plays without lyrics.
        Assert.False(player.HasLyrics);

        await player.NextCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => player.CurrentTitle == "Due" && player.IsPlaying);
        // Next on the last entry stops playback and keeps index 1.
        await player.NextCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => !player.IsPlaying);
        Assert.Equal(1, queue.CurrentIndex);

        // Past 3 s, previous restarts the track; before that it goes back one.
        await player.PlayPauseCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => player.IsPlaying);
        // 80% of 5 s is 4 s, past the 3 s threshold.
        player.ProgressPercent = 80;
        await TestHost.WaitFor(() => host.Get<IAudioPlayerService>().CurrentPosition.TotalSeconds > 3);
        await player.PreviousCommand.ExecuteAsync(null);
        Assert.Equal(1, queue.CurrentIndex);
        // Restarting keeps the same entry and rewinds to under 1 s.
        Assert.True(host.Get<IAudioPlayerService>().CurrentPosition.TotalSeconds < 1);
        await player.PreviousCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => player.CurrentTitle == "Uno" && player.IsPlaying);
        // Previous on the first entry stays at index 0.
        await player.PreviousCommand.ExecuteAsync(null);
        Assert.Equal(0, queue.CurrentIndex);

        // Removing the playing track stops it and shows the one that takes its place.
        await queue.RemoveFromQueueAsync(0);
        // Due moves into index 0 and is shown, but it is not started.
        await TestHost.WaitFor(() => player.CurrentTitle == "Due" && !player.IsPlaying, 2000);
        Assert.Equal(PlaybackState.Stopped, host.Get<IAudioPlayerService>().State);
    }

    [AvaloniaFact]
    public async Task End_of_track_starts_the_next_only_with_auto_advance()
    {
        using var host = await HostWithTracks(("Uno", 2), ("Due", 2));
        var player = host.Get<PlayerViewModel>();
        var queue = host.Get<IPlaybackQueueService>();
        await QueueUnoAndDue(host);

        await queue.PlayFromQueueAsync(0);
        // Auto-advance defaults to on, so when the 2 s Uno ends, Due starts by itself.
        await TestHost.WaitFor(() => player.CurrentTitle == "Due" && player.IsPlaying);

        // With auto-advance off, the end of Uno must leave it current and stopped.
        await host.Settings.SetValueAsync("AutoAdvanceQueue", false);
        await queue.PlayFromQueueAsync(0);
        await TestHost.WaitFor(() => player.IsPlaying);
        await TestHost.WaitFor(() => !player.IsPlaying);
        // The extra half second gives any unwanted advance time to happen before the check.
        await Task.Delay(500);
        var audio = host.Get<IAudioPlayerService>();
        Assert.Equal(("Uno", 0, PlaybackState.Stopped), (player.CurrentTitle, queue.CurrentIndex, audio.State));

        // Play after the end, without reloading, starts the track again.
        await audio.PlayAsync();
        // Play is called on the stopped track without reloading it, and the position must then
        // move past 0.5 s.
        await TestHost.WaitFor(() => audio.CurrentPosition.TotalSeconds > 0.5, 5000);
    }
}
