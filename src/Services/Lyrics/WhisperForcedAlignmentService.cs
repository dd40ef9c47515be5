/*
 * Produces timed lyrics by transcribing an isolated vocal track with a local Whisper model and
 * matching each lyric line to a transcribed segment. DownloadModelAsync fetches the base GGML
 * model once into local application data. AlignLyricsAsync then resamples the audio to a temporary
 * 16 kHz mono WAV, runs Whisper over it, deletes the copy and passes the segments to the matcher.
 * Matching walks the lyric lines in order, scores at most ten upcoming segments per line by word
 * overlap and segment probability, and never reuses a segment or looks backwards. Status moves
 * through NotReady, DownloadingModel, Ready and Processing, and each progress event carries the
 * status current when it is raised.
 */
using System.IO;
using System.Text.RegularExpressions;
using NAudio.Wave;
using Serilog;
using Whisper.net;
using Whisper.net.Ggml;

namespace ToSing.Services.Lyrics;

public class WhisperForcedAlignmentService : IForcedAlignmentService, IDisposable
{
    /// <summary>
    /// The existence of this file is the only test of whether the model is available.
    /// </summary>
    private readonly string _modelPath;
    private readonly string _modelsFolder;
    private WhisperFactory? _factory;
    /// <summary>
    /// Built on the first alignment and reused by later ones until Dispose.
    /// </summary>
    private WhisperProcessor? _processor;
    private bool _disposed;

    public ForcedAlignmentStatus Status { get; private set; } = ForcedAlignmentStatus.NotReady;

    public event EventHandler<ForcedAlignmentProgressEventArgs>? Progress;

    public WhisperForcedAlignmentService()
    {
        var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _modelsFolder = Path.Combine(appDataPath, "ToSing", "Models");
        _modelPath = Path.Combine(_modelsFolder, "ggml-base.bin");

        // Se il modello esiste già, segna come Ready
        if (File.Exists(_modelPath))
        {
            // Otherwise the status stays NotReady until a download completes.
            Status = ForcedAlignmentStatus.Ready;
        }
    }

    public Task<bool> IsModelAvailableAsync()
    {
        return Task.FromResult(File.Exists(_modelPath));
    }

    public async Task DownloadModelAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // Returns without downloading when the file already exists.
        if (await IsModelAvailableAsync())
        {
            Status = ForcedAlignmentStatus.Ready;
            return;
        }

        // Set before the first progress event so listeners already see DownloadingModel.
        Status = ForcedAlignmentStatus.DownloadingModel;
        RaiseProgress("Download modello Whisper in corso...", 0);

        try
        {
            Directory.CreateDirectory(_modelsFolder);

            // Scarica il modello usando l'API di Whisper.net Ggml
            using var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(GgmlType.Base);

            // Salva su file
            var tempPath = _modelPath + ".tmp";
            // Bytes go to a .tmp file and are moved to the model path only when complete, so an
            // interrupted download never leaves a partial file where IsModelAvailableAsync looks.
            await using (var fileStream = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;
                long totalRead = 0;
                // An estimate used only for the percentage, e.g. 73,500,000 bytes read gives
                // 73,500,000 × 100 / 147,000,000 = 50.
                const long expectedSize = 147_000_000; // ~147MB per base model

                while ((read = await modelStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    totalRead += read;
                    var percent = (int)(totalRead * 100 / expectedSize);
                    // Capped at 99, so 100 is reported only after the file is in place, even if
                    // the stream is larger than estimated.
                    progress?.Report(Math.Min(percent, 99));
                    // Integer division shows whole mebibytes, e.g. 5,000,000 bytes prints as 4MB.
                    RaiseProgress($"Download: {totalRead / 1024 / 1024}MB", Math.Min(percent, 99));
                }
            }

            File.Move(tempPath, _modelPath, overwrite: true);

            progress?.Report(100);
            // Raised before the status changes, so this event still carries DownloadingModel.
            RaiseProgress("Modello Whisper pronto", 100);
            Status = ForcedAlignmentStatus.Ready;
            Log.Information("Modello Whisper scaricato con successo: {Path}", _modelPath);
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, as the OperationCanceledException from the read or
            // write; the status returns to NotReady and the exception is rethrown.
            Status = ForcedAlignmentStatus.NotReady;
            Log.Error(ex, "Errore durante il download del modello Whisper");
            throw;
        }
    }

