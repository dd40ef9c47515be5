/*
 * Keeps the playback queue as an in-memory list of tracks, mirrored by QueueItem rows whose
 * Position equals the list index, plus a current index that is -1 when nothing is selected. Each
 * operation opens its own short-lived context from the factory, updates the rows and the list
 * together, adjusts the current index and raises QueueChanged, and CurrentTrackChanged when the
 * selection changes. Playing goes through PlayFromQueueAsync, which selects the item and hands its
 * files to the audio player, and the player's TrackEnded event drives automatic advance through
 * NextAsync. LoadQueueAsync rebuilds the list from the database.
 */
using Serilog;
using Microsoft.EntityFrameworkCore;
using ToSing.Data.Entities;

namespace ToSing.Services.Audio;

/// <summary>
/// Service for managing the playback queue
/// </summary>
public class PlaybackQueueService : IPlaybackQueueService
{
    private readonly IDbContextFactory<Data.ToSingDbContext> _dbContextFactory;
    private readonly IAudioPlayerService _audioPlayer;
    private readonly ISettingsService _settingsService;
    private readonly ILogger _logger;

    /// <summary>
    /// Holds Track objects, so the same track can appear at several positions; entries are
    /// identified by position, not by id.
    /// </summary>
    private readonly List<Track> _queue = new();
    /// <summary>
    /// -1 while the queue is empty or nothing is selected; otherwise an index into _queue.
    /// </summary>
    private int _currentIndex = -1;

    public event EventHandler<QueueChangedEventArgs>? QueueChanged;
    public event EventHandler<CurrentTrackChangedEventArgs>? CurrentTrackChanged;

    public PlaybackQueueService(
        IDbContextFactory<Data.ToSingDbContext> dbContextFactory,
        IAudioPlayerService audioPlayer,
        ISettingsService settingsService)
    {
        _dbContextFactory = dbContextFactory;
        _audioPlayer = audioPlayer;
        _settingsService = settingsService;
        _logger = Log.ForContext<PlaybackQueueService>();

        // Subscribe to track ended event
        _audioPlayer.TrackEnded += OnTrackEnded;
    }

    public Track? CurrentTrack => _currentIndex >= 0 && _currentIndex < _queue.Count ? _queue[_currentIndex] : null;
    public int CurrentIndex => _currentIndex;
    public IReadOnlyList<Track> Queue => _queue.AsReadOnly();

    /// <summary>
    /// Replaces the list with the queued tracks, their lyrics and lines, in Position order. The
    /// selection resets to the first item without raising CurrentTrackChanged and without playing;
    /// subscribers learn of the change only through the Loaded event, whose position is -1.
    /// </summary>
    public async Task LoadQueueAsync()
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        var queueItems = await db.QueueItems
            .Include(q => q.Track)
            .ThenInclude(t => t.SyncedLyrics)
                .ThenInclude(l => l.Lines)
            .OrderBy(q => q.Position)
            .ToListAsync();

        _queue.Clear();
        foreach (var item in queueItems)
        {
            _queue.Add(item.Track);
        }

        _currentIndex = _queue.Count > 0 ? 0 : -1;
        QueueChanged?.Invoke(this, new QueueChangedEventArgs(QueueChangeType.Loaded, -1));

