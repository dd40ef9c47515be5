/*
 * Holds one lyric line's start time and text for display. IsCurrent marks the line the player has
 * reached.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ToSing.ViewModels;

/// <summary>
/// Riga del testo nel karaoke
/// </summary>
public partial class LyricLineViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isCurrent;

    public LyricLineViewModel(long startTimeMs, string text)
    {
        StartTimeMs = startTimeMs;
        Text = text;
    }

    public long StartTimeMs { get; }
    public string Text { get; }
}
