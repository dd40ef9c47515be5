/*
 * Starts the desktop app. It builds one service provider whose database lives in the user's local
 * application data folder, and it sets the main window's data context from that provider. It then
 * loads the library, the saved queue and the folder watcher without waiting for them.
 * CreateServices registers every service and view model as a singleton, so the window, the startup
 * steps and the exit handler all share the same instances. It also creates the database before it
 * returns. On exit the watcher is stopped before the provider is disposed, and disposing the
 * provider disposes the singletons it created.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using ToSing.Data;
using ToSing.Services;
using ToSing.Services.Audio;
using ToSing.Services.Lyrics;
using ToSing.Services.Processing;
using ToSing.ViewModels;
using ToSing.Views;

namespace ToSing;

public partial class App : Application
{
    /// <summary>
    /// Kept for the exit handler, which disposes it. It stays null unless the desktop lifetime is
    /// used.
    /// </summary>
    private ServiceProvider? _services;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime is handled. Under any other lifetime no services are
        // built and no window is shown.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToSing");
            _services = CreateServices(dataFolder);

            var mainViewModel = _services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow { DataContext = mainViewModel };

            var watcher = _services.GetRequiredService<IMusicLibraryWatcher>();
            desktop.Exit += (_, _) =>
            {
                // Blocks until the watcher has stopped, so it is no longer running when the
                // provider disposes the services on the next line.
                watcher.StopAsync().Wait();
                _services.Dispose();
            };

            // Not awaited: the window appears at once while loading goes on. StartAsync logs its
            // own failures instead of throwing them.
            _ = StartAsync(_services);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Registra i servizi e crea il database (con le impostazioni iniziali) nella cartella dati
    /// </summary>
    public static ServiceProvider CreateServices(string dataFolder, Action<IServiceCollection>? configure = null)
    {
        Directory.CreateDirectory(dataFolder);
        var services = new ServiceCollection();
        // Consumers get short-lived contexts from this factory instead of sharing one context.
        services.AddDbContextFactory<ToSingDbContext>(options =>
            options.UseSqlite($"Data Source={Path.Combine(dataFolder, "tosing.db")}"));

        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IAudioPlayerService, AudioPlayerService>();
        services.AddSingleton<IPlaybackQueueService, PlaybackQueueService>();
        services.AddSingleton<IPitchAnalysisService, PitchAnalysisService>();
        services.AddSingleton<IAudioSeparationService, StereoSeparationService>();
        services.AddSingleton<HttpClient>();
        services.AddSingleton<ILyricsSearchService, LyricsSearchService>();
        services.AddSingleton<IForcedAlignmentService, VadAlignmentService>();
        services.AddSingleton<ITrackProcessingService, TrackProcessingService>();
        services.AddSingleton<IMusicLibraryWatcher, MusicLibraryWatcher>();

        services.AddSingleton<LibraryViewModel>();
        services.AddSingleton<QueueViewModel>();
        services.AddSingleton<PlayerViewModel>();
        services.AddSingleton<SettingsViewModel>();
        services.AddSingleton<MainWindowViewModel>();
        // Runs after the default registrations, so a caller can add to them or replace them. With
        // this container the last registration for a service type is the one resolved.
        configure?.Invoke(services);

        var provider = services.BuildServiceProvider();
        // EnsureCreated builds the schema only when the database does not exist. An existing
        // database is left unchanged even if the model has changed.
        using var db = provider.GetRequiredService<IDbContextFactory<ToSingDbContext>>().CreateDbContext();
        db.Database.EnsureCreated();
        return provider;
    }

    /// <summary>
    /// Carica libreria e coda salvata, poi avvia il watcher della cartella musicale
    /// </summary>
    private static async Task StartAsync(IServiceProvider services)
    {
        try
        {
            // The steps run one after another. An exception in any step skips the steps after it
            // and is only logged.
            await services.GetRequiredService<LibraryViewModel>().LoadTracksCommand.ExecuteAsync(null);
            await services.GetRequiredService<IPlaybackQueueService>().LoadQueueAsync();
            await services.GetRequiredService<IMusicLibraryWatcher>().StartAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Errore durante l'avvio");
        }
    }
}
