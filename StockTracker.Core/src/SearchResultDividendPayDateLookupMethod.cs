/*
 * Finds a likely dividend pay date for a position by fetching an HTML search results page for its
 * symbol and scoring the dates found in the page's visible text. TryLookupAsync does the HTTP
 * request, and ParseLookupResult turns the HTML into plain text and runs three separate candidate
 * searches over it: pay dates, payment schedule and per-share amount. Each candidate is scored by
 * keyword phrases within a fixed character window around it. Repeats of the same value add a
 * bonus. Only winners scoring at least 25 are reported, and the date is required while schedule
 * and amount are optional.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Recognizers.Text;
using Microsoft.Recognizers.Text.DateTime;
using NodaTime;

namespace StockTracker;

/// <summary>
/// Dividend pay date lookup that fetches search results for a symbol
/// and extracts the most likely date from the returned HTML text.
/// </summary>
public sealed class SearchResultDividendPayDateLookupMethod : IDividendPayDateLookupMethod
{
    /// <summary>
    /// Used both as the Name of this lookup method and as the source name in every found result.
    /// </summary>
    private const string SourceNameValue = "Search result suggestion";

    private readonly HttpClient httpClient;
    /// <summary>
    /// Supplies the reference date for each lookup, so the date window and the past/future scoring
    /// are relative to it rather than read from the clock inside the parser.
    /// </summary>
    private readonly Func<LocalDate> todayProvider;

    /// <summary>
    /// Creates its own HttpClient and takes today from the local system date.
    /// </summary>
    public SearchResultDividendPayDateLookupMethod()
        : this(new HttpClient(), () => LocalDate.FromDateTime(DateTime.Today))
    {
    }

    public SearchResultDividendPayDateLookupMethod(HttpClient httpClient, Func<LocalDate> todayProvider)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.todayProvider = todayProvider ?? throw new ArgumentNullException(nameof(todayProvider));
    }

    public string Name => SourceNameValue;

    /// <summary>
    /// A missing or blank symbol returns NotFound without any request. Network failures and
    /// cancellation raised by SendAsync or the body read are not caught here and reach the caller.
    /// </summary>
    public async Task<DividendPayDateLookupResult> TryLookupAsync(Position position, CancellationToken cancellationToken)
    {
        if (position == null || string.IsNullOrWhiteSpace(position.Symbol))
        {
            return DividendPayDateLookupResult.NotFound("No symbol was available for dividend pay date lookup.");
        }

        string searchUrl = DividendPayDateSearchQuery.BuildAutomatedSearchUrl(position.Symbol);

        // The user-agent, accept and English language headers ask the server for an English HTML
        // page, which the English date recognizer and the English phrase lists below depend on.
        using var request = new HttpRequestMessage(HttpMethod.Get, searchUrl);
        request.Headers.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        request.Headers.Accept.ParseAdd("text/html,application/xhtml+xml");
        request.Headers.AcceptLanguage.ParseAdd("en-US,en;q=0.9");

        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return DividendPayDateLookupResult.NotFound("Search results did not return result text for " + position.Symbol + ".");
        }

        string html = await response.Content.ReadAsStringAsync(cancellationToken);
        return ParseLookupResult(position.Symbol, searchUrl, html, todayProvider());
    }

    /// <summary>
    /// Takes today as a parameter, so the result depends only on its inputs. Returns NotFound when
    /// there are no date candidates or when the best one scores under 25.
    /// </summary>
    internal static DividendPayDateLookupResult ParseLookupResult(string symbol, string sourceUrl, string html, LocalDate today)
    {
        string text = ExtractVisibleText(html);

        DateCandidate[] candidates = FindDateCandidates(symbol, text, today).ToArray();
        if (candidates.Length == 0)
        {
            return DividendPayDateLookupResult.NotFound("Search results did not include a likely dividend pay date for " + symbol + ".");
        }

        // Merges candidates per date, then ranks. Ties on score go to future dates before past
        // ones, then to the date nearest today.
        DateCandidate best = candidates
            .GroupBy(candidate => candidate.Date)
            .Select(group =>
            {
                var bestForDate = group.OrderByDescending(candidate => candidate.Score).First();
                // Each extra sighting of the same date adds 12. For example, a date seen three
                // times whose best sighting scored 50 ends at 50 + 2 * 12 = 74.
                return bestForDate with { Score = bestForDate.Score + ((group.Count() - 1) * 12) };
            })
            .OrderByDescending(candidate => candidate.Score)
            .ThenBy(candidate => candidate.Date < today ? 1 : 0)
            .ThenBy(candidate => Math.Abs(Period.Between(today, candidate.Date, PeriodUnits.Days).Days))
            .First();

        if (best.Score < 25)
        {
            return DividendPayDateLookupResult.NotFound("Search results did not include a strong dividend pay date suggestion for " + symbol + ".");
        }

        // With no schedule matches, FirstOrDefault yields a default struct whose Score is 0. That
        // fails the 25 check below, so the schedule is reported as null rather than a default enum
        // value.
        ScheduleCandidate schedule = FindScheduleCandidates(symbol, text)
            .GroupBy(candidate => candidate.Schedule)
            .Select(group =>
            {
                var bestForSchedule = group.OrderByDescending(candidate => candidate.Score).First();
                return bestForSchedule with { Score = bestForSchedule.Score + ((group.Count() - 1) * 8) };
            })
            .OrderByDescending(candidate => candidate.Score)
            .FirstOrDefault();

        // Same merging as for schedules, with an 8-point bonus per repeat. An empty sequence again
        // gives Score 0, so no amount is reported.
        DividendAmountCandidate dividendAmount = FindDividendAmountCandidates(symbol, text)
            .GroupBy(candidate => candidate.AmountPerShare)
            .Select(group =>
            {
                var bestForAmount = group.OrderByDescending(candidate => candidate.Score).First();
                return bestForAmount with { Score = bestForAmount.Score + ((group.Count() - 1) * 8) };
            })
            .OrderByDescending(candidate => candidate.Score)
            .FirstOrDefault();

        return DividendPayDateLookupResult.FoundSuggested(
            best.Date,
            schedule.Score >= 25 ? schedule.Schedule : null,
            SourceNameValue,
            sourceUrl,
            "Suggested " + symbol + " dividend pay date from search result text.",
            dividendAmount.Score >= 25 ? dividendAmount.AmountPerShare : null);
    }

    /// <summary>
    /// Lazily yields one candidate per distinct resolved date per recognizer match. Blank text
    /// yields nothing.
    /// </summary>
    private static IEnumerable<DateCandidate> FindDateCandidates(string symbol, string text, LocalDate today)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        IEnumerable<ModelResult> modelResults = DateTimeRecognizer.RecognizeDateTime(
            text,
            Culture.English);

        foreach (ModelResult result in modelResults)
        {
            // Clamps the match span so GetContext never receives a negative start or an end before
            // the start.
            int start = Math.Max(0, result.Start);
            int end = Math.Max(start, result.End);

            foreach (LocalDate date in ResolveDates(result, today).Distinct())
            {
                // Keeps only dates from six months before today to two years after it. Anything
                // outside is treated as unrelated to an upcoming payment.
                if (date < today.PlusMonths(-6) || date > today.PlusYears(2))
                {
                    continue;
                }

                string context = GetContext(text, start, end, 70);
                int score = ScoreCandidate(symbol, date, context, today);

                yield return new DateCandidate(date, score);
            }
        }
    }

    /// <summary>
    /// A recognizer result can yield several dates. Each resolution value contributes its "value"
    /// date, or its "start" date when it has no "value". The raw matched text is also parsed on its
    /// own, and the caller's Distinct drops the duplicates this produces.
    /// </summary>
    private static IEnumerable<LocalDate> ResolveDates(ModelResult result, LocalDate today)
    {
        if (result.Resolution != null && result.Resolution.TryGetValue("values", out object valuesObj)
            && valuesObj is System.Collections.IEnumerable values)
        {
            foreach (object value in values)
            {
                if (TryGetResolutionDate(value, "value", out LocalDate valueDate))
                {
                    yield return valueDate;
                }
                else if (TryGetResolutionDate(value, "start", out LocalDate startDate))
                {
                    yield return startDate;
                }
            }
        }

        if (TryParseDateText(result.Text, today, out LocalDate parsed))
        {
            yield return parsed;
        }
    }

    private static bool TryGetResolutionDate(object? value, string key, out LocalDate date)
    {
        date = default;

        if (value is not IDictionary<string, string> dictionary || !dictionary.TryGetValue(key, out string? dateText) || dateText is null)
        {
            return false;
        }

        return TryParseIsoLikeDate(dateText, out date);
    }

    /// <summary>
    /// Only the first ten characters are parsed, so a resolution string carrying a time after its
    /// yyyy-MM-dd date still parses. Shorter or differently shaped strings fail.
    /// </summary>
    private static bool TryParseIsoLikeDate(string? value, out LocalDate date)
    {
        date = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string candidate = value.Trim();
        if (candidate.Length >= 10)
        {
            candidate = candidate.Substring(0, 10);
        }

        if (DateTime.TryParseExact(
            candidate,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateTime parsedDateTime))
        {
            date = LocalDate.FromDateTime(parsedDateTime);
            return true;
        }

        return false;
    }

    private static bool TryParseDateText(string? value, LocalDate today, out LocalDate date)
    {
        date = default;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Formats are tried in order and the first exact match wins.
        string[] formats =
        {
            "MMMM d, yyyy",
            "MMM d, yyyy",
            "M/d/yyyy",
            "MM/dd/yyyy",
            "yyyy-MM-dd",
            "MMMM d",
            "MMM d"
        };

        foreach (string format in formats)
        {
            if (DateTime.TryParseExact(
                value.Trim(),
                format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out DateTime parsed))
            {
                if (!format.Contains("yyyy", StringComparison.Ordinal))
                {
                    // Yearless formats take today's year. An early-in-the-year month and day can
                    // therefore resolve into the past and be scored down or filtered out.
                    parsed = new DateTime(today.Year, parsed.Month, parsed.Day);
                }

                date = LocalDate.FromDateTime(parsed);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts from timing: +18 for today or later, +4 within the last two months, -12 for older.
    /// Phrases then add up independently, so overlapping ones stack. "payment date" also matches
    /// "payment" for 40 + 12. "ex-dividend" also matches "dividend", netting -65 + 10 = -55.
    /// </summary>
    private static int ScoreCandidate(string symbol, LocalDate date, string context, LocalDate today)
    {
        // The phrase lists are all lowercase and compared ordinally, so the context is lowercased
        // first.
        string c = context.ToLowerInvariant();
        int score = 0;

        if (date >= today)
        {
            score += 18;
        }
        else if (date >= today.PlusMonths(-2))
        {
            score += 4;
        }
        else
        {
            score -= 12;
        }

        if (ContainsWord(c, symbol.ToLowerInvariant()))
        {
            score += 8;
        }

        score += CountPhraseScore(c,
            ("payment date", 40),
            ("pay date", 40),
            ("payable date", 40),
            ("date payable", 35),
            ("distribution payable", 35),
            ("dividend payable", 34),
            ("dividend payment", 28),
            ("paid on", 25),
            ("payout date", 25),
            ("payable", 22),
            ("payment", 12),
            ("dividend", 10));

        // These phrases mark nearby dates that are not pay dates, and their penalties usually
        // outweigh a generic "dividend" or "payment" match.
        score += CountPhraseScore(c,
            ("ex-dividend", -65),
            ("ex dividend", -65),
            ("ex-date", -65),
            ("record date", -50),
            ("declaration date", -50),
            ("declared", -20),
            ("announced", -16),
            ("earnings", -16));

        // Mentions of these financial sites in the surrounding text add a small bonus each.
        score += CountPhraseScore(c,
            ("nasdaq.com", 5),
            ("stockanalysis.com", 5),
            ("marketbeat.com", 5),
            ("dividend.com", 5),
            ("finance.yahoo.com", 5));

        return score;
    }

    /// <summary>
    /// Every match of every pattern yields a candidate. The same text can therefore support more
    /// than one schedule, and the grouping in ParseLookupResult decides between them.
    /// </summary>
    private static IEnumerable<ScheduleCandidate> FindScheduleCandidates(string symbol, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (var pattern in GetSchedulePatterns())
        {
            foreach (Match match in Regex.Matches(
                text,
                pattern.Pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            {
                string context = GetContext(text, match.Index, match.Index + match.Length, 90);
                int score = ScoreScheduleCandidate(symbol, context, pattern.Score);

                yield return new ScheduleCandidate(pattern.Schedule, score);
            }
        }
    }

    /// <summary>
    /// Every pattern has base score 18, which is below the 25 threshold. A match only counts if its
    /// context adds at least 7 more points.
    /// </summary>
    private static IEnumerable<(DividendPaymentSchedule Schedule, string Pattern, int Score)> GetSchedulePatterns()
    {
        yield return (
            DividendPaymentSchedule.Monthly,
            @"\b(dividends?\s+(are\s+)?paid\s+monthly|pays\s+(a\s+)?monthly\s+dividend|pays\s+monthly|monthly\s+dividend|monthly\s+distribution|frequency\s*:?\s*monthly|dividend\s+frequency\s*:?\s*monthly)\b",
            18);
        yield return (
            DividendPaymentSchedule.Quarterly,
            @"\b(dividends?\s+(are\s+)?paid\s+quarterly|pays\s+(a\s+)?quarterly\s+dividend|pays\s+quarterly|quarterly\s+dividend|quarterly\s+distribution|frequency\s*:?\s*quarterly|dividend\s+frequency\s*:?\s*quarterly)\b",
            18);
        yield return (
            DividendPaymentSchedule.Semiannually,
            @"\b(dividends?\s+(are\s+)?paid\s+(semi-?annually|twice\s+a\s+year)|pays\s+(semi-?annually|twice\s+a\s+year)|semi-?annual\s+dividend|semi-?annual\s+distribution|frequency\s*:?\s*(semi-?annual|semiannually)|dividend\s+frequency\s*:?\s*(semi-?annual|semiannually))\b",
            18);
        yield return (
            DividendPaymentSchedule.Yearly,
            @"\b(dividends?\s+(are\s+)?paid\s+(annually|yearly|once\s+a\s+year)|pays\s+(annually|yearly|once\s+a\s+year)|yearly\s+dividend|annual\s+distribution|frequency\s*:?\s*(annual|annually|yearly)|dividend\s+frequency\s*:?\s*(annual|annually|yearly))\b",
            18);
        yield return (
            DividendPaymentSchedule.Irregularly,
            @"\b(irregular\s+dividend|irregular\s+distribution|dividend\s+frequency\s*:?\s*irregular|frequency\s*:?\s*irregular)\b",
            18);
    }

    /// <summary>
    /// Worked example: "monthly dividend" scores 18, plus 12 for "dividend" in its own match text,
    /// giving 30, which passes. "pays monthly" gets 18 + 8 for "pays" = 26. "monthly distribution"
    /// near "yield" gets 18 + 10 - 10 = 18 and is dropped.
    /// </summary>
    private static int ScoreScheduleCandidate(string symbol, string context, int baseScore)
    {
        string c = context.ToLowerInvariant();
        int score = baseScore;

        if (ContainsWord(c, symbol.ToLowerInvariant()))
        {
            score += 8;
        }

        score += CountPhraseScore(c,
            ("dividend frequency", 18),
            ("frequency", 14),
            ("dividends are paid", 14),
            ("dividend", 12),
            ("distribution", 10),
            ("pays", 8),
            ("paid", 8));

        score += CountPhraseScore(c,
            ("yield", -10),
            ("earnings", -14),
            ("reported", -14));

        return score;
    }

    /// <summary>
    /// Collects dollar amounts first and then cent amounts. Both are normalized to dollars per
    /// share and scored on a 90-character window.
    /// </summary>
    private static IEnumerable<DividendAmountCandidate> FindDividendAmountCandidates(string symbol, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            yield break;
        }

        foreach (Match match in Regex.Matches(
            text,
            @"(?<![a-z0-9])\$\s*(?<amount>\d{1,3}(?:,\d{3})*(?:\.\d{1,4})?|\d+(?:\.\d{1,4})?)(?![a-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (!TryParseDividendAmount(match.Groups["amount"].Value, cents: false, out decimal amount))
            {
                continue;
            }

            string context = GetContext(text, match.Index, match.Index + match.Length, 90);
            int score = ScoreDividendAmountCandidate(symbol, context, amount);

            yield return new DividendAmountCandidate(amount, score);
        }

        foreach (Match match in Regex.Matches(
            text,
            @"(?<![a-z0-9])(?<amount>\d+(?:\.\d{1,4})?)\s*(cents|¢)(?![a-z0-9])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            if (!TryParseDividendAmount(match.Groups["amount"].Value, cents: true, out decimal amount))
            {
                continue;
            }

            string context = GetContext(text, match.Index, match.Index + match.Length, 90);
            int score = ScoreDividendAmountCandidate(symbol, context, amount);

            yield return new DividendAmountCandidate(amount, score);
        }
    }

    /// <summary>
    /// Commas are stripped before parsing. Only amounts greater than 0 and at most 100 are
    /// accepted, so zero, negative and large figures are skipped.
    /// </summary>
    private static bool TryParseDividendAmount(string? value, bool cents, out decimal amount)
    {
        amount = 0;

        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        if (!decimal.TryParse(
            value.Trim().Replace(",", string.Empty),
            NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture,
            out amount))
        {
            return false;
        }

        if (cents)
        {
            amount = amount / 100m;
        }

        return amount > 0 && amount <= 100;
    }

    /// <summary>
    /// Worked example: "$0.24 per share dividend" gets 20 for "per share", 15 for "dividend" and 6
    /// for being under 10, for 41. "annual dividend" in the window costs 70 and outweighs these.
    /// </summary>
    private static int ScoreDividendAmountCandidate(string symbol, string context, decimal amount)
    {
        string c = context.ToLowerInvariant();
        int score = 0;

        if (ContainsWord(c, symbol.ToLowerInvariant()))
        {
            score += 8;
        }

        score += CountPhraseScore(c,
            ("dividend amount", 36),
            ("cash dividend", 32),
            ("dividend of", 30),
            ("dividend is", 26),
            ("latest dividend", 24),
            ("next dividend", 24),
            ("per share", 20),
            ("distribution amount", 20),
            ("distribution", 16),
            ("dividend", 15),
            ("payable", 10),
            ("paid", 8));

        // Yield, price and company-wide financial terms point to figures that are not per-payment
        // dividends.
        score += CountPhraseScore(c,
            ("dividend yield", -50),
            ("yield", -30),
            ("annual dividend", -70),
            ("dividend rate", -50),
            ("stock price", -50),
            ("share price", -50),
            ("price target", -50),
            ("market cap", -40),
            ("revenue", -30),
            ("earnings", -22));

        if (amount < 10m)
        {
            score += 6;
        }

        return score;
    }

    /// <summary>
    /// Each phrase counts at most once however often it appears. All matching phrases are summed,
    /// including ones contained in longer matched phrases.
    /// </summary>
    private static int CountPhraseScore(string text, params (string Phrase, int Score)[] phraseScores)
    {
        int score = 0;

        foreach (var item in phraseScores)
        {
            if (text.Contains(item.Phrase, StringComparison.Ordinal))
            {
                score += item.Score;
            }
        }

        return score;
    }

    /// <summary>
    /// Treats any character other than a lowercase letter or digit as a boundary, so both arguments
    /// are expected in lowercase. A symbol such as "t" does not match inside "at" but does match in
    /// "t." or "(t)".
    /// </summary>
    private static bool ContainsWord(string text, string word)
    {
        if (string.IsNullOrWhiteSpace(word))
        {
            return false;
        }

        // Regex.Escape keeps symbols with dots or other regex characters literal.
        return Regex.IsMatch(text, @"(^|[^a-z0-9])" + Regex.Escape(word) + @"([^a-z0-9]|$)", RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Takes up to radius characters on each side of the span, clipped to the text. For example,
    /// start 30 and radius 70 gives contextStart 0.
    /// </summary>
    private static string GetContext(string text, int start, int end, int radius)
    {
        int contextStart = Math.Max(0, start - radius);
        int contextEnd = Math.Min(text.Length, end + radius);
        return text.Substring(contextStart, contextEnd - contextStart);
    }

    /// <summary>
    /// Order matters. Script, style and comment blocks are removed whole before the generic tag
    /// strip, so their contents never become text. Decoding comes after tag removal, so encoded
    /// angle brackets are not stripped as tags. Whitespace is collapsed last, so context windows
    /// count single-spaced characters.
    /// </summary>
    private static string ExtractVisibleText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
        {
            return string.Empty;
        }

        string text = Regex.Replace(html, @"<script\b[^>]*>.*?</script>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<style\b[^>]*>.*?</style>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        text = Regex.Replace(text, @"<!--.*?-->", " ", RegexOptions.Singleline);
        text = Regex.Replace(text, @"<[^>]+>", " ");
        text = WebUtility.HtmlDecode(text);
        text = Regex.Replace(text, @"\s+", " ").Trim();

        return text;
    }

    /// <summary>
    /// Small value records that the grouping steps rebuild with an adjusted Score through
    /// with-expressions.
    /// </summary>
    private readonly record struct DateCandidate(LocalDate Date, int Score);
    private readonly record struct ScheduleCandidate(DividendPaymentSchedule Schedule, int Score);
    private readonly record struct DividendAmountCandidate(decimal AmountPerShare, int Score);
}
