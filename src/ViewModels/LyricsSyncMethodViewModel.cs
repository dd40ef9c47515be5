using ToSing.Data.Entities;

namespace ToSing.ViewModels;

/// <summary>
/// ViewModel per la visualizzazione dei metodi di sincronizzazione lyrics
/// </summary>
public class LyricsSyncMethodViewModel
{
    /// <summary>
    /// Metodo di sincronizzazione
    /// </summary>
    public LyricsSyncMethod Value { get; set; }

    /// <summary>
    /// Nome visualizzato
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Descrizione del metodo
    /// </summary>
    public string Description { get; set; } = string.Empty;
}
