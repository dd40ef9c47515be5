/*
 * Code-behind that only loads the compact queue view's markup.
 */
using Avalonia.Controls;

namespace ToSing.Views;

public partial class CompactQueueView : UserControl
{
    public CompactQueueView()
    {
        InitializeComponent();
    }
}
