/*
 * Holds the library list shown to the user. It reads every track from the database into an
 * in-memory list and rebuilds the visible collection from that list whenever the search text, the
 * karaoke filter or the sort choice changes. Watcher and processing events are posted to the UI
 * thread and folded into reloads, so a burst of events during a load causes one extra load rather
 * than many. The commands pass a track's id to the queue or processing services, or flip its
 * favourite flag in the database.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Serilog;
using ToSing.Data;
using ToSing.Services;
using ToSing.Services.Audio;

namespace ToSing.ViewModels;

/// <summary>
/// Libreria: elenco dei brani con ricerca, filtro KARAOKE e ordinamento
/// </summary>
public partial class LibraryViewModel : ViewModelBase
{
    private readonly IDbContextFactory<ToSingDbContext> _dbContextFactory;
    private readonly IPlaybackQueueService _queueService;
    private readonly ITrackProcessingService _processingService;
    private readonly ILogger _logger;
    /// <summary>
    /// Every track from the last load, unfiltered. ApplyFilter builds Tracks from this list without
    /// going back to the database.
    /// </summary>
    private List<TrackViewModel> _allTracks = new();
    /// <summary>
    /// Set by RequestReload while a load runs. LoadTracksAsync checks it after each pass and loads
    /// again while it is set.
    /// </summary>
    private bool _reloadRequested;

    [ObservableProperty]
    private TrackViewModel? _selectedTrack;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _showOnlyKaraoke;

    /// <summary>
    /// Voce scelta nel ComboBox (un ComboBoxItem: Titolo, Artista, Album, Durata)
    /// </summary>
    [ObservableProperty]
    private object? _sortOption;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _trackCountText = "0 brani";

    public ObservableCollection<TrackViewModel> Tracks { get; } = new();

    public LibraryViewModel(
        IDbContextFactory<ToSingDbContext> dbContextFactory,
        IPlaybackQueueService queueService,
        ITrackProcessingService processingService,
        IMusicLibraryWatcher libraryWatcher)
    {
        _dbContextFactory = dbContextFactory;
        _queueService = queueService;
        _processingService = processingService;
        _logger = Log.ForContext<LibraryViewModel>();

        // Watcher and processing raise their events on background threads.
        libraryWatcher.TrackDiscovered += (_, _) => Dispatcher.UIThread.Post(RequestReload);
        libraryWatcher.TrackRemoved += (_, _) => Dispatcher.UIThread.Post(RequestReload);
        // Only the end of a scan triggers a reload. Intermediate progress reports are ignored.
        libraryWatcher.ScanProgress += (_, e) =>
        {
            if (e.IsComplete)
                Dispatcher.UIThread.Post(RequestReload);
        };
        _processingService.TrackProcessed += (_, _) => Dispatcher.UIThread.Post(RequestReload);
    }

    /// <summary>
    /// Requests that arrive while a load runs (a scan discovers many tracks) make one more load.
    /// </summary>
    private void RequestReload()
    {
        // While a load runs, only the flag is set, and the running load picks it up. For example,
        // ten discoveries arriving during one load lead to a single extra pass, not ten loads.
        if (LoadTracksCommand.IsRunning)
            _reloadRequested = true;
        else
            LoadTracksCommand.Execute(null);
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilter();
    partial void OnShowOnlyKaraokeChanged(bool value) => ApplyFilter();
    partial void OnSortOptionChanged(object? value) => ApplyFilter();

    [RelayCommand]
    private async Task LoadTracksAsync()
    {
        IsLoading = true;
        try
        {
            do
            {
                // Cleared before reading, so a request that arrives during this pass triggers one
                // more pass.
                _reloadRequested = false;
                await using var db = await _dbContextFactory.CreateDbContextAsync();
                // Read without tracking, because the entities are only used to build view models.
                var tracks = await db.Tracks.AsNoTracking().ToListAsync();
                _allTracks = tracks.Select(t => new TrackViewModel(t)).ToList();
                ApplyFilter();
            }
            while (_reloadRequested);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante il caricamento della libreria");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private void ApplyFilter()
    {
        IEnumerable<TrackViewModel> query = _allTracks;

        // A blank or whitespace-only search shows everything. Otherwise the trimmed text is
        // matched case-insensitively against title, artist or album, and a missing album never
        // matches.
        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            var search = SearchQuery.Trim();
            query = query.Where(t =>
                t.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                t.Artist.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                (t.Album?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        if (ShowOnlyKaraoke)
            query = query.Where(t => t.IsKaraoke);

        // The sort key is the text of the chosen ComboBox item. No selection, or any other text,
        // sorts by title. For example, an item whose content is "Durata" sorts by duration,
        // shortest first.
        query = ((SortOption as ContentControl)?.Content as string) switch
        {
            "Artista" => query.OrderBy(t => t.Artist, StringComparer.CurrentCultureIgnoreCase),
            "Album" => query.OrderBy(t => t.Album ?? string.Empty, StringComparer.CurrentCultureIgnoreCase),
            "Durata" => query.OrderBy(t => t.DurationMs),
            _ => query.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase)
        };

        // Cleared and refilled in full on every change instead of being updated in place.
        Tracks.Clear();
        foreach (var track in query)
            Tracks.Add(track);

        // One match gives "1 brano". Zero or three matches give "0 brani" or "3 brani".
        TrackCountText = Tracks.Count == 1 ? "1 brano" : $"{Tracks.Count} brani";
    }

    [RelayCommand]
    private async Task ToggleFavoriteAsync(TrackViewModel track)
    {
        await using var db = await _dbContextFactory.CreateDbContextAsync();
        // Reads the stored row, so the flip is based on the database value rather than the view
        // model's copy. A track deleted in the meantime is skipped.
        var entity = await db.Tracks.FindAsync(track.Id);
        if (entity == null)
            return;

        entity.IsFavorite = !entity.IsFavorite;
        await db.SaveChangesAsync();
        // The view model is updated only after the save has succeeded.
        track.IsFavorite = entity.IsFavorite;
    }

    /// <summary>
    /// Accoda il brano e lo avvia subito
    /// </summary>
    [RelayCommand]
    private async Task PlayNowAsync(TrackViewModel track)
    {
        await _queueService.AddToQueueAsync(track.Id);
        // Plays position Queue.Count - 1, where the track just added is expected to be. For
        // example, a queue of 4 grows to 5, and position 4 is played.
        await _queueService.PlayFromQueueAsync(_queueService.Queue.Count - 1);
    }

    [RelayCommand]
    private Task AddToQueueAsync(TrackViewModel track) => _queueService.AddToQueueAsync(track.Id);

    [RelayCommand]
    private Task ReprocessLyricsAsync(TrackViewModel track) => _processingService.ReprocessLyricsAsync(track.Id);
}
