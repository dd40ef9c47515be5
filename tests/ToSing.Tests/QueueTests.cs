using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Microsoft.EntityFrameworkCore;
using ToSing.Data;
using ToSing.Services;
using ToSing.Services.Audio;
using ToSing.ViewModels;
using ToSing.Views;

namespace ToSing.Tests;

public class QueueTests
{
    /// <summary>
    /// Three one-, two- and three-second tracks scanned into the library; returns their ids.
    /// </summary>
    private static async Task<int[]> ScanThreeTracks(TestHost host)
    {
        foreach (var (name, seconds) in new[] { ("Uno", 1), ("Due", 2), ("Tre", 3) })
            host.WriteWav(name + ".wav", seconds, Array.Empty<(double, double)>(), name, "X");
        await host.Settings.SetValueAsync("MusicFolderPath", host.MusicFolder);
        await host.Get<IMusicLibraryWatcher>().ScanNowAsync();
        await using var db = await host.Get<IDbContextFactory<ToSingDbContext>>().CreateDbContextAsync();
        return await db.Tracks.OrderBy(t => t.DurationMs).Select(t => t.Id).ToArrayAsync();
    }

    [AvaloniaFact]
    public async Task Queue_view_reorders_removes_and_clears_and_the_queue_survives_a_restart()
    {
        using var host = new TestHost();
        var ids = await ScanThreeTracks(host);
        await host.Get<IPlaybackQueueService>().AddToQueueAsync(ids);
        var queue = host.Get<QueueViewModel>();
        await TestHost.WaitFor(() => queue.Items.Count == 3);
        Assert.Equal(("0:06", true), (queue.TotalDuration, queue.Items[0].IsPlaying));

        await queue.MoveDownCommand.ExecuteAsync(queue.Items[0]);
        await TestHost.WaitFor(() => queue.Items[0].Title == "Due");
        await queue.MoveUpCommand.ExecuteAsync(queue.Items[2]);
        await TestHost.WaitFor(() => queue.Items[1].Title == "Tre");
        await queue.RemoveItemCommand.ExecuteAsync(queue.Items[0]);
        await TestHost.WaitFor(() => queue.Items.Count == 2);
        Assert.Equal(new[] { (1, "Tre"), (2, "Uno") }, queue.Items.Select(i => (i.Position, i.Title)));

        // A double press on an empty part of a row, away from its text, plays that row.
        var window = new Window { Width = 900, Height = 600, Content = new QueueView { DataContext = queue } };
        window.Show();
        var row = window.GetVisualDescendants().OfType<ListBoxItem>().First();
        var point = row.TranslatePoint(new Point(row.Bounds.Width * 0.6, row.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        await TestHost.WaitFor(() => host.Get<IPlaybackQueueService>().CurrentIndex == 0);
        Assert.True(queue.Items[0].IsPlaying);
        window.Close();

        host.Restart();
        await host.Get<IPlaybackQueueService>().LoadQueueAsync();
        queue = host.Get<QueueViewModel>();
        await TestHost.WaitFor(() => queue.Items.Count == 2);
        Assert.Equal(new[] { "Tre", "Uno" }, queue.Items.Select(i => i.Title));

        await queue.ClearQueueCommand.ExecuteAsync(null);
        await TestHost.WaitFor(() => queue.IsEmpty);
        host.Restart();
        await host.Get<IPlaybackQueueService>().LoadQueueAsync();
        Assert.Empty(host.Get<IPlaybackQueueService>().Queue);
    }

    [Fact]
    public async Task Removing_and_moving_keep_positions_contiguous_and_the_current_track_followed()
    {
        using var host = new TestHost();
        var ids = await ScanThreeTracks(host);
        var queue = host.Get<IPlaybackQueueService>();
        await queue.AddToQueueAsync(ids);
        await queue.AddToQueueAsync(ids[0]);

        // Current is the first; moving it to the end takes the index with it.
        await queue.MoveInQueueAsync(0, 3);
        Assert.Equal(3, queue.CurrentIndex);
        // Moving an earlier item past the current one shifts the current index back.
        await queue.MoveInQueueAsync(0, 3);
        Assert.Equal(2, queue.CurrentIndex);
        // Removing before the current one shifts it back.
        await queue.RemoveFromQueueAsync(0);
        Assert.Equal(1, queue.CurrentIndex);
        // The same track queued twice keeps its rows apart in the saved order.
        await using (var db = await host.Get<IDbContextFactory<ToSingDbContext>>().CreateDbContextAsync())
        {
            Assert.Equal(queue.Queue.Select(t => t.Id),
                await db.QueueItems.OrderBy(q => q.Position).Select(q => q.TrackId).ToArrayAsync());
            Assert.Equal(new[] { 0, 1, 2 }, await db.QueueItems.OrderBy(q => q.Position).Select(q => q.Position).ToArrayAsync());
        }
        // Removing the current track makes the one after it, or else the new last one, current.
        var changes = new List<string?>();
        queue.CurrentTrackChanged += (_, e) => changes.Add(e.CurrentTrack?.Title);
        await queue.RemoveFromQueueAsync(1);
        await queue.RemoveFromQueueAsync(1);
        Assert.Equal((0, "Uno"), (queue.CurrentIndex, queue.CurrentTrack?.Title));
        Assert.Equal(new[] { "Due", "Uno" }, changes);
    }
}
