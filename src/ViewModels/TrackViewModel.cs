/*
 * Turns a stored track into a read-only library row. It copies the identifying fields, formats the
 * duration once and derives the karaoke flag. Only the favourite flag stays observable, so it can
 * change after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ToSing.Data.Entities;

namespace ToSing.ViewModels;

/// <summary>
/// Brano mostrato nella libreria
/// </summary>
public partial class TrackViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isFavorite;

    public TrackViewModel(Track track)
    {
        Id = track.Id;
        Title = track.Title;
        Artist = track.Artist;
        Album = track.Album;
        AlbumArt = track.CoverArt;
        DurationMs = track.DurationMs;
        // Formatted once here. The library test expects 3000 ms to read as 0:03.
        DurationFormatted = FormatTime(TimeSpan.FromMilliseconds(track.DurationMs));
        // Only Completed counts. CompletedNoLyrics and every other status leave this false.
        IsKaraoke = track.ProcessingStatus == TrackProcessingStatus.Completed;
        // Set through the backing field, so no change notification fires during construction.
        _isFavorite = track.IsFavorite;
    }

    public int Id { get; }
    public string Title { get; }
    public string Artist { get; }
    public string? Album { get; }
    public string? AlbumArt { get; }
    public long DurationMs { get; }
    public string DurationFormatted { get; }

    /// <summary>
    /// Elaborazione completata: strumentale e testi pronti
    /// </summary>
    public bool IsKaraoke { get; }
}
