/*
 * Plays a separated song through two LibVLC players that run side by side: an instrumental track,
 * which is required, and a vocals track, which is optional. It reports position, state changes and
 * the end of the track through events. LoadAsync must run first: it tears down any previous
 * players, builds new ones and leaves the state Stopped, after which PlayAsync, PauseAsync,
 * StopAsync and SeekAsync drive both players together. The instrumental player is the reference:
 * its time gives the position, its end raises TrackEnded, and the vocals player is aligned to it
 * only at play and seek. One lock guards the players, media, timer and state, and every event is
 * raised while it is held except PositionChanged from the timer tick.
 */
using LibVLCSharp.Shared;
using Serilog;
using System.IO;

namespace ToSing.Services.Audio;

public class AudioPlayerService : IAudioPlayerService, IDisposable
{
    private readonly ILogger _logger;
    private LibVLC? _libVlc;
    /// <summary>
    /// Created by LoadAsync and released by CleanupPlayers; null means nothing is loaded, which
    /// makes PlayAsync, PauseAsync, StopAsync and SeekAsync return at once.
    /// </summary>
    private MediaPlayer? _instrumentalPlayer;
    private MediaPlayer? _vocalsPlayer;
    private Media? _instrumentalMedia;
    private Media? _vocalsMedia;
    /// <summary>
    /// Ticks only while playing; PauseAsync, StopAsync, the end-of-track handler and CleanupPlayers
    /// dispose it and set it to null.
    /// </summary>
    private Timer? _positionTimer;
    private bool _disposed;
    /// <summary>
    /// A Monitor lock, so a thread that holds it can take it again; LoadAsync relies on this when
    /// it calls UpdateVolumes, which locks too.
    /// </summary>
    private readonly object _lock = new();
    private bool _hasVocals;

    /// <summary>
    /// Read from the parsed instrumental media; it bounds SeekAsync and is sent with every position
    /// update.
    /// </summary>
    private TimeSpan _duration = TimeSpan.Zero;
    private int _masterVolume = 80;
    /// <summary>
    /// Percentage of the master volume given to the vocals player, not an absolute player volume.
    /// </summary>
    private int _vocalsVolumeLevel = 30;

    public event EventHandler<PlaybackPositionChangedEventArgs>? PositionChanged;
    public event EventHandler<PlaybackStateChangedEventArgs>? StateChanged;
    public event EventHandler? TrackEnded;

    public PlaybackState State { get; private set; } = PlaybackState.Stopped;
    public bool HasVocals => _hasVocals;

    public TimeSpan CurrentPosition
    {
        get
        {
            lock (_lock)
            {
                // Returns zero while stopped, loading or in error; while paused the player is not
                // playing, but its time is still reported.
                if (_instrumentalPlayer == null || (!_instrumentalPlayer.IsPlaying && State != PlaybackState.Paused))
                    return TimeSpan.Zero;
                return TimeSpan.FromMilliseconds(_instrumentalPlayer.Time);
            }
        }
    }

    public TimeSpan Duration
    {
        get
        {
            lock (_lock) { return _duration; }
        }
    }

    public int MasterVolume
    {
        get => _masterVolume;
        set
        {
            // Values outside 0–100 are clamped before being pushed to the players, e.g. 150
            // becomes 100 and -5 becomes 0.
            _masterVolume = Math.Clamp(value, 0, 100);
            UpdateVolumes();
        }
    }

    public int VocalsVolume
    {
        get => _vocalsVolumeLevel;
        set
        {
            _vocalsVolumeLevel = Math.Clamp(value, 0, 100);
            UpdateVolumes();
        }
    }

    public AudioPlayerService()
    {
        _logger = Log.ForContext<AudioPlayerService>();
        
        // Loads the native LibVLC libraries, which has to happen before the LibVLC instance is
        // created.
        Core.Initialize();
        // Audio only: the options turn off video output and quiet LibVLC's own logging.
        _libVlc = new LibVLC("--no-video", "--quiet");
    }

