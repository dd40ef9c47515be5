using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using NAudio.Wave;
using ToSing.Data;
using ToSing.Data.Entities;
using Serilog;

namespace ToSing.Services;

/// <summary>
/// Evento per tracce trovate
/// </summary>
public class TrackDiscoveredEventArgs : EventArgs
{
    /// <summary>
    /// Percorso del file
    /// </summary>
    public string FilePath { get; }
    
    /// <summary>
    /// Traccia trovata
    /// </summary>
    public Track Track { get; set; }

    /// <summary>
    /// Costruttore
    /// </summary>
    /// <param name="filePath">Percorso del file</param>
    public TrackDiscoveredEventArgs(string filePath)
    {
        FilePath = filePath;
    }
}

/// <summary>
/// Evento per tracce rimosse
/// </summary>
public class TrackRemovedEventArgs : EventArgs
{
    /// <summary>
    /// Percorso del file
    /// </summary>
    public string FilePath { get; }

    /// <summary>
    /// Costruttore
    /// </summary>
    /// <param name="filePath">Percorso del file</param>
    public TrackRemovedEventArgs(string filePath)
    {
        FilePath = filePath;
    }
}

/// <summary>
/// Evento per progresso scansione
/// </summary>
public class ScanProgressEventArgs : EventArgs
{
    /// <summary>
    /// Totale file da elaborare
    /// </summary>
    public int TotalFiles { get; }
    
    /// <summary>
    /// File elaborati
    /// </summary>
    public int ProcessedFiles { get; }
    
    /// <summary>
    /// File corrente
    /// </summary>
    public string CurrentFile { get; }
    
    /// <summary>
    /// Indica se la scansione è completata
    /// </summary>
    public bool IsComplete { get; }

    /// <summary>
    /// Costruttore
    /// </summary>
    public ScanProgressEventArgs(int totalFiles, int processedFiles, string currentFile, bool isComplete = false)
    {
        TotalFiles = totalFiles;
        ProcessedFiles = processedFiles;
        CurrentFile = currentFile;
        IsComplete = isComplete;
    }
}

/// <summary>
/// Evento di modifica impostazione
/// </summary>
public class SettingChangedEventArgs : EventArgs
{
    /// <summary>
    /// Chiave impostazione
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// Valore precedente
    /// </summary>
    public object OldValue { get; }
    
    /// <summary>
    /// Nuovo valore
    /// </summary>
    public object NewValue { get; }

    /// <summary>
    /// Costruttore
    /// </summary>
    public SettingChangedEventArgs(string key, object oldValue, object newValue)
    {
        Key = key;
        OldValue = oldValue;
        NewValue = newValue;
    }
}

/// <summary>
/// Watcher per la libreria musicale con scansione automatica
/// </summary>
public class MusicLibraryWatcher : IMusicLibraryWatcher, IDisposable
{
    private readonly IDbContextFactory<ToSingDbContext> _dbContextFactory;
    private readonly ISettingsService _settingsService;
    private readonly ITrackProcessingService _processingService;
    private readonly ILogger _logger;
    
    private FileSystemWatcher? _fileWatcher;
    private System.Threading.Timer? _scanTimer;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Held while a scan reads and writes the library, so two scans never insert the same new
    /// files; it is released before the new tracks are processed.
    /// </summary>
    private readonly SemaphoreSlim _scanLock = new(1, 1);
    private bool _isRunning;
    private bool _disposed;
    
    // Extensions di file audio supportate
    private static readonly string[] SupportedExtensions = { ".mp3", ".flac", ".wav", ".wma", ".m4a", ".aac", ".ogg", ".opus" };

    /// <summary>
    /// Evento per tracce trovate
    /// </summary>
    public event EventHandler<TrackDiscoveredEventArgs>? TrackDiscovered;
    
    /// <summary>
    /// Evento per tracce rimosse
    /// </summary>
    public event EventHandler<TrackRemovedEventArgs>? TrackRemoved;
    
    /// <summary>
    /// Evento per progresso scansione
    /// </summary>
    public event EventHandler<ScanProgressEventArgs>? ScanProgress;

    /// <summary>
    /// Indica se il watcher è attivo
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Costruttore
    /// </summary>
    public MusicLibraryWatcher(
        IDbContextFactory<ToSingDbContext> dbContextFactory, 
        ISettingsService settingsService,
        ITrackProcessingService processingService)
    {
        _dbContextFactory = dbContextFactory;
        _settingsService = settingsService;
        _processingService = processingService;
        _logger = Log.ForContext<MusicLibraryWatcher>();
    }

