/*
 * Shows a karaoke lyrics window that keeps the current lyric line scrolled to the middle of its
 * view and maps keys to window actions. When the data context becomes a MainWindowViewModel, the
 * window subscribes to its player view model's PropertyChanged, and each CurrentLyricIndex change
 * scrolls the lyrics list. The handler is detached from the current data context on close. Escape
 * closes the window and Space toggles playback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Linq;
using ToSing.ViewModels;

namespace ToSing.Views
{
  public partial class KaraokeWindow : Window
  {
    public KaraokeWindow()
    {
      InitializeComponent();
      this.KeyDown += OnKeyDown;
      this.DataContextChanged += OnDataContextChanged;
      // The window itself takes the keyboard focus when it opens, so Space and Escape reach OnKeyDown at once.
      Focusable = true;
      this.Opened += (_, _) => Focus();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
      if (DataContext is MainWindowViewModel vm)
      {
        vm.PlayerViewModel.PropertyChanged += OnViewModelPropertyChanged;
      }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // The nameof expression yields just "CurrentLyricIndex", matching the player view model's
      // own notification name.
      if (e.PropertyName == nameof(MainWindowViewModel.PlayerViewModel.CurrentLyricIndex) &&
          DataContext is MainWindowViewModel vm)
      {
        ScrollToCurrentLyric(vm.PlayerViewModel.CurrentLyricIndex);
      }
    }

    /// <summary>
    /// Holds the last index scrolled to, so repeated notifications for the same line do no work; -1
    /// means no line yet.
    /// </summary>
    private int _lastScrolledIndex = -1;

    private void ScrollToCurrentLyric(int index)
    {
      // Negative indexes are ignored, and the index is recorded before the deferred scroll runs.
      if (index < 0 || index == _lastScrolledIndex) return;
      _lastScrolledIndex = index;

      var itemsControl = this.FindControl<ItemsControl>("LyricsItemsControl");
      if (itemsControl == null) return;

      // Measuring is queued on the UI thread at Loaded priority instead of running inside the
      // property-change handler.
      Avalonia.Threading.Dispatcher.UIThread.Post(() =>
      {
        try
        {
          // Get the StackPanel inside ItemsControl
          var panel = itemsControl.GetVisualDescendants().OfType<StackPanel>().FirstOrDefault();
          // Assumes the panel's children line up one-to-one with lyric lines, so an index beyond
          // the child count is skipped.
          if (panel == null || panel.Children.Count <= index) return;

          var child = panel.Children[index];
          if (child == null) return;

          var transform = child.TransformToVisual(itemsControl);
          if (transform == null) return;

          var childPosition = transform.Value.Transform(new Avalonia.Point(0, 0));
          var scrollViewer = this.FindControl<ScrollViewer>("LyricsScrollViewer");
          if (scrollViewer == null) return;

          // Center the lyric line in viewport
          double viewportHeight = scrollViewer.Viewport.Height;
          double lineHeight = child.Bounds.Height;
          // Example: a line at Y=500, 40 high, in a 300-high viewport gives 500 - 150 + 20 = 370.
          double targetY = childPosition.Y - (viewportHeight / 2) + (lineHeight / 2);

          // A target above the top, as for early lines, is clamped to an offset of 0.
          scrollViewer.Offset = new Avalonia.Vector(0, Math.Max(0, targetY));
        }
        catch
        {
          // Ignore layout exceptions
        }
      }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
        Close();
      else if (e.Key == Key.Space && DataContext is MainWindowViewModel vm)
        vm.PlayerViewModel.PlayPauseCommand.Execute(null);
    }

    private void OnCloseButtonClick(object? sender, RoutedEventArgs e)
    {
      Close();
    }

    protected override void OnClosed(EventArgs e)
    {
      if (DataContext is MainWindowViewModel vm)
      {
        vm.PlayerViewModel.PropertyChanged -= OnViewModelPropertyChanged;
      }
      base.OnClosed(e);
    }
  }
}
