using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Serilog;

namespace ToSing.Services.Lyrics;

/// <summary>
/// Servizio di allineamento audio-testo basato su Voice Activity Detection (VAD).
/// Utilizza l'analisi dell'energia del segnale audio per trovare esattamente
/// dove inizia il cantato e interpolare i tempi di tutte le righe.
/// Approccio ibrido: l'offset iniziale viene confermato e adattato alle entrate vocali successive.
/// </summary>
public class VadAlignmentService : IForcedAlignmentService
{
    /// <summary>
    /// Dimensione del frame di analisi in millisecondi.
    /// </summary>
    private const int FrameSizeMs = 30;

    /// <summary>
    /// Sample rate target per l'analisi (16kHz standard per speech).
    /// </summary>
    private const int SampleRate = 16000;

    /// <summary>
    /// Soglia di energia in dB sotto la quale consideriamo silenzio.
    /// </summary>
    private const float SilenceThresholdDb = -35f;

    /// <summary>
    /// Durata minima di attività vocale per validare un segmento (ms).
    /// </summary>
    private const int MinVoiceActivityMs = 300;

    /// <summary>
    /// Durata minima per considerare un segmento come "vero" cantato (esclude parlato)
    /// </summary>
    private const int MinSignificantVoiceMs = 1500;

    /// <summary>
    /// Finestra di ricerca iniziale (larga, dal JSON).
    /// </summary>
    private const int InitialSearchWindowMs = 30000;

    /// <summary>
    /// Finestra di ricerca per le righe successive (stretta, offset confermato).
    /// </summary>
    private const int NormalSearchWindowMs = 15000;

    /// <summary>
    /// Gap massimo tra segmenti vocali per considerarli continui.
    /// </summary>
    private const int MaxGapForMergeMs = 400;

    /// <summary>
    /// Soglia minima per considerare un GAP come intermezzo musicale (senza voce).
    /// </summary>
    private const int IntermezzoGapMs = 8000; // 8 secondi senza voce = probabile intermezzo

    /// <inheritdoc />
    public event EventHandler<ForcedAlignmentProgressEventArgs>? Progress;

    /// <inheritdoc />
    public Task<bool> IsModelAvailableAsync()
    {
        // VAD doesn't need external models
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    public Task DownloadModelAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        // No model needed for VAD
        progress?.Report(100);
        return Task.CompletedTask;
    }

    private class VocalGap
    {
        public long StartMs { get; set; }
        public long EndMs { get; set; }
    }

    private class VoiceSegment
    {
        public long StartMs { get; set; }
        public long EndMs { get; set; }
        public float PeakEnergyDb { get; set; }
    }

    private class LyricLineWithOriginalTime
    {
        public string Text { get; set; } = string.Empty;
        public long? OriginalTimeMs { get; set; }
    }

