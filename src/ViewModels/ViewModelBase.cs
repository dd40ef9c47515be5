using CommunityToolkit.Mvvm.ComponentModel;

namespace ToSing.ViewModels;

/// <summary>
/// Classe base per tutti i ViewModel dell'applicazione
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
    /// <summary>
    /// Costruttore
    /// </summary>
    protected ViewModelBase()
    {
    }
}