    /// <summary>
    /// Avvia il monitoraggio
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call while running returns at once, so the watcher, timer and token source are
        // created only once per start/stop cycle.
        if (_isRunning)
            return;

        // Linked source so both the caller's token and StopAsync can cancel timer-driven scans;
        // the timer callback reads _cts.Token, so it must exist before the timer is built. The
        // source of the previous start is disposed here, releasing its link to the caller's token.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _isRunning = true;

        // Avvia file watcher per modifiche real-time
        var musicFolder = await _settingsService.GetMusicFolderAsync();
        // When no valid folder is set there is no real-time watching; the periodic scan still
        // starts and logs a warning each time instead.
        if (!string.IsNullOrEmpty(musicFolder) && Directory.Exists(musicFolder))
        {
            _fileWatcher = new FileSystemWatcher(musicFolder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true
            };
            _fileWatcher.Created += OnFileCreated;
            _fileWatcher.Deleted += OnFileDeleted;
            _fileWatcher.Renamed += OnFileRenamed;
            
            _logger.Information("File watcher avviato per: {Folder}", musicFolder);
        }

        // Avvia scansione periodica
        var intervalMinutes = await _settingsService.GetIntAsync("ScanIntervalMinutes", 5);
        // Due time zero runs the first scan immediately; with the default of 5 minutes later scans
        // follow every 5 minutes. The callback is async void in effect; a scan still running when
        // the next tick fires makes that tick's scan wait for it (see ScanNowAsync).
        _scanTimer = new System.Threading.Timer(
            async _ => await ScanNowAsync(_cts.Token),
            null,
            TimeSpan.Zero,
            TimeSpan.FromMinutes(intervalMinutes));
        
