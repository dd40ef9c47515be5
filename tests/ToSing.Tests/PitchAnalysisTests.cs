using System.Reflection;
using NAudio.Wave;
using ToSing.Services.Audio;

namespace ToSing.Tests;

public class PitchAnalysisTests
{
    /// <summary>
    /// 50 ms of 44.1 kHz 16-bit mono, as the capture delivers it.
    /// </summary>
    private static WaveInEventArgs Captured(double frequency, double amplitude)
    {
        var buffer = new byte[4410];
        for (int i = 0; i < 2205; i++)
            BitConverter.GetBytes((short)(amplitude * 32767 * Math.Sin(2 * Math.PI * frequency * i / 44100))).CopyTo(buffer, i * 2);
        return new WaveInEventArgs(buffer, buffer.Length);
    }

    /// <summary>
    /// 445 Hz is A4 at +20 cents; its period's multiples lie in range too, so an octave error
    /// would show. The near-silent buffer that follows raises nothing.
    /// </summary>
    [Fact]
    public void Captured_tone_gives_its_note_and_cents_and_silence_nothing()
    {
        const double frequency = 445;
        var service = new PitchAnalysisService();
        var received = new List<PitchAnalyzedEventArgs>();
        service.PitchAnalyzed += (_, e) => received.Add(e);
        var onCapture = typeof(PitchAnalysisService).GetMethod("OnWaveInDataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!;

        onCapture.Invoke(service, new object?[] { null, Captured(frequency, 0.5) });
        onCapture.Invoke(service, new object?[] { null, Captured(frequency, 0.0005) });

        var analyzed = Assert.Single(received);
        Assert.Equal("A4", analyzed.Note);
        Assert.InRange(analyzed.CentsOffset, 17, 23);
        Assert.InRange(analyzed.Pitch, frequency * 0.995, frequency * 1.005);
    }
}
