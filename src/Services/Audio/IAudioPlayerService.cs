/*
 * Defines the playback contract that the audio player implements, together with the event-argument
 * classes and the PlaybackState enum that go with its events. Every argument class is an immutable
 * holder whose properties are set once in its constructor.
 */
using ToSing.Data.Entities;

namespace ToSing.Services.Audio;

public interface IAudioPlayerService : IDisposable
{
    PlaybackState State { get; }
    bool HasVocals { get; }
    TimeSpan CurrentPosition { get; }
    TimeSpan Duration { get; }
    int MasterVolume { get; set; }
    int VocalsVolume { get; set; }

    event EventHandler<PlaybackPositionChangedEventArgs>? PositionChanged;
    event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;
    event EventHandler? TrackEnded;

    Task LoadAsync(string instrumentalPath, string? vocalsPath = null);
    Task PlayAsync();
    Task PauseAsync();
    Task StopAsync();
    Task SeekAsync(TimeSpan position);
}

/// <summary>
/// Position is the current playback time and Duration the full length of the loaded track; the
/// player sends both on each timer tick and after each seek.
/// </summary>
public class PlaybackPositionChangedEventArgs : EventArgs
{
    public TimeSpan Position { get; }
    public TimeSpan Duration { get; }

    public PlaybackPositionChangedEventArgs(TimeSpan position, TimeSpan duration)
    {
        Position = position;
        Duration = duration;
    }
}

/// <summary>
/// Carries the previous and the new state; the player raises it only when the state actually
/// changes.
/// </summary>
public class PlaybackStateChangedEventArgs : EventArgs
{
    public PlaybackState OldState { get; }
    public PlaybackState NewState { get; }

    public PlaybackStateChangedEventArgs(PlaybackState oldState, PlaybackState newState)
    {
        OldState = oldState;
        NewState = newState;
    }
}

public class PitchAnalyzedEventArgs : EventArgs
{
    public float Pitch { get; }
    public string Note { get; }
    public int CentsOffset { get; }
    public int Score { get; }
    public int InputLevel { get; }

    public PitchAnalyzedEventArgs(float pitch, string note, int centsOffset, int score, int inputLevel)
    {
        Pitch = pitch;
        Note = note;
        CentsOffset = centsOffset;
        Score = score;
        InputLevel = inputLevel;
    }
}

public class QueueChangedEventArgs : EventArgs
{
    public QueueChangeType ChangeType { get; }
    public int Position { get; }

    /// <summary>
    /// Position defaults to -1 when the caller passes none.
    /// </summary>
    public QueueChangedEventArgs(QueueChangeType changeType, int position = -1)
    {
        ChangeType = changeType;
        Position = position;
    }
}

public class CurrentTrackChangedEventArgs : EventArgs
{
    public Track? PreviousTrack { get; }
    public Track? CurrentTrack { get; }
    public int CurrentIndex { get; }

    public CurrentTrackChangedEventArgs(Track? previousTrack, Track? currentTrack, int currentIndex)
    {
        PreviousTrack = previousTrack;
        CurrentTrack = currentTrack;
        CurrentIndex = currentIndex;
    }
}

/// <summary>
/// Stopped is the initial state and the state after a load, a stop or the end of a track; Loading
/// lasts for the whole load, and Error follows a failed load.
/// </summary>
public enum PlaybackState
{
    Stopped,
    Loading,
    Playing,
    Paused,
    Error
}
