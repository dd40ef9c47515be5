/*
 * Keeps the current lyric row centred in the karaoke view. The view follows the player view
 * model's property changes, and when the current lyric index changes it queues a scroll. That
 * scroll finds the row's position in the items panel and moves the scroll viewer so the row sits
 * mid-viewport. The subscription moves with the data context and is removed on detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.ComponentModel;
using System.Linq;
using ToSing.ViewModels;

namespace ToSing.Views;

public partial class ExpandedKaraokeView : UserControl
{
    /// <summary>
    /// Index last scrolled to, so repeated notifications for the same line do nothing; it starts at
    /// -1 so that index 0 still scrolls.
    /// </summary>
    private int _lastScrolledIndex = -1;
    /// <summary>
    /// The player whose changes this view follows, so a new data context can leave it.
    /// </summary>
    private PlayerViewModel? _player;

    public ExpandedKaraokeView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Leave the previous player first so it can no longer drive this view.
        if (_player != null)
            _player.PropertyChanged -= OnPlayerViewModelPropertyChanged;
        _player = (DataContext as MainWindowViewModel)?.PlayerViewModel;
        if (_player != null)
            _player.PropertyChanged += OnPlayerViewModelPropertyChanged;
    }

    private void OnPlayerViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PlayerViewModel.CurrentLyricIndex))
        {
            if (DataContext is MainWindowViewModel vm)
                ScrollToCurrentLyric(vm.PlayerViewModel.CurrentLyricIndex);
        }
    }

    /// <summary>
    /// Scrolla per portare la riga corrente al centro del viewport.
    /// </summary>
    private void ScrollToCurrentLyric(int index)
    {
        // The index is recorded before any layout check, so if the row cannot be found the same
        // index is not tried again.
        if (index < 0 || index == _lastScrolledIndex)
            return;
        _lastScrolledIndex = index;

        var itemsControl = LyricsItemsControl;
        if (itemsControl == null)
            return;

        // Post sul UI thread
        Dispatcher.UIThread.Post(() =>
        {
            // The work runs at Loaded priority so the rows have their bounds, and any exception
            // only drops this one scroll.
            try
            {
                // Trova ScrollViewer
                var scrollViewer = LyricsScrollViewer;
                if (scrollViewer == null)
                    return;

                // Trova lo StackPanel interno dell'ItemsControl
                var itemsPanel = itemsControl.GetVisualDescendants().OfType<StackPanel>().FirstOrDefault();
                if (itemsPanel == null)
                    return;
                // Panel child i is taken to be lyric i, and an index past the existing children is
                // skipped.
                if (itemsPanel.Children.Count <= index)
                    return;

                var item = itemsPanel.Children[index];
                if (item == null)
                    return;

                // Trasforma posizione dell'elemento nel sistema dell'ItemsControl
                var transform = item.TransformToVisual(itemsControl);
                if (!transform.HasValue)
                    return;

                var itemPosition = transform.Value.Transform(new Point(0, 0));
                var viewportHeight = scrollViewer.Viewport.Height;
                var itemHeight = item.Bounds.Height;

                // Offset per centrare l'elemento nel viewport
                var targetOffset = itemPosition.Y - (viewportHeight / 2) + (itemHeight / 2);
                // Rows near the top give negative targets, which are clamped to 0.
                scrollViewer.Offset = new Vector(0, System.Math.Max(0, targetOffset));
            }
            catch
            {
            }
        }, DispatcherPriority.Loaded);
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        // Unsubscribes through the player of the current data context.
        if (DataContext is MainWindowViewModel vm)
            vm.PlayerViewModel.PropertyChanged -= OnPlayerViewModelPropertyChanged;
        base.OnDetachedFromVisualTree(e);
    }
}
