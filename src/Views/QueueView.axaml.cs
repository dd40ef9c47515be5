/*
 * Double-clicking a queue item's Border plays that item by passing its view model to the parent
 * QueueViewModel's PlayItemCommand.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ToSing.ViewModels;

namespace ToSing.Views;

public partial class QueueView : UserControl
{
    public QueueView()
    {
        InitializeComponent();
    }

    private void OnQueueItemPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Single clicks are ignored, as are presses whose sender isn't a Border bound to a
        // QueueItemViewModel.
        if (e.ClickCount == 2 && sender is Border border && border.DataContext is QueueItemViewModel queueItem)
        {
            if (DataContext is QueueViewModel queueVm)
            {
                queueVm.PlayItemCommand.Execute(queueItem);
            }
        }
    }
}
