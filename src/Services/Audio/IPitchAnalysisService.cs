/*
 * Declares the contract for microphone pitch analysis: starting and stopping, choosing the input
 * device, reading the latest pitch values, and an event for analysis results. AudioInputDevice
 * describes one input by index, name and channel count.
 */
namespace ToSing.Services.Audio;

/// <summary>
/// Contract for microphone pitch analysis.
/// </summary>
public interface IPitchAnalysisService
{
    event EventHandler<PitchAnalyzedEventArgs>? PitchAnalyzed;

    bool IsRunning { get; }
    float CurrentPitch { get; }
    string CurrentNote { get; }
    int CentsOffset { get; }
    int Score { get; }
    int InputLevel { get; }

    IReadOnlyList<AudioInputDevice> GetInputDevices();
    Task SetInputDeviceAsync(int deviceIndex);
    Task StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync();
}

public class AudioInputDevice
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Channels { get; set; }
}