    /// <summary>
    /// Carica una traccia audio (già separata: strumentale + opzionalmente vocale)
    /// </summary>
    public async Task LoadAsync(string instrumentalPath, string? vocalsPath = null)
    {
        // Runs on a thread-pool thread because parsing blocks until the file is read; the lock is
        // held for the whole load, so other calls wait until it ends.
        await Task.Run(() =>
        {
            lock (_lock)
            {
                SetState(PlaybackState.Loading);
                
                try
                {
                    // Releases the previous track's players first, so a second load never leaves
                    // two sets playing.
                    CleanupPlayers();

                    // Carica la traccia strumentale (obbligatoria)
                    if (!File.Exists(instrumentalPath))
                        throw new FileNotFoundException($"Traccia strumentale non trovata", instrumentalPath);

                    _instrumentalMedia = new Media(_libVlc!, instrumentalPath, FromType.FromPath);
                    _instrumentalPlayer = new MediaPlayer(_instrumentalMedia);
                    _instrumentalPlayer.EndReached += OnInstrumentalEndReached;

                    // Blocks until local parsing finishes so Duration is known before the state
                    // leaves Loading.
                    _instrumentalMedia.Parse(MediaParseOptions.ParseLocal).Wait();
                    _duration = TimeSpan.FromMilliseconds(_instrumentalMedia.Duration);
                    _hasVocals = false;

                    // Carica la traccia vocale (opzionale)
                    if (!string.IsNullOrEmpty(vocalsPath) && File.Exists(vocalsPath))
                    {
                        // A vocals path that is empty or points to a missing file is skipped
                        // without error, and HasVocals stays false.
                        _vocalsMedia = new Media(_libVlc!, vocalsPath, FromType.FromPath);
                        _vocalsPlayer = new MediaPlayer(_vocalsMedia);
                        _hasVocals = true;
                        
                        _logger.Information("Caricate entrambe le tracce - Strumentale: {Instrumental}, Vocale: {Vocals}", 
                            instrumentalPath, vocalsPath);
                    }
                    else
                    {
                        _logger.Information("Caricata solo traccia: {Path}", instrumentalPath);
                    }

                    // Applies the stored master and vocals levels to the newly created players.
                    UpdateVolumes();
                    SetState(PlaybackState.Stopped);
                    
                    _logger.Information("Audio caricato: {Path}, Durata: {Duration}", 
                        instrumentalPath, _duration);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Errore durante il caricamento audio");
                    SetState(PlaybackState.Error);
                    // The state becomes Error and the exception reaches the caller; any player
                    // created before the failure stays assigned until the next load or Dispose.
                    throw;
                }
            }
        });
    }

    public Task PlayAsync()
    {
        lock (_lock)
        {
            // Does nothing before a track is loaded or while a load is in progress.
            if (_instrumentalPlayer == null || State == PlaybackState.Loading)
                return Task.CompletedTask;

            _instrumentalPlayer.Play();
            _vocalsPlayer?.Play();

            // Sincronizza le posizioni dopo play
            if (_vocalsPlayer != null && _instrumentalPlayer.Time > 0)
            {
                // When resuming from a pause the instrumental time is above zero, so the vocals
                // player is moved to the same millisecond; after a stop both start at zero.
                _vocalsPlayer.Time = _instrumentalPlayer.Time;
            }

            SetState(PlaybackState.Playing);

            // Disposing any earlier timer keeps a repeated PlayAsync from leaving two timers
            // raising PositionChanged.
            _positionTimer?.Dispose();
            // The first tick fires at once, then every 100 ms on a thread-pool thread, outside the
            // lock.
            _positionTimer = new Timer(_ =>
            {
                OnPositionTick();
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(100));

            _logger.Debug("Riproduzione avviata");
        }
        
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        lock (_lock)
        {
            // Only a playing track can be paused; calls in any other state are ignored.
            if (_instrumentalPlayer == null || State != PlaybackState.Playing)
                return Task.CompletedTask;

            _instrumentalPlayer.Pause();
            _vocalsPlayer?.Pause();
            SetState(PlaybackState.Paused);
            _positionTimer?.Dispose();
            _positionTimer = null;

            _logger.Debug("Riproduzione in pausa");
        }
        
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            if (_instrumentalPlayer == null)
                return Task.CompletedTask;

            _instrumentalPlayer.Stop();
            _vocalsPlayer?.Stop();
            // Once stopped, CurrentPosition reports zero.
            SetState(PlaybackState.Stopped);
            _positionTimer?.Dispose();
            _positionTimer = null;

            _logger.Debug("Riproduzione fermata");
        }
        
        return Task.CompletedTask;
    }

