namespace ToSing.Data.Entities;

/// <summary>
/// Impostazione salvata come coppia chiave/valore
/// </summary>
public class AppSettings
{
    public int Id { get; set; }
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public string ValueType { get; set; } = string.Empty;
}
