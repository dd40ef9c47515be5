using ToSing.Data.Entities;

namespace ToSing.ViewModels;

/// <summary>
/// Voce della coda di riproduzione
/// </summary>
public class QueueItemViewModel : ViewModelBase
{
    public QueueItemViewModel(Track track, int index, bool isPlaying)
    {
        Index = index;
        Title = track.Title;
        Artist = track.Artist;
        CoverArtBase64 = track.CoverArt;
        DurationFormatted = FormatTime(TimeSpan.FromMilliseconds(track.DurationMs));
        IsPlaying = isPlaying;
    }

    /// <summary>
    /// Posizione nella coda, da 0
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Posizione mostrata, da 1
    /// </summary>
    public int Position => Index + 1;

    public string Title { get; }
    public string Artist { get; }
    public string? CoverArtBase64 { get; }
    public string DurationFormatted { get; }

    /// <summary>
    /// Brano corrente della coda
    /// </summary>
    public bool IsPlaying { get; }
}