        _logger.Information("Music Library Watcher avviato con intervallo di {Interval} minuti", intervalMinutes);
    }

    /// <summary>
    /// Ferma il monitoraggio
    /// </summary>
    public Task StopAsync()
    {
        _isRunning = false;
        _cts?.Cancel();
        
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        
        _scanTimer?.Dispose();
        _scanTimer = null;
        
        _logger.Information("Music Library Watcher fermato");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Esegue una scansione immediata
    /// </summary>
    public async Task ScanNowAsync(CancellationToken cancellationToken = default)
    {
        await _scanLock.WaitAsync();
        var locked = true;
        try
        {
            var musicFolder = await _settingsService.GetMusicFolderAsync();
            if (string.IsNullOrEmpty(musicFolder) || !Directory.Exists(musicFolder))
            {
                _logger.Warning("Cartella musicale non configurata o non esistente: {Folder}", musicFolder);
                return;
            }

            _logger.Information("Avvio scansione cartella: {Folder}", musicFolder);

            // Trova tutti i file audio
            var files = Directory.EnumerateFiles(musicFolder, "*.*", SearchOption.AllDirectories)
                .Where(f => SupportedExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .ToList();

            _logger.Information("Trovati {Count} file audio", files.Count);

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            
            // Ottieni tracce esistenti
            var existingTracks = await db.Tracks
                .ToDictionaryAsync(t => t.OriginalFilePath, cancellationToken);

            var processed = 0;
            var newTracks = new List<Track>();

            foreach (var filePath in files)
            {
                // A cancelled pass ends here, before the removal loop below, so tracks for files
                // not yet visited are not reported or removed as missing.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    ScanProgress?.Invoke(this, new ScanProgressEventArgs(files.Count, processed, filePath, false));

                    // Calcola hash del file
                    var hash = await ComputeFileHashAsync(filePath, cancellationToken);
                    
                    if (existingTracks.TryGetValue(filePath, out var existingTrack))
                    {
                        // Verifica se il file è cambiato
                        if (existingTrack.FileHash != hash)
                        {
                            existingTrack.FileHash = hash;
                            existingTrack.ProcessingStatus = TrackProcessingStatus.Pending;
                            await UpdateTrackMetadataAsync(existingTrack, filePath);
                        }
                        // Removing the matched path marks the file as still present, protecting it
                        // from the deletion pass.
                        existingTracks.Remove(filePath);
                    }
                    else
                    {
                        // Nuova traccia
                        var track = await CreateTrackFromFileAsync(filePath, hash, cancellationToken);
                        db.Tracks.Add(track);
                        // Saved one by one so each new track has its database Id before
                        // TrackDiscovered fires; changes to existing tracks are saved only at the
                        // end.
                        await db.SaveChangesAsync(cancellationToken);
                        
                        newTracks.Add(track);
                        TrackDiscovered?.Invoke(this, new TrackDiscoveredEventArgs(filePath) { Track = track });
                    }

                    processed++;
                }
                catch (Exception ex)
                {
                    // A file that failed to read is kept out of the deletion pass, so a transient
                    // read error does not drop its track; it is also not counted in processed.
                    existingTracks.Remove(filePath);
                    // A new track whose save failed leaves the context, so later saves do not
                    // fail on it again.
                    foreach (var entry in db.ChangeTracker.Entries<Track>().Where(e => e.State == EntityState.Added).ToList())
                        entry.State = EntityState.Detached;
                    _logger.Error(ex, "Errore durante l'elaborazione del file: {FilePath}", filePath);
                }
            }

            // Rimuovi tracce che non esistono più
            foreach (var track in existingTracks.Values)
            {
                db.Tracks.Remove(track);
                TrackRemoved?.Invoke(this, new TrackRemovedEventArgs(track.OriginalFilePath));
            }
            
            // Saves both the metadata updates of changed tracks and the removals in one call.
            await db.SaveChangesAsync(cancellationToken);

            // The final report uses an empty CurrentFile with IsComplete true; processed can be
            // lower than TotalFiles when files failed.
            ScanProgress?.Invoke(this, new ScanProgressEventArgs(files.Count, processed, "", true));

            _logger.Information("Scansione completata. Elaborati {Count} file, {NewCount} nuovi", 
                processed, newTracks.Count);

            // Avvia elaborazione delle nuove tracce
            _scanLock.Release();
            locked = false;
            await _processingService.ProcessPendingTracksAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante la scansione della libreria");
        }
        finally
        {
            if (locked)
                _scanLock.Release();
        }
    }

    /// <summary>
    /// Crea una nuova traccia da un file
    /// </summary>
    private async Task<Track> CreateTrackFromFileAsync(string filePath, string hash, CancellationToken cancellationToken)
    {
        var track = new Track
        {
            OriginalFilePath = filePath,
            FileHash = hash,
            ProcessingStatus = TrackProcessingStatus.Pending,
            AddedAt = DateTime.UtcNow
        };

        await UpdateTrackMetadataAsync(track, filePath);
        
        return track;
    }

    /// <summary>
    /// Aggiorna i metadati della traccia
    /// </summary>
    private async Task UpdateTrackMetadataAsync(Track track, string filePath)
    {
        try
        {
            using var file = TagLib.File.Create(filePath);
            
            // A blank or whitespace tag title falls back to the file name without extension, e.g.
            // "C:\Music\Song.flac" gives "Song".
            track.Title = !string.IsNullOrWhiteSpace(file.Tag.Title) 
                ? file.Tag.Title 
                : Path.GetFileNameWithoutExtension(filePath);
            
            // Performer is preferred over album artist before the fixed fallback text.
            track.Artist = file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist ?? "Artista sconosciuto";
            
            track.Album = file.Tag.Album;
            
            // Truncates toward zero, e.g. 215.9876 s gives 215987 ms.
            track.DurationMs = (long)file.Properties.Duration.TotalMilliseconds;

            // Estrai cover art; a file without one clears the stored one
            if (file.Tag.Pictures.Length > 0)
            {
                var picture = file.Tag.Pictures[0];
                track.CoverArt = Convert.ToBase64String(picture.Data.Data);
            }
            else
            {
                track.CoverArt = null;
            }
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "Impossibile leggere i metadati da: {FilePath}", filePath);
            // On a read failure Album, DurationMs and CoverArt keep their previous values, which
            // for a new track are the entity defaults.
            track.Title = Path.GetFileNameWithoutExtension(filePath);
            track.Artist = "Artista sconosciuto";
        }

        // The method has no real awaits; TagLib reads run synchronously on the caller's thread.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Calcola hash di un file
    /// </summary>
    private async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken)
    {
        using var sha256 = SHA256.Create();
        // FileShare.Read lets other readers keep the file open but fails if another process holds
        // it open for writing, e.g. while it is still being copied.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 
            bufferSize: 8192, useAsync: true);
        
        var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
        // Upper-case hex, 64 characters for SHA-256; stored hashes are compared by exact string
        // equality.
        return Convert.ToHexString(hashBytes);
    }

    #region File Watcher Events

    /// <summary>
    /// async void: exceptions after the first await are caught below; one escaping the catch would
    /// be unhandled on the thread pool.
    /// </summary>
    private async void OnFileCreated(object sender, FileSystemEventArgs e)
    {
        if (!SupportedExtensions.Contains(Path.GetExtension(e.FullPath).ToLowerInvariant()))
            return;

        _logger.Information("Nuovo file rilevato: {FilePath}", e.FullPath);
        
        // Attendi un po' per assicurarsi che il file sia completamente scritto
        await Task.Delay(1000);
        
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            
            // Guards against the periodic scan having inserted the same path in the meantime. The
            // check and insert are not atomic, but the unique index on the path makes the later
            // save fail, and the error is logged below.
            var existing = await db.Tracks.AnyAsync(t => t.OriginalFilePath == e.FullPath);
            if (!existing)
            {
                var hash = await ComputeFileHashAsync(e.FullPath, CancellationToken.None);
                var track = await CreateTrackFromFileAsync(e.FullPath, hash, CancellationToken.None);
                
                db.Tracks.Add(track);
                await db.SaveChangesAsync();
                
                TrackDiscovered?.Invoke(this, new TrackDiscoveredEventArgs(e.FullPath) { Track = track });
                
                // Avvia elaborazione
                await _processingService.ProcessTrackAsync(track.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante l'aggiunta del file: {FilePath}", e.FullPath);
        }
    }

    private async void OnFileDeleted(object sender, FileSystemEventArgs e)
    {
        if (!SupportedExtensions.Contains(Path.GetExtension(e.FullPath).ToLowerInvariant()))
            return;

        _logger.Information("File rimosso: {FilePath}", e.FullPath);
        
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            
            var track = await db.Tracks.FirstOrDefaultAsync(t => t.OriginalFilePath == e.FullPath);
            if (track is not null)
            {
                // Only one row is removed; deleting a whole folder may raise events only for the
                // folder, and its tracks are then removed by the next scan.
                db.Tracks.Remove(track);
                await db.SaveChangesAsync();
                TrackRemoved?.Invoke(this, new TrackRemovedEventArgs(e.FullPath));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante la rimozione del file: {FilePath}", e.FullPath);
        }
    }

    private async void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        var oldExtSupported = SupportedExtensions.Contains(Path.GetExtension(e.OldFullPath).ToLowerInvariant());
        var newExtSupported = SupportedExtensions.Contains(Path.GetExtension(e.FullPath).ToLowerInvariant());

        // Renaming between two unsupported extensions is ignored; renaming to or from a supported
        // one is handled.
        if (!oldExtSupported && !newExtSupported)
            return;

        _logger.Information("File rinominato: {OldPath} -> {NewPath}", e.OldFullPath, e.FullPath);
        
        try
        {
            await using var db = await _dbContextFactory.CreateDbContextAsync();
            
            var track = await db.Tracks.FirstOrDefaultAsync(t => t.OriginalFilePath == e.OldFullPath);
            // FileHash stays as it was, since a rename does not change content. A supported file
            // renamed from an unsupported name has no row and is left to the next scan.
            if (track is not null && newExtSupported)
            {
                track.OriginalFilePath = e.FullPath;
                await UpdateTrackMetadataAsync(track, e.FullPath);
                await db.SaveChangesAsync();
            }
            else if (track is not null && !newExtSupported)
            {
                db.Tracks.Remove(track);
                await db.SaveChangesAsync();
                TrackRemoved?.Invoke(this, new TrackRemovedEventArgs(e.OldFullPath));
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante la gestione del rinomina: {OldPath} -> {NewPath}", e.OldFullPath, e.FullPath);
        }
    }

    #endregion

    /// <summary>
    /// Dispose delle risorse
    /// </summary>
    public void Dispose()
    {
        // Idempotent; unlike StopAsync, it does not cancel the token source before disposing it.
        if (_disposed)
            return;

        _disposed = true;
        _fileWatcher?.Dispose();
        _scanTimer?.Dispose();
        _cts?.Dispose();
    }
}
