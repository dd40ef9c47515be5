using System.Collections.Generic;

namespace ToSing.Services.Lyrics;

/// <summary>
/// Risultato della ricerca testi
/// </summary>
public class LyricsSearchResult
{
    /// <summary>
    /// Indica se testi sono stati trovati
    /// </summary>
    public bool Found { get; set; }
    
    /// <summary>
    /// Fonte dei testi (es. "lrclib.net")
    /// </summary>
    public string? Source { get; set; }
    
    /// <summary>
    /// Lingua rilevata
    /// </summary>
    public string? Language { get; set; }
    
    /// <summary>
    /// Testo plain (se non sincronizzato)
    /// </summary>
    public string? PlainText { get; set; }
    
    /// <summary>
    /// Righe con timestamp (se disponibile)
    /// </summary>
    public List<LyricLineData> Lines { get; set; } = new();
    
    /// <summary>
    /// Indica se la sincronizzazione è disponibile
    /// </summary>
    public bool IsSynced { get; set; }
    
    /// <summary>
    /// Qualità della sincronizzazione
    /// </summary>
    public SyncQuality Quality { get; set; } = SyncQuality.None;
    
    /// <summary>
    /// Messaggio di errore se applicabile
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// Durata originale del brano in millisecondi (da LRCLIB)
    /// </summary>
    public long OriginalDurationMs { get; set; }
    
    /// <summary>
    /// Differenza in secondi tra durata testo e durata attesa
    /// </summary>
    public double DurationDifferenceSeconds { get; set; }
}

/// <summary>
/// Riga di testo con timestamp
/// </summary>
public class LyricLineData
{
    /// <summary>
    /// Timestamp di inizio in millisecondi
    /// </summary>
    public long StartTimeMs { get; set; }
    
    /// <summary>
    /// Timestamp di fine in millisecondi
    /// </summary>
    public long? EndTimeMs { get; set; }
    
    /// <summary>
    /// Testo della riga
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// Qualità della sincronizzazione dei testi
/// </summary>
public enum SyncQuality
{
    None,
    NotSynced,
    Poor,
    Acceptable,
    Good,
    Excellent
}

/// <summary>
/// Ricerca di testi sincronizzati
/// </summary>
public interface ILyricsSearchService
{
    Task<LyricsSearchResult> SearchLyricsAsync(
        string title,
        string artist,
        long durationMs,
        CancellationToken cancellationToken = default);
}
