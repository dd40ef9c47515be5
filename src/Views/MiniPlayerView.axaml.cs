/*
 * Expands the karaoke view when the player bar or an expand button is clicked, or opens a separate
 * karaoke window from the fullscreen button. Both paths get the view model from the hosting
 * MainWindow's DataContext, so outside that window they do nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ToSing.ViewModels;

namespace ToSing.Views;

public partial class MiniPlayerView : UserControl
{
    public MiniPlayerView()
    {
        InitializeComponent();
    }

    private void OnPlayerBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Ignora i click sui controlli interattivi della barra
        var source = e.Source as Control;
        // Presses on a button, slider or thumb, or anything inside a button or slider, belong to
        // those controls and must not expand the view.
        if (source is Button || source is Slider || source is Thumb
            || source?.FindAncestorOfType<Button>() != null
            || source?.FindAncestorOfType<Slider>() != null)
        {
            return;
        }

        ExpandKaraoke();
        e.Handled = true;
    }

    private void OnExpandKaraokeClick(object? sender, RoutedEventArgs e)
    {
        ExpandKaraoke();
        e.Handled = true;
    }

    private void ExpandKaraoke()
    {
        // If the root is not MainWindow or its DataContext is another type, the command is skipped
        // without error.
        if ((this.GetVisualRoot() as MainWindow)?.DataContext is MainWindowViewModel viewModel)
        {
            viewModel.ExpandKaraokeCommand.Execute(null);
        }
    }

    private void OnFullscreenButtonClick(object? sender, RoutedEventArgs e)
    {
        if ((this.GetVisualRoot() as MainWindow)?.DataContext is MainWindowViewModel viewModel)
        {
            // The new window shares the main view model, so both show the same state; each click
            // opens another window.
            new KaraokeWindow { DataContext = viewModel }.Show();
        }
        e.Handled = true;
    }
}
