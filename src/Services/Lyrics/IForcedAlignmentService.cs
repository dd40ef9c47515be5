using System;
using System.Collections.Generic;

namespace ToSing.Services.Lyrics;

/// <summary>
/// Risultato del forced alignment (allineamento forzato testo-audio)
/// </summary>
public class ForcedAlignmentResult
{
    /// <summary>
    /// Indica se l'allineamento è riuscito
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Messaggio di errore se fallito
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Contenuto LRC generato dall'allineamento
    /// </summary>
    public string LrcContent { get; set; } = string.Empty;
    
    /// <summary>
    /// Righe con timestamp corretti
    /// </summary>
    public List<AlignedLyricLine> Lines { get; set; } = new();
    
    /// <summary>
    /// Confidenza media dell'allineamento (0-1)
    /// </summary>
    public double AverageConfidence { get; set; }
}

/// <summary>
/// Riga di testo allineata
/// </summary>
public class AlignedLyricLine
{
    /// <summary>
    /// Timestamp di inizio in millisecondi
    /// </summary>
    public long StartMs { get; set; }
    
    /// <summary>
    /// Timestamp di fine in millisecondi
    /// </summary>
    public long EndMs { get; set; }
    
    /// <summary>
    /// Testo della riga
    /// </summary>
    public string Text { get; set; } = string.Empty;
    
    /// <summary>
    /// Confidenza dell'allineamento (0-1)
    /// </summary>
    public double Confidence { get; set; }
}

/// <summary>
/// Stato del servizio di forced alignment
/// </summary>
public enum ForcedAlignmentStatus
{
    /// <summary>
    /// Non configurato o non disponibile
    /// </summary>
    NotInstalled,

    /// <summary>
    /// Modello non ancora scaricato
    /// </summary>
    NotReady,

    /// <summary>
    /// Download del modello in corso
    /// </summary>
    DownloadingModel,
    
    /// <summary>
    /// Pronto all'uso
    /// </summary>
    Ready,
    
    /// <summary>
    /// In elaborazione
    /// </summary>
    Processing,
    
    /// <summary>
    /// Preparazione file audio
    /// </summary>
    PreparingAlignment,
    
    /// <summary>
    /// Esecuzione allineamento
    /// </summary>
    RunningAlignment,
    
    /// <summary>
    /// Errore
    /// </summary>
    Error
}

/// <summary>
/// Evento di progresso per forced alignment
/// </summary>
public class ForcedAlignmentProgressEventArgs : EventArgs
{
    /// <summary>
    /// Percentuale di completamento (0-100)
    /// </summary>
    public int PercentComplete { get; set; }
    
    /// <summary>
    /// Stato corrente
    /// </summary>
    public ForcedAlignmentStatus CurrentStatus { get; set; }
    
    /// <summary>
    /// Messaggio di stato
    /// </summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Allineamento dei testi alla traccia vocale
/// </summary>
public interface IForcedAlignmentService
{
    ForcedAlignmentStatus Status { get; }

    event EventHandler<ForcedAlignmentProgressEventArgs>? Progress;

    Task<bool> IsModelAvailableAsync();
    Task DownloadModelAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task<ForcedAlignmentResult> AlignLyricsAsync(string vocalTrackPath, string plainLyrics, CancellationToken cancellationToken = default);
}