    public Task SeekAsync(TimeSpan position)
    {
        lock (_lock)
        {
            if (_instrumentalPlayer == null)
                return Task.CompletedTask;

            // Clamps into the loaded length, e.g. with a 180,000 ms track a seek to -5 s goes to 0
            // and a seek to 200 s goes to 180,000.
            var clampedPosition = (long)Math.Clamp(position.TotalMilliseconds, 0, _duration.TotalMilliseconds);
            
            _instrumentalPlayer.Time = clampedPosition;
            if (_vocalsPlayer != null)
                _vocalsPlayer.Time = clampedPosition;

            // Raised at once so listeners update even when paused or stopped, when no timer is
            // running.
            PositionChanged?.Invoke(this, new PlaybackPositionChangedEventArgs(
                TimeSpan.FromMilliseconds(clampedPosition), _duration));

            _logger.Debug("Seek a: {Position}ms", clampedPosition);
        }
        
        return Task.CompletedTask;
    }

    private void UpdateVolumes()
    {
        lock (_lock)
        {
            if (_instrumentalPlayer != null)
            {
                _instrumentalPlayer.Volume = _masterVolume;
            }
            if (_vocalsPlayer != null)
            {
                // Calcola il volume effettivo: master * (vocalsVolume / 100)
                var vocalsVol = (int)(_masterVolume * (_vocalsVolumeLevel / 100f));
                // Vocals follow the master volume: master 80 and vocals 30 give 80 × 0.30 = 24,
                // while master 55 and vocals 30 give 16.5, truncated to 16.
                _vocalsPlayer.Volume = vocalsVol;
                _logger.Debug("Volumi aggiornati - Master: {Master}%, Vocals: {Vocals}% -> VocalsVolume: {Vol}", 
                    _masterVolume, _vocalsVolumeLevel, vocalsVol);
            }
        }
    }

    private void OnPositionTick()
    {
        try
        {
            // Each property takes the lock on its own, so position and duration are two separate
            // reads.
            var currentTime = CurrentPosition;
            var duration = Duration;
            
            PositionChanged?.Invoke(this, new PlaybackPositionChangedEventArgs(currentTime, duration));
        }
        catch (Exception ex)
        {
            // Caught here because an exception escaping a timer callback is unhandled on the
            // thread pool and ends the process.
            _logger.Warning(ex, "Errore durante aggiornamento posizione");
        }
    }

    private void OnInstrumentalEndReached(object? sender, EventArgs e)
    {
        // LibVLC raises EndReached on its own thread, and calling into a player from that thread
        // can deadlock, so the work is queued to the thread pool.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            lock (_lock)
            {
                _positionTimer?.Dispose();
                _positionTimer = null;
                // An ended player ignores Play until it is stopped.
                _instrumentalPlayer?.Stop();
                _vocalsPlayer?.Stop();
                SetState(PlaybackState.Stopped);
                // Raised after StateChanged to Stopped, with the lock still held.
                TrackEnded?.Invoke(this, EventArgs.Empty);
                _logger.Information("Traccia terminata");
            }
        });
    }

    private void SetState(PlaybackState newState)
    {
        // Setting the same state again raises no StateChanged.
        if (State == newState) return;

        var old = State;
        State = newState;
        StateChanged?.Invoke(this, new PlaybackStateChangedEventArgs(old, newState));
    }

    /// <summary>
    /// Callers hold _lock; afterwards every player, media and timer field is null and HasVocals is
    /// false.
    /// </summary>
    private void CleanupPlayers()
    {
        _positionTimer?.Dispose();
        _positionTimer = null;

        if (_instrumentalPlayer != null)
        {
            // Unhooked before disposal so the old player no longer reaches
            // OnInstrumentalEndReached.
            _instrumentalPlayer.EndReached -= OnInstrumentalEndReached;
            _instrumentalPlayer.Stop();
            _instrumentalPlayer.Dispose();
            _instrumentalPlayer = null;
        }

        if (_vocalsPlayer != null)
        {
            _vocalsPlayer.Stop();
            _vocalsPlayer.Dispose();
            _vocalsPlayer = null;
        }

        _instrumentalMedia?.Dispose();
        _instrumentalMedia = null;

        _vocalsMedia?.Dispose();
        _vocalsMedia = null;

        _hasVocals = false;
    }

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;

        lock (_lock)
        {
            CleanupPlayers();
        }

        // LibVLC is released last, after the players and media created from it.
        _libVlc?.Dispose();
        _libVlc = null;
    }
}
