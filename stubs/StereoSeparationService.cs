// STAND-IN, not the real separator: no served package separates vocals with a neural model, so
// this plain replacement splits a stereo recording by its channels. The centre (L+R)/2 becomes the
// "vocals" file and the sides (L-R)/2 the "instrumental" file, both written as WAV into the
// processed folder. A mono input gives all of its signal as vocals and silence as instrumental.
// An input NAudio cannot read on this system gives a failed result with the error.
using System.Security.Cryptography;
using System.Text;
using NAudio.Wave;
using Serilog;

namespace ToSing.Services;

/// <summary>
/// Separazione sostitutiva: centro del mix come voce, lati come strumentale
/// </summary>
public class StereoSeparationService : IAudioSeparationService
{
    private readonly ILogger _logger = Log.ForContext<StereoSeparationService>();

    public Task<AudioSeparationResult> SeparateAsync(
        string inputPath,
        string outputFolder,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(outputFolder);
                // The path hash keeps apart files of the same name from different folders.
                var id = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(inputPath)))[..8];
                var baseName = Path.Combine(outputFolder, $"{Path.GetFileNameWithoutExtension(inputPath)}_{id}");
                var instrumentalPath = baseName + "_instrumental.wav";
                var vocalsPath = baseName + "_vocals.wav";

                using var reader = new AudioFileReader(inputPath);
                var channels = reader.WaveFormat.Channels;
                var format = WaveFormat.CreateIeeeFloatWaveFormat(reader.WaveFormat.SampleRate, 2);
                using var instrumental = new WaveFileWriter(instrumentalPath, format);
                using var vocals = new WaveFileWriter(vocalsPath, format);

                var buffer = new float[reader.WaveFormat.SampleRate * channels];
                var frame = new float[2];
                long framesTotal = Math.Max(1, reader.Length / reader.WaveFormat.BlockAlign);
                long framesDone = 0;
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    for (int i = 0; i + channels <= read; i += channels)
                    {
                        var left = buffer[i];
                        var right = channels > 1 ? buffer[i + 1] : left;
                        frame[0] = frame[1] = (left + right) / 2;
                        vocals.WriteSamples(frame, 0, 2);
                        frame[0] = (left - right) / 2;
                        frame[1] = -frame[0];
                        instrumental.WriteSamples(frame, 0, 2);
                    }
                    framesDone += read / channels;
                    progress?.Report((int)(framesDone * 100 / framesTotal));
                }

                return new AudioSeparationResult
                {
                    Success = true,
                    InstrumentalPath = instrumentalPath,
                    VocalsPath = vocalsPath
                };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.Warning(ex, "Separazione non riuscita: {Path}", inputPath);
                return new AudioSeparationResult { Success = false, ErrorMessage = ex.Message };
            }
        }, cancellationToken);
    }
}
