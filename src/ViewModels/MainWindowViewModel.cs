/*
 * Coordinates the main window by swapping the content view on the navigation index, tracking
 * whether the player and the karaoke side panels are shown, and copying track-processing progress
 * into bindable properties. Service events can arrive off the UI thread, so each handler reposts
 * its work through the dispatcher before touching properties. It also pauses background processing
 * around playback. When playback starts, processing is paused. When playback stops or pauses, a
 * one-shot idle timer resumes it after a set number of seconds, unless the user paused it by hand
 * with the toggle command.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ToSing.Services;
using ToSing.Services.Audio;
using ToSing.Views;

namespace ToSing.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly IPlaybackQueueService _queueService;
    private readonly IAudioPlayerService _playerService;
    private readonly ITrackProcessingService _processingService;
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Stays null until the settings read in InitializeIdleTimer completes, which is why every
    /// other use goes through the null-conditional operator.
    /// </summary>
    private Timer? _idleTimer;
    private bool _isUserActive;
    /// <summary>
    /// Set only by ToggleProcessingPause; while true, neither playback changes nor the idle timer
    /// pause or resume processing.
    /// </summary>
    private bool _wasManuallyPaused;
    /// <summary>
    /// Holds the default of 30 seconds until the "ProcessingIdleSeconds" setting is read.
    /// </summary>
    private int _idleIntervalSeconds = 30;
    
    [ObservableProperty]
    private ViewModelBase _currentView;
    
    [ObservableProperty]
    private int _selectedNavigationIndex;
    
    [ObservableProperty]
    private bool _isPlayerVisible;
    
    [ObservableProperty]
    private bool _isProcessing;
    
    [ObservableProperty]
    private bool _isProcessingPaused;
    
    [ObservableProperty]
    private int _pendingTracksCount;
    
    [ObservableProperty]
    private string _currentProcessingTrack = string.Empty;
    
    [ObservableProperty]
    private string _currentProcessingStage = string.Empty;
    
    [ObservableProperty]
    private bool _isExpandedKaraokeMode;
    
    [ObservableProperty]
    private bool _isLeftPanelOpen;
    
    [ObservableProperty]
    private bool _isRightPanelOpen;
    
    [ObservableProperty]
    private double _leftPanelWidth = 350;
    
    [ObservableProperty]
    private double _rightPanelWidth = 350;
    
    public LibraryViewModel LibraryViewModel { get; }
    public PlayerViewModel PlayerViewModel { get; }
    public QueueViewModel QueueViewModel { get; }
    public SettingsViewModel SettingsViewModel { get; }

    public MainWindowViewModel(
        LibraryViewModel libraryViewModel,
        PlayerViewModel playerViewModel,
        QueueViewModel queueViewModel,
        SettingsViewModel settingsViewModel,
        IPlaybackQueueService queueService,
        IAudioPlayerService playerService,
        ITrackProcessingService processingService,
        ISettingsService settingsService)
    {
        LibraryViewModel = libraryViewModel;
        PlayerViewModel = playerViewModel;
        QueueViewModel = queueViewModel;
        SettingsViewModel = settingsViewModel;
        _queueService = queueService;
        _playerService = playerService;
        _processingService = processingService;
        _settingsService = settingsService;
        
        // Assigns the backing fields directly, so no change notification or
        // OnSelectedNavigationIndexChanged runs during construction.
        _currentView = LibraryViewModel;
        _selectedNavigationIndex = 0;
        
        
        _queueService.CurrentTrackChanged += OnCurrentTrackChanged;
        _playerService.StateChanged += OnPlayerStateChanged;
        _processingService.ProcessingProgress += OnProcessingProgress;
        _processingService.PauseStateChanged += OnPauseStateChanged;
        
        // Seeds the properties from the service's current state, because the subscribed events
        // only report later changes.
        IsProcessing = _processingService.IsProcessing;
        IsProcessingPaused = _processingService.IsPaused;
        PendingTracksCount = _processingService.PendingCount;

        InitializeIdleTimer();
    }

    /// <summary>
    /// Being async void, this returns to the constructor at the await, and the constructor cannot
    /// catch any exception from the settings read; player events handled before the timer exists
    /// find it null.
    /// </summary>
    private async void InitializeIdleTimer()
    {
        _idleIntervalSeconds = await _settingsService.GetIntAsync("ProcessingIdleSeconds", 30);
        // The setting is in seconds and the timer takes milliseconds, so 30 becomes 30000; with
        // AutoReset off it fires once per Start.
        _idleTimer = new Timer(_idleIntervalSeconds * 1000);
        _idleTimer.Elapsed += OnIdleTimerElapsed;
        _idleTimer.AutoReset = false;
            
        // The countdown begins here only if nothing is playing when the timer is created.
        if (_playerService.State != PlaybackState.Playing)
        {
            _idleTimer.Start();
        }
    }
        
    /// <summary>
    /// Elapsed runs on a thread-pool thread, so the check is posted to the UI thread, and the
    /// conditions are read when the timer fires rather than when it was started.
    /// </summary>
    private void OnIdleTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_wasManuallyPaused && _processingService.IsPaused && !_isUserActive)
            {
                _processingService.Resume();
            }
        });
    }
        
    /// <summary>
    /// Called when playback enters Playing; it pauses processing only if the pause was not already
    /// set by the user.
    /// </summary>
    private void NotifyUserActivity()
    {
        _isUserActive = true;
        if (!_processingService.IsPaused && !_wasManuallyPaused)
        {
            _processingService.Pause();
        }
        // Stopping cancels any pending countdown so processing is not resumed during playback.
        _idleTimer?.Stop();
    }
        
    private void NotifyUserIdle()
    {
        _isUserActive = false;
        if (_processingService.IsPaused && !_wasManuallyPaused)
        {
            // Stop followed by Start restarts the countdown from the full interval, and this
            // happens only for an automatic pause.
            _idleTimer?.Stop();
            _idleTimer?.Start();
        }
    }

    partial void OnSelectedNavigationIndexChanged(int value)
    {
        // Any index outside 0 to 2 falls back to the library view.
        CurrentView = value switch
        {
            0 => LibraryViewModel,
            1 => QueueViewModel,
            2 => SettingsViewModel,
            _ => LibraryViewModel
        };
    }

    [RelayCommand]
    private void NavigateToLibrary()
    {
        SelectedNavigationIndex = 0;
    }

    [RelayCommand]
    private void NavigateToQueue()
    {
        SelectedNavigationIndex = 1;
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        SelectedNavigationIndex = 2;
    }

    [RelayCommand]
    private void OpenFullscreenPlayer()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Each call opens a new window bound to this same view model, so every open window
            // reflects the same state.
            var window = new KaraokeWindow()
            {
                DataContext = this
            };
            window.Show();
        }
    }
    
    [RelayCommand]
    private void ExpandKaraoke()
    {
        IsExpandedKaraokeMode = true;
    }

    [RelayCommand]
    private void CollapseKaraoke()
    {
        IsExpandedKaraokeMode = false;
        // Collapsing also closes both side panels, so they are closed the next time expanded mode
        // is entered.
        IsLeftPanelOpen = false;
        IsRightPanelOpen = false;
    }
    
    [RelayCommand]
    private void OpenLeftPanel()
    {
        IsLeftPanelOpen = true;
    }

    [RelayCommand]
    private void CloseLeftPanel()
    {
        IsLeftPanelOpen = false;
    }
    
    [RelayCommand]
    private void OpenRightPanel()
    {
        IsRightPanelOpen = true;
    }

    [RelayCommand]
    private void CloseRightPanel()
    {
        IsRightPanelOpen = false;
    }

    private void OnCurrentTrackChanged(object? sender, CurrentTrackChangedEventArgs e)
    {
        // A null current track means the queue is empty, so the player is hidden and expanded mode
        // is left as it was. Auto-advance raises this on a background thread.
        Dispatcher.UIThread.Post(() =>
        {
            IsPlayerVisible = (e.CurrentTrack != null);
            if (e.CurrentTrack != null)
            {
                IsExpandedKaraokeMode = true;
            }
        });
    }

    private void OnPlayerStateChanged(object? sender, PlaybackStateChangedEventArgs e)
    {
        // The player raises state changes on its own threads.
        Dispatcher.UIThread.Post(() => OnPlayerStateChangedOnUiThread(e));
    }

    private void OnPlayerStateChangedOnUiThread(PlaybackStateChangedEventArgs e)
    {
        // Visibility follows the queue's current track rather than the playback state, so a
        // stopped player stays shown while a track is current.
        IsPlayerVisible = (_queueService.CurrentTrack != null);
        
        if (e.NewState == PlaybackState.Playing)
        {
            NotifyUserActivity();
        }
        else if (e.NewState == PlaybackState.Stopped || e.NewState == PlaybackState.Paused)
        {
            // Other playback states leave the pause state and the timer as they are.
            NotifyUserIdle();
        }
    }
    
    private void OnProcessingProgress(object? sender, ProcessingProgressEventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // Every stage except Completed and Error counts as processing, including Queued.
            IsProcessing = e.Stage != ProcessingStage.Completed && e.Stage != ProcessingStage.Error;
            // The pending count is read back from the service, because the event does not carry
            // it.
            PendingTracksCount = _processingService.PendingCount;
            CurrentProcessingTrack = e.TrackTitle;

            // Maps the stage to an Italian status label, and any unlisted stage gives an empty
            // string.
            CurrentProcessingStage = e.Stage switch
            {
                ProcessingStage.Queued => "In coda...",
                ProcessingStage.SeparatingTracks => "Separazione tracce...",
                ProcessingStage.SearchingLyrics => "Ricerca testi...",
                ProcessingStage.SyncingLyrics => "Sincronizzazione testi...",
                ProcessingStage.Completed => "Completato",
                ProcessingStage.Error => "Errore",
                _ => ""
            };
        });
    }
    
    private void OnPauseStateChanged(object? sender, bool isPaused)
    {
        Dispatcher.UIThread.Post(() =>
        {
            IsProcessingPaused = isPaused;
        });
    }
    
    [RelayCommand]
    private void ToggleProcessingPause()
    {
        // Resuming clears the manual flag so automatic pausing applies again, but the idle timer
        // is not restarted here.
        if (_processingService.IsPaused)
        {
            _processingService.Resume();
            _wasManuallyPaused = false;
        }
        else
        {
            _processingService.Pause();
            _wasManuallyPaused = true;
            // Stops any countdown so a manual pause is not followed by a scheduled resume attempt.
            _idleTimer?.Stop();
        }
    }
}
