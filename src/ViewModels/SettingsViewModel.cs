/*
 * Loads stored settings into bindable properties when the view model is built, and writes them
 * back on save. The constructor starts the load command. Loading reads each value from the
 * settings service and keeps the music folder and scan interval as a baseline. Saving trims and
 * clamps the inputs and stores every key. It then compares the folder and interval with that
 * baseline, and if either differs it updates the baseline and stops and then starts the library
 * watcher. A status message confirms the save.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ToSing.Data.Entities;
using ToSing.Services;

namespace ToSing.ViewModels;

/// <summary>
/// Impostazioni: cartelle, sincronizzazione testi, scansione, coda e analisi pitch
/// </summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IMusicLibraryWatcher _libraryWatcher;
    private readonly ILogger _logger;
    /// <summary>
    /// Baseline of the last loaded or saved folder and interval. Save compares against these to
    /// decide whether the watcher needs a restart.
    /// </summary>
    private string _savedMusicFolder = string.Empty;
    private int _savedScanInterval;

    [ObservableProperty]
    private string _musicFolder = string.Empty;

    [ObservableProperty]
    private string _processedFolder = string.Empty;

    [ObservableProperty]
    private LyricsSyncMethodViewModel? _selectedLyricsSyncMethod;

    /// <summary>
    /// Kept as a decimal. Save truncates it to whole minutes and lifts anything below 1 up to 1, so
    /// 0.5 becomes 1 and 7.9 becomes 7.
    /// </summary>
    [ObservableProperty]
    private decimal _scanIntervalMinutes = 5;

    [ObservableProperty]
    private bool _autoAdvanceQueue = true;

    [ObservableProperty]
    private bool _enablePitchAnalysis;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    /// <summary>
    /// The first entry doubles as the fallback when a stored number matches no option, or when
    /// nothing is selected at save time.
    /// </summary>
    public IReadOnlyList<LyricsSyncMethodViewModel> LyricsSyncMethods { get; } = new[]
    {
        new LyricsSyncMethodViewModel
        {
            Value = LyricsSyncMethod.LrcLib,
            Name = "LRCLIB",
            Description = "Usa i tempi dei testi così come arrivano da LRCLIB"
        },
        new LyricsSyncMethodViewModel
        {
            Value = LyricsSyncMethod.WhisperForceAlign,
            Name = "LRCLIB + VAD",
            Description = "Ricalcola i tempi sulla traccia vocale separata"
        }
    };

    public SettingsViewModel(ISettingsService settingsService, IMusicLibraryWatcher libraryWatcher)
    {
        _settingsService = settingsService;
        _libraryWatcher = libraryWatcher;
        _logger = Log.ForContext<SettingsViewModel>();
        // Execute does not await the async command, so the properties hold their field defaults
        // until the settings service answers.
        LoadCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // One read seeds both the editable field and the baseline that Save compares against.
        _savedMusicFolder = MusicFolder = await _settingsService.GetMusicFolderAsync();
        ProcessedFolder = await _settingsService.GetProcessedFolderAsync();
        // The stored integer is cast straight to the enum. An unknown value finds no entry and
        // falls back to the first option.
        var method = (LyricsSyncMethod)await _settingsService.GetIntAsync("LyricsSyncMethod", 0);
        SelectedLyricsSyncMethod = LyricsSyncMethods.FirstOrDefault(m => m.Value == method) ?? LyricsSyncMethods[0];
        // The interval goes into the baseline first and is then widened into the decimal property.
        _savedScanInterval = await _settingsService.GetIntAsync("ScanIntervalMinutes", 5);
        ScanIntervalMinutes = _savedScanInterval;
        AutoAdvanceQueue = await _settingsService.GetBoolAsync("AutoAdvanceQueue", true);
        EnablePitchAnalysis = await _settingsService.GetBoolAsync("EnablePitchAnalysis", false);
    }

    /// <summary>
    /// Salva; una nuova cartella musicale o un nuovo intervallo riavviano il watcher, che la
    /// scansiona subito
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // The folder is trimmed before it is stored and before it is compared, so adding only
        // surrounding spaces is not treated as a change.
        var musicFolder = MusicFolder.Trim();
        var scanInterval = Math.Max(1, (int)ScanIntervalMinutes);

        await _settingsService.SetValueAsync("MusicFolderPath", musicFolder);
        await _settingsService.SetValueAsync("ProcessedFolderPath", ProcessedFolder.Trim());
        // With no selection, the LrcLib value is stored.
        await _settingsService.SetValueAsync("LyricsSyncMethod", (int)(SelectedLyricsSyncMethod?.Value ?? LyricsSyncMethod.LrcLib));
        await _settingsService.SetValueAsync("ScanIntervalMinutes", scanInterval);
        await _settingsService.SetValueAsync("AutoAdvanceQueue", AutoAdvanceQueue);
        await _settingsService.SetValueAsync("EnablePitchAnalysis", EnablePitchAnalysis);
        _logger.Information("Impostazioni salvate");

        // Sync method, auto-advance and pitch analysis are stored without touching the watcher.
        // Only a new folder or interval restarts it.
        if (musicFolder != _savedMusicFolder || scanInterval != _savedScanInterval)
        {
            // The baseline moves to the new values, so a repeated save with the same input does
            // not restart the watcher again.
            _savedMusicFolder = musicFolder;
            _savedScanInterval = scanInterval;
            // All values are already stored above, so the watcher starts again after the new
            // folder and interval are in the settings service.
            await _libraryWatcher.StopAsync();
            await _libraryWatcher.StartAsync();
        }

        StatusMessage = "Impostazioni salvate";
    }
}
