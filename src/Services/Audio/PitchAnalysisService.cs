/*
 * Listens to a microphone and turns each captured buffer into a sung note, a cents deviation and a
 * 0–100 accuracy score. NAudio is reached only through reflection: StartAsync builds a WaveInEvent
 * for 44.1 kHz 16-bit mono audio in 50 ms buffers and hooks its DataAvailable event, whose handler
 * unpacks each buffer and passes it to OnDataAvailable. That method measures loudness, runs an
 * autocorrelation pitch detector, converts the frequency to a note name and raises PitchAnalyzed,
 * and the latest results stay in fields that the public properties read. StopAsync and Dispose
 * release the capture object.
 */
using Serilog;

namespace ToSing.Services.Audio;

/// <summary>
/// Windows-only microphone pitch analysis service using NAudio
/// </summary>
public class PitchAnalysisService : IPitchAnalysisService, IDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Checked once at construction; on other systems, listing devices and starting capture log a
    /// warning and return at once.
    /// </summary>
    private readonly bool _isWindows;

    // Audio input
    private object? _waveIn; // NAudio.Wave.WaveInEvent (Windows only)
    private bool _isRunning;
    private bool _disposed;

    // Analysis state
    private float _currentPitch;
    private string _currentNote = "-";
    private int _centsOffset;
    private int _score;
    private int _inputLevel;

    // Note names for frequency conversion
    private static readonly string[] NoteNames = {
        "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"
    };

    public event EventHandler<PitchAnalyzedEventArgs>? PitchAnalyzed;

    public bool IsRunning => _isRunning;
    public float CurrentPitch => _currentPitch;
    public string CurrentNote => _currentNote;
    public int CentsOffset => _centsOffset;
    public int Score => _score;
    public int InputLevel => _inputLevel;

    public PitchAnalysisService()
    {
        _logger = Log.ForContext<PitchAnalysisService>();
        _isWindows = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
            System.Runtime.InteropServices.OSPlatform.Windows);
    }

    /// <summary>
    /// Enumerates devices through NAudio's static DeviceCount and GetCapabilities(i), so list
    /// indexes match device numbers. A device with no readable name becomes "Device i", and missing
    /// channel info defaults to 1. If NAudio can't be loaded the list is empty, and a reflection
    /// error is logged and returns whatever was collected before it.
    /// </summary>
    public IReadOnlyList<AudioInputDevice> GetInputDevices()
    {
        var devices = new List<AudioInputDevice>();

        if (!_isWindows)
        {
            _logger.Warning("Analisi pitch non disponibile su questo sistema operativo");
            return devices;
        }

        try
        {
            // Use reflection to avoid compile-time dependency on Windows-specific NAudio
            var waveInEventType = Type.GetType("NAudio.Wave.WaveInEvent, NAudio");
            if (waveInEventType != null)
            {
                var deviceCountProperty = waveInEventType.GetProperty("DeviceCount");
                var getCapabilitiesMethod = waveInEventType.GetMethod("GetCapabilities");

                if (deviceCountProperty != null && getCapabilitiesMethod != null)
                {
                    var count = (int)deviceCountProperty.GetValue(null)!;
                    for (int i = 0; i < count; i++)
                    {
                        var capabilities = getCapabilitiesMethod.Invoke(null, new object[] { i });
                        if (capabilities != null)
                        {
                            var productNameProperty = capabilities.GetType().GetProperty("ProductName");
                            var channelsProperty = capabilities.GetType().GetProperty("Channels");

                            devices.Add(new AudioInputDevice
                            {
                                Index = i,
                                Name = productNameProperty?.GetValue(capabilities)?.ToString() ?? $"Device {i}",
                                Channels = (int?)channelsProperty?.GetValue(capabilities) ?? 1
                            });
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore durante l'enumerazione dei dispositivi audio");
        }

        return devices;
    }

    /// <summary>
    /// Only logs the chosen index and completes synchronously.
    /// </summary>
    public Task SetInputDeviceAsync(int deviceIndex)
    {
        _logger.Information("Device selezionato: {Index}", deviceIndex);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns at once when already running, so a second call doesn't open a second capture. The
    /// work is synchronous and the token is not read. Failures are logged, not thrown, so a caller
    /// checks IsRunning to learn whether capture began.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_isRunning)
        {
            return Task.CompletedTask;
        }

        if (!_isWindows)
        {
            _logger.Warning("Analisi pitch non disponibile su questo sistema operativo");
            return Task.CompletedTask;
        }

        try
        {
            var waveInEventType = Type.GetType("NAudio.Wave.WaveInEvent, NAudio");
            var waveFormatType = Type.GetType("NAudio.Wave.WaveFormat, NAudio");

            if (waveInEventType != null && waveFormatType != null)
            {
                _waveIn = Activator.CreateInstance(waveInEventType);

                if (_waveIn != null)
                {
                    // Configure audio format
                    var format = Activator.CreateInstance(waveFormatType, 44100, 16, 1);
                    // The format is 44.1 kHz, 16-bit and mono, the layout CalculateInputLevel and
                    // DetectPitch read as two bytes per sample; a 50 ms buffer nominally holds
                    // 2205 samples, or 4410 bytes.
                    waveInEventType.GetProperty("WaveFormat")?.SetValue(_waveIn, format);
                    waveInEventType.GetProperty("BufferMilliseconds")?.SetValue(_waveIn, 50);

                    // Each captured buffer reaches OnDataAvailable through the DataAvailable event.
                    var dataAvailableEvent = waveInEventType.GetEvent("DataAvailable");
                    if (dataAvailableEvent?.EventHandlerType != null)
                    {
                        // CreateDelegate binds the private (object?, EventArgs) method to the
                        // event's own handler type, which accepts it because the event's argument
                        // type derives from EventArgs.
                        var handlerMethod = typeof(PitchAnalysisService).GetMethod(nameof(OnWaveInDataAvailable),
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
                        dataAvailableEvent.AddEventHandler(_waveIn,
                            Delegate.CreateDelegate(dataAvailableEvent.EventHandlerType, this, handlerMethod));
                    }

                    // Start recording
                    waveInEventType.GetMethod("StartRecording")?.Invoke(_waveIn, null);
                    // The flag is set only after StartRecording returned, so a failure leaves the
                    // service stopped.
                    _isRunning = true;
                    _logger.Information("Analisi pitch avviata");
                }
            }
        }
        catch (Exception ex)
        {
            // The capture that failed to start is released, so a retry does not leak it.
            (_waveIn as IDisposable)?.Dispose();
            _waveIn = null;
            _logger.Error(ex, "Errore avvio analisi pitch");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing unless running; it clears the capture field so that a later StartAsync builds a
    /// new capture.
    /// </summary>
    public Task StopAsync()
    {
        if (!_isRunning)
        {
            return Task.CompletedTask;
        }

        try
        {
            if (_waveIn != null)
            {
                _waveIn.GetType().GetMethod("StopRecording")?.Invoke(_waveIn, null);
                (_waveIn as IDisposable)?.Dispose();
                _waveIn = null;
            }

            _isRunning = false;
            _logger.Information("Analisi pitch fermata");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Errore stop analisi pitch");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads NAudio's WaveInEventArgs (Buffer, BytesRecorded) by reflection, like the rest of the
    /// capture code.
    /// </summary>
    private void OnWaveInDataAvailable(object? sender, EventArgs e)
    {
        // The buffer can be longer than the captured data, so BytesRecorded is passed along and
        // later steps read only that many bytes.
        var argsType = e.GetType();
        if (argsType.GetProperty("Buffer")?.GetValue(e) is byte[] buffer &&
            argsType.GetProperty("BytesRecorded")?.GetValue(e) is int bytesRecorded)
        {
            OnDataAvailable(buffer, bytesRecorded);
        }
    }

    private void OnDataAvailable(byte[] buffer, int bytesRecorded)
    {
        // Calculate input level (0-100)
        _inputLevel = CalculateInputLevel(buffer, bytesRecorded);

        // Level 5 is about -57 dBFS ((-57 + 60) × 100 / 60 = 5). Quieter frames clear pitch, note
        // and cents but keep the last score and raise no event.
        if (_inputLevel < 5)
        {
            // Too quiet - not singing
            _currentPitch = 0;
            _currentNote = "-";
            _centsOffset = 0;
            return;
        }

        // Perform pitch detection
        float detectedPitch = DetectPitch(buffer, bytesRecorded);

        // When DetectPitch returns zero, meaning no clear period, all previous results stay in
        // place and no event is raised.
        if (detectedPitch > 0)
        {
            // Cents always lie within ±50, so the score runs from 100 at exact pitch down to 0 at
            // a quarter-tone off: 450 Hz reads as A4 +39 cents and scores 100 − 78 = 22.
            _currentPitch = detectedPitch;
            (_currentNote, _centsOffset) = FrequencyToNote(detectedPitch);

            // Calculate score based on pitch accuracy (simplified)
            _score = Math.Max(0, 100 - Math.Abs(_centsOffset) * 2);

            // Raise event
            PitchAnalyzed?.Invoke(this, new PitchAnalyzedEventArgs(
                _currentPitch, _currentNote, _centsOffset, _score, _inputLevel));
        }
    }

    /// <summary>
    /// Takes the root mean square of the 16-bit samples as a fraction of full scale, converts it to
    /// decibels and maps -60..0 dB linearly onto 0..100. For example, an RMS of 3276.8 is 0.1 of
    /// full scale, which is -20 dB and gives 40 × 100 / 60 = 66.
    /// </summary>
    private int CalculateInputLevel(byte[] buffer, int bytesRecorded)
    {
        // Calculate RMS and convert to dB
        double sum = 0;
        for (int i = 0; i < bytesRecorded; i += 2)
        {
            short sample = BitConverter.ToInt16(buffer, i);
            sum += sample * sample;
        }

        double rms = Math.Sqrt(sum / (bytesRecorded / 2));
        // Pure silence gives log10(0), negative infinity, which the clamp below turns into level
        // 0.
        double db = 20 * Math.Log10(rms / 32768.0);

        // Normalize to 0-100 scale (-60dB to 0dB mapped to 0-100)
        int level = (int)Math.Clamp((db + 60) * 100 / 60, 0, 100);

        return level;
    }

    private float DetectPitch(byte[] buffer, int bytesRecorded)
    {
        // Convert bytes to float samples
        var samples = new float[bytesRecorded / 2];
        // Each sample is scaled to -1..1 by dividing by 32768.
        for (int i = 0; i < samples.Length; i++)
        {
            samples[i] = BitConverter.ToInt16(buffer, i * 2) / 32768f;
        }

        // Normalised autocorrelation over the singing range, 80 Hz to 1000 Hz at 44.1 kHz: at
        // 440 Hz the strongest lag is 100 samples (44100 / 100 = 441 Hz before interpolation).
        const int sampleRate = 44100;
        // minLag is 44, for 1000 Hz, and maxLag is 551, for 80 Hz. maxLag is also capped at half
        // the frame so each lag still correlates at least half the samples; with 2205 samples the
        // cap is 1102, so 551 holds.
        int minLag = sampleRate / 1000;
        int maxLag = Math.Min(sampleRate / 80, samples.Length / 2);
        if (maxLag <= minLag)
        {
            return 0;
        }

        // The array is sized maxLag + 2 and filled from minLag - 1 to maxLag + 1, so the peak test
        // and the interpolation can read both neighbours of every candidate lag.
        var correlation = new double[maxLag + 2];
        for (int lag = minLag - 1; lag <= maxLag + 1; lag++)
        {
            double sum = 0, energyHead = 0, energyTail = 0;
            for (int i = 0; i + lag < samples.Length; i++)
            {
                sum += samples[i] * samples[i + lag];
                energyHead += samples[i] * samples[i];
                energyTail += samples[i + lag] * samples[i + lag];
            }
            // Dividing by the energies of both overlapping parts scales each value into -1..1,
            // regardless of loudness and overlap length, and the 1e-12 keeps an all-zero frame
            // from dividing by zero.
            correlation[lag] = sum / Math.Sqrt(energyHead * energyTail + 1e-12);
        }

        double strongest = 0;
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            strongest = Math.Max(strongest, correlation[lag]);
        }

        // Below 0.5 the frame has no clear period (noise or a chord).
        if (strongest < 0.5)
        {
            return 0;
        }

        // The first peak close to the strongest is the period; later ones are its multiples,
        // which would read an octave or more too low.
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            // A candidate must be a local maximum, with ties allowed, that reaches 90% of the
            // strongest value; the upward scan from minLag takes the shortest such lag.
            if (correlation[lag] >= 0.9 * strongest &&
                correlation[lag] >= correlation[lag - 1] && correlation[lag] >= correlation[lag + 1])
            {
                // Parabolic interpolation between neighbouring lags refines the period below one
                // sample, which at 440 Hz is about 4 Hz, or 16 cents.
                double before = correlation[lag - 1], peak = correlation[lag], after = correlation[lag + 1];
                double curvature = before - 2 * peak + after;
                // This is the vertex of the parabola through the three points, within ±0.5 sample
                // when the middle value is the peak; a flat curvature gives no shift. For example,
                // values 0.8, 0.9 and 0.85 give a curvature of -0.15 and a shift of 0.5 × -0.05 /
                // -0.15 ≈ 0.17, so lag 100 becomes 100.17 and 440.3 Hz.
                double shift = curvature == 0 ? 0 : 0.5 * (before - after) / curvature;
                return (float)(sampleRate / (lag + shift));
            }
        }

        // Reached only when no lag passes both tests, for example when the strongest value sits at
        // the edge of the range and is still rising.
        return 0;
    }

    /// <summary>
    /// Converts the frequency to a MIDI number, 69 for A4 at 440 Hz and 12 per octave, rounds it to
    /// the nearest semitone and keeps the remainder as cents. For example, 261.63 Hz gives a MIDI
    /// number of about 60.0, index 0 and octave 60 / 12 − 1 = 4, so C4.
    /// </summary>
    private (string Note, int Cents) FrequencyToNote(float frequency)
    {
        if (frequency <= 0)
        {
            return ("-", 0);
        }

        // A4 = 440 Hz
        const float a4 = 440f;

        // Calculate MIDI note number (A4 = 69)
        double midiNote = 12 * Math.Log2(frequency / a4) + 69;

        // Round to nearest semitone
        int nearestNote = (int)Math.Round(midiNote);

        // Calculate cents offset
        int cents = (int)Math.Round((midiNote - nearestNote) * 100);

        // Calculate note name and octave
        int noteIndex = nearestNote % 12;
        // The % operator keeps the sign of a negative note number, which occurs below about 8 Hz,
        // so 12 is added to keep a valid array index.
        if (noteIndex < 0) noteIndex += 12;

        int octave = nearestNote / 12 - 1;

        return ($"{NoteNames[noteIndex]}{octave}", cents);
    }

    /// <summary>
    /// Only the first call disposes the capture object; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        (_waveIn as IDisposable)?.Dispose();
    }
}
