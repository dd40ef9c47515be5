/*
 * Mirrors the playback queue for display. On every queue change or current-track change, it
 * rebuilds all items on the UI thread from the service's list, marks the current one and sums the
 * durations. The commands pass each item's zero-based index straight to the queue service, which
 * makes the change. This view refreshes only when the service raises its events.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ToSing.Services.Audio;

namespace ToSing.ViewModels;

/// <summary>
/// Coda di riproduzione: elenco, riordino, rimozione e avvio dei brani
/// </summary>
public partial class QueueViewModel : ViewModelBase
{
    private readonly IPlaybackQueueService _queueService;

    [ObservableProperty]
    private QueueItemViewModel? _selectedItem;

    [ObservableProperty]
    private string _totalDuration = FormatTime(TimeSpan.Zero);

    [ObservableProperty]
    private bool _isEmpty = true;

    public ObservableCollection<QueueItemViewModel> Items { get; } = new();

    public QueueViewModel(IPlaybackQueueService queueService)
    {
        _queueService = queueService;
        // The queue raises its events on whichever thread changed it.
        _queueService.QueueChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        _queueService.CurrentTrackChanged += (_, _) => Dispatcher.UIThread.Post(Refresh);
        // Initial fill, for a queue that already holds tracks when this view model is created.
        Refresh();
    }

    private void Refresh()
    {
        var queue = _queueService.Queue;
        Items.Clear();
        for (int i = 0; i < queue.Count; i++)
        {
            // Each item keeps its zero-based index, which the commands below pass back to the
            // service.
            Items.Add(new QueueItemViewModel(queue[i], i, i == _queueService.CurrentIndex));
        }

        // For example, tracks of 180 000 ms and 240 000 ms give a total of 420 000 ms.
        TotalDuration = FormatTime(TimeSpan.FromMilliseconds(queue.Sum(t => t.DurationMs)));
        IsEmpty = queue.Count == 0;
    }

    [RelayCommand]
    private Task MoveUpAsync(QueueItemViewModel item) => _queueService.MoveInQueueAsync(item.Index, item.Index - 1);

    [RelayCommand]
    private Task MoveDownAsync(QueueItemViewModel item) => _queueService.MoveInQueueAsync(item.Index, item.Index + 1);

    [RelayCommand]
    private Task RemoveItemAsync(QueueItemViewModel item) => _queueService.RemoveFromQueueAsync(item.Index);

    [RelayCommand]
    private Task ClearQueueAsync() => _queueService.ClearQueueAsync();

    [RelayCommand]
    private Task PlayItemAsync(QueueItemViewModel item) => _queueService.PlayFromQueueAsync(item.Index);
}
