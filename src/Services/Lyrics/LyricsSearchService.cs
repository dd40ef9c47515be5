using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;
using Serilog;

namespace ToSing.Services.Lyrics;

/// <summary>
/// Servizio per la ricerca e sincronizzazione testi da LRCLIB
/// </summary>
public partial class LyricsSearchService : ILyricsSearchService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger _logger;
    private static readonly string LrcLibBaseUrl = Environment.GetEnvironmentVariable("TOSING_LRCLIB_URL") ?? "https://lrclib.net/api";
    /// <summary>
    /// Used only by the second fuzzy tier.
    /// </summary>
    private const int DurationToleranceSeconds = 15;
    /// <summary>
    /// The factor is the track duration over the record's duration. The 0.90–1.10 range limits both
    /// the fuzzy pick and the stretch that is applied.
    /// </summary>
    private const double MaxStretchFactor = 1.10;  // Max 10% di stretching per evitare distorsioni
    private const double MinStretchFactor = 0.90;
    
    public LyricsSearchService(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // These settings apply to the whole HttpClient instance passed in, for every request made
        // through it.
        _httpClient.DefaultRequestHeaders.Add("User-Agent", "ToSing Karaoke App/1.0");
        _httpClient.Timeout = TimeSpan.FromSeconds(15);
        _logger = Log.ForContext<LyricsSearchService>();
    }
    
    public async Task<LyricsSearchResult> SearchLyricsAsync(
        string title,
        string artist,
        long durationMs,
        CancellationToken cancellationToken = default)
    {
        var result = new LyricsSearchResult();
        
        // Normalizza i parametri di ricerca
        var normalizedTitle = NormalizeSearchTerm(title);
        var normalizedArtist = NormalizeSearchTerm(artist);
        
        _logger.Information("Ricerca testi per: {Artist} - {Title} (durata: {Duration}ms)", 
            artist, title, durationMs);
        
        // ========== STRATEGIA 1: Ricerca esatta dei metadati ==========
        try
        {
            // A timeout or HTTP error here is only logged, and the search falls through to the
            // next strategy; a cancellation by the caller ends the search in every strategy. Each
            // request can wait up to the client's 15 s timeout.
            var exactResult = await SearchLrcLibExactAsync(normalizedTitle, normalizedArtist, durationMs, cancellationToken);
            if (exactResult.Found)
            {
                _logger.Information("Testi trovati su LRCLIB (exact) per: {Artist} - {Title}", artist, title);
                return AdjustLyricsTiming(exactResult, durationMs);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "Errore ricerca LRCLIB exact");
        }

        // ========== STRATEGIA 2: Ricerca fuzzy con normalizzazione ==========
        try
        {
            var fuzzyResult = await SearchLrcLibFuzzyAsync(normalizedTitle, normalizedArtist, durationMs, cancellationToken);
            if (fuzzyResult.Found)
            {
                _logger.Information("Testi trovati su LRCLIB (fuzzy) per: {Artist} - {Title}", artist, title);
                return AdjustLyricsTiming(fuzzyResult, durationMs);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "Errore ricerca LRCLIB fuzzy");
        }

        // ========== STRATEGIA 3: Varianti del titolo e artista ==========
        var titleVariants = GenerateTitleVariants(title);
        var artistVariants = GenerateArtistVariants(artist);
        
        // Each pair costs one request, sent one after another. With 4 title variants and 3 artist
        // variants that is up to 11 requests, since the pair already tried is skipped. The first
        // hit ends the search.
        foreach (var titleVar in titleVariants)
        {
            foreach (var artistVar in artistVariants)
            {
                // This skips only the pair strategy 2 already sent. The other variants are built
                // from the raw title and artist, so featured and suffix parts are cut before
                // normalizing.
                if (titleVar == normalizedTitle && artistVar == normalizedArtist)
                    continue;
                    
                try
                {
                    var variantResult = await SearchLrcLibFuzzyAsync(titleVar, artistVar, durationMs, cancellationToken);
                    if (variantResult.Found)
                    {
                        _logger.Information("Testi trovati con variante: {Artist} - {Title}", artistVar, titleVar);
                        return AdjustLyricsTiming(variantResult, durationMs);
                    }
                }
                catch when (!cancellationToken.IsCancellationRequested) { /* Continua con la prossima variante */ }
            }
        }

        // ========== STRATEGIA 4: Solo titolo (per brani poco conosciuti) ==========
        try
        {
            // This searches without the artist and takes the closest duration, with no limit on
            // the difference.
            var titleOnlyResult = await SearchLrcLibByTitleOnlyAsync(normalizedTitle, durationMs, cancellationToken);
            if (titleOnlyResult.Found)
            {
                _logger.Information("Testi trovati solo per titolo: {Title}", title);
                return AdjustLyricsTiming(titleOnlyResult, durationMs);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.Warning(ex, "Errore ricerca solo titolo");
        }
        
        // Quality keeps its default here, because AdjustLyricsTiming is not called.
        result.Found = false;
        result.ErrorMessage = "Testi non trovati in nessun database";
        _logger.Warning("Nessun testo trovato per: {Artist} - {Title}", artist, title);
        
        return result;
    }
    
    /// <summary>
    /// Ricerca esatta su LRCLIB con tutti i parametri
    /// </summary>
    private async Task<LyricsSearchResult> SearchLrcLibExactAsync(
        string title, 
        string artist, 
        long durationMs,
        CancellationToken cancellationToken)
    {
        var result = new LyricsSearchResult();
        
        // LRCLIB richiede duration in SECONDI
        var durationSeconds = (int)(durationMs / 1000);
        
        var url = $"{LrcLibBaseUrl}/get?" +
                  $"track_name={HttpUtility.UrlEncode(title)}&" +
                  $"artist_name={HttpUtility.UrlEncode(artist)}&" +
                  $"duration={durationSeconds}";

        var response = await _httpClient.GetAsync(url, cancellationToken);
        
        if (!response.IsSuccessStatusCode)
        {
            // Any non-success status gives Found false, so the caller moves on to the next
            // strategy.
            return result;
        }
        
        var lrcResponse = await response.Content.ReadFromJsonAsync<LrcLibResponse>(cancellationToken);
        return ParseLrcLibResponse(lrcResponse);
    }
    
    /// <summary>
    /// Ricerca fuzzy su LRCLIB usando l'endpoint /search
    /// </summary>
    private async Task<LyricsSearchResult> SearchLrcLibFuzzyAsync(
        string title,
        string artist,
        long durationMs,
        CancellationToken cancellationToken)
    {
        var result = new LyricsSearchResult();

        var url = $"{LrcLibBaseUrl}/search?" +
                  $"track_name={HttpUtility.UrlEncode(title)}&" +
                  $"artist_name={HttpUtility.UrlEncode(artist)}";

        var response = await _httpClient.GetAsync(url, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return result;
        }

        var searchResults = await response.Content.ReadFromJsonAsync<List<LrcLibResponse>>(cancellationToken);

        if (searchResults == null || searchResults.Count == 0)
        {
            return result;
        }

        // Trova il miglior match basato su durata
        var durationSeconds = durationMs / 1000.0;
        
        // Prima cerca match con testi sincronizzati e durata simile
        var scoredResults = searchResults
            .Where(r => !string.IsNullOrEmpty(r.SyncedLyrics))
            .Select(r => new
            {
                Response = r,
                DurationDiff = Math.Abs(r.Duration - durationSeconds),
                StretchFactor = durationSeconds / r.Duration
            })
            .ToList();

        // ========== MATCH PERFETTO: diff < 5s ==========
        var perfectMatch = scoredResults
            .Where(r => r.DurationDiff <= 5)
            .OrderBy(r => r.DurationDiff)
            .FirstOrDefault();

        // A record within 5 s is taken even if its factor is outside 0.90–1.10. For short tracks
        // that can happen: a 40 s track against a 45 s record gives 0.889.
        if (perfectMatch != null)
        {
            _logger.Debug("Match quasi perfetto trovato (diff: {Diff}s)", perfectMatch.DurationDiff);
            var parsedResult = ParseLrcLibResponse(perfectMatch.Response);
            if (parsedResult.Found)
            {
                parsedResult.OriginalDurationMs = (long)(perfectMatch.Response.Duration * 1000);
            }
            return parsedResult;
        }

        // ========== MATCH ACCETTABILE: diff < 15s E stretchFactor 0.9-1.1 ==========
        var acceptableMatch = scoredResults
            .Where(r => r.DurationDiff <= DurationToleranceSeconds)
            .Where(r => r.StretchFactor >= MinStretchFactor && r.StretchFactor <= MaxStretchFactor)
            .OrderBy(r => r.DurationDiff)
            .FirstOrDefault();

        if (acceptableMatch != null)
        {
            _logger.Debug("Match accettabile trovato (diff: {Diff}s, stretch: {Stretch:F3}x)", 
                acceptableMatch.DurationDiff, acceptableMatch.StretchFactor);
            var parsedResult = ParseLrcLibResponse(acceptableMatch.Response);
            if (parsedResult.Found)
            {
                parsedResult.OriginalDurationMs = (long)(acceptableMatch.Response.Duration * 1000);
            }
            return parsedResult;
        }

        // ========== MATCH SOLO CON STRETCHING: stretchFactor 0.9-1.1 (indipendentemente da diff) ==========
        var stretchOnlyMatch = scoredResults
            .Where(r => r.StretchFactor >= MinStretchFactor && r.StretchFactor <= MaxStretchFactor)
            .OrderBy(r => r.DurationDiff)
            .FirstOrDefault();

        // This tier adds only long tracks. A 330 s track against a 310 s record differs by 20 s,
        // but the factor 1.0645 is in range. A record with Duration 0 gives an infinite or NaN
        // factor and never passes a range check.
        if (stretchOnlyMatch != null)
        {
            _logger.Warning("Usando match con stretching (diff: {Diff}s, stretch: {Stretch:F3}x) - potrebbe essere impreciso", 
                stretchOnlyMatch.DurationDiff, stretchOnlyMatch.StretchFactor);
            var parsedResult = ParseLrcLibResponse(stretchOnlyMatch.Response);
            if (parsedResult.Found)
            {
                parsedResult.OriginalDurationMs = (long)(stretchOnlyMatch.Response.Duration * 1000);
            }
            return parsedResult;
        }

        // Se non ci sono testi sincronizzati adatti, prendi quelli con durata più vicina
        var plainLyricsMatch = searchResults
            .Where(r => !string.IsNullOrEmpty(r.PlainLyrics))
            .OrderBy(r => Math.Abs(r.Duration - durationSeconds))
            .FirstOrDefault();

        if (plainLyricsMatch != null)
        {
            _logger.Warning("Nessun testo sincronizzato compatibile, usando testi plain");
            // A record chosen here that also has synced lyrics is still parsed as synced, because
            // ParseLrcLibResponse prefers SyncedLyrics. Its stretch factor was never checked
            // against the 0.90–1.10 range.
            var parsedResult = ParseLrcLibResponse(plainLyricsMatch);
            if (parsedResult.Found)
            {
                parsedResult.OriginalDurationMs = (long)(plainLyricsMatch.Duration * 1000);
            }
            return parsedResult;
        }
        
        _logger.Warning("Nessun match trovato per durata {Duration}s", durationSeconds);
        return result;
    }
    
    /// <summary>
    /// Ricerca solo per titolo (per brani molto noti)
    /// </summary>
    private async Task<LyricsSearchResult> SearchLrcLibByTitleOnlyAsync(
        string title,
        long durationMs,
        CancellationToken cancellationToken)
    {
        var result = new LyricsSearchResult();
        
        var url = $"{LrcLibBaseUrl}/search?" +
                  $"track_name={HttpUtility.UrlEncode(title)}";

        var response = await _httpClient.GetAsync(url, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            return result;
        }

        var searchResults = await response.Content.ReadFromJsonAsync<List<LrcLibResponse>>(cancellationToken);

        if (searchResults == null || searchResults.Count == 0)
        {
            return result;
        }

        // Prendi il primo risultato che ha testi sincronizzati
        // e la durata più vicina
        var durationSeconds = durationMs / 1000.0;
        var bestMatch = searchResults
            .Where(r => !string.IsNullOrEmpty(r.SyncedLyrics))
            .OrderBy(r => Math.Abs(r.Duration - durationSeconds))
            .FirstOrDefault();

        if (bestMatch == null)
        {
            // Prova con testi plain se non ci sono sincronizzati
            bestMatch = searchResults
                .Where(r => !string.IsNullOrEmpty(r.PlainLyrics))
                .OrderBy(r => Math.Abs(r.Duration - durationSeconds))
                .FirstOrDefault();
        }
        
        if (bestMatch == null)
        {
            return result;
        }
        
        var parsedResult = ParseLrcLibResponse(bestMatch);
        if (parsedResult.Found)
        {
            parsedResult.OriginalDurationMs = (long)(bestMatch.Duration * 1000);
        }
        return parsedResult;
    }
    
    /// <summary>
    /// Converte la risposta LRCLIB nel nostro formato
    /// </summary>
    private LyricsSearchResult ParseLrcLibResponse(LrcLibResponse? lrcResponse)
    {
        var result = new LyricsSearchResult();
        
        if (lrcResponse == null)
        {
            return result;
        }
        
        result.Source = "LRCLIB";
        // These are set before the lyrics are checked, so Source and duration are filled even when
        // Found stays false because both lyrics fields are empty.
        result.OriginalDurationMs = (long)(lrcResponse.Duration * 1000);
        
        // Preferisci testi sincronizzati
        if (!string.IsNullOrEmpty(lrcResponse.SyncedLyrics))
        {
            result.Found = true;
            result.IsSynced = true;
            // Found is true even if no line parses; AdjustLyricsTiming then rates the result Poor.
            result.Lines = ParseLrcFormat(lrcResponse.SyncedLyrics);
            result.PlainText = lrcResponse.PlainLyrics;
        }
        else if (!string.IsNullOrEmpty(lrcResponse.PlainLyrics))
        {
            // Fallback a testi non sincronizzati
            result.Found = true;
            result.IsSynced = false;
            // Plain lines all start at 0 ms. AdjustLyricsTiming returns NotSynced for them without
            // computing end times.
            result.PlainText = lrcResponse.PlainLyrics;
            
            // Crea linee non sincronizzate
            result.Lines = lrcResponse.PlainLyrics.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => new LyricLineData
                {
                    Text = line.Trim(),
                    StartTimeMs = 0
                })
                .ToList();
        }
        
        return result;
    }
    
    /// <summary>
    /// Aggiusta il timing dei testi per matchare la durata del file audio
    /// Applica solo stretching indipendente (non time-shifting) per mantenere precisione
    /// </summary>
    private LyricsSearchResult AdjustLyricsTiming(LyricsSearchResult result, long targetDurationMs)
    {
        if (!result.Found)
        {
            result.Quality = SyncQuality.None;
            return result;
        }

        if (!result.IsSynced)
        {
            result.Quality = SyncQuality.NotSynced;
            return result;
        }

        if (result.Lines.Count == 0)
        {
            result.Quality = SyncQuality.Poor;
            return result;
        }

        // Ottieni la durata originale del testo
        long sourceDurationMs = result.OriginalDurationMs;

        // Se non abbiamo la durata originale, stima dall'ultima linea
        if (sourceDurationMs <= 0)
        {
            var lastLine = result.Lines.LastOrDefault(l => l.StartTimeMs > 0);
            if (lastLine != null)
            {
                // Without a record duration, the last timed line plus 5 s is used: a last line at
                // 180000 ms gives 185000. Lines at 0 ms are ignored, so if every line is at 0 the
                // result is Poor and unstretched.
                sourceDurationMs = lastLine.StartTimeMs + 5000;
            }
            else
            {
                result.Quality = SyncQuality.Poor;
                RecalculateEndTimes(result.Lines, targetDurationMs);
                return result;
            }
        }

        // Calcola le metriche di qualità
        var durationDifference = Math.Abs(targetDurationMs - sourceDurationMs) / 1000.0;
        // The factor is the track length over the lyric length. A target of 240000 ms against a
        // source of 250000 ms gives 0.96, a 10 s difference and 4%, so Good. A target of 0 gives a
        // factor of 0, which is out of range, so nothing is stretched.
        var stretchFactor = (double)targetDurationMs / sourceDurationMs;
        var stretchPercentage = Math.Abs(stretchFactor - 1.0) * 100;
        
        result.DurationDifferenceSeconds = durationDifference;
        
        // Determina la qualità della sincronizzazione
        if (durationDifference <= 5)
        {
            result.Quality = SyncQuality.Excellent;
            _logger.Information("Sincronizzazione ECCELLENTE (diff: {Diff:F1}s)", durationDifference);
        }
        else if (stretchPercentage < 5)  // meno del 5% di stretching
        {
            result.Quality = SyncQuality.Good;
            _logger.Information("Sincronizzazione BUONA (diff: {Diff:F1}s, stretch: {Stretch:F1}%)", durationDifference, stretchPercentage);
        }
        else if (stretchFactor >= MinStretchFactor && stretchFactor <= MaxStretchFactor)
        {
            result.Quality = SyncQuality.Acceptable;
            _logger.Warning("Sincronizzazione ACCETTABILE (diff: {Diff:F1}s, stretch: {Stretch:F1}%)", durationDifference, stretchPercentage);
        }
        else
        {
            result.Quality = SyncQuality.Poor;
            _logger.Warning("Sincronizzazione SCARSA (diff: {Diff:F1}s, stretch: {Stretch:F1}%) - testi potrebbero essere sfasati", 
                durationDifference, stretchPercentage);
        }

        // Solo stretching indipendente se necessario (nessun time-shifting)
        if (Math.Abs(stretchFactor - 1.0) < 0.02)
        {
            // Timings are left as they are only below 2%, so an Excellent match can still be
            // stretched: a 100 s track against a 95 s record gives 1.0526 and is scaled.
            _logger.Debug("Stretching non necessario (diff < 2%)");
            RecalculateEndTimes(result.Lines, targetDurationMs);
            return result;
        }
        
        // STRETCHING INDIPENDENTE SOLO se nel range consentito
        if (stretchFactor < MinStretchFactor || stretchFactor > MaxStretchFactor)
        {
            // Out-of-range timings are kept unscaled but still get end times, so the lyrics play
            // on the record's own timing.
            _logger.Warning("Stretching fuori range ({Factor:F3}x), NON applicato", stretchFactor);
            RecalculateEndTimes(result.Lines, targetDurationMs);
            return result;
        }
        
        _logger.Information("Applicando stretching: {Factor:F3}x (originale: {Original}ms, target: {Target}ms)", 
            stretchFactor, sourceDurationMs, targetDurationMs);
            
        // Applica stretching proporzionale a tutte le linee (nessun time-shifting)
        foreach (var line in result.Lines)
        {
            // Scaling from zero moves late lines the most: at 1.05, 10000 ms becomes 10500 and
            // 200000 becomes 210000. The cast truncates, and the lines are changed in place.
            line.StartTimeMs = (long)(line.StartTimeMs * stretchFactor);
        }

        // Ricalcola end times
        RecalculateEndTimes(result.Lines, targetDurationMs);

        return result;
    }
    
    /// <summary>
    /// Ricalcola i tempi di fine per ogni linea
    /// </summary>
    private void RecalculateEndTimes(List<LyricLineData> lines, long totalDurationMs)
    {
        for (int i = 0; i < lines.Count - 1; i++)
        {
            // Each line ends where the next one begins. This relies on the lines being in start
            // order; ParseLrcFormat keeps file order and does not sort.
            lines[i].EndTimeMs = lines[i + 1].StartTimeMs;
        }
        
        // L'ultima linea dura al massimo 10 secondi, senza superare la fine del brano
        if (lines.Count > 0)
        {
            var lastLine = lines[^1];
            // A last line at 230000 ms in a 236000 ms track ends at 236000; one at 200000 ms ends
            // at 210000.
            lastLine.EndTimeMs = Math.Min(totalDurationMs, lastLine.StartTimeMs + 10000);
        }
    }
    
    /// <summary>
    /// Parsa il formato LRC
    /// </summary>
    private List<LyricLineData> ParseLrcFormat(string lrcContent)
    {
        var lines = new List<LyricLineData>();
        var contentLines = lrcContent.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        
        // Pattern: [mm:ss.xx] testo oppure [mm:ss:xx] testo
        foreach (var line in contentLines)
        {
            // Only two-digit minutes and seconds with an optional two-digit fraction match. Lines
            // such as [00:12.345] or [ar:...] are dropped, and only the first timestamp on a line
            // is read.
            var match = LrcTimestampRegex().Match(line);
            
            if (match.Success)
            {
                var minutes = int.Parse(match.Groups[1].Value);
                var seconds = int.Parse(match.Groups[2].Value);
                var centiseconds = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : 0;
                
                // [01:02.50] gives 60000 + 2000 + 500 = 62500 ms, because the fraction is read as
                // hundredths.
                var startTimeMs = (minutes * 60 * 1000) + (seconds * 1000) + (centiseconds * 10);
                var text = line.Substring(match.Length).Trim();
                
                // A timestamp with no text adds no line, so the previous line runs on until the
                // next line that has text.
                if (!string.IsNullOrWhiteSpace(text))
                {
                    lines.Add(new LyricLineData
                    {
                        StartTimeMs = startTimeMs,
                        Text = text
                    });
                }
            }
        }
        
        return lines;
    }
    
    #region Normalizzazione e Varianti
    
    /// <summary>
    /// Normalizza i termini di ricerca rimuovendo caratteri speciali
    /// </summary>
    private static string NormalizeSearchTerm(string term)
    {
        // Bracketed parts are removed first, then punctuation: "AC/DC" becomes "ACDC", and "Don't
        // Stop Me Now (Live)" becomes "Don't Stop Me Now". Hyphens and apostrophes are kept.
        if (string.IsNullOrWhiteSpace(term))
            return "";
            
        // Rimuove parentesi e contenuto tra parentesi
        term = Regex.Replace(term, @"\s*[\(\[].*?[\)\]]", "");
        
        // Rimuove caratteri speciali non necessari
        term = Regex.Replace(term, @"[^\w\s\-'àèéìòùäëïöü]", "", RegexOptions.IgnoreCase);
        
        // Rimuove spazi iniziali e finali
        return term.Trim();
    }
    
    /// <summary>
    /// Genera varianti del titolo per aumentare le chance di match
    /// </summary>
    private List<string> GenerateTitleVariants(string title)
    {
        // The set ignores case, so variants that differ only in case collapse into the one added
        // first, the plain normalized title.
        var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = NormalizeSearchTerm(title);
        
        // Variante base
        variants.Add(normalized);
        
        // Rimuove "feat.", "ft.", "featuring"
        var noFeat = Regex.Replace(title, @"\s*(?<!\w)(feat\.?|ft\.?|featuring)\s+.*", "", RegexOptions.IgnoreCase);
        // Cuts from the joiner word to the end: "Song feat. Someone" gives "Song". Only whole
        // words count, so "Gift Shop" stays whole.
        variants.Add(NormalizeSearchTerm(noFeat));
        
        // Rimuove suffissi dopo il trattino (Remix, Live, Acoustic, ecc.)
        var noSuffix = Regex.Replace(title, @"\s*[-–]\s*(remix|remaster|live|acoustic|version|edit|radio|extended|original|mix).*", "", RegexOptions.IgnoreCase);
        // The cut happens only when a dash is followed by one of these words: "Song - Live at
        // Home" gives "Song".
        variants.Add(NormalizeSearchTerm(noSuffix));
        
        // Rimuove l'anno e quanto segue (es. "2011 Remaster")
        var noYear = Regex.Replace(title, @"\s*[-–]?\s*\d{4}\s*[-–]?\s*(remaster)?.*", "", RegexOptions.IgnoreCase);
        // Cuts from the first run of four digits to the end: "Song - 2011 Remaster" gives "Song".
        // A title that starts with four digits becomes empty and is dropped below.
        variants.Add(NormalizeSearchTerm(noYear));
        
        // Prende solo la parte prima del trattino
        var parts = title.Split(new[] { " - ", " – ", " — " }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1)
        {
            // Only spaced dashes split the title, so hyphenated words stay whole.
            variants.Add(NormalizeSearchTerm(parts[0]));
        }
        
        // Prende solo la parte prima della parentesi
        var beforeParen = title.IndexOf('(');
        // The > 0 check stops a title that starts with '(' from being cut to nothing.
        if (beforeParen > 0)
        {
            variants.Add(NormalizeSearchTerm(title.Substring(0, beforeParen)));
        }
        
        // Rimuove empty entries
        variants.RemoveWhere(string.IsNullOrWhiteSpace);
        
        return variants.ToList();
    }
    
    /// <summary>
    /// Genera varianti dell'artista per aumentare le chance di match
    /// </summary>
    private List<string> GenerateArtistVariants(string artist)
    {
        var variants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var normalized = NormalizeSearchTerm(artist);
        
        // Variante base
        variants.Add(normalized);
        
        // Rimuove "feat.", "ft.", "featuring", "&", "and", "vs.", "with", "x"
        var noFeat = Regex.Replace(artist, @"\s*(?<!\w)(feat\.?|ft\.?|featuring|&|and|vs\.?|with|x)\s+.*", "", RegexOptions.IgnoreCase);
        // Cuts from the first joiner to the end: "Simon & Garfunkel" gives "Simon". Only whole
        // words count, so "Max Band" stays whole.
        variants.Add(NormalizeSearchTerm(noFeat));
        
        // Solo la prima parte prima di virgola
        var parts = artist.Split(',');
        if (parts.Length > 1)
        {
            variants.Add(NormalizeSearchTerm(parts[0]));
        }
        
        // Rimuove "The" all'inizio (per band)
        if (normalized.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
        {
            // "The Beatles" also yields "Beatles".
            variants.Add(normalized.Substring(4));
        }
        
        // Aggiunge "The" se non presente
        if (!normalized.StartsWith("The ", StringComparison.OrdinalIgnoreCase))
        {
            // "Queen" also yields "The Queen", so a non-empty artist always has at least two
            // variants, which at least doubles the strategy 3 requests.
            variants.Add("The " + normalized);
        }
        
        variants.RemoveWhere(string.IsNullOrWhiteSpace);
        return variants.ToList();
    }
    
    #endregion
    
    /// <summary>
    /// Minutes and seconds are exactly two digits; the fraction may follow either ':' or '.'.
    /// </summary>
    [GeneratedRegex(@"\[(\d{2}):(\d{2})(?:[:\.](\d{2}))?\]")]
    private static partial Regex LrcTimestampRegex();
}

#region DTOs for LRCLIB API

internal class LrcLibResponse
{
    [JsonPropertyName("id")]
    public int Id { get; set; }
    
    [JsonPropertyName("trackName")]
    public string? TrackName { get; set; }
    
    [JsonPropertyName("artistName")]
    public string? ArtistName { get; set; }
    
    [JsonPropertyName("albumName")]
    public string? AlbumName { get; set; }
    
    /// <summary>
    /// Seconds, possibly fractional, multiplied by 1000 for OriginalDurationMs. It stays 0 when
    /// missing from the JSON.
    /// </summary>
    [JsonPropertyName("duration")]
    public double Duration { get; set; }
    
    [JsonPropertyName("instrumental")]
    public bool Instrumental { get; set; }
    
    [JsonPropertyName("plainLyrics")]
    public string? PlainLyrics { get; set; }
    
    [JsonPropertyName("syncedLyrics")]
    public string? SyncedLyrics { get; set; }
}

#endregion
