using Avalonia.Headless.XUnit;
using Microsoft.EntityFrameworkCore;
using ToSing.Data;
using ToSing.Data.Entities;
using ToSing.Services;
using ToSing.ViewModels;

namespace ToSing.Tests;

public class SettingsTests
{
    [AvaloniaFact]
    public async Task Settings_screen_saves_what_the_code_reads_and_a_new_music_folder_is_scanned()
    {
        using var host = new TestHost();
        host.WriteWav("a.wav", 1, Array.Empty<(double, double)>(), "Uno", "X");
        var watcher = host.Get<IMusicLibraryWatcher>();
        await watcher.StartAsync();
        var settings = host.Get<SettingsViewModel>();
        await settings.LoadCommand.ExecuteAsync(null);
        Assert.Equal(("", LyricsSyncMethod.LrcLib, 5m, true, false),
            (settings.MusicFolder, settings.SelectedLyricsSyncMethod?.Value, settings.ScanIntervalMinutes,
             settings.AutoAdvanceQueue, settings.EnablePitchAnalysis));

        settings.MusicFolder = host.MusicFolder;
        settings.SelectedLyricsSyncMethod = settings.LyricsSyncMethods.Single(m => m.Value == LyricsSyncMethod.WhisperForceAlign);
        settings.ScanIntervalMinutes = 9;
        settings.AutoAdvanceQueue = false;
        settings.EnablePitchAnalysis = true;
        await settings.SaveCommand.ExecuteAsync(null);

        var factory = host.Get<IDbContextFactory<ToSingDbContext>>();
        await TestHost.WaitFor(() => factory.CreateDbContext().Tracks.Any());
        var service = host.Settings;
        Assert.Equal((host.MusicFolder, 1, 9, false, true),
            (await service.GetMusicFolderAsync(), await service.GetIntAsync("LyricsSyncMethod", 0),
             await service.GetIntAsync("ScanIntervalMinutes", 5), await service.GetBoolAsync("AutoAdvanceQueue", true),
             await service.GetBoolAsync("EnablePitchAnalysis", false)));
        await watcher.StopAsync();
    }

    [Fact]
    public async Task Missing_or_empty_settings_fall_back_to_defaults()
    {
        using var host = new TestHost();
        var settings = host.Settings;
        Assert.Equal(30, await settings.GetIntAsync("ProcessingIdleSeconds", 30));
        Assert.Equal(80, await settings.GetIntAsync("MasterVolume", 0));
        await settings.SetValueAsync("ProcessedFolderPath", "");
        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToSing", "Processed"),
            await settings.GetProcessedFolderAsync());
    }
}
