namespace ToSing.Services;

/// <summary>
/// Tiene la libreria allineata con la cartella musicale
/// </summary>
public interface IMusicLibraryWatcher
{
    event EventHandler<TrackDiscoveredEventArgs>? TrackDiscovered;
    event EventHandler<TrackRemovedEventArgs>? TrackRemoved;
    event EventHandler<ScanProgressEventArgs>? ScanProgress;

    bool IsRunning { get; }

    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
    Task ScanNowAsync(CancellationToken cancellationToken = default);
}
