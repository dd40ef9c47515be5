/*
 * Code-behind that only loads the settings view's markup.
 */
using Avalonia.Controls;

namespace ToSing.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
