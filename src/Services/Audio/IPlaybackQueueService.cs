/*
 * Declares the contract for the saved play queue: loading and editing it, moving through it, and
 * reading the current track. Events report queue changes and current-track changes.
 * QueueChangeType tells subscribers which kind of change occurred.
 */
using ToSing.Data.Entities;

namespace ToSing.Services.Audio;

/// <summary>
/// Contract for the saved play queue; positions run from 0 without gaps.
/// </summary>
public interface IPlaybackQueueService
{
    event EventHandler<QueueChangedEventArgs>? QueueChanged;
    event EventHandler<CurrentTrackChangedEventArgs>? CurrentTrackChanged;

    Track? CurrentTrack { get; }
    int CurrentIndex { get; }
    IReadOnlyList<Track> Queue { get; }

    Task LoadQueueAsync();
    Task AddToQueueAsync(int trackId);
    Task AddToQueueAsync(IEnumerable<int> trackIds);
    Task RemoveFromQueueAsync(int position);
    Task ClearQueueAsync();
    Task MoveInQueueAsync(int fromPosition, int toPosition);
    Task PlayFromQueueAsync(int position);
    Task NextAsync();
    Task PreviousAsync();
}

public enum QueueChangeType
{
    Loaded,
    Added,
    Removed,
    Cleared,
    Reordered
}
