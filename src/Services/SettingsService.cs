using System.Globalization;
using Microsoft.EntityFrameworkCore;
using ToSing.Data;
using ToSing.Data.Entities;

namespace ToSing.Services;

/// <summary>
/// Letture e scritture delle impostazioni salvate nella tabella AppSettings
/// </summary>
public interface ISettingsService
{
    Task<int> GetIntAsync(string key, int defaultValue);
    Task<bool> GetBoolAsync(string key, bool defaultValue);
    Task<string> GetMusicFolderAsync();
    Task<string> GetProcessedFolderAsync();
    Task SetValueAsync<T>(string key, T value) where T : notnull;
}

/// <summary>
/// Impostazioni sulla tabella AppSettings; una chiave mancante o non leggibile dà il default del
/// chiamante
/// </summary>
public class SettingsService : ISettingsService
{
    private readonly IDbContextFactory<ToSingDbContext> _dbContextFactory;

    public SettingsService(IDbContextFactory<ToSingDbContext> dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<int> GetIntAsync(string key, int defaultValue)
    {
        return int.TryParse(await GetValueAsync(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue)
    {
        return bool.TryParse(await GetValueAsync(key), out var value) ? value : defaultValue;
    }

    public async Task<string> GetMusicFolderAsync()
    {
        return await GetValueAsync("MusicFolderPath") ?? string.Empty;
    }

    /// <summary>
    /// Senza impostazione, la cartella Processed sotto i dati locali dell'applicazione
    /// </summary>
    public async Task<string> GetProcessedFolderAsync()
    {
        var folder = await GetValueAsync("ProcessedFolderPath");
        return string.IsNullOrWhiteSpace(folder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToSing", "Processed")
            : folder;
    }

    /// <summary>
    /// Scrive il valore, creando la riga se la chiave non esiste ancora
    /// </summary>
    public async Task SetValueAsync<T>(string key, T value) where T : notnull
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var setting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == key);
        if (setting == null)
        {
            setting = new AppSettings { Key = key, ValueType = typeof(T).FullName ?? typeof(T).Name };
            db.AppSettings.Add(setting);
        }

        setting.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        await db.SaveChangesAsync();
    }

    private async Task<string?> GetValueAsync(string key)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        var setting = await db.AppSettings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == key);
        return setting?.Value;
    }
}