        _logger.Information("Coda caricata: {Count} brani", _queue.Count);
    }

    /// <summary>
    /// The new row's Position is the in-memory count, so a queue of three gets a row at Position 3,
    /// which relies on the list and the rows already agreeing. The row is saved before the list
    /// grows, so a failed save changes neither. An unknown id only logs a warning. If the queue was
    /// empty, the new item becomes current and is announced with index 0, but nothing starts
    /// playing.
    /// </summary>
    public async Task AddToQueueAsync(int trackId)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();

        var track = await db.Tracks
            .Include(t => t.SyncedLyrics)
                .ThenInclude(l => l.Lines)
            .FirstOrDefaultAsync(t => t.Id == trackId);

        if (track is null)
        {
            _logger.Warning("Traccia non trovata: {TrackId}", trackId);
            return;
        }

        var position = _queue.Count;

        db.QueueItems.Add(new QueueItem
        {
            TrackId = trackId,
            Position = position,
            AddedAt = DateTime.UtcNow
        });

        await db.SaveChangesAsync();

        _queue.Add(track);

        // If queue was empty, set as current
        if (_currentIndex == -1)
        {
            _currentIndex = 0;
            CurrentTrackChanged?.Invoke(this, new CurrentTrackChangedEventArgs(null, track, 0));
        }

        QueueChanged?.Invoke(this, new QueueChangedEventArgs(QueueChangeType.Added, position));

        _logger.Information("Aggiunto alla coda: {Title} (posizione {Position})", track.Title, position);
    }

    /// <summary>
    /// Adds one id at a time, in order, each with its own context and save; an unknown id is
    /// skipped and the rest are still added.
    /// </summary>
    public async Task AddToQueueAsync(IEnumerable<int> trackIds)
    {
        foreach (var trackId in trackIds)
        {
            await AddToQueueAsync(trackId);
        }
    }

    /// <summary>
    /// Out-of-range positions are ignored.
    /// </summary>
    public async Task RemoveFromQueueAsync(int position)
    {
        if (position < 0 || position >= _queue.Count)
        {
            return;
        }

        var track = _queue[position];

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Remove from database
        var queueItem = await db.QueueItems.FirstOrDefaultAsync(q => q.Position == position);
        // The row is found by its position, and later rows shift down by one, so Positions stay
        // 0..n-1 after a single SaveChanges. If no row matches, only the list changes.
        if (queueItem != null)
        {
            db.QueueItems.Remove(queueItem);

            // Update positions of remaining items
            var items = await db.QueueItems.Where(q => q.Position > position).ToListAsync();
            foreach (var item in items)
            {
                item.Position--;
            }

            await db.SaveChangesAsync();
        }

        // With five items and current 2: removing item 1 makes current 1, so it still points at
        // the same track; removing item 4 leaves current at 2; removing item 2 stops playback and
        // current stays 2, now the former item 3. Removing item 4 while it is current moves
        // current to 3. The new current track is announced but not played.
        _queue.RemoveAt(position);

        // Update current index
        if (position < _currentIndex)
        {
            _currentIndex--;
        }
        else if (position == _currentIndex)
        {
            // Current track was removed: its audio stops too, so the player does not go on with a
            // track that has left the queue.
            await _audioPlayer.StopAsync();
            if (_queue.Count == 0)
            {
                _currentIndex = -1;
                CurrentTrackChanged?.Invoke(this, new CurrentTrackChangedEventArgs(track, null, -1));
            }
            else
            {
                // The next item has moved up to the current index; past the end the new last one
                // becomes current.
                _currentIndex = Math.Min(_currentIndex, _queue.Count - 1);
                CurrentTrackChanged?.Invoke(this, new CurrentTrackChangedEventArgs(track, _queue[_currentIndex], _currentIndex));
            }
        }

        QueueChanged?.Invoke(this, new QueueChangedEventArgs(QueueChangeType.Removed, position));

        _logger.Information("Rimosso dalla coda: {Title}", track.Title);
    }

    /// <summary>
    /// CurrentTrack is read before the list is cleared, so the event can name the track that was
    /// current. ExecuteDeleteAsync deletes every row in one statement without loading them, so no
    /// SaveChanges is needed.
    /// </summary>
    public async Task ClearQueueAsync()
    {
        var previousTrack = CurrentTrack;

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        await db.QueueItems.ExecuteDeleteAsync();
        _queue.Clear();
        _currentIndex = -1;

        await _audioPlayer.StopAsync();

        QueueChanged?.Invoke(this, new QueueChangedEventArgs(QueueChangeType.Cleared, -1));
        CurrentTrackChanged?.Invoke(this, new CurrentTrackChangedEventArgs(previousTrack, null, -1));

        _logger.Information("Coda svuotata");
    }

    /// <summary>
    /// Out-of-range positions and moves to the same position are ignored. The list is moved first;
    /// then every row is reloaded in Position order, given the same remove-and-insert and
    /// renumbered 0..n-1, which relies on the rows matching the list one to one.
    /// </summary>
    public async Task MoveInQueueAsync(int fromPosition, int toPosition)
    {
        if (fromPosition < 0 || fromPosition >= _queue.Count ||
            toPosition < 0 || toPosition >= _queue.Count ||
            fromPosition == toPosition)
        {
            return;
        }

        var track = _queue[fromPosition];
        _queue.RemoveAt(fromPosition);
        _queue.Insert(toPosition, track);

        await using var db = await _dbContextFactory.CreateDbContextAsync();

        // Update positions in database; rows are moved by position, since a track can be queued
        // more than once.
        var queueItems = await db.QueueItems.OrderBy(q => q.Position).ToListAsync();
        var movedItem = queueItems[fromPosition];
        queueItems.RemoveAt(fromPosition);
        queueItems.Insert(toPosition, movedItem);
        for (int i = 0; i < queueItems.Count; i++)
        {
            queueItems[i].Position = i;
        }

        await db.SaveChangesAsync();

        // Update current index
        if (_currentIndex == fromPosition)
        {
            _currentIndex = toPosition;
        }
        else if (fromPosition < _currentIndex && toPosition >= _currentIndex)
        {
            // With current 2, moving item 1 to 3 shifts the current track up, so current becomes
            // 1.
            _currentIndex--;
        }
        else if (fromPosition > _currentIndex && toPosition <= _currentIndex)
        {
            // With current 2, moving item 3 to 0 shifts the current track down, so current becomes
            // 3.
            _currentIndex++;
        }

        QueueChanged?.Invoke(this, new QueueChangedEventArgs(QueueChangeType.Reordered, -1));

        _logger.Information("Riordinata coda: {Title} da {From} a {To}", track.Title, fromPosition, toPosition);
    }

    /// <summary>
    /// Out-of-range positions are ignored. The change is announced before loading, and load or play
    /// errors are only logged, so the selection stays on the new item even if playback failed.
    /// </summary>
    public async Task PlayFromQueueAsync(int position)
    {
        if (position < 0 || position >= _queue.Count)
        {
            return;
        }

        var previousTrack = CurrentTrack;
        _currentIndex = position;
        var currentTrack = _queue[position];

        CurrentTrackChanged?.Invoke(this, new CurrentTrackChangedEventArgs(previousTrack, currentTrack, position));

        await LoadAndPlayCurrentTrackAsync();
    }

    public async Task NextAsync()
    {
        if (_queue.Count == 0)
        {
            return;
        }

        var nextIndex = _currentIndex + 1;

        // At the last item playback stops and the index stays there; the queue never wraps back to
        // the start.
        if (nextIndex >= _queue.Count)
        {
            // End of queue
            if (!await _settingsService.GetBoolAsync("AutoAdvanceQueue", true))
            {
                await _audioPlayer.StopAsync();
                return;
            }

            // Stop playback (no loop)
            await _audioPlayer.StopAsync();
            return;
        }

        await PlayFromQueueAsync(nextIndex);
    }

    public async Task PreviousAsync()
    {
        if (_queue.Count == 0)
        {
            return;
        }

        // If current position > 3 seconds, restart from beginning
        if (_audioPlayer.CurrentPosition.TotalSeconds > 3)
        {
            await _audioPlayer.SeekAsync(TimeSpan.Zero);
            return;
        }

        var prevIndex = _currentIndex - 1;
        // On the first item, going back restarts the track instead of leaving the queue.
        if (prevIndex < 0)
        {
            await _audioPlayer.SeekAsync(TimeSpan.Zero);
            return;
        }

        await PlayFromQueueAsync(prevIndex);
    }

    /// <summary>
    /// Plays the instrumental file when its path is set and the file exists, otherwise the original
    /// file, and passes the vocals path only when that file exists, else null. The play count is
    /// raised only after PlayAsync returned, so a failed load counts nothing.
    /// </summary>
    private async Task LoadAndPlayCurrentTrackAsync()
    {
        var track = CurrentTrack;
        if (track is null)
        {
            return;
        }

        try
        {
            // Determine which audio to play based on available files
            var hasInstrumental = !string.IsNullOrEmpty(track.InstrumentalPath) && File.Exists(track.InstrumentalPath);
            var hasVocals = !string.IsNullOrEmpty(track.VocalsPath) && File.Exists(track.VocalsPath);

            var audioPath = hasInstrumental
                ? track.InstrumentalPath!
                : track.OriginalFilePath;

            var vocalsPath = hasVocals ? track.VocalsPath : null;

            // Log paths for debugging
            _logger.Information("Caricamento brano: {Title} - HasInstrumental: {HasInstrumental}, HasVocals: {HasVocals}",
                track.Title, hasInstrumental, hasVocals);
            _logger.Information("  Instrumental: {Path}", track.InstrumentalPath ?? "null");
            _logger.Information("  Vocals: {Path}", track.VocalsPath ?? "null");

            _logger.Information("  Usato audioPath: {AudioPath}, vocalsPath: {VocalsPath}", audioPath, vocalsPath ?? "null");

            await _audioPlayer.LoadAsync(audioPath, vocalsPath);
            await _audioPlayer.PlayAsync();

            // Update play count
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            // FindAsync on a new context loads a tracked entity, so the increment is saved; the
            // queued Track object keeps its old count.
            var trackEntity = await db.Tracks.FindAsync(track.Id);
            if (trackEntity != null)
            {
                trackEntity.PlayCount++;
                await db.SaveChangesAsync();
            }

            _logger.Information("Riproduzione avviata: {Title}", track.Title);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante la riproduzione di: {Title}", track.Title);
        }
    }

    /// <summary>
    /// An event handler, so it is async void. It re-reads AutoAdvanceQueue at every track end,
    /// passing true as the default.
    /// </summary>
    private async void OnTrackEnded(object? sender, EventArgs e)
    {
        // Auto-advance to next track if enabled
        if (await _settingsService.GetBoolAsync("AutoAdvanceQueue", true))
        {
            await NextAsync();
        }
    }
}
