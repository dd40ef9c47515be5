/*
 * Code-behind that turns a double-tap on a track's Border into the library view model's play-now
 * command for that track.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ToSing.ViewModels;

namespace ToSing.Views;

public partial class LibraryView : UserControl
{
    public LibraryView()
    {
        InitializeComponent();
    }

    private void OnTrackDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Taps without a track context do nothing.
        if (sender is Border border && border.DataContext is TrackViewModel track)
        {
            if (DataContext is LibraryViewModel vm)
            {
                vm.PlayNowCommand.Execute(track);
            }
        }
    }
}
