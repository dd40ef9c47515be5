/*
 * Code-behind that only loads the compact library view's markup.
 */
using Avalonia.Controls;

namespace ToSing.Views;

public partial class CompactLibraryView : UserControl
{
    public CompactLibraryView()
    {
        InitializeComponent();
    }
}
