/*
 * Runs each imported track through audio separation, lyrics lookup and optional forced alignment,
 * and stores the outcome in the database through a fresh context per call.
 * ProcessPendingTracksAsync collects the IDs of Pending tracks into a queue and hands them one by
 * one to ProcessTrackAsync. ProcessTrackAsync updates the track's ProcessingStatus at each stage
 * and replaces any saved lyrics. ReprocessLyricsAsync repeats only the lyrics part, falling back
 * to the lyrics already stored when the search finds nothing. Pause and Resume share a
 * ManualResetEventSlim that ProcessTrackAsync and the pending-track loop wait on at fixed
 * checkpoints. Progress goes out through the ProcessingProgress, TrackProcessed and
 * PauseStateChanged events.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Serilog;
using ToSing.Data;
using ToSing.Services.Lyrics;
using DataEntities = ToSing.Data.Entities;

namespace ToSing.Services.Processing;

/// <summary>
/// Servizio per l'elaborazione delle tracce (separazione audio + ricerca testi)
/// </summary>
public class TrackProcessingService : ITrackProcessingService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so calls never
    /// share tracked entities.
    /// </summary>
    private readonly IDbContextFactory<ToSingDbContext> _dbContextFactory;
    private readonly IAudioSeparationService _audioSeparation;
    private readonly ILyricsSearchService _lyricsSearch;
    private readonly IForcedAlignmentService _forcedAlignment;
    private readonly ISettingsService _settingsService;
    private readonly ILogger _logger;
    
    /// <summary>
    /// Set and cleared only inside ProcessPendingTracksAsync while it holds _processingSemaphore,
    /// and read through IsProcessing.
    /// </summary>
    private bool _isProcessing;
    private bool _isPaused;
    /// <summary>
    /// Holds the IDs gathered by ProcessPendingTracksAsync until each is handed to
    /// ProcessTrackAsync; PendingCount reports how many are still waiting.
    /// </summary>
    private readonly ConcurrentQueue<int> _processingQueue = new();
    /// <summary>
    /// Single-slot gate, so only one ProcessPendingTracksAsync pass runs at a time; a second caller
    /// waits here until the first pass has finished.
    /// </summary>
    private readonly SemaphoreSlim _processingSemaphore = new(1, 1);
    /// <summary>
    /// Starts signalled, so Wait returns at once until Pause resets it; Wait blocks the calling
    /// thread rather than yielding it.
    /// </summary>
    private readonly ManualResetEventSlim _pauseEvent = new(true); // true = non in pausa
    
    public event EventHandler<ProcessingProgressEventArgs>? ProcessingProgress;
    public event EventHandler<TrackProcessedEventArgs>? TrackProcessed;
    public event EventHandler<bool>? PauseStateChanged;
    
    public bool IsProcessing => _isProcessing;
    public bool IsPaused => _isPaused;
    public int PendingCount => _processingQueue.Count;

    public TrackProcessingService(
        IDbContextFactory<ToSingDbContext> dbContextFactory,
        IAudioSeparationService audioSeparation,
        ILyricsSearchService lyricsSearch,
        IForcedAlignmentService forcedAlignment,
        ISettingsService settingsService)
    {
        _dbContextFactory = dbContextFactory;
        _audioSeparation = audioSeparation;
        _lyricsSearch = lyricsSearch;
        _forcedAlignment = forcedAlignment;
        _settingsService = settingsService;
        // Serilog logger tagged with this class as its source context.
        _logger = Log.ForContext<TrackProcessingService>();
    }

    /// <summary>
    /// Work stops only at the next checkpoint: the start of a track, before the lyrics search, or
    /// between queued tracks. A separation or search already running carries on to its end. The
    /// early return keeps repeated calls from raising PauseStateChanged twice.
    /// </summary>
    public void Pause()
    {
        if (_isPaused) return;
        _isPaused = true;
        _pauseEvent.Reset(); // Blocca i thread
        _logger.Information("Elaborazione messa in pausa");
        PauseStateChanged?.Invoke(this, true);
    }

    /// <summary>
    /// Setting the event releases every thread blocked in _pauseEvent.Wait; the guard makes a call
    /// while not paused a no-op that raises no event.
    /// </summary>
    public void Resume()
    {
        if (!_isPaused) return;
        _isPaused = false;
        _pauseEvent.Set(); // Sblocca i thread
        _logger.Information("Elaborazione ripresa");
        PauseStateChanged?.Invoke(this, false);
    }

    /// <summary>
    /// Steps run in order: mark Processing, separate, mark SearchingLyrics, search, optionally
    /// align, then save lyrics and set Completed or CompletedNoLyrics. Each status change is saved
    /// at once, so the stored status shows the current stage. A failed separation is only logged;
    /// the lyrics steps still run, and TrackProcessed then reports separation as failed.
    /// </summary>
    public async Task ProcessTrackAsync(int trackId, CancellationToken cancellationToken = default)
    {
        // Attendi se in pausa
        _pauseEvent.Wait(cancellationToken);

        // This context creation and the lookup below, like the pause wait above, sit outside the
        // try, so a cancellation here propagates to the caller instead of marking the track as
        // Error.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        
        var track = await db.Tracks.FindAsync(new object[] { trackId }, cancellationToken);
        // An unknown ID returns quietly, with no status change, no progress and no TrackProcessed
        // event.
        if (track == null)
        {
            _logger.Warning("Traccia non trovata: {TrackId}", trackId);
            return;
        }

        try
        {
            track.ProcessingStatus = DataEntities.TrackProcessingStatus.Processing;
            // First write inside the try, so the Processing status is stored while separation
            // runs.
            await db.SaveChangesAsync(cancellationToken);

            // 1. Separazione audio
            ReportProgress(trackId, track.Title, ProcessingStage.SeparatingTracks, 0, "Avvio separazione tracce...");

            var processedFolder = await _settingsService.GetProcessedFolderAsync();
            // Relays each percentage from the separation service as a SeparatingTracks progress
            // event; Progress<int> posts through the synchronization context captured when it is
            // created, if there is one.
            var progress = new Progress<int>(p => 
                ReportProgress(trackId, track.Title, ProcessingStage.SeparatingTracks, p, "Separazione in corso..."));

            var separationResult = await _audioSeparation.SeparateAsync(
                track.OriginalFilePath, processedFolder, progress, cancellationToken);

            // On success the new stem paths are stored; on failure InstrumentalPath and VocalsPath
            // keep whatever they held before, and the alignment check below still tests
            // VocalsPath.
            if (separationResult.Success)
            {
                track.InstrumentalPath = separationResult.InstrumentalPath;
                track.VocalsPath = separationResult.VocalsPath;
                track.ProcessingStatus = DataEntities.TrackProcessingStatus.SeparationComplete;
                await db.SaveChangesAsync(cancellationToken);
                _logger.Information("Separazione completata per: {Title}", track.Title);
            }
            else
            {
                _logger.Warning("Separazione fallita per {Title}: {Error}", track.Title, separationResult.ErrorMessage);
            }

            // Attendi se in pausa prima della ricerca testi
            _pauseEvent.Wait(cancellationToken);

            // 2. Ricerca testi sincronizzati con metodo scelto dall'utente
            ReportProgress(trackId, track.Title, ProcessingStage.SearchingLyrics, 0, "Ricerca testi in corso...");
            // Saved before the search, so the stored status shows the lyrics stage while it runs.
            track.ProcessingStatus = DataEntities.TrackProcessingStatus.SearchingLyrics;
            await db.SaveChangesAsync(cancellationToken);

            // Leggi il metodo di sincronizzazione dalle impostazioni
            var syncMethodValue = await _settingsService.GetIntAsync("LyricsSyncMethod", 0);
            // The stored integer is cast straight to the enum; with the default 0 it becomes
            // whichever LyricsSyncMethod member has value 0.
            var syncMethod = (DataEntities.LyricsSyncMethod)syncMethodValue;
            
            _logger.Information("[Processing] Metodo sincronizzazione testi: {Method} per {Title}", syncMethod, track.Title);

            // Exceptions from the search are not caught here; they reach the outer catch and mark
            // the track as Error.
            var lyricsResult = await _lyricsSearch.SearchLyricsAsync(
                track.Title, track.Artist, track.DurationMs, cancellationToken);

            _logger.Information(
                "[Processing] Ricerca testi completata per {Title}: Found={Found}, Source={Source}, IsSynced={IsSynced}, Lines={Lines}",
                track.Title, lyricsResult.Found, lyricsResult.Source, lyricsResult.IsSynced, lyricsResult.Lines?.Count ?? 0);

            // 3. Forced Alignment per migliorare sincronizzazione (solo se metodo = WhisperForceAlign)
            var shouldUseVad = syncMethod == DataEntities.LyricsSyncMethod.WhisperForceAlign &&
                              !string.IsNullOrEmpty(track.VocalsPath) && 
                              File.Exists(track.VocalsPath) &&
                              lyricsResult.Found && lyricsResult.IsSynced;
            
            // Alignment needs all four conditions: the WhisperForceAlign setting, a vocals file
            // present on disk, lyrics found, and lyrics already synced, since the LRC text below
            // is built from their start times. Otherwise only the reason is logged.
            if (!shouldUseVad)
            {
                _logger.Information("[Processing] VAD alignment NON verrà usato. Motivo: SyncMethod={Method}, VocalsPath={VocalsPath}, VocalsExists={Exists}, LyricsFound={Found}, IsSynced={Synced}",
                    syncMethod,
                    track.VocalsPath ?? "null",
                    !string.IsNullOrEmpty(track.VocalsPath) && File.Exists(track.VocalsPath),
                    lyricsResult.Found,
                    lyricsResult.IsSynced);
            }
            
            if (shouldUseVad)
            {
                _logger.Information("[Processing] Condizioni per VAD alignment soddisfatte. VocalsPath: {VocalsPath}", track.VocalsPath);
                
                ReportProgress(trackId, track.Title, ProcessingStage.SyncingLyrics, 30, "Correzione timestamp con VAD...");
                
                // Builds LRC text with one "[mm:ss.xx]text" entry per found line, hundredths
                // truncated: a start of 83456 ms gives Minutes 1, Seconds 23 and Milliseconds 456,
                // and 456/10 = 45, so the entry starts with "[01:23.45]".
                var lrcContent = string.Join("\n", lyricsResult.Lines.Select(l => 
                {
                    var ts = TimeSpan.FromMilliseconds(l.StartTimeMs);
                    return $"[{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds/10:D2}]{l.Text}";
                }));

                // Exceptions or cancellation from alignment end in the outer catch and mark the
                // track as Error.
                var alignResult = await _forcedAlignment.AlignLyricsAsync(track.VocalsPath, lrcContent, cancellationToken);

                // Only a successful result with at least one line replaces the search result;
                // otherwise the original synced lines are kept and saved unchanged.
                if (alignResult.Success && alignResult.Lines.Count > 0)
                {
                    // The new result keeps Language, appends " + VAD" to Source, takes each
                    // aligned line's start and end, and is marked Excellent; OriginalDurationMs
                    // and DurationDifferenceSeconds are left at 0.
                    lyricsResult = new LyricsSearchResult
                    {
                        Found = true,
                        IsSynced = true,
                        Source = lyricsResult.Source + " + VAD",
                        Quality = SyncQuality.Excellent,
                        Language = lyricsResult.Language,
                        Lines = alignResult.Lines.Select(l => new LyricLineData
                        {
                            StartTimeMs = l.StartMs,
                            EndTimeMs = l.EndMs,
                            Text = l.Text
                        }).ToList()
                    };
                    _logger.Information("[Processing] Allineamento VAD RIUSCITO per: {Title} con confidenza {Confidence:P0}, {Lines} righe",
                        track.Title, alignResult.AverageConfidence, alignResult.Lines.Count);
                    
                    // Log dei primi 5 timestamp per debug
                    foreach (var firstLine in alignResult.Lines.Take(5))
                    {
                        _logger.Debug("[Processing] Riga allineata: [{Start}ms] {Text}", firstLine.StartMs, firstLine.Text);
                    }
                }
                else
                {
                    _logger.Warning("[Processing] Allineamento VAD FALLITO per: {Title}: {Error}", track.Title, alignResult.ErrorMessage ?? "Nessun risultato");
                }
            }

            // Found decides the final status: Completed with new lyrics stored, or
            // CompletedNoLyrics with any earlier lyrics left untouched.
            if (lyricsResult.Found)
            {
                ReportProgress(trackId, track.Title, ProcessingStage.SyncingLyrics, 80, "Salvataggio testi...");

                // LineIndex is the 0-based position in the result list, which ReprocessLyricsAsync
                // later uses to put stored lines back in order.
                var syncedLyrics = new DataEntities.SyncedLyrics
                {
                    TrackId = trackId,
                    Source = lyricsResult.Source ?? "Unknown",
                    Language = lyricsResult.Language,
                    IsVerified = false,
                    Lines = lyricsResult.Lines.Select((line, index) => new DataEntities.LyricLine
                    {
                        StartTimeMs = line.StartTimeMs,
                        EndTimeMs = line.EndTimeMs,
                        Text = line.Text,
                        LineIndex = index
                    }).ToList()
                };

                // Rimuovi eventuali testi esistenti
                var existingLyrics = await db.SyncedLyrics
                    .Include(l => l.Lines)
                    .FirstOrDefaultAsync(l => l.TrackId == trackId, cancellationToken);
                
                // The old record is loaded with its Lines, so the context tracks them too; its
                // removal and the new record's insertion are written together by the single save
                // after this branch.
                if (existingLyrics != null)
                {
                    db.SyncedLyrics.Remove(existingLyrics);
                }

                db.SyncedLyrics.Add(syncedLyrics);
                track.ProcessingStatus = DataEntities.TrackProcessingStatus.Completed;
                track.ProcessedAt = DateTime.UtcNow;
                _logger.Information("Testi salvati per: {Title} (fonte: {Source}, sincronizzati: {Synced})", 
                    track.Title, lyricsResult.Source, lyricsResult.IsSynced);
            }
            else
            {
                track.ProcessingStatus = DataEntities.TrackProcessingStatus.CompletedNoLyrics;
                track.ProcessedAt = DateTime.UtcNow;
                _logger.Warning("Nessun testo trovato per: {Title}", track.Title);
            }

            // One save commits the lyrics swap, the final status and ProcessedAt.
            await db.SaveChangesAsync(cancellationToken);
            ReportProgress(trackId, track.Title, ProcessingStage.Completed, 100, "Elaborazione completata");

            // The status passed is the one just saved, Completed or CompletedNoLyrics.
            TrackProcessed?.Invoke(this, new TrackProcessedEventArgs(
                trackId, track.ProcessingStatus, lyricsResult.Found, separationResult.Success));
        }
        catch (Exception ex)
        {
            // Saved without the cancellation token, so the Error status is written even when the
            // failure was a cancellation.
            track.ProcessingStatus = DataEntities.TrackProcessingStatus.Error;
            // The same exception message is stored on the track and sent as the progress message.
            track.ProcessingError = ex.Message;
            await db.SaveChangesAsync(CancellationToken.None);

            _logger.Error(ex, "Errore durante l'elaborazione di: {Title}", track.Title);
            ReportProgress(trackId, track.Title, ProcessingStage.Error, 0, ex.Message, true);

            // The Error notification reports both lyrics and separation as failed, even when
            // separation finished before the exception.
            TrackProcessed?.Invoke(this, new TrackProcessedEventArgs(
                trackId, DataEntities.TrackProcessingStatus.Error, false, false));
        }
    }

    /// <summary>
    /// Rielabora solo i testi sincronizzati (senza separazione audio)
    /// Utile quando si vogliono ri-applicare i testi con parametri diversi
    /// </summary>
    public async Task ReprocessLyricsAsync(int trackId, CancellationToken cancellationToken = default)
    {
        // Unlike ProcessTrackAsync, this path never waits on the pause event and never changes
        // ProcessingStatus or ProcessedAt.
        await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
        
        var track = await db.Tracks.FindAsync(new object[] { trackId }, cancellationToken);
        // An unknown ID returns with no progress or event, as in ProcessTrackAsync.
        if (track == null)
        {
            _logger.Warning("[ReprocessLyrics] Traccia non trovata: {TrackId}", trackId);
            return;
        }

        _logger.Information("[ReprocessLyrics] Rielaborazione testi per: {Title}", track.Title);
        ReportProgress(trackId, track.Title, ProcessingStage.SearchingLyrics, 0, "Rielaborazione testi in corso...");

        try
        {
            // Leggi il metodo di sincronizzazione dalle impostazioni
            var syncMethodValue = await _settingsService.GetIntAsync("LyricsSyncMethod", 0);
            // Same cast of the stored integer as in ProcessTrackAsync.
            var syncMethod = (DataEntities.LyricsSyncMethod)syncMethodValue;
            _logger.Information("[ReprocessLyrics] Metodo sincronizzazione: {Method}", syncMethod);

            // Ottieni testi esistenti approvati dal database (opzionale, come riferimento)
            var existingLyrics = await db.SyncedLyrics
                .Include(l => l.Lines)
                .FirstOrDefaultAsync(l => l.TrackId == trackId, cancellationToken);

            // Cerca testi freschi da LRCLIB
            _logger.Information("[ReprocessLyrics] Cerco testi freschi da LRCLIB...");
            
            LyricsSearchResult lyricsResult;
            // A failed search, cancellation included, is turned into "not found" here, so the
            // stored lyrics can still serve as input below.
            try
            {
                lyricsResult = await _lyricsSearch.SearchLyricsAsync(
                    track.Title, track.Artist, track.DurationMs, cancellationToken);
                
                _logger.Information(
                    "[ReprocessLyrics] Ricerca testi online: Found={Found}, Source={Source}, Lines={Lines}",
                    lyricsResult.Found, lyricsResult.Source, lyricsResult.Lines?.Count ?? 0);
            }
            catch (Exception ex)
            {
                _logger.Warning("[ReprocessLyrics] Ricerca online fallita: {Error}", ex.Message);
                lyricsResult = new LyricsSearchResult { Found = false };
            }

            // Se non troviamo testi online, usa quelli esistenti dal database
            if (!lyricsResult.Found && existingLyrics != null && existingLyrics.Lines.Count > 0)
            {
                _logger.Information("[ReprocessLyrics] Uso testi esistenti dal database come fallback: {Lines} righe, fonte: {Source}", 
                    existingLyrics.Lines.Count, existingLyrics.Source);
                
                // Stored lines are rebuilt in LineIndex order and treated as synced. Stripping " +
                // VAD" keeps the suffix from piling up: "lrclib.net + VAD" becomes "lrclib.net",
                // and after a new alignment it is "lrclib.net + VAD" again. A null Source becomes
                // "Database".
                lyricsResult = new LyricsSearchResult
                {
                    Found = true,
                    IsSynced = true,
                    Source = existingLyrics.Source?.Replace(" + VAD", "") ?? "Database",
                    Quality = SyncQuality.Good,
                    Language = existingLyrics.Language,
                    Lines = existingLyrics.Lines.OrderBy(l => l.LineIndex).Select(l => new LyricLineData
                    {
                        StartTimeMs = l.StartTimeMs,
                        EndTimeMs = l.EndTimeMs,
                        Text = l.Text
                    }).ToList()
                };
            }

            // Forced Alignment per migliorare sincronizzazione (solo se metodo = WhisperForceAlign)
            if (syncMethod == DataEntities.LyricsSyncMethod.WhisperForceAlign &&
                !string.IsNullOrEmpty(track.VocalsPath) && 
                File.Exists(track.VocalsPath) &&
                lyricsResult.Found && lyricsResult.IsSynced)
            {
                // Same conditions and LRC building as in ProcessTrackAsync; here the input may be
                // stored lines that were aligned before.
                ReportProgress(trackId, track.Title, ProcessingStage.SyncingLyrics, 30, "Correzione timestamp con VAD...");
                
                var lrcContent = string.Join("\n", lyricsResult.Lines.Select(l => 
                {
                    var ts = TimeSpan.FromMilliseconds(l.StartTimeMs);
                    return $"[{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds/10:D2}]{l.Text}";
                }));

                _logger.Information("[ReprocessLyrics] Avvio allineamento VAD con {Lines} righe", lyricsResult.Lines.Count);
                
                var alignResult = await _forcedAlignment.AlignLyricsAsync(track.VocalsPath, lrcContent, cancellationToken);

                if (alignResult.Success && alignResult.Lines.Count > 0)
                {
                    // Stripping again leaves exactly one " + VAD" on the new source, whatever the
                    // input's source carried.
                    var sourceName = lyricsResult.Source?.Replace(" + VAD", "") ?? "Database";
                    lyricsResult = new LyricsSearchResult
                    {
                        Found = true,
                        IsSynced = true,
                        Source = sourceName + " + VAD",
                        Quality = SyncQuality.Excellent,
                        Language = lyricsResult.Language,
                        Lines = alignResult.Lines.Select(l => new LyricLineData
                        {
                            StartTimeMs = l.StartMs,
                            EndTimeMs = l.EndMs,
                            Text = l.Text
                        }).ToList()
                    };
                    _logger.Information("[ReprocessLyrics] Allineamento VAD RIUSCITO: {Lines} righe, confidenza: {Conf:P0}", 
                        alignResult.Lines.Count, alignResult.AverageConfidence);
                }
                else
                {
                    // The unaligned lines from the search or the database are saved as they are.
                    _logger.Warning("[ReprocessLyrics] Allineamento VAD FALLITO: {Error}", alignResult.ErrorMessage ?? "Nessun risultato");
                }
            }
            else
            {
                _logger.Information("[ReprocessLyrics] VAD non usato: Method={Method}, VocalsPath={Path}, Exists={Exists}, Found={Found}, Synced={Synced}",
                    syncMethod,
                    track.VocalsPath ?? "null",
                    !string.IsNullOrEmpty(track.VocalsPath) && File.Exists(track.VocalsPath),
                    lyricsResult.Found,
                    lyricsResult.IsSynced);
            }

            // Salva i nuovi testi
            if (lyricsResult.Found)
            {
                // When nothing is found, this branch is skipped, so the existing lyrics stay in
                // the database and nothing is saved.
                ReportProgress(trackId, track.Title, ProcessingStage.SyncingLyrics, 80, "Salvataggio testi...");

                var newSyncedLyrics = new DataEntities.SyncedLyrics
                {
                    TrackId = trackId,
                    Source = lyricsResult.Source ?? "Unknown",
                    Language = lyricsResult.Language,
                    IsVerified = false,
                    Lines = lyricsResult.Lines.Select((line, index) => new DataEntities.LyricLine
                    {
                        StartTimeMs = line.StartTimeMs,
                        EndTimeMs = line.EndTimeMs,
                        Text = line.Text,
                        LineIndex = index
                    }).ToList()
                };

                // Rimuovi i vecchi testi se esistono
                if (existingLyrics != null)
                {
                    // existingLyrics was loaded with its Lines before the search, so the record
                    // removed here may be the one that just served as fallback input.
                    db.SyncedLyrics.Remove(existingLyrics);
                }

                db.SyncedLyrics.Add(newSyncedLyrics);
                // The only save in this method, since reprocessing changes nothing else on the
                // track.
                await db.SaveChangesAsync(cancellationToken);
                _logger.Information("[ReprocessLyrics] Testi salvati per: {Title} (fonte: {Source})", 
                    track.Title, lyricsResult.Source);
            }

            ReportProgress(trackId, track.Title, ProcessingStage.Completed, 100, "Rielaborazione completata");

            // Reports the track's stored status, which this method does not change, and whether
            // separated tracks exist.
            TrackProcessed?.Invoke(this, new TrackProcessedEventArgs(
                trackId, track.ProcessingStatus, lyricsResult.Found, !string.IsNullOrEmpty(track.InstrumentalPath)));
        }
        catch (Exception ex)
        {
            // Failures are logged and reported as progress only: no status is stored and no
            // TrackProcessed event is raised.
            _logger.Error(ex, "[ReprocessLyrics] Errore durante la rielaborazione di: {Title}", track.Title);
            ReportProgress(trackId, track.Title, ProcessingStage.Error, 0, ex.Message, true);
        }
    }

    /// <summary>
    /// The semaphore is held for the whole pass, so concurrent callers run one after another, each
    /// querying the tracks still Pending when it starts.
    /// </summary>
    public async Task ProcessPendingTracksAsync(CancellationToken cancellationToken = default)
    {
        await _processingSemaphore.WaitAsync(cancellationToken);

        try
        {
            // _isProcessing is reset in finally before the semaphore is released, so a caller
            // waiting on the semaphore finds it false and runs its own pass.
            if (_isProcessing) return;
            _isProcessing = true;

            await using var db = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            
            // Only IDs are fetched; each track is reloaded in ProcessTrackAsync's own context.
            var pendingTracks = await db.Tracks
                .Where(t => t.ProcessingStatus == DataEntities.TrackProcessingStatus.Pending)
                .Select(t => t.Id)
                .ToListAsync(cancellationToken);

            _logger.Information("Trovate {Count} tracce da elaborare", pendingTracks.Count);

            foreach (var trackId in pendingTracks)
            {
                // On cancellation enqueuing stops, and the loop below processes none of the queued
                // IDs.
                if (cancellationToken.IsCancellationRequested)
                    break;

                _processingQueue.Enqueue(trackId);
            }

            // ProcessTrackAsync catches failures inside its try, so one bad track does not end the
            // loop; cancellation thrown by the pause wait or before that try does end it.
            while (_processingQueue.TryDequeue(out var trackId) && !cancellationToken.IsCancellationRequested)
            {
                // Attendi se in pausa prima di elaborare la prossima traccia
                _pauseEvent.Wait(cancellationToken);
                
                await ProcessTrackAsync(trackId, cancellationToken);
            }
        }
        finally
        {
            // Runs also when the pass ends by exception or cancellation, so a later call is not
            // locked out.
            _isProcessing = false;
            _processingSemaphore.Release();
        }
    }

    /// <summary>
    /// Raises ProcessingProgress synchronously on the calling thread, and does nothing without a
    /// subscriber; isError is true only on the two error paths.
    /// </summary>
    private void ReportProgress(int trackId, string title, ProcessingStage stage, int percent, string message, bool isError = false)
    {
        ProcessingProgress?.Invoke(this, new ProcessingProgressEventArgs(
            trackId, title, stage, percent, message, isError));
    }
}