    public async Task<ForcedAlignmentResult> AlignLyricsAsync(string vocalTrackPath, string plainLyrics, CancellationToken cancellationToken = default)
    {
        Log.Information("[WhisperAlign] Avvio allineamento per: {Path}", vocalTrackPath);
        // Logs at most the first 500 characters of the lyrics.
        Log.Debug("[WhisperAlign] Testi da allineare ({Chars} caratteri):\n{Lyrics}",
            plainLyrics?.Length ?? 0,
            plainLyrics?.Substring(0, Math.Min(plainLyrics?.Length ?? 0, 500)));

        // A missing model or a missing audio file gives a failed result rather than an exception.
        if (!await IsModelAvailableAsync())
        {
            Log.Warning("[WhisperAlign] Modello Whisper non disponibile");
            return new ForcedAlignmentResult
            {
                Success = false,
                ErrorMessage = "Modello Whisper non disponibile. Scaricarlo dalle impostazioni."
            };
        }

        if (!File.Exists(vocalTrackPath))
        {
            Log.Warning("[WhisperAlign] File vocale non trovato: {Path}", vocalTrackPath);
            return new ForcedAlignmentResult
            {
                Success = false,
                ErrorMessage = $"File vocale non trovato: {vocalTrackPath}"
            };
        }

        Status = ForcedAlignmentStatus.Processing;
        RaiseProgress("Inizializzazione Whisper...", 0);

        // Declared outside the try so the catch can delete the converted file.
        string? wavPath = null;
        try
        {
            // Carica il modello Whisper
            if (_processor == null)
            {
                Log.Information("[WhisperAlign] Inizializzazione processore Whisper da: {ModelPath}", _modelPath);

                // The language is auto-detected, so lyrics in any language are transcribed without
                // configuration. The segment handler is empty because segments are collected from
                // ProcessAsync below.
                // The factory holds the native model and is kept until Dispose.
                _factory = WhisperFactory.FromPath(_modelPath);
                _processor = _factory
                    .CreateBuilder()
                    .WithLanguage("auto") // Rileva automaticamente
                    .WithSegmentEventHandler(segment =>
                    {
                    })
                    .Build();
            }

            // Converti in WAV 16kHz se necessario
            wavPath = await ConvertToWav16kAsync(vocalTrackPath, cancellationToken);
            Log.Information("[WhisperAlign] File audio per trascrizione: {WavPath}", wavPath);

            RaiseProgress("Trascrizione audio in corso...", 20);

            var segments = new List<WhisperSegment>();

            await using var fileStream = File.OpenRead(wavPath);

            Log.Information("[WhisperAlign] Avvio trascrizione Whisper...");

            // Segments are copied as Whisper yields them, with times turned into whole
            // milliseconds and the text trimmed.
            await foreach (var segment in _processor.ProcessAsync(fileStream, cancellationToken))
            {
                segments.Add(new WhisperSegment
                {
                    StartMs = (long)segment.Start.TotalMilliseconds,
                    EndMs = (long)segment.End.TotalMilliseconds,
                    Text = segment.Text.Trim(),
                    Probability = segment.Probability
                });

                Log.Debug("[WhisperAlign] Segmento: [{Start:mm\\:ss} - {End:mm\\:ss}] (prob: {Prob:P0}) \"{Text}\"",
                    segment.Start, segment.End, segment.Probability, segment.Text.Trim());
            }

            Log.Information("[WhisperAlign] Trascrizione completata: {Count} segmenti trovati", segments.Count);

            // Log completo della trascrizione
            var fullTranscription = string.Join(" ", segments.Select(s => s.Text));
            Log.Information("[WhisperAlign] Trascrizione completa:\n{Transcription}", fullTranscription);

            // Cleanup file temporaneo
            await fileStream.DisposeAsync();
            // The stream is closed first because Windows will not delete a file that is still
            // open; the await using disposes it again at scope end. A failed delete is ignored.
            if (wavPath != vocalTrackPath && File.Exists(wavPath))
            {
                try { File.Delete(wavPath); } catch { }
            }

            // Progress steps are fixed: 0 at start, 20 before transcription, 70 before matching
            // and 100 at the end.
            RaiseProgress("Allineamento testi...", 70);

            // Allinea i testi forniti con i segmenti della trascrizione
            var result = AlignLyricsWithSegments(plainLyrics, segments);

            RaiseProgress("Allineamento completato", 100);
            // Status returns to Ready whether matching succeeded or reported failure.
            Status = ForcedAlignmentStatus.Ready;

            Log.Information("[WhisperAlign] Allineamento completato: {Lines} righe, confidenza media: {Conf:P0}",
                result.Lines.Count, result.AverageConfidence);

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[WhisperAlign] Errore durante l'allineamento forzato");
            // The converted copy is deleted here too, when transcription failed or was cancelled.
            if (wavPath != null && wavPath != vocalTrackPath && File.Exists(wavPath))
            {
                try { File.Delete(wavPath); } catch { }
            }
            // Any exception, including cancellation, becomes a failed result with Status back to
            // Ready; nothing is rethrown.
            Status = ForcedAlignmentStatus.Ready;
            return new ForcedAlignmentResult
            {
                Success = false,
                ErrorMessage = $"Errore durante l'allineamento: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// The work is synchronous and runs on the caller's thread, so the returned Task is already
    /// complete.
    /// </summary>
    private Task<string> ConvertToWav16kAsync(string inputPath, CancellationToken cancellationToken)
    {
        // Whisper richiede 16kHz mono
        var tempPath = Path.Combine(Path.GetTempPath(), $"tosing_whisper_{Guid.NewGuid()}.wav");

        try
        {
            // AudioFileReader exposes the decoded samples as 32-bit float, which the resampler
            // then converts.
            using var reader = new AudioFileReader(inputPath);

            Log.Information("[WhisperAlign] Audio originale: {SampleRate}Hz, {Channels} canali, {Bits} bit",
                reader.WaveFormat.SampleRate, reader.WaveFormat.Channels, reader.WaveFormat.BitsPerSample);

            // Target: 16kHz, 16-bit, mono (richiesto da Whisper)
            var outFormat = new WaveFormat(16000, 16, 1);
            // Changes sample rate, channel count and bit depth in one pass using Windows Media
            // Foundation.
            using var resampler = new MediaFoundationResampler(reader, outFormat);
            // 60 is the top of this resampler's 1–60 quality range.
            resampler.ResamplerQuality = 60; // Alta qualità

            // Reads the whole resampled stream into a new file, named with a fresh GUID in the
            // temp folder so separate calls never share a path.
            WaveFileWriter.CreateWaveFile(tempPath, resampler);

            Log.Information("[WhisperAlign] Audio convertito a 16kHz mono: {Path}", tempPath);

            return Task.FromResult(tempPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[WhisperAlign] Impossibile convertire l'audio a 16kHz");
            // The cause is kept as InnerException; AlignLyricsAsync catches this and returns a
            // failed result.
            throw new InvalidOperationException($"Impossibile convertire l'audio a 16kHz: {ex.Message}", ex);
        }
    }

    private ForcedAlignmentResult AlignLyricsWithSegments(string plainLyrics, List<WhisperSegment> segments)
    {
        var result = new ForcedAlignmentResult { Success = true };

        // Parse delle righe di testo originali
        var lyricsLines = plainLyrics
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        var lrcBuilder = new System.Text.StringBuilder();

        if (segments.Count == 0)
        {
            result.Success = false;
            result.ErrorMessage = "Nessun segmento audio rilevato nella traccia vocale";
            return result;
        }

        if (lyricsLines.Count == 0)
        {
            result.Success = false;
            result.ErrorMessage = "Nessuna riga di testo da allineare";
            return result;
        }

        // Approccio basato su matching di sequenze
        int segmentIndex = 0;
        double totalConfidence = 0;

        for (int lineIdx = 0; lineIdx < lyricsLines.Count; lineIdx++)
        {
            var lyricsLine = lyricsLines[lineIdx];
            var lyricsWords = NormalizeText(lyricsLine).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // A line made only of punctuation, such as "...", normalizes to no words and is
            // skipped, so it gets no timing and no LRC entry.
            if (lyricsWords.Length == 0) continue;

            // Trova il miglior match tra le parole di questa riga e i segmenti
            var (bestSegment, confidence) = FindBestMatchingSegment(lyricsWords, segments, segmentIndex);

            // Any segment with nonzero probability scores above zero, so a line falls back only
            // when no segment is left to search or every candidate scores zero.
            if (bestSegment != null)
            {
                // A matched line takes the whole segment's start and end.
                var line = new AlignedLyricLine
                {
                    StartMs = bestSegment.StartMs,
                    EndMs = bestSegment.EndMs,
                    Text = lyricsLine,
                    Confidence = confidence
                };

                result.Lines.Add(line);
                totalConfidence += confidence;

                var time = TimeSpan.FromMilliseconds(bestSegment.StartMs);
                // LRC stamp as minutes, seconds and hundredths, e.g. 83,456 ms becomes [01:23.45].
                var ts = $"[{time.Minutes:D2}:{time.Seconds:D2}.{time.Milliseconds / 10:D2}]";
                lrcBuilder.AppendLine($"{ts}{lyricsLine}");

                // Avanza al prossimo segmento non usato
                segmentIndex = segments.IndexOf(bestSegment) + 1;
            }
            else
            {
                // Fallback: stima posizione basata su linea precedente
                var lastEnd = result.Lines.LastOrDefault()?.EndMs ?? 0;
                // An unmatched line is placed 2 s after the previous line's end and lasts 3 s,
                // e.g. a previous end of 45,000 ms gives 47,000–50,000; with no previous line it
                // gets 2,000–5,000.
                var estimatedStart = lastEnd + 2000;

                var line = new AlignedLyricLine
                {
                    StartMs = estimatedStart,
                    EndMs = estimatedStart + 3000,
                    Text = lyricsLine,
                    Confidence = 0.1
                };

                result.Lines.Add(line);
                totalConfidence += 0.1;

                var time = TimeSpan.FromMilliseconds(estimatedStart);
                var ts = $"[{time.Minutes:D2}:{time.Seconds:D2}.{time.Milliseconds / 10:D2}]";
                lrcBuilder.AppendLine($"{ts}{lyricsLine}");
            }
        }

        result.LrcContent = lrcBuilder.ToString();
        // Lines.Count is zero when every line was skipped, so the division is guarded.
        result.AverageConfidence = result.Lines.Count > 0 ? totalConfidence / result.Lines.Count : 0;

        Log.Information("Allineamento completato: {Lines} righe, confidenza media {Confidence:P0}",
            result.Lines.Count, result.AverageConfidence);

        return result;
    }

    private (WhisperSegment? Segment, double Confidence) FindBestMatchingSegment(
        string[] lineWords,
        List<WhisperSegment> segments,
        int startIndex)
    {
        WhisperSegment? bestMatch = null;
        double bestScore = 0;

        // Cerca nei prossimi N segmenti
        var searchRange = Math.Min(segments.Count - startIndex, 10);

        for (int i = startIndex; i < startIndex + searchRange && i < segments.Count; i++)
        {
            var segment = segments[i];
            var segmentWords = NormalizeText(segment.Text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // Calcola somiglianza tra le parole
            var similarity = CalculateSimilarity(lineWords, segmentWords);

            // Combina con la probabilità del segmento
            var score = similarity * 0.7 + segment.Probability * 0.3;

            // Strictly greater, so on a tie the earlier segment is kept.
            if (score > bestScore)
            {
                bestScore = score;
                bestMatch = segment;
            }
        }

        return (bestMatch, bestScore);
    }

    private double CalculateSimilarity(string[] words1, string[] words2)
    {
        if (words1.Length == 0 || words2.Length == 0) return 0;

        // Jaccard similarity semplificata
        var set1 = new HashSet<string>(words1);
        var set2 = new HashSet<string>(words2);

        var intersection = set1.Intersect(set2).Count();
        var union = set1.Union(set2).Count();

        if (union == 0) return 0;

        return (double)intersection / union;
    }

    private string NormalizeText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // Rimuovi punteggiatura, converti in minuscolo, rimuovi spazi extra
        var normalized = text.ToLowerInvariant();
        // Every character that is neither a word character nor whitespace becomes a space, so
        // after the next steps "Don't stop!" becomes "don t stop".
        normalized = Regex.Replace(normalized, @"[^\w\s]", " ");
        normalized = Regex.Replace(normalized, @"\s+", " ");

        return normalized.Trim();
    }

    private void RaiseProgress(string message, int percent)
    {
        Progress?.Invoke(this, new ForcedAlignmentProgressEventArgs
        {
            Message = message,
            PercentComplete = percent,
            CurrentStatus = Status
        });
    }

    public void Dispose()
    {
        if (_disposed) return;

        // The processor is disposed before the factory that built it.
        _processor?.Dispose();
        _processor = null;
        _factory?.Dispose();
        _factory = null;

        _disposed = true;
    }

    /// <summary>
    /// Holds this service's copy of each transcribed segment, with times in milliseconds.
    /// </summary>
    private class WhisperSegment
    {
        public long StartMs { get; set; }
        public long EndMs { get; set; }
        public string Text { get; set; } = string.Empty;
        public float Probability { get; set; }
    }
}
