namespace ToSing.Data.Entities;

/// <summary>
/// Brano della libreria, letto da un file audio della cartella musicale
/// </summary>
public class Track
{
    public int Id { get; set; }

    /// <summary>
    /// Percorso del file audio originale (unico)
    /// </summary>
    public string OriginalFilePath { get; set; } = string.Empty;

    /// <summary>
    /// Hash SHA-256 del file, per riconoscere le modifiche
    /// </summary>
    public string FileHash { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string? Album { get; set; }
    public long DurationMs { get; set; }

    /// <summary>
    /// Copertina in base64
    /// </summary>
    public string? CoverArt { get; set; }

    public DateTime AddedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
    public TrackProcessingStatus ProcessingStatus { get; set; }
    public string? ProcessingError { get; set; }

    /// <summary>
    /// Traccia strumentale prodotta dalla separazione
    /// </summary>
    public string? InstrumentalPath { get; set; }

    /// <summary>
    /// Traccia vocale prodotta dalla separazione
    /// </summary>
    public string? VocalsPath { get; set; }

    public int PlayCount { get; set; }
    public bool IsFavorite { get; set; }

    public SyncedLyrics? SyncedLyrics { get; set; }
}

/// <summary>
/// Stato di elaborazione di un brano
/// </summary>
public enum TrackProcessingStatus
{
    Pending,
    Processing,
    SeparationComplete,
    SearchingLyrics,
    Completed,
    CompletedNoLyrics,
    Error
}

/// <summary>
/// Metodo di sincronizzazione dei testi
/// </summary>
public enum LyricsSyncMethod
{
    /// <summary>
    /// Tempi di LRCLIB così come sono
    /// </summary>
    LrcLib = 0,

    /// <summary>
    /// Tempi di LRCLIB ricalcolati sulla traccia vocale
    /// </summary>
    WhisperForceAlign = 1
}
