/*
 * Code-behind that only loads the main window's markup.
 */
using Avalonia.Controls;

namespace ToSing.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
