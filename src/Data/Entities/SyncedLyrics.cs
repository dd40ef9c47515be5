namespace ToSing.Data.Entities;

/// <summary>
/// Testi sincronizzati di un brano
/// </summary>
public class SyncedLyrics
{
    public int Id { get; set; }
    public int TrackId { get; set; }
    public Track Track { get; set; } = null!;
    public string Source { get; set; } = string.Empty;
    public string? Language { get; set; }
    public bool IsVerified { get; set; }
    public List<LyricLine> Lines { get; set; } = new();
}

/// <summary>
/// Riga di testo con i suoi tempi
/// </summary>
public class LyricLine
{
    public int Id { get; set; }
    public int SyncedLyricsId { get; set; }
    public SyncedLyrics SyncedLyrics { get; set; } = null!;
    public long StartTimeMs { get; set; }
    public long? EndTimeMs { get; set; }
    public string Text { get; set; } = string.Empty;
    public int LineIndex { get; set; }
}
