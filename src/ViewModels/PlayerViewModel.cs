/*
 * Drives the player panel. It reflects the current queue track, the playback position and the
 * playback state reported by the player and queue services. It keeps the lyric line that matches
 * the position highlighted, and it turns user actions into calls on the player, the queue and the
 * pitch analyser. Every service event is posted to the UI thread before properties change. Volumes
 * are read from settings once at start-up, and each later change is saved. The progress value
 * doubles as a seek control; a flag stops position updates from seeking back into the player.
 * Pitch analysis starts with playback only when its setting is on.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using ToSing.Data.Entities;
using ToSing.Services;
using ToSing.Services.Audio;

namespace ToSing.ViewModels;

/// <summary>
/// Lettore: brano corrente, testi che scorrono, comandi e volumi
/// </summary>
public partial class PlayerViewModel : ViewModelBase
{
    private readonly IAudioPlayerService _playerService;
    private readonly IPlaybackQueueService _queueService;
    private readonly ISettingsService _settingsService;
    private readonly IPitchAnalysisService _pitchAnalysisService;
    private readonly ILogger _logger;

    /// <summary>
    /// Set while the position updates the progress, so that only the user's moves seek.
    /// </summary>
    private bool _isUpdatingPosition;
    /// <summary>
    /// False until LoadVolumes finishes, whether or not the read succeeded. Until then, changes
    /// reach the player but are not saved, so applying the stored values does not write them
    /// straight back.
    /// </summary>
    private bool _volumesLoaded;
    /// <summary>
    /// The last duration reported, used to turn a progress percentage into a seek time. A value of
    /// zero or less disables seeking.
    /// </summary>
    private TimeSpan _duration;

    [ObservableProperty]
    private string _currentTitle = "Nessun brano";

    [ObservableProperty]
    private string _currentArtist = string.Empty;

    [ObservableProperty]
    private string? _coverArtBase64;

    [ObservableProperty]
    private bool _hasLyrics;

    /// <summary>
    /// Avanzamento da 0 a 100; impostato dall'utente sposta la riproduzione
    /// </summary>
    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _currentTimeText = FormatTime(TimeSpan.Zero);

    [ObservableProperty]
    private string _totalTimeText = FormatTime(TimeSpan.Zero);

    [ObservableProperty]
    private bool _isPlaying;

    /// <summary>
    /// Used until the stored values are read. The same 80 and 30 are the fallbacks passed to the
    /// settings reads.
    /// </summary>
    [ObservableProperty]
    private double _volume = 80;

    [ObservableProperty]
    private double _vocalsVolume = 30;

    [ObservableProperty]
    private bool _hasSeparatedVocals;

    /// <summary>
    /// Voce originale udibile sotto la strumentale
    /// </summary>
    [ObservableProperty]
    private bool _isOriginalVocalsEnabled = true;

    [ObservableProperty]
    private int _currentLyricIndex = -1;

    [ObservableProperty]
    private bool _isMicrophoneActive;

    /// <summary>
    /// Livello d'ingresso del microfono (0-100)
    /// </summary>
    [ObservableProperty]
    private double _microphoneVolume;

    public ObservableCollection<LyricLineViewModel> LyricLines { get; } = new();

    public PlayerViewModel(
        IAudioPlayerService playerService,
        IPlaybackQueueService queueService,
        ISettingsService settingsService,
        IPitchAnalysisService pitchAnalysisService)
    {
        _playerService = playerService;
        _queueService = queueService;
        _settingsService = settingsService;
        _pitchAnalysisService = pitchAnalysisService;
        _logger = Log.ForContext<PlayerViewModel>();

        // Player and queue events arrive on background threads.
        _playerService.PositionChanged += (_, e) => Dispatcher.UIThread.Post(() => OnPositionChanged(e.Position, e.Duration));
        _playerService.StateChanged += (_, e) => Dispatcher.UIThread.Post(() => OnStateChanged(e.NewState));
        _queueService.CurrentTrackChanged += (_, e) => Dispatcher.UIThread.Post(() => ShowTrack(e.CurrentTrack));
        _pitchAnalysisService.PitchAnalyzed += (_, e) => Dispatcher.UIThread.Post(() => MicrophoneVolume = e.InputLevel);

        LoadVolumes();
    }

    /// <summary>
    /// Fire-and-forget: volumes are saved only once the stored ones have been applied.
    /// </summary>
    private async void LoadVolumes()
    {
        try
        {
            // If the stored value differs from the current one, the assignment runs the change
            // handler below. That pushes the value to the player, but saving is still off at this
            // point.
            Volume = await _settingsService.GetIntAsync("MasterVolume", 80);
            VocalsVolume = await _settingsService.GetIntAsync("VocalsVolume", 30);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Impossibile leggere i volumi salvati");
        }
        // Set even after a failed read, so the user's later changes are still saved.
        _volumesLoaded = true;
    }

    partial void OnVolumeChanged(double value)
    {
        // The cast truncates, so 79.9 becomes 79.
        _playerService.MasterVolume = (int)value;
        if (_volumesLoaded)
            _ = _settingsService.SetValueAsync("MasterVolume", (int)value);
    }

    partial void OnVocalsVolumeChanged(double value)
    {
        ApplyVocalsVolume();
        if (_volumesLoaded)
            _ = _settingsService.SetValueAsync("VocalsVolume", (int)value);
    }

    partial void OnIsOriginalVocalsEnabledChanged(bool value) => ApplyVocalsVolume();

    private void ApplyVocalsVolume()
    {
        // Turning the original vocals off mutes the vocal track but keeps the chosen level, so
        // turning them back on restores it. For example, VocalsVolume 30 gives 0 when disabled and
        // 30 when enabled.
        _playerService.VocalsVolume = IsOriginalVocalsEnabled ? (int)VocalsVolume : 0;
    }

    partial void OnProgressPercentChanged(double value)
    {
        // Ignores changes made by OnPositionChanged itself, and any change while the duration is
        // unknown.
        if (_isUpdatingPosition || _duration <= TimeSpan.Zero)
            return;

        // For example, a duration of 200 000 ms at 25 percent seeks to 50 000 ms.
        _ = _playerService.SeekAsync(TimeSpan.FromMilliseconds(_duration.TotalMilliseconds * value / 100));
    }

    private void ShowTrack(Track? track)
    {
        CurrentTitle = track?.Title ?? "Nessun brano";
        CurrentArtist = track?.Artist ?? string.Empty;
        CoverArtBase64 = track?.CoverArt;

        LyricLines.Clear();
        // Lines are shown in LineIndex order. A null track, or one without synced lyrics, leaves
        // the list empty.
        foreach (var line in track?.SyncedLyrics?.Lines.OrderBy(l => l.LineIndex) ?? Enumerable.Empty<LyricLine>())
        {
            LyricLines.Add(new LyricLineViewModel(line.StartTimeMs, line.Text));
        }
        HasLyrics = LyricLines.Count > 0;
        // Reset so that the update below does not compare against, or clear, a line from the
        // previous list.
        CurrentLyricIndex = -1;

        // Shows time zero and the track's stored duration until the player reports a position.
        OnPositionChanged(TimeSpan.Zero, TimeSpan.FromMilliseconds(track?.DurationMs ?? 0));
    }

    private void OnPositionChanged(TimeSpan position, TimeSpan duration)
    {
        _duration = duration;
        // Set around the ProgressPercent assignment, so OnProgressPercentChanged sees it and does
        // not seek.
        _isUpdatingPosition = true;
        // For example, 30 s of 120 s gives 25. An unknown duration gives 0.
        ProgressPercent = duration > TimeSpan.Zero ? position.TotalMilliseconds * 100 / duration.TotalMilliseconds : 0;
        _isUpdatingPosition = false;
        CurrentTimeText = FormatTime(position);
        TotalTimeText = FormatTime(duration);
        UpdateCurrentLyric(position);
    }

    /// <summary>
    /// The current line is the last one that has started; before the first there is none.
    /// </summary>
    private void UpdateCurrentLyric(TimeSpan position)
    {
        var index = -1;
        // Scans from the first line on every update and relies on the lines being in start-time
        // order. For example, starts at 0, 5000 and 9000 ms with a position of 7000 ms give index
        // 1. A position before the first start gives -1.
        while (index + 1 < LyricLines.Count && LyricLines[index + 1].StartTimeMs <= position.TotalMilliseconds)
            index++;

        if (index == CurrentLyricIndex)
            return;

        // The bounds check covers an index left over from a list that has since been replaced.
        if (CurrentLyricIndex >= 0 && CurrentLyricIndex < LyricLines.Count)
            LyricLines[CurrentLyricIndex].IsCurrent = false;
        if (index >= 0)
            LyricLines[index].IsCurrent = true;
        CurrentLyricIndex = index;
    }

    private async void OnStateChanged(PlaybackState state)
    {
        IsPlaying = state == PlaybackState.Playing;
        // Read again on every state change, so it follows the track the player currently has
        // loaded.
        HasSeparatedVocals = _playerService.HasVocals;

        try
        {
            // The setting is read each time playback starts, so a change applies at the next
            // start. Pausing leaves analysis running; only Stopped or Error ends it.
            if (state == PlaybackState.Playing && await _settingsService.GetBoolAsync("EnablePitchAnalysis", false))
                await _pitchAnalysisService.StartAsync();
            else if (state is PlaybackState.Stopped or PlaybackState.Error)
                await _pitchAnalysisService.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore analisi pitch");
        }
        // Reflects the analyser's state after the call, including after a failed start or stop.
        IsMicrophoneActive = _pitchAnalysisService.IsRunning;
    }

    /// <summary>
    /// Pausa o ripresa; da fermo riparte il brano corrente della coda
    /// </summary>
    [RelayCommand]
    private async Task PlayPauseAsync()
    {
        switch (_playerService.State)
        {
            case PlaybackState.Playing:
                await _playerService.PauseAsync();
                break;
            case PlaybackState.Paused:
                await _playerService.PlayAsync();
                break;
            // From Stopped or any other state, restarts the queue's current track at its queue
            // position. With no current track, nothing happens.
            default:
                if (_queueService.CurrentTrack != null)
                    await _queueService.PlayFromQueueAsync(_queueService.CurrentIndex);
                break;
        }
    }

    [RelayCommand]
    private Task PreviousAsync() => _queueService.PreviousAsync();

    [RelayCommand]
    private Task NextAsync() => _queueService.NextAsync();

    [RelayCommand]
    private void ToggleOriginalVocals() => IsOriginalVocalsEnabled = !IsOriginalVocalsEnabled;
}