    /// <summary>
    /// Allinea il testo delle lyrics con il file audio usando VAD + offset iniziale LRC
    /// </summary>
    /// <param name="vocalTrackPath">Path al file audio vocale</param>
    /// <param name="plainLyrics">Testo LRC originale con timestamp</param>
    /// <param name="cancellationToken">Token di cancellazione</param>
    /// <returns>Risultato dell'allineamento con lyrics sincronizzate</returns>
    public async Task<ForcedAlignmentResult> AlignLyricsAsync(
        string vocalTrackPath,
        string plainLyrics,
        CancellationToken cancellationToken = default)
    {
        Log.Information("[VadAlign] Avvio allineamento VAD per: {Path}", vocalTrackPath);

        if (!File.Exists(vocalTrackPath))
        {
            return new ForcedAlignmentResult
            {
                Success = false,
                ErrorMessage = $"File vocale non trovato: {vocalTrackPath}"
            };
        }

        // Status is set back to Ready on every return path inside the try and in the catch.
        Status = ForcedAlignmentStatus.Processing;
        RaiseProgress("Analisi energia audio...", 0);

        try
        {
            var (voiceSegments, audioDurationMs) = await AnalyzeVoiceActivityWithDurationAsync(vocalTrackPath, cancellationToken);

            if (voiceSegments.Count == 0)
            {
                Log.Warning("[VadAlign] Nessuna attività vocale rilevata");
                Status = ForcedAlignmentStatus.Ready;
                return new ForcedAlignmentResult
                {
                    Success = false,
                    ErrorMessage = "Nessuna attività vocale rilevata nella traccia"
                };
            }

            Log.Information("[VadAlign] Rilevati {Count} segmenti vocali, durata audio: {Duration}ms ({DurationSec:F1}s)",
                voiceSegments.Count, audioDurationMs, audioDurationMs / 1000.0);

            // Log dettagli segmenti
            LogVoiceSegmentsSummary(voiceSegments);

            RaiseProgress("Parsing testi...", 30);

            // Parse LRC
            var lyricsLines = ParsePlainLyrics(plainLyrics);
            if (lyricsLines.Count == 0)
            {
                Status = ForcedAlignmentStatus.Ready;
                return new ForcedAlignmentResult
                {
                    Success = false,
                    ErrorMessage = "Nessuna riga di testo da allineare"
                };
            }

            Log.Information("[VadAlign] Parsate {Count} righe di testo", lyricsLines.Count);

            // === VALIDAZIONE E CORREZIONE TIMESTAMP ===
            // Verifica e corregge i timestamp
            var firstOriginalTime = lyricsLines.FirstOrDefault(l => l.OriginalTimeMs.HasValue);
            // This lookup is used only for logging the expected offset.
            var firstVoiceSegment = voiceSegments.FirstOrDefault(s => s.EndMs - s.StartMs >= MinSignificantVoiceMs);
            var lastOriginalTime = lyricsLines.LastOrDefault(l => l.OriginalTimeMs.HasValue);

            if (firstOriginalTime != null && firstVoiceSegment != null)
            {
                Log.Information("[VadAlign] PRIMA RIGA LRCLIB: '{Text}' a {Time}ms ({TimeSec:F1}s)",
                    firstOriginalTime.Text.Length > 30 ? firstOriginalTime.Text.Substring(0, 30) + "..." : firstOriginalTime.Text,
                    firstOriginalTime.OriginalTimeMs,
                    firstOriginalTime.OriginalTimeMs / 1000.0);
                Log.Information("[VadAlign] PRIMA VOCE AUDIO: {Start}ms ({StartSec:F1}s) - {End}ms (durata: {Duration}ms)",
                    firstVoiceSegment.StartMs,
                    firstVoiceSegment.StartMs / 1000.0,
                    firstVoiceSegment.EndMs,
                    firstVoiceSegment.EndMs - firstVoiceSegment.StartMs);

                var expectedOffset = firstVoiceSegment.StartMs - firstOriginalTime.OriginalTimeMs.Value;
                Log.Information("[VadAlign] OFFSET ATTESO per prima riga: {Offset}ms ({OffsetSec:F1}s)",
                    expectedOffset, expectedOffset / 1000.0);
            }

            // Se l'ultimo timestamp di LRCLIB è maggiore della durata audio = timestamp invalidi
            if (lastOriginalTime != null && lastOriginalTime.OriginalTimeMs > audioDurationMs)
            {
                Log.Warning("[VadAlign] Timestamp LRCLIB INVALIDI: ultima riga a {LastTime}ms ma audio dura {Duration}ms",
                    lastOriginalTime.OriginalTimeMs, audioDurationMs);
                Log.Information("[VadAlign] Applico scala proporzionale ai timestamp");

                // Calcola fattore di scala
                var scaleFactor = (double)audioDurationMs / lastOriginalTime.OriginalTimeMs.Value;
                foreach (var line in lyricsLines.Where(l => l.OriginalTimeMs.HasValue))
                {
                    line.OriginalTimeMs = (long)(line.OriginalTimeMs.Value * scaleFactor);
                }
                // lastOriginalTime is the same object as the scaled line, so this logs the new
                // value.
                Log.Information("[VadAlign] Scala applicata: {Scale:F3} (nuova ultima riga: {LastTime}ms)",
                    scaleFactor, lastOriginalTime.OriginalTimeMs);
            }

            RaiseProgress("Allineamento progressivo...", 50);

            // ALGORITMO PROGRESSIVO con offset accumulato
            var alignedLines = AlignWithProgressiveOffset(lyricsLines, voiceSegments);

            var result = BuildResult(alignedLines);

            RaiseProgress("Allineamento completato", 100);
            Status = ForcedAlignmentStatus.Ready;

            Log.Information("[VadAlign] Allineamento completato: {Lines} righe, confidenza media: {Conf:P0}",
                result.Lines.Count, result.AverageConfidence);

            return result;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[VadAlign] Errore durante l'allineamento");
            Status = ForcedAlignmentStatus.Ready;
            return new ForcedAlignmentResult
            {
                Success = false,
                ErrorMessage = $"Errore durante l'allineamento: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Algoritmo PROGRESSIVO che traccia e accumula l'offset reale durante l'allineamento.
    /// Mantiene un "offset corrente" che aggiorna ogni volta che attraversa un intermezzo.
    /// </summary>
    private List<AlignedLyricLine> AlignWithProgressiveOffset(
        List<LyricLineWithOriginalTime> lyricsLines,
        List<VoiceSegment> voiceSegments)
    {
        var alignedLines = new List<AlignedLyricLine>();

        // Ordina segmenti per tempo (SOLO quelli significativi per l'offset)
        var sortedSegments = voiceSegments
            .Where(s => (s.EndMs - s.StartMs) >= MinVoiceActivityMs)
            .OrderBy(s => s.StartMs)
            .ToList();

        if (sortedSegments.Count == 0)
        {
            Log.Warning("[VadAlign] Nessun segmento vocale significativo trovato");
            return alignedLines;
        }

        Log.Information("[VadAlign] Segmenti vocali significativi: {Count}", sortedSegments.Count);

        // === STEP 1: Calcola offset INIZIALE dal JSON originale ===
        // Prendi la prima riga CON timestamp valido
        var firstLineWithTime = lyricsLines.FirstOrDefault(l => l.OriginalTimeMs.HasValue);
        // Prendi il primo segmento SIGNIFICATIVO come riferimento (>1500ms, non parlato)
        var firstSegment = sortedSegments.FirstOrDefault(s => (s.EndMs - s.StartMs) >= MinSignificantVoiceMs) ?? sortedSegments.First();

        if (firstLineWithTime == null)
        {
            Log.Warning("[VadAlign] Nessuna riga con timestamp trovata");
            return alignedLines;
        }

        // Offset applied to all lines until a gap is crossed. Example: first line at 12000 ms and
        // first long voice at 15500 ms gives +3500 ms.
        var initialOffset = firstSegment.StartMs - firstLineWithTime.OriginalTimeMs!.Value;
        Log.Information("[VadAlign] Offset iniziale: {Offset}ms ({OffsetSec:F1}s)",
            initialOffset, initialOffset / 1000.0);

        // Identifica potenziali GAP (intermezzi) nei segmenti vocali
        var gaps = FindVocalGaps(sortedSegments, IntermezzoGapMs);
        Log.Information("[VadAlign] Rilevati {Count} gap vocali (intermezzi potenziali)", gaps.Count);
        foreach (var gap in gaps.Take(5))
        {
            Log.Debug("[VadAlign] Gap: {Start}ms - {End}ms (durata: {Duration}ms)",
                gap.StartMs, gap.EndMs, gap.EndMs - gap.StartMs);
        }

        // === STEP 2: Allinea TUTTE le righe STRICTLY PROGRESSIVO ===
        var cumulativeOffset = initialOffset;

        for (int i = 0; i < lyricsLines.Count; i++)
        {
            var lyric = lyricsLines[i];

            if (!lyric.OriginalTimeMs.HasValue)
            {
                // Riga senza tempo: stima basata sulla precedente
                var estimatedTime = (alignedLines.LastOrDefault()?.EndMs ?? 0) + 300;
                alignedLines.Add(new AlignedLyricLine
                {
                    Text = lyric.Text,
                    StartMs = estimatedTime,
                    EndMs = estimatedTime + 3000,
                    Confidence = 0.3
                });
                continue;
            }

            var originalTimeMs = lyric.OriginalTimeMs.Value;

            // === FASE 1: AGGIORNA OFFSET SE SIAMO ENTRATI IN UN GAP ===
            // Se tra la posizione attuale e dove dovremmo essere c'è un gap (intermezzo),
            // aggiorna l'offset immediatamente all'entrata successiva
            var expectedTime = originalTimeMs + cumulativeOffset;
            // A gap counts as crossed when the previous aligned line starts before it and this
            // line's expected time falls after its start. Needs at least one aligned line, so the
            // first line never triggers it.
            var crossedGap = gaps.FirstOrDefault(g =>
                alignedLines.Count > 0 &&
                alignedLines.Last().StartMs < g.StartMs &&
                expectedTime > g.StartMs);

            if (crossedGap != null)
            {
                // Cerca il primo segmento vocale DOPO la fine del gap
                var nextVoiceAfterGap = sortedSegments.FirstOrDefault(s => s.StartMs >= crossedGap.EndMs);

                if (nextVoiceAfterGap != null)
                {
                    // The offset is re-anchored so this line starts exactly on the first voice
                    // after the gap, discarding the drift accumulated before.
                    var newOffset = nextVoiceAfterGap.StartMs - originalTimeMs;
                    Log.Information("[VadAlign] Gap attraversato! Offset aggiornato: {Old}ms -> {New}ms (gap: {GapStart}-{GapEnd}ms)",
                        cumulativeOffset, newOffset, crossedGap.StartMs, crossedGap.EndMs);
                    cumulativeOffset = newOffset;
                    expectedTime = originalTimeMs + cumulativeOffset;
                    // Each gap is used once, so a later line can't re-anchor on the same
                    // intermezzo.
                    gaps.Remove(crossedGap);
                }
            }

            // === FASE 2: USA OFFSET CUMULATIVO + CERCA SEGMENTO LIBERO ===
            // Usa l'offset progressivo corrente, poi cerca un segmento VICINO
            var finalTimeMs = expectedTime;
            double bestConfidence = 0.8; // Confidenza base per LRCLIB

            // Cerca un segmento vicino al tempo atteso (entro 1,5 secondi)
            // PRENDE IL SEGMENTO PIÙ VICINO DISPONIBILE (senza marcarlo come "usato")
            var nearestSegment = sortedSegments
                .Where(s => s.StartMs >= (alignedLines.LastOrDefault()?.EndMs ?? 0) - 500)
                .Where(s => Math.Abs(s.StartMs - expectedTime) < 1500)
                .OrderBy(s => Math.Abs(s.StartMs - expectedTime))
                .FirstOrDefault();

            if (nearestSegment != null)
            {
                // Segmento molto vicino: usa quello per precisione
                var voiceDiff = Math.Abs(nearestSegment.StartMs - expectedTime);
                // Candidates within 1500 ms are found, but only those under 800 ms move the line;
                // between 800 and 1500 ms the line keeps the expected time at confidence 0.8.
                if (voiceDiff < 800)
                {
                    finalTimeMs = nearestSegment.StartMs;
                    // Snapping never changes cumulativeOffset, so a single off segment affects
                    // only this line.
                    bestConfidence = voiceDiff < 300 ? 0.95 : 0.90;
                }
            }
            // NESSUNA MODIFICA ALL'OFFSET CUMULATIVO
            // Solo nel caso di gap>intermezzo l'offset viene modificato sapendo che si cambia di versetto

            // Safety: non andare prima di 0
            if (finalTimeMs < 0) finalTimeMs = 0;

            alignedLines.Add(new AlignedLyricLine
            {
                Text = lyric.Text,
                StartMs = finalTimeMs,
                EndMs = finalTimeMs + 3000,
                Confidence = bestConfidence
            });

            // Log selettivo per debug: prime 10 righe e ultima riga
            if (i < 10 || i == lyricsLines.Count - 1)
            {
                Log.Information("[VadAlign] Riga {Index}: '{Text}' -> {Final}ms (orig={Orig}ms, offset={Offset}ms, conf={Conf:P0})",
                    i + 1,
                    lyric.Text.Length > 25 ? lyric.Text.Substring(0, 25) + "..." : lyric.Text,
                    finalTimeMs,
                    originalTimeMs,
                    cumulativeOffset,
                    bestConfidence);
            }
        }

        // Corregge gli endTime per essere coerenti con il prossimo startTime
        FixEndTimestamps(alignedLines, sortedSegments);

        return alignedLines;
    }

    private List<VocalGap> FindVocalGaps(List<VoiceSegment> segments, int minGapMs)
    {
        var gaps = new List<VocalGap>();
        for (int i = 0; i < segments.Count - 1; i++)
        {
            var gapStart = segments[i].EndMs;
            var gapEnd = segments[i + 1].StartMs;
            if (gapEnd - gapStart >= minGapMs)
            {
                gaps.Add(new VocalGap { StartMs = gapStart, EndMs = gapEnd });
            }
        }
        return gaps;
    }

    /// <summary>
    /// Corregge gli endTime delle righe per essere coerenti con il prossimo startTime.
    /// </summary>
    private void FixEndTimestamps(List<AlignedLyricLine> alignedLines, List<VoiceSegment> voiceSegments)
    {
        // Corregge gli endTime delle righe:
        // - L'endTime della riga corrente diventa lo startTime della prossima riga
        for (int i = 0; i < alignedLines.Count - 1; i++)
        {
            // Each end becomes the next start, replacing the fixed 3000 ms placeholder; if the
            // next line starts earlier the end lies before the start.
            alignedLines[i].EndMs = alignedLines[i + 1].StartMs;
        }

        // Ultima riga: fino alla fine della durata audio o almeno 2-3 secondi dopo l'inizio
        if (alignedLines.Count > 0)
        {
            // The segments passed in are never empty here, so the 5000 ms fallback applies only to
            // an empty list.
            var audioEndMs = voiceSegments.LastOrDefault()?.EndMs ?? alignedLines[^1].StartMs + 5000;
            // The last line ends at the last voice end, but at least 2000 ms after its own start.
            var lastEnd = Math.Max(alignedLines[^1].StartMs + 2000, audioEndMs);
            alignedLines[^1].EndMs = lastEnd;
        }
    }

    /// <summary>
    /// Trova il miglior segmento vocale per una posizione attesa.
    /// </summary>
    private (VoiceSegment? segment, int index, double confidence) FindBestVoiceSegment(
        long expectedTimeMs,
        List<VoiceSegment> segments,
        int lastUsedIndex,
        int searchWindowMs,
        bool isFirstLine)
    {
        VoiceSegment? bestSegment = null;
        int bestIndex = -1;
        double bestConfidence = 0;

        // Durata minima per match valido (più lunga per prima riga per ignorare parlato)
        var minDurationForMatch = isFirstLine ? MinSignificantVoiceMs : MinVoiceActivityMs;

        // The first line scans from the start; later lines resume from lastUsedIndex so earlier
        // segments are never reused.
        for (int i = isFirstLine ? 0 : Math.Max(0, lastUsedIndex); i < segments.Count; i++)
        {
            var seg = segments[i];
            var segDuration = seg.EndMs - seg.StartMs;

            // Salta segmenti troppo corti (per prima riga solo quelli significativi)
            if (segDuration < minDurationForMatch) continue;

            var offset = seg.StartMs - expectedTimeMs;

            if (isFirstLine)
            {
                // Prima riga: deve cercare nella finestra LARGA ma evitare match troppo in avanti
                // Accetta segmenti anche leggermente prima (per parlato iniziale)
                if (offset < -2000) continue; // Consente 2s prima per parlato/preview
                if (offset > searchWindowMs) break;
            }
            else
            {
                // Righe normali: deve cercare in finestra STRETTA
                if (Math.Abs(offset) > searchWindowMs)
                {
                    // Past the window on the late side every later segment is later still, so the
                    // loop stops; early ones are skipped.
                    if (offset > searchWindowMs) break;
                    continue;
                }
            }

            // Calcola qualità del match
            var quality = CalculateMatchQuality(seg, expectedTimeMs, segDuration, isFirstLine);

            if (quality > bestConfidence)
            {
                bestConfidence = quality;
                bestSegment = seg;
                bestIndex = i;
            }
        }

        return (bestSegment, bestIndex, bestConfidence);
    }

    /// <summary>
    /// Calcola la qualità del match tra segmento e tempo atteso.
    /// </summary>
    private double CalculateMatchQuality(VoiceSegment segment, long expectedTimeMs, long segmentDuration, bool isFirstLine)
    {
        var offset = Math.Abs(segment.StartMs - expectedTimeMs);

        // Base: distanza dal tempo atteso
        double offsetScore;
        // Score drops in steps with distance. Example: 1200 ms away and 2500 ms long gives 0.8 +
        // 0.05 = 0.85.
        if (offset < 500)
            offsetScore = 1.0;
        else if (offset < 1000)
            offsetScore = 0.9;
        else if (offset < 2000)
            offsetScore = 0.8;
        else if (offset < 5000)
            offsetScore = 0.6;
        else if (offset < 10000)
            offsetScore = 0.4;
        else if (offset < 20000)
            offsetScore = 0.3;
        else
            offsetScore = 0.2;

        // Bonus: segmento lungo (più probabile sia il cantato, non parlato)
        double durationBonus = 0;
        if (segmentDuration > 3000)
            durationBonus = 0.1;
        else if (segmentDuration > 2000)
            durationBonus = 0.05;

        // Bonus per prima riga: preferisce segmento iniziale o dopo
        double firstLineBonus = 0;
        if (isFirstLine && segment.StartMs >= expectedTimeMs)
            firstLineBonus = 0.1;

        // Capped at 1.0, so a close, long first-line match, 1.0 + 0.1 + 0.1, still scores 1.0.
        return Math.Min(1.0, offsetScore + durationBonus + firstLineBonus);
    }

    /// <summary>
    /// Log sommario dei segmenti vocali rilevati.
    /// </summary>
    private void LogVoiceSegmentsSummary(List<VoiceSegment> segments)
    {
        if (segments.Count == 0) return;

        var first = segments.First();
        var last = segments.Last();
        var totalDuration = segments.Sum(s => s.EndMs - s.StartMs);
        var avgDuration = totalDuration / segments.Count;

        Log.Information("[VadAlign] Prima voce: {Start}ms ({StartSec:F1}s), Ultima: {End}ms ({EndSec:F1}s)",
            first.StartMs, first.StartMs / 1000.0,
            last.EndMs, last.EndMs / 1000.0);
        Log.Information("[VadAlign] Durata totale voce: {Duration}ms, Media segmento: {Avg}ms",
            totalDuration, avgDuration);

        // Log primi 5 segmenti significativi
        foreach (var seg in segments.Where(s => (s.EndMs - s.StartMs) >= MinSignificantVoiceMs).Take(5))
        {
            Log.Debug("[VadAlign] Segmento significativo: {Start}ms - {End}ms (durata: {Duration}ms)",
                seg.StartMs, seg.EndMs, seg.EndMs - seg.StartMs);
        }
    }

    /// <summary>
    /// Analizza l'energia audio per trovare segmenti con attività vocale.
    /// Restituisce anche la durata totale dell'audio.
    /// </summary>
    private async Task<(List<VoiceSegment> segments, long durationMs)> AnalyzeVoiceActivityWithDurationAsync(
        string audioPath,
        CancellationToken cancellationToken)
    {
        var segments = new List<VoiceSegment>();
        long audioDurationMs = 0;

        await Task.Run(() =>
        {
            using var reader = new AudioFileReader(audioPath);
            audioDurationMs = (long)reader.TotalTime.TotalMilliseconds;
            Log.Debug("[VadAlign] Audio: {Duration}ms, {SampleRate}Hz, {Channels}ch",
                audioDurationMs, reader.WaveFormat.SampleRate, reader.WaveFormat.Channels);

            int sourceSampleRate = reader.WaveFormat.SampleRate;
            int sourceChannels = reader.WaveFormat.Channels;

            // Buffer per un frame di 30ms a 16kHz mono 16-bit
            var targetBytesPerFrame = (SampleRate * FrameSizeMs / 1000) * 2;
            var buffer = new byte[targetBytesPerFrame];

            var frameEnergies = new List<(long timeMs, float energyDb)>();

            // Legge l'audio frame per frame con resampling a 16kHz mono
            var sourceBuffer = new float[(int)((long)sourceSampleRate * FrameSizeMs * sourceChannels / 1000)];

            long currentTimeMs = 0;

            while (true)
            {
                var samplesRead = reader.Read(sourceBuffer, 0, sourceBuffer.Length);
                if (samplesRead == 0) break;

                // Cancellation ends the analysis, so no result is built from only the start of the
                // track.
                cancellationToken.ThrowIfCancellationRequested();

                // Converte a mono 16-bit a 16kHz
                int bytesRead = ResampleToMono16Bit(sourceBuffer, samplesRead, sourceSampleRate, sourceChannels, SampleRate, buffer);

                // Calcola energia del frame
                var energyDb = CalculateFrameEnergyDb(buffer, bytesRead);
                frameEnergies.Add((currentTimeMs, energyDb));

                // Time advances by a fixed 30 ms per read, so segment times assume every read
                // returns a full frame; only the last read may be short.
                currentTimeMs += FrameSizeMs;
            }

            // An empty file leaves segments empty and duration as read, which the caller reports
            // as no vocal activity.
            if (frameEnergies.Count == 0) return;

            // Calcola soglia dinamica (35% del range tra noise e peak, minimo -35dB)
            var energies = frameEnergies.Select(e => e.energyDb).OrderBy(e => e).ToList();
            // Percentile floor and peak come from the sorted frame energies, so the threshold
            // adapts to the track's loudness. Example: noise -60 dB, peak -20 dB gives -60 +
            // 40*0.35 = -46 dB, then Math.Max raises it to -35 dB; noise -40 and peak -10 gives
            // -29.5 dB, which stays.
            var noiseFloor = energies[(int)(energies.Count * 0.15)]; // 15th percentile come noise
            var peakLevel = energies[(int)(energies.Count * 0.85)]; // 85th percentile come peak

            // Soglia: al 35% tra noise e peak, ma almeno SilenceThresholdDb
            var dynamicThreshold = Math.Max(noiseFloor + (peakLevel - noiseFloor) * 0.35f, SilenceThresholdDb);

            Log.Information("[VadAlign] Soglia: {Threshold:F1}dB (noise: {Noise:F1}dB, peak: {Peak:F1}dB)",
                dynamicThreshold, noiseFloor, peakLevel);

            // Rileva segmenti vocali
            bool inVoice = false;
            long voiceStartMs = 0;
            float maxEnergyInSegment = float.MinValue;

            foreach (var (timeMs, energyDb) in frameEnergies)
            {
                bool isVoice = energyDb > dynamicThreshold;

                if (isVoice && !inVoice)
                {
                    // Inizio voce
                    inVoice = true;
                    voiceStartMs = timeMs;
                    maxEnergyInSegment = energyDb;
                }
                else if (isVoice && inVoice)
                {
                    // Continua voce
                    maxEnergyInSegment = Math.Max(maxEnergyInSegment, energyDb);
                }
                else if (!isVoice && inVoice)
                {
                    // Fine voce
                    inVoice = false;
                    // The end time is the start of the first silent frame, so duration is a
                    // multiple of 30 ms.
                    var duration = timeMs - voiceStartMs;

                    if (duration >= MinVoiceActivityMs)
                    {
                        segments.Add(new VoiceSegment
                        {
                            StartMs = voiceStartMs,
                            EndMs = timeMs,
                            PeakEnergyDb = maxEnergyInSegment
                        });
                    }
                }
            }

            // Chiudi ultimo segmento se ancora in voce
            if (inVoice)
            {
                // A segment still open at the end closes at the start of the last frame, not at
                // the audio duration.
                var lastTime = frameEnergies.Last().timeMs;
                var duration = lastTime - voiceStartMs;
                if (duration >= MinVoiceActivityMs)
                {
                    segments.Add(new VoiceSegment
                    {
                        StartMs = voiceStartMs,
                        EndMs = lastTime,
                        PeakEnergyDb = maxEnergyInSegment
                    });
                }
            }

            // Merge segmenti vicini
            segments = MergeCloseSegments(segments, MaxGapForMergeMs);

        }, cancellationToken);

        return (segments, audioDurationMs);
    }

    /// <summary>
    /// Resamples stereo/mono float audio to mono 16-bit PCM at target sample rate.
    /// </summary>
    private static int ResampleToMono16Bit(float[] srcSamples, int samplesRead, int srcRate, int srcChannels, int targetRate, byte[] output)
    {
        // Mix to mono float
        var srcMono = new float[samplesRead / srcChannels];
        for (int i = 0; i < srcMono.Length; i++)
        {
            float sum = 0;
            for (int ch = 0; ch < srcChannels; ch++)
                sum += srcSamples[i * srcChannels + ch];
            srcMono[i] = sum / srcChannels;
        }

        // Resample with linear interpolation
        double ratio = (double)srcRate / targetRate;
        // Output is limited by both the resampled length and the buffer size. Example: 1323 mono
        // samples at 44100 to 16000 gives ratio 2.75625 and 480 samples, exactly filling the
        // 960-byte buffer.
        int outSamples = Math.Min((int)(srcMono.Length / ratio), output.Length / 2);
        int outPos = 0;

        for (int i = 0; i < outSamples; i++)
        {
            double srcPos = i * ratio;
            int idx0 = (int)srcPos;
            double frac = srcPos - idx0;

            float val;
            if (idx0 + 1 < srcMono.Length)
                val = (float)(srcMono[idx0] * (1 - frac) + srcMono[idx0 + 1] * frac);
            else if (idx0 < srcMono.Length)
                val = srcMono[idx0];
            else
                break;

            // Convert float to 16-bit PCM
            short pcm = (short)Math.Clamp(val * 32767f, -32768f, 32767f);
            // Little-endian byte order, low byte first, matching BitConverter.ToInt16 on the usual
            // platforms.
            output[outPos++] = (byte)(pcm & 0xFF);
            output[outPos++] = (byte)((pcm >> 8) & 0xFF);
        }

        return outPos;
    }

    /// <summary>
    /// Calcola l'energia RMS di un frame in dB.
    /// </summary>
    private float CalculateFrameEnergyDb(byte[] buffer, int bytesRead)
    {
        double sum = 0;
        int sampleCount = bytesRead / 2;

        // Stops before an odd trailing byte so ToInt16 never reads past the data.
        for (int i = 0; i < bytesRead - 1; i += 2)
        {
            double sample = BitConverter.ToInt16(buffer, i) / 32768.0;
            sum += sample * sample;
        }

        // Silence or an empty frame returns -100 dB instead of negative infinity from Log10(0).
        if (sampleCount == 0 || sum == 0)
            return -100f;

        var rms = Math.Sqrt(sum / sampleCount);
        var energyDb = (float)(20 * Math.Log10(rms));
        return float.IsNegativeInfinity(energyDb) ? -100f : energyDb;
    }

    /// <summary>
    /// Fonde segmenti vicini che probabilmente sono la stessa frase.
    /// </summary>
    private List<VoiceSegment> MergeCloseSegments(List<VoiceSegment> segments, int maxGapMs)
    {
        // With zero or one segment the same list is returned, not a copy.
        if (segments.Count <= 1) return segments;

        var merged = new List<VoiceSegment>();
        var current = segments[0];

        for (int i = 1; i < segments.Count; i++)
        {
            var next = segments[i];
            var gap = next.StartMs - current.EndMs;

            // Segments 400 ms apart or closer join; the merged one keeps the earlier start and the
            // later end.
            if (gap <= maxGapMs)
            {
                // Fonde
                current = new VoiceSegment
                {
                    StartMs = current.StartMs,
                    EndMs = next.EndMs,
                    PeakEnergyDb = Math.Max(current.PeakEnergyDb, next.PeakEnergyDb)
                };
            }
            else
            {
                merged.Add(current);
                current = next;
            }
        }
        merged.Add(current);

        Log.Debug("[VadAlign] Segmenti dopo merge: {Before} -> {After}", segments.Count, merged.Count);

        return merged;
    }

    /// <summary>
    /// Parsa il testo LRC originale con tempi.
    /// </summary>
    private List<LyricLineWithOriginalTime> ParsePlainLyrics(string plainLyrics)
    {
        var lines = new List<LyricLineWithOriginalTime>();
        // Splitting on both characters with RemoveEmptyEntries handles \n, \r\n and \r line
        // endings alike.
        var rawLines = plainLyrics.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in rawLines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            // Salta metadati
            if (Regex.IsMatch(trimmed, @"^\[[a-z]{2}:")) continue;

            // Estrae timestamp [mm:ss.cs] o [mm:ss.mmm]
            var match = Regex.Match(trimmed, @"^\[(\d{2}):(\d{2})(?:[:\.](\d{2,3}))?\](.*)$");
            if (match.Success)
            {
                var min = int.Parse(match.Groups[1].Value);
                var sec = int.Parse(match.Groups[2].Value);
                var cs = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
                // Three digits are milliseconds; cs * 10 below expects hundredths.
                if (match.Groups[3].Value.Length == 3) cs /= 10;
                var text = match.Groups[4].Value.Trim();

                // A timestamp with no text marks an instrumental pause and is dropped, so its time
                // never becomes an anchor.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lines.Add(new LyricLineWithOriginalTime
                    {
                        Text = text,
                        OriginalTimeMs = min * 60 * 1000 + sec * 1000 + cs * 10
                    });
                }
            }
            else
            {
                // Testo senza timestamp
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    lines.Add(new LyricLineWithOriginalTime
                    {
                        Text = trimmed,
                        OriginalTimeMs = null
                    });
                }
            }
        }

        return lines;
    }

    private ForcedAlignmentResult BuildResult(List<AlignedLyricLine> alignedLines)
    {
        // Genera LRC formattato
        var sb = new System.Text.StringBuilder();
        foreach (var line in alignedLines)
        {
            var ts = TimeSpan.FromMilliseconds(line.StartMs);
            // Minutes wrap at each hour because ts.Minutes excludes hours, and milliseconds are
            // truncated to hundredths.
            var timestamp = $"[{ts.Minutes:D2}:{ts.Seconds:D2}.{ts.Milliseconds / 10:D2}]";
            sb.AppendLine($"{timestamp}{line.Text}");
        }

        var avgConfidence = alignedLines.Count > 0
            ? alignedLines.Average(l => l.Confidence)
            : 0;

        return new ForcedAlignmentResult
        {
            Success = true,
            Lines = alignedLines,
            LrcContent = sb.ToString(),
            AverageConfidence = avgConfidence
        };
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

    /// <inheritdoc />
    public ForcedAlignmentStatus Status { get; private set; } = ForcedAlignmentStatus.Ready;
}
