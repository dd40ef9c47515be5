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

    /// <summary>
    /// Formatta una durata come m:ss, o h:mm:ss oltre l'ora
    /// </summary>
    protected static string FormatTime(TimeSpan time)
    {
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }
}
