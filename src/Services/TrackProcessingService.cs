using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.EntityFrameworkCore;
using Serilog;
using ToSing.Data;
using ToSing.Data.Entities;

namespace ToSing.Services;

/// <summary>
/// Evento per aggiornamento progresso elaborazione
/// </summary>
public class ProcessingProgressEventArgs : EventArgs
{
    /// <summary>
    /// ID della traccia
    /// </summary>
    public int TrackId { get; }
    
    /// <summary>
    /// Titolo della traccia
    /// </summary>
    public string TrackTitle { get; }
    
    /// <summary>
    /// Fase corrente
    /// </summary>
    public ProcessingStage Stage { get; }
    
    /// <summary>
    /// Percentuale di completamento
    /// </summary>
    public int ProgressPercent { get; }
    
    /// <summary>
    /// Messaggio di stato
    /// </summary>
    public string? Message { get; }
    
    /// <summary>
    /// Indica se è un errore
    /// </summary>
    public bool IsError { get; }

    /// <summary>
    /// Costruttore
    /// </summary>
    public ProcessingProgressEventArgs(int trackId, string trackTitle, ProcessingStage stage, int progressPercent, string? message = null, bool isError = false)
    {
        TrackId = trackId;
        TrackTitle = trackTitle;
        Stage = stage;
        ProgressPercent = progressPercent;
        Message = message;
        IsError = isError;
    }
}

/// <summary>
/// Evento per completamento elaborazione di una traccia
/// </summary>
public class TrackProcessedEventArgs : EventArgs
{
    /// <summary>
    /// ID della traccia
    /// </summary>
    public int TrackId { get; }
    
    /// <summary>
    /// Stato finale
    /// </summary>
    public TrackProcessingStatus Status { get; }
    
    /// <summary>
    /// Lyrics trovate
    /// </summary>
    public bool HasLyrics { get; }
    
    /// <summary>
    /// Separazione audio completata
    /// </summary>
    public bool SeparationSuccess { get; }

    /// <summary>
    /// Costruttore
    /// </summary>
    public TrackProcessedEventArgs(int trackId, TrackProcessingStatus status, bool hasLyrics, bool separationSuccess)
    {
        TrackId = trackId;
        Status = status;
        HasLyrics = hasLyrics;
        SeparationSuccess = separationSuccess;
    }
}

/// <summary>
/// Fase di elaborazione di una traccia
/// </summary>
public enum ProcessingStage
{
    Queued,
    SeparatingTracks,
    SearchingLyrics,
    SyncingLyrics,
    Completed,
    Error
}

/// <summary>
/// Elaborazione in background delle tracce: separazione, ricerca e sincronizzazione testi
/// </summary>
public interface ITrackProcessingService
{
    event EventHandler<ProcessingProgressEventArgs>? ProcessingProgress;
    event EventHandler<TrackProcessedEventArgs>? TrackProcessed;
    event EventHandler<bool>? PauseStateChanged;

    bool IsProcessing { get; }
    bool IsPaused { get; }
    int PendingCount { get; }

    void Pause();
    void Resume();
    Task ProcessTrackAsync(int trackId, CancellationToken cancellationToken = default);
    Task ReprocessLyricsAsync(int trackId, CancellationToken cancellationToken = default);
    Task ProcessPendingTracksAsync(CancellationToken cancellationToken = default);
}
