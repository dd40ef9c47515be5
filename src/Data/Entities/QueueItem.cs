namespace ToSing.Data.Entities;

/// <summary>
/// Voce della coda di riproduzione salvata
/// </summary>
public class QueueItem
{
    public int Id { get; set; }
    public int TrackId { get; set; }
    public Track Track { get; set; } = null!;
    public int Position { get; set; }
    public DateTime AddedAt { get; set; }
}
