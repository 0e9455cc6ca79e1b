/*
 * Matches OCR-read medicine label data (batch number, manufacture and expiry dates, MRP) against
 * product rows and records each scan as a log row. Every log that is created or changed is
 * broadcast to all connected SignalR clients as "ReceiveScanAlert". MatchProductAsync runs a chain
 * of batch-matching tiers, each tried only while the earlier ones found nothing; the tiers are
 * built on the static helpers for batch normalization, OCR-confusable character folding, edit
 * distance and longest common substring. The log-writing methods copy product fields into the log,
 * save it, build a ScanAlertDto, let PopulateAlertStatus set the MRP-mismatch and expiry flags,
 * and then push the alert. The two history queries share one filter and mapping scheme and apply
 * the same flag evaluation to each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Hubs;
using MedOCRBackend.Domain.Entities;

namespace MedOCRBackend.Application.Services
{
    public class ScanService : IScanService
    {
        /// <summary>
        /// Source of Products, ScanLogs, Users and Retailers. Entities loaded without AsNoTracking
        /// and then edited, such as the stock changes in ResolveScanAsync, are persisted by the
        /// next SaveChangesAsync on this context.
        /// </summary>
        private readonly IApplicationDbContext _db;
        /// <summary>
        /// Alerts go to Clients.All, so every connected client receives every scan alert whatever
        /// its retailer.
        /// </summary>
        private readonly IHubContext<ScanHub> _hubContext;
        private readonly ILogger<ScanService> _logger;

        public ScanService(
            IApplicationDbContext db,
            IHubContext<ScanHub> hubContext,
            ILogger<ScanService> logger)
        {
            _db = db;
            _hubContext = hubContext;
            _logger = logger;
        }

        /// <summary>
        /// Normalizes a batch string by removing prefixes ("B.No", "Batch No", "B.No.", "Batch"),
        /// spaces, dots, and dashes. Returns lowercase.
        /// </summary>
        private static string NormalizeBatch(string input)
        {
            // A lone dash counts as no batch. The empty result makes every matching tier that
            // needs a non-empty normalized batch skip.
            if (string.IsNullOrWhiteSpace(input) || input == "-") return string.Empty;

            // Lowercasing first lets the prefix checks and the regex use lowercase patterns only.
            string normalized = input.Trim().ToLower();

            // Remove common OCR/EasyOCR batch prefixes
            if (normalized.StartsWith("b.no") || normalized.StartsWith("bno") || normalized.StartsWith("batch"))
            {
                // The regex runs only when the guard above saw a known prefix. For example, "B.No:
                // AB-12.3" lowercases to "b.no: ab-12.3", loses "b.no: " here, and the final
                // replaces turn "ab-12.3" into "ab123".
                normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"^(b\.?no\.?|batch\.?no\.?|batch\.?|b\.?n\.?)\s*:?\s*", "");
            }

            // Remove spaces, dots, and dashes.
            return normalized.Replace(" ", "").Replace(".", "").Replace("-", "");
        }

        /// <summary>
        /// Converts ambiguous characters prone to OCR errors into a standardized canonical form.
        /// Maps: O,o,Q,D,d -> 0 | I,l -> 1 | B -> 8 | S -> 5 | Z -> 2
        /// </summary>
        private static string ToOcrCanonical(string s)
        {
            // Blank input gives an empty string. A database batch that normalizes to empty can
            // therefore never equal a search value, because that value is at least three
            // characters long.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            var sb = new StringBuilder(s.Length);
            // Lowercasing first means the switch needs only lowercase cases; for example "I"
            // becomes "i" and then "1". Tracing "OL5B": "ol5b" maps to "0158".
            var lower = s.ToLowerInvariant();
            foreach (var ch in lower)
            {
                // The mapping is many-to-one, so the result is only compared for equality and is
                // never stored or shown.
                switch (ch)
                {
                    case 'o':
                    case 'q':
                    case 'd':
                        sb.Append('0');
                        break;
                    case 'i':
                    case 'l':
                        sb.Append('1');
                        break;
                    case 'b':
                        sb.Append('8');
                        break;
                    case 's':
                        sb.Append('5');
                        break;
                    case 'z':
                        sb.Append('2');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Computes Levenshtein distance between two strings.
        /// </summary>
        private static int ComputeLevenshteinDistance(string s, string t)
        {
            // A null or empty string is at distance equal to the other string's length, because
            // every character of the other must be inserted; a null t counts as length 0.
            if (string.IsNullOrEmpty(s)) return t?.Length ?? 0;
            if (string.IsNullOrEmpty(t)) return s.Length;

            int n = s.Length;
            int m = t.Length;
            // d[i, j] is the edit distance between the first i characters of s and the first j
            // characters of t, so the answer ends up in d[n, m].
            int[,] d = new int[n + 1, m + 1];

            // The loops have empty bodies and do their assignment in the increment. The first
            // column gets i, since turning i characters into nothing takes i deletions, and the
            // first row gets j for the same reason.
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            for (int j = 0; j <= m; d[0, j] = j++) ;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    // A matching character costs nothing to keep; otherwise it costs one
                    // substitution.
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    // Each cell takes the cheapest of deletion, insertion and
                    // substitution-or-keep. For example, "lga0221" and "lga022" end at 1, which is
                    // one deletion.
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }

            return d[n, m];
        }

        /// <summary>
        /// Calculates the length of the longest consecutive common substring between two strings.
        /// Matches characters case-insensitively.
        /// </summary>
        private static int GetLongestCommonSubstringLength(string s1, string s2)
        {
            // An empty side shares nothing, so the result is 0.
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return 0;

            int n = s1.Length;
            int m = s2.Length;
            // dp[i, j] is the length of the common run ending at s1[i-1] and s2[j-1]. Cells
            // default to 0, so a mismatch breaks a run without any explicit reset.
            int[,] dp = new int[n + 1, m + 1];
            int maxLen = 0;

            for (int i = 1; i <= n; i++)
            {
                // Case folding makes "ABC" and "abc" share a run. MatchProductAsync passes
                // already-lowercased normalized batches, so there it changes nothing.
                char cI = char.ToLowerInvariant(s1[i - 1]);
                for (int j = 1; j <= m; j++)
                {
                    char cJ = char.ToLowerInvariant(s2[j - 1]);
                    if (cI == cJ)
                    {
                        // Each run extends the one ending one character earlier in both strings.
                        // For "lga022" against "xlga0221", the run grows to 6 along "lga022",
                        // which becomes maxLen.
                        dp[i, j] = dp[i - 1, j - 1] + 1;
                        if (dp[i, j] > maxLen)
                            maxLen = dp[i, j];
                    }
                }
            }
            return maxLen;
        }

        /// <summary>
        /// Normalizes OCR-read or database dates into a strict "MM/YYYY" format.
        /// Recognizes date forms like APR26, JUN27, 04/26, 01/2026.
        /// </summary>
        private static string? NormalizeOcrDate(string? input)
        {
            // Blank input, or text containing "Scanning" in any case, yields null, just as an
            // unparseable date does.
            if (string.IsNullOrWhiteSpace(input) || input.Contains("Scanning", StringComparison.OrdinalIgnoreCase))
                return null;

            // Uppercasing is needed because the letter regex uses [A-Z] and the month table keys
            // are uppercase.
            string s = input.ToUpper().Trim();
            // Insert slash between letters and numbers (e.g. APR26 -> APR/26)
            s = System.Text.RegularExpressions.Regex.Replace(s, @"([A-Z]{3,})([0-9]{2,4})", "$1/$2");

            // All-digit strings of other lengths stay whole. For example, "12026" remains one part
            // and is rejected by the two-part check below.
            if (System.Text.RegularExpressions.Regex.IsMatch(s, @"^[0-9]+$"))
            {
                // An all-digit date is split by length. For example, "31122026" becomes
                // "31/12/2026", whose day is dropped below, giving "12/2026".
                if (s.Length == 4) s = s.Insert(2, "/"); // MMYY
                else if (s.Length == 6) s = s.Insert(2, "/"); // MMYYYY
                else if (s.Length == 8) s = s.Insert(2, "/").Insert(5, "/"); // DDMMYYYY
            }

            // Whitespace, dots, dashes, commas and colons all become slashes. For example,
            // "EXP.12-2026" becomes "EXP/12/2026".
            s = System.Text.RegularExpressions.Regex.Replace(s, @"[\s\.\-,:]+", "/");
            // RemoveEmptyEntries keeps doubled separators such as "12//2026" from producing blank
            // parts.
            string[] parts = s.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            // A day/month/year date drops its day, so "05/12/2026" and "31/12/26" give 12/2026.
            if (parts.Length >= 3 && parts[0].Length <= 2 && parts[0].All(char.IsDigit)) parts = parts[1..];

            // A lone month or year is not enough to form a date.
            if (parts.Length < 2)
                return null;

            // Each of these is filled by the first part that qualifies and is never overwritten
            // inside the loop.
            string? extractedMonth = null;
            string? extractedYear = null;

            // Each part is tried as a year first, then as a month. Tracing "EXP/12/2026": "EXP" is
            // neither; "12" is not a year, since it is not above 12, and becomes month "12";
            // "2026" becomes the year, giving "12/2026".
            foreach (var part in parts)
            {
                if (extractedYear == null)
                {
                    // Year detection: a 4-digit value in 2000–2100, or a 2-digit value above 12 that
                    // ends a date of three or more parts (so the day of "EXP 31/12/26" is not taken
                    // as a year). Values 01–12 are left for the month check, so "04/26" gives 04/2026.
                    if (part.Length == 4 && int.TryParse(part, out int yFull) && yFull >= 2000 && yFull <= 2100)
                    {
                        extractedYear = part;
                        continue;
                    }
                    else if (part.Length == 2 && int.TryParse(part, out int yShort) && yShort > 12 && yShort <= 99 && (parts.Length < 3 || part == parts[^1]))
                    {
                        // Two-digit years are always placed in the 2000s, so "27" becomes "2027".
                        extractedYear = "20" + part;
                        continue;
                    }
                }

                if (extractedMonth == null)
                {
                    // A part already taken as a year never reaches this check, because of the
                    // continue above.
                    var monthStr = ParseMonthNameOrNumber(part);
                    if (monthStr != null)
                    {
                        extractedMonth = monthStr;
                        continue;
                    }
                }
            }

            // Fallback detection
            if (extractedYear == null || extractedMonth == null)
            {
                // This applies only to two-part dates, and it reads them by position, replacing
                // both earlier results. For example, "04/05" gets month "04" but no year in the
                // loop, so it becomes month "04" and year "2005". A first part that is not a month
                // still leaves the month null.
                if (parts.Length == 2)
                {
                    extractedMonth = ParseMonthNameOrNumber(parts[0]);
                    // This fallback does no range check. "04/1999" gives "04/1999", and "04/0"
                    // gives "04/0", which EvaluateExpiry later fails to turn into a date.
                    extractedYear = parts[1].Length == 2 ? "20" + parts[1] : parts[1];
                }
            }

            // Month and year must both be found; otherwise the whole date is treated as
            // unreadable.
            if (extractedMonth != null && extractedYear != null)
            {
                return $"{extractedMonth}/{extractedYear}";
            }

            return null;
        }

        private static string? ParseMonthNameOrNumber(string part)
        {
            // Any numeric value from 1 to 12 is zero-padded, so "4" and "004" both become "04".
            if (int.TryParse(part, out int mNum) && mNum >= 1 && mNum <= 12)
                return mNum.ToString("D2");

            // Keys are matched as prefixes of uppercase text, so "APRIL", "SEPT" and "DECEMBER"
            // also resolve. NormalizeOcrDate uppercases before calling.
            var monthMap = new Dictionary<string, string>
            {
                { "JAN", "01" }, { "FEB", "02" }, { "MAR", "03" }, { "APR", "04" },
                { "MAY", "05" }, { "JUN", "06" }, { "JUL", "07" }, { "AUG", "08" },
                { "SEP", "09" }, { "OCT", "10" }, { "NOV", "11" }, { "DEC", "12" }
            };

            foreach (var kvp in monthMap)
            {
                if (part.StartsWith(kvp.Key))
                    return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Checks if an expiry date string indicates the product is Expired or Near Expiry.
        /// Handles normalized MM/YYYY dates by acting as an expiry check.
        /// </summary>
        private static (bool IsExpired, bool IsNearExpiry) EvaluateExpiry(string? expDate)
        {
            // A missing date raises neither flag.
            if (string.IsNullOrWhiteSpace(expDate))
                return (false, false);

            // Re-normalizing lets raw product dates work too. Already normalized values such as
            // "12/2026" come back unchanged.
            var normalized = NormalizeOcrDate(expDate);
            if (normalized == null)
                return (false, false);

            var dateParts = normalized.Split('/');
            if (dateParts.Length == 2 && int.TryParse(dateParts[0], out int monthVal) && int.TryParse(dateParts[1], out int yearVal))
            {
                // DateTime.DaysInMonth and the constructor throw for a month outside 1–12 or a
                // year outside 1–9999. The fallback year in NormalizeOcrDate can produce such a
                // year, and the catch turns that into no flags.
                try
                {
                    // Calculate end of expiry month
                    int daysInMonth = DateTime.DaysInMonth(yearVal, monthVal);
                    // The month is valid through its last second in UTC. For example, "02/2028"
                    // becomes 29 Feb 2028 23:59:59 because 2028 is a leap year.
                    var expiryDate = new DateTime(yearVal, monthVal, daysInMonth, 23, 59, 59, DateTimeKind.Utc);
                    var now = DateTime.UtcNow;

                    // Once that moment has passed, the product is expired, and the near-expiry
                    // branch is not reached.
                    if (expiryDate < now)
                    {
                        return (true, false);
                    }
                    else if ((expiryDate - now).TotalDays <= 90.0)
                    {
                        // Near expiry means 90 days or fewer remain, inclusive; a date 91 days
                        // away raises no flag.
                        return (false, true);
                    }
                }
                catch
                {
                    // Fallback on exceptions
                }
            }

            // An unreadable date, an out-of-range value, or more than 90 days left all give no
            // flags.
            return (false, false);
        }

        /// <summary>
        /// Mutates the DTO in place and must run after the DTO is filled in. When either MRP is
        /// missing, HasMrpMismatch keeps whatever value it already had.
        /// </summary>
        private static void PopulateAlertStatus(ScanAlertDto alert)
        {
            if (alert == null) return;

            if (alert.MatchedProduct != null)
            {
                // Check price/MRP mismatch
                if (alert.ScannedMrp.HasValue && alert.MatchedProduct.Mrp.HasValue)
                {
                        // Decimal equality compares by value, so a scanned 120.0 and a stored 120
                        // do not count as a mismatch.
                        alert.HasMrpMismatch = alert.ScannedMrp.Value != alert.MatchedProduct.Mrp.Value;
                }
            }

            // Check expiration from parsed label first, fallback to matched product's
            string? checkDate = alert.ExpDate;
            // The product's date is used only when the label date is blank; a label date that is
            // present but unreadable is not replaced.
            if (string.IsNullOrWhiteSpace(checkDate) && alert.MatchedProduct != null)
            {
                checkDate = alert.MatchedProduct.ExpDate;
            }

            var (isExpired, isNearExpiry) = EvaluateExpiry(checkDate);
            alert.IsExpired = isExpired;
            alert.IsNearExpiry = isNearExpiry;
        }

        /// <summary>
        /// Matches a label scan payload against active inventory products.
        /// </summary>
        public async Task<MatchResultDto> MatchProductAsync(ScanPayloadDto payload)
        {
            // Stays empty until some tier succeeds, and each later tier checks this before
            // running.
            var matchedProducts = new List<Product>();
            // Remains NO_MATCH unless a tier succeeds.
            MatchType matchType = MatchType.NO_MATCH;

            // The trimmed raw text is used for the first, exact comparison; the normalized form is
            // used by every later tier.
            string batchRaw = payload.BatchNo?.Trim() ?? string.Empty;
            string batchNorm = NormalizeBatch(batchRaw);

            Console.WriteLine($"🔎 [Matching Engine] Raw: '{batchRaw}' | Normalized: '{batchNorm}' | MFG: '{payload.MfgDate}' | EXP: '{payload.ExpDate}' | MRP: '{payload.ScannedMrp}'");

            // 1. Exact Batch Match
            if (!string.IsNullOrEmpty(batchRaw))
            {
                // Compares case-insensitively against both the raw and the normalized text,
                // returning at most 20 rows. For example, a label "B.No. AB123" normalizes to
                // "ab123" and finds a stored "AB123".
                matchedProducts = await _db.Products.AsNoTracking()
                    .Where(p => p.BatchNo.ToLower() == batchRaw.ToLower() || p.BatchNo.ToLower() == batchNorm)
                    .Take(20)
                    .ToListAsync();

                if (matchedProducts.Any())
                {
                    matchType = MatchType.EXACT_BATCH;
                    Console.WriteLine($"✅ [MATCH SUCCESS] EXACT_BATCH Match Found! ({matchedProducts.Count} product(s))");
                }
            }

            // 2. Fallback to substring/normalized Batch Match
            if (!matchedProducts.Any() && !string.IsNullOrEmpty(batchNorm))
            {
                // Fetches up to 20 rows whose raw batch contains the normalized text. The
                // in-memory filter below keeps only rows that also normalize to exactly that
                // value; for example, a stored "Batch ab123" normalizes to "ab123".
                var substringResults = await _db.Products.AsNoTracking()
                    .Where(p => p.BatchNo.Contains(batchNorm))
                    .Take(20)
                    .ToListAsync();

                var normMatches = substringResults.Where(p => NormalizeBatch(p.BatchNo) == batchNorm).ToList();
                if (normMatches.Any())
                {
                    matchedProducts = normMatches;
                    matchType = MatchType.EXACT_BATCH;
                    Console.WriteLine($"✅ [MATCH SUCCESS] EXACT_BATCH Substring Match Found! ({matchedProducts.Count} product(s))");
                }
            }

            // 3. OCR Fuzzy Match using Canonical Normalization (handles O/0, I/1, B/8 confusions)
            if (!matchedProducts.Any() && !string.IsNullOrEmpty(batchNorm) && batchNorm.Length >= 3)
            {
                // Only searches of at least three normalized characters get here, so very short
                // reads do not match broadly.
                string canonicalSearch = ToOcrCanonical(batchNorm);

                // Candidates are pre-filtered by raw batch length within two of the normalized
                // search length. No ordering is applied, so when more than 50 rows qualify, which
                // ones are checked is left to the database.
                var fuzzyCandidates = await _db.Products.AsNoTracking()
                    .Where(p => p.BatchNo.Length >= batchNorm.Length - 2 && p.BatchNo.Length <= batchNorm.Length + 2)
                    .Take(50)
                    .ToListAsync();

                // Candidates are compared after normalizing and folding both sides. For example, a
                // scanned "0L5B12" and a stored "OLSB12" both fold to "015812".
                var fuzzyMatches = fuzzyCandidates
                    .Where(p => ToOcrCanonical(NormalizeBatch(p.BatchNo)) == canonicalSearch)
                    .ToList();

                if (fuzzyMatches.Any())
                {
                    matchedProducts = fuzzyMatches;
                    matchType = MatchType.EXACT_BATCH;
                    Console.WriteLine($"✅ [MATCH SUCCESS] OCR Canonical Match Found! ({matchedProducts.Count} product(s))");
                }
                // Edit distance fuzzy match (1 error allowed)
                else if (batchNorm.Length >= 4)
                {
                    // Runs only when canonical folding found nothing and the search has at least
                    // four characters. It reuses the same 50 candidates and allows one insertion,
                    // deletion or substitution between normalized forms. The length check skips
                    // building the table when the lengths differ by more than one.
                    var levenshteinMatches = fuzzyCandidates
                        .Where(p => {
                            var dbNorm = NormalizeBatch(p.BatchNo);
                            return Math.Abs(dbNorm.Length - batchNorm.Length) <= 1 && ComputeLevenshteinDistance(dbNorm, batchNorm) <= 1;
                        })
                        .ToList();

                    if (levenshteinMatches.Any())
                    {
                        matchedProducts = levenshteinMatches;
                        matchType = MatchType.EXACT_BATCH;
                        Console.WriteLine($"✅ [MATCH SUCCESS] Fuzzy Levenshtein Match Found! ({matchedProducts.Count} product(s))");
                    }
                }
            }

            // 4. Consecutive Substring Batch Fuzzy Match (Windowed chunks, e.g. "LGA022" matches "LGA0221")
            if (!matchedProducts.Any() && !string.IsNullOrEmpty(batchNorm) && batchNorm.Length >= 3)
            {
                // The shortest chunk is at least three characters and at least half the search,
                // rounded up. For "lga0221", which has 7 characters, that is ceil(3.5) = 4.
                int minChunkLen = Math.Max(3, (int)Math.Ceiling(batchNorm.Length / 2.0));
                var chunks = new List<string>();
                // Chunks are produced longest first and left to right, with duplicates skipped.
                // "lga0221" yields one chunk of 7, two of 6, three of 5 and four of 4, so 10 in
                // all.
                for (int len = batchNorm.Length; len >= minChunkLen; len--)
                {
                    for (int i = 0; i <= batchNorm.Length - len; i++)
                    {
                        string chunk = batchNorm.Substring(i, len);
                        if (!chunks.Contains(chunk))
                            chunks.Add(chunk);
                    }
                }

                var combinedFallback = new List<Product>();
                // Only the first eight chunks are queried, longest first. In the example that
                // means all chunks of lengths 7, 6 and 5 plus "lga0" and "ga02". Each query
                // returns at most 30 rows.
                foreach (var chunk in chunks.Take(8))
                {
                    var chunkMatches = await _db.Products.AsNoTracking()
                        .Where(p => p.BatchNo.ToLower().Contains(chunk.ToLower()))
                        .Take(30)
                        .ToListAsync();

                    foreach (var p in chunkMatches)
                    {
                        // Deduplicates by Id, because overlapping chunks often return the same
                        // product.
                        if (!combinedFallback.Any(c => c.Id == p.Id))
                            combinedFallback.Add(p);
                    }

                    // The cap is checked only after a whole chunk is added, so the pool can end up
                    // above 50.
                    if (combinedFallback.Count >= 50) break;
                }

                if (!combinedFallback.Any())
                {
                    // When no chunk appears in any batch, up to 100 unordered rows with a long
                    // enough batch are still scored below.
                    combinedFallback = await _db.Products.AsNoTracking()
                        .Where(p => p.BatchNo != null && p.BatchNo.Length >= minChunkLen)
                        .Take(100)
                        .ToListAsync();
                }

                // Keeps candidates that share a run of at least three characters and at least half
                // of the shorter normalized batch, then returns the longest overlaps first, at
                // most 20. For a scanned "lga022" against a stored "LGA0221", the overlap is 6 and
                // the requirement is max(3, ceil(6/2)) = 3.
                var consecutiveFuzzyMatches = combinedFallback
                    .Select(p => new { Product = p, NormDb = NormalizeBatch(p.BatchNo), CommonLen = GetLongestCommonSubstringLength(NormalizeBatch(p.BatchNo), batchNorm) })
                    .Where(x => !string.IsNullOrEmpty(x.NormDb) && x.CommonLen >= 3)
                    .Where(x => {
                        // The requirement uses the shorter string. For a stored "ab12", which has
                        // 4 characters, against a longer search, a 3-character overlap qualifies.
                        int minLenRequirement = Math.Max(3, (int)Math.Ceiling(Math.Min(batchNorm.Length, x.NormDb.Length) / 2.0));
                        return x.CommonLen >= minLenRequirement;
                    })
                    .OrderByDescending(x => x.CommonLen)
                    .Select(x => x.Product)
                    .Take(20)
                    .ToList();

                if (consecutiveFuzzyMatches.Any())
                {
                    matchedProducts = consecutiveFuzzyMatches;
                    matchType = MatchType.EXACT_BATCH;
                    Console.WriteLine($"✅ [MATCH SUCCESS] Consecutive Substring Match Found! ({matchedProducts.Count} product(s))");
                }
            }

            // Filter matched batches by MFG Date if multiple matches are found and MFG Date is OCR'd
            if (matchedProducts.Count > 1 && !string.IsNullOrWhiteSpace(payload.MfgDate))
            {
                // Runs only when several products matched and an MFG date was read. A product
                // stays if its MFG date equals the raw text ignoring case, or if both normalize to
                // the same MM/YYYY; for example, "JAN25" and "01/2025" both become "01/2025".
                var normScannedMfg = NormalizeOcrDate(payload.MfgDate);
                var refinedProducts = matchedProducts.Where(p =>
                    !string.IsNullOrWhiteSpace(p.MfgDate) &&
                    (p.MfgDate.Equals(payload.MfgDate, StringComparison.OrdinalIgnoreCase) ||
                     (normScannedMfg != null && NormalizeOcrDate(p.MfgDate) == normScannedMfg))
                ).ToList();

                // If no product passes the date filter, the unfiltered list is kept rather than
                // emptied.
                if (refinedProducts.Any())
                {
                    matchedProducts = refinedProducts;
                    Console.WriteLine($"🎯 [MATCH FILTER] Refined to {matchedProducts.Count} product(s) matching MFG Date '{payload.MfgDate}'.");
                }
            }

            if (!matchedProducts.Any())
            {
                Console.WriteLine($"❌ [FINAL RESULT] NO MATCH FOUND for Batch '{batchRaw}' in Inventory DB.");
            }

            // Every successful tier reports EXACT_BATCH, so MatchType does not tell the caller
            // which tier produced the result.
            return new MatchResultDto
            {
                IsMatched = matchedProducts.Any(),
                MatchType = matchType.ToString(),
                BatchNo = batchRaw,
                MfgDate = payload.MfgDate,
                ExpDate = payload.ExpDate,
                ScannedMrp = payload.ScannedMrp,
                MatchedProducts = matchedProducts.Select(MapToProductDto).ToList()
            };
        }

        /// <summary>
        /// Confirms payload matches and automatically logs the scan and pushes SignalR alert.
        /// </summary>
        public async Task<ScanAlertDto> ConfirmAndLogScanAsync(ConfirmScanPayloadDto payload)
        {
            // A product is linked only when exactly one candidate exists. With several candidates,
            // the log stays unlinked and the alert lists all of them for the client to choose
            // from.
            ProductDto? product = null;
            List<ProductDto> matchedProductDtos = new();

            // An explicit product id skips matching entirely. An unknown id yields a log with no
            // product and NO_MATCH.
            if (payload.ProductId != Guid.Empty)
            {
                // The row is only mapped to a DTO here; its stock is not changed.
                var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == payload.ProductId);
                if (p != null)
                {
                    product = MapToProductDto(p);
                    matchedProductDtos.Add(product);
                }
            }
            else
            {
                // Runs the full tier chain of MatchProductAsync, including its MFG-date narrowing.
                var matchRes = await MatchProductAsync(new ScanPayloadDto
                {
                    BatchNo = payload.BatchNo,
                    MfgDate = payload.MfgDate,
                    ExpDate = payload.ExpDate,
                    ScannedMrp = payload.ScannedMrp
                });
                matchedProductDtos = matchRes.MatchedProducts;
                if (matchedProductDtos.Count == 1)
                {
                    product = matchedProductDtos.First();
                }
            }

            // The recorded type comes from the caller's string, not from the match result. An
            // unparseable or missing string leaves the enum's default value.
            Enum.TryParse<MatchType>(payload.MatchType, true, out var parsedMatchType);
            Console.WriteLine($"💾 [Saving ScanLog] Product: '{product?.Name}' | Batch: '{payload.BatchNo}' | Matches Count: {matchedProductDtos.Count}");

            // Copies product fields into the log so history can be shown as it was at scan time.
            // Dates are stored normalized when readable and raw otherwise, and a non-positive
            // quantity is stored as 1. The total uses product MRP, then scanned MRP, then 0; for
            // example, MRP 120.50 with quantity 2 gives 241.00. With no candidates the type is
            // forced to NO_MATCH.
            var scanLog = new MedicineScanLog
            {
                Id = Guid.NewGuid(),
                BatchNo = payload.BatchNo.Trim(),
                MfgDate = NormalizeOcrDate(payload.MfgDate) ?? payload.MfgDate,
                ExpDate = NormalizeOcrDate(payload.ExpDate) ?? payload.ExpDate,
                ScannedMrp = payload.ScannedMrp,
                MatchedProductId = product?.Id,
                ProductName = product?.Name,
                Brand = product?.Brand,
                ProductBatchNo = product?.BatchNo,
                ProductMfgDate = product?.MfgDate,
                ProductExpDate = product?.ExpDate,
                Mrp = product?.Mrp,
                StockQty = product?.StockQty,
                RackLocation = product?.RackLocation,
                ProductComposition = product?.Composition,
                ProductDosageForm = product?.DosageForm,
                ProductUnitsPerPack = product?.UnitsPerPack,
                ProductCategorySchedule = product?.CategorySchedule,
                ProductUnitPrice = product?.UnitPrice,
                ProductBarcode = product?.Barcode,
                ProductStorageInstructions = product?.StorageInstructions,
                InvoiceNo = string.Empty,
                Quantity = payload.Quantity > 0 ? payload.Quantity : 1.0,
                TotalAmount = (product?.Mrp ?? payload.ScannedMrp ?? 0) * (decimal)(payload.Quantity > 0 ? payload.Quantity : 1.0),
                MatchType = matchedProductDtos.Any() ? parsedMatchType : MatchType.NO_MATCH,
                ScannedAt = DateTime.UtcNow,
                ScannedByUserId = payload.ScannedByUserId,
                RetailerId = payload.RetailerId
            };

            // The name comes from ScannedByUsername, then UserName, then a user lookup.
            var resolvedUsername = !string.IsNullOrWhiteSpace(payload.ScannedByUsername) ? payload.ScannedByUsername : payload.UserName;
            if (string.IsNullOrWhiteSpace(resolvedUsername) && payload.ScannedByUserId.HasValue)
            {
                var dbUser = await _db.Users.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == payload.ScannedByUserId.Value);
                // FullName is used only when the user row's Username is null.
                resolvedUsername = dbUser?.Username ?? dbUser?.FullName;
            }
            scanLog.ScannedByUsername = resolvedUsername;

            _db.ScanLogs.Add(scanLog);
            // Saving comes before the retailer lookup and the broadcast. A failed save throws
            // before any alert is sent.
            await _db.SaveChangesAsync();

            string? retailerName = null;
            if (payload.RetailerId.HasValue)
            {
                // The retailer name is looked up for the alert only and is not stored on the log.
                var retailer = await _db.Retailers.AsNoTracking().FirstOrDefaultAsync(r => r.Id == payload.RetailerId.Value);
                retailerName = retailer?.Name;
            }

            // The alert mirrors the saved log, so clients see the normalized dates and the
            // adjusted quantity.
            var alertDto = new ScanAlertDto
            {
                ScanId = scanLog.Id,
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp,
                MatchType = scanLog.MatchType.ToString(),
                ScannedAt = scanLog.ScannedAt,
                MatchedProduct = product,
                MatchedProducts = matchedProductDtos,
                ScannedByUserId = scanLog.ScannedByUserId,
                ScannedByUsername = resolvedUsername,
                UserName = resolvedUsername,
                RetailerId = scanLog.RetailerId,
                RetailerName = retailerName,
                Quantity = scanLog.Quantity,
                TotalAmount = scanLog.TotalAmount
            };

            // The flags are computed from the finished DTO, using the label expiry first and the
            // linked product's expiry second.
            PopulateAlertStatus(alertDto);

            // Every connected client receives this alert.
            await _hubContext.Clients.All.SendAsync("ReceiveScanAlert", alertDto);
            Console.WriteLine($"📡 [SignalR Push] Broadcasted ReceiveScanAlert to Desktop Clients! Matches: {matchedProductDtos.Count} | Retailer: {retailerName}");

            return alertDto;
        }

        /// <summary>
        /// Creates a scan log from a confirmed/resolved payload, preserving all product metadata.
        /// </summary>
        public async Task<ScanAlertDto> CreateResolvedScanLogAsync(ScanPayloadDto payload, Guid? selectedProductId, Guid? scannedByUserId, string? scannedByUsername)
        {
            // Starts unlinked with NO_MATCH, which is what gets saved when no valid product id is
            // given or the id is not found.
            List<ProductDto> matchedProductDtos = new();
            ProductDto? product = null;
            MatchType resolvedMatchType = MatchType.NO_MATCH;

            // Guid.Empty is treated as no selection, which produces an unlinked NO_MATCH log.
            if (selectedProductId.HasValue && selectedProductId.Value != Guid.Empty)
            {
                // Unlike ResolveScanAsync, selecting a product here leaves its stock untouched.
                var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == selectedProductId.Value);
                if (p != null)
                {
                    product = MapToProductDto(p);
                    matchedProductDtos.Add(product);

                    // Auto-determine match type
                    var normScan = NormalizeBatch(payload.BatchNo);
                    // Checks in order: batch, then both dates, then MRP, stopping at the first
                    // that agrees. An empty normalized scan batch skips the batch check, so a
                    // blank label cannot match on batch.
                    if (!string.IsNullOrEmpty(normScan) && NormalizeBatch(p.BatchNo) == normScan)
                    {
                        resolvedMatchType = MatchType.EXACT_BATCH;
                    }
                    else if (NormalizeOcrDate(payload.MfgDate) == NormalizeOcrDate(p.MfgDate) &&
                             NormalizeOcrDate(payload.ExpDate) == NormalizeOcrDate(p.ExpDate))
                    {
                        // Both the MFG and the EXP dates must normalize to the same value on the
                        // label and on the product.
                        resolvedMatchType = MatchType.DATE_MATCH;
                    }
                    else if (payload.ScannedMrp.HasValue && p.Mrp == payload.ScannedMrp.Value)
                    {
                        // For example, a scanned MRP of 95 against a product MRP of 95 with a
                        // different batch and dates gives MRP_MATCH.
                        resolvedMatchType = MatchType.MRP_MATCH;
                    }
                    else
                    {
                        // A product the user chose is recorded as EXACT_BATCH even when nothing on
                        // the label agrees.
                        resolvedMatchType = MatchType.EXACT_BATCH; // Confirmed by user selection
                    }
                }
            }

            Console.WriteLine($"💾 [Saving Resolved ScanLog] Product: '{product?.Name}' | Batch: '{payload.BatchNo}' | MatchType: {resolvedMatchType} | RetailerId: {payload.RetailerId}");

            // Builds the same snapshot and quantity/total rules as ConfirmAndLogScanAsync, with
            // the resolved match type and the given user id.
            var scanLog = new MedicineScanLog
            {
                Id = Guid.NewGuid(),
                BatchNo = payload.BatchNo.Trim(),
                MfgDate = NormalizeOcrDate(payload.MfgDate) ?? payload.MfgDate,
                ExpDate = NormalizeOcrDate(payload.ExpDate) ?? payload.ExpDate,
                ScannedMrp = payload.ScannedMrp,
                MatchedProductId = product?.Id,
                ProductName = product?.Name,
                Brand = product?.Brand,
                ProductBatchNo = product?.BatchNo,
                ProductMfgDate = product?.MfgDate,
                ProductExpDate = product?.ExpDate,
                Mrp = product?.Mrp,
                StockQty = product?.StockQty,
                RackLocation = product?.RackLocation,
                ProductComposition = product?.Composition,
                ProductDosageForm = product?.DosageForm,
                ProductUnitsPerPack = product?.UnitsPerPack,
                ProductCategorySchedule = product?.CategorySchedule,
                ProductUnitPrice = product?.UnitPrice,
                ProductBarcode = product?.Barcode,
                ProductStorageInstructions = product?.StorageInstructions,
                InvoiceNo = string.Empty,
                Quantity = payload.Quantity > 0 ? payload.Quantity : 1.0,
                TotalAmount = (product?.Mrp ?? payload.ScannedMrp ?? 0) * (decimal)(payload.Quantity > 0 ? payload.Quantity : 1.0),
                MatchType = resolvedMatchType,
                ScannedAt = DateTime.UtcNow,
                ScannedByUserId = scannedByUserId,
                RetailerId = payload.RetailerId
            };

            // The name passed in wins; otherwise the user row is looked up by id.
            var resolvedUsername = scannedByUsername;
            if (string.IsNullOrWhiteSpace(resolvedUsername) && scannedByUserId.HasValue)
            {
                var dbUser = await _db.Users.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == scannedByUserId.Value);
                resolvedUsername = dbUser?.Username ?? dbUser?.FullName;
            }
            scanLog.ScannedByUsername = resolvedUsername;

            _db.ScanLogs.Add(scanLog);
            // The log is saved before the retailer lookup and the broadcast, as in
            // ConfirmAndLogScanAsync.
            await _db.SaveChangesAsync();

            string? retailerName = null;
            if (payload.RetailerId.HasValue)
            {
                // Only the name is read, to fill the alert.
                var retailer = await _db.Retailers.AsNoTracking().FirstOrDefaultAsync(r => r.Id == payload.RetailerId.Value);
                retailerName = retailer?.Name;
            }

            // Mirrors the saved log; MatchedProducts holds just the chosen product, or nothing
            // when none was found.
            var alertDto = new ScanAlertDto
            {
                ScanId = scanLog.Id,
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp,
                MatchType = scanLog.MatchType.ToString(),
                ScannedAt = scanLog.ScannedAt,
                MatchedProduct = product,
                MatchedProducts = matchedProductDtos,
                ScannedByUserId = scanLog.ScannedByUserId,
                ScannedByUsername = resolvedUsername,
                UserName = resolvedUsername,
                RetailerId = scanLog.RetailerId,
                RetailerName = retailerName,
                Quantity = scanLog.Quantity,
                TotalAmount = scanLog.TotalAmount
            };

            // MRP mismatch can only be flagged when both a scanned MRP and a linked product MRP
            // exist.
            PopulateAlertStatus(alertDto);

            // Broadcast to all connected desktop clients
            await _hubContext.Clients.All.SendAsync("ReceiveScanAlert", alertDto);
            Console.WriteLine($"📡 [SignalR Push] Broadcasted Resolved ReceiveScanAlert to Desktop Clients! Retailer: {retailerName}");

            return alertDto;
        }

        /// <summary>
        /// Resolves an unmatched/ambiguous scan to a user-selected product.
        /// </summary>
        public async Task<ScanAlertDto?> ResolveScanAsync(Guid scanId, Guid productId)
        {
            // Retailer is included so the alert can show its name without another query.
            var scanLog = await _db.ScanLogs.Include(l => l.Retailer).FirstOrDefaultAsync(l => l.Id == scanId);
            // A missing log or a missing product returns null and changes nothing.
            if (scanLog == null) return null;

            var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId);
            if (product == null) return null;

            // Auto-decrement stock (Deduct 1 unit from stock) once per scan. A scan moved from
            // another product gives that product its unit back.
            if (scanLog.MatchedProductId != product.Id)
            {
                // Stock moves only when the linked product changes, so resolving a scan to the
                // same product twice deducts once. The previously linked product, if any, gets one
                // unit back; a log with no previous product finds no row and restores nothing.
                var previous = await _db.Products.FirstOrDefaultAsync(p => p.Id == scanLog.MatchedProductId);
                if (previous != null) previous.StockQty += 1;
                // Deduction is clamped at zero, so a product at stock 0 stays at 0.
                product.StockQty = Math.Max(0, product.StockQty - 1);
                product.UpdatedAt = DateTime.UtcNow;
            }

            // Overwrites the snapshot with the new product; StockQty records the stock after the
            // deduction above.
            scanLog.MatchedProductId = product.Id;
            scanLog.ProductName = product.Name;
            scanLog.Brand = product.Brand;
            scanLog.ProductBatchNo = product.BatchNo;
            scanLog.ProductMfgDate = product.MfgDate;
            scanLog.ProductExpDate = product.ExpDate;
            scanLog.Mrp = product.Mrp;
            scanLog.StockQty = product.StockQty;
            scanLog.RackLocation = product.RackLocation;
            scanLog.ProductComposition = product.Composition;
            scanLog.ProductDosageForm = product.DosageForm;
            scanLog.ProductUnitsPerPack = product.UnitsPerPack;
            scanLog.ProductCategorySchedule = product.CategorySchedule;
            scanLog.ProductUnitPrice = product.UnitPrice;
            scanLog.ProductBarcode = product.Barcode;
            scanLog.ProductStorageInstructions = product.StorageInstructions;
            // The total is recomputed from the new product's MRP and the log's existing quantity.
            // For example, MRP 50 with quantity 3 gives 150.
            scanLog.TotalAmount = (product.Mrp ?? scanLog.ScannedMrp ?? 0) * (decimal)scanLog.Quantity;

            // Re-evaluate match types dynamically
            if (NormalizeBatch(product.BatchNo) == NormalizeBatch(scanLog.BatchNo) || product.BatchNo.Equals(scanLog.BatchNo, StringComparison.OrdinalIgnoreCase))
            {
                // Batch equality is tested both normalized and as raw text ignoring case. Unlike
                // CreateResolvedScanLogAsync, there is no MRP tier here.
                scanLog.MatchType = MatchType.EXACT_BATCH;
            }
            else if (NormalizeOcrDate(product.MfgDate) == NormalizeOcrDate(scanLog.MfgDate) &&
                     NormalizeOcrDate(product.ExpDate) == NormalizeOcrDate(scanLog.ExpDate))
            {
                // Both dates must agree after normalization.
                scanLog.MatchType = MatchType.DATE_MATCH;
            }
            else
            {
                scanLog.MatchType = MatchType.EXACT_BATCH; // Manually selected by pharmacist
            }

            // One save persists the log edits and both stock changes together.
            await _db.SaveChangesAsync();

            // Mapped after the stock change, so the alert shows the reduced stock.
            var productDto = MapToProductDto(product);

            // The name stored on the log is preferred; the user row is consulted only when it is
            // empty.
            var resolvedUsername = scanLog.ScannedByUsername;
            if (string.IsNullOrEmpty(resolvedUsername) && scanLog.ScannedByUserId.HasValue)
            {
                var dbUser = await _db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.Id == scanLog.ScannedByUserId.Value);
                resolvedUsername = dbUser?.Username ?? dbUser?.FullName;
            }

            // The resolved alert always carries exactly one product.
            var alertDto = new ScanAlertDto
            {
                ScanId = scanLog.Id,
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp,
                MatchType = scanLog.MatchType.ToString(),
                ScannedAt = scanLog.ScannedAt,
                MatchedProduct = productDto,
                MatchedProducts = new List<ProductDto> { productDto },
                ScannedByUserId = scanLog.ScannedByUserId,
                ScannedByUsername = resolvedUsername,
                UserName = resolvedUsername,
                RetailerId = scanLog.RetailerId,
                RetailerName = scanLog.Retailer?.Name,
                Quantity = scanLog.Quantity,
                TotalAmount = scanLog.TotalAmount
            };

            // Expiry uses the log's label date, falling back to the product's.
            PopulateAlertStatus(alertDto);

            await _hubContext.Clients.All.SendAsync("ReceiveScanAlert", alertDto);
            Console.WriteLine($"📡 [SignalR Push] Scan resolved: {scanId} -> {product.Name}");

            return alertDto;
        }

        /// <summary>
        /// Retrieves the latest scan history, up to the given limit.
        /// </summary>
        public async Task<List<ScanAlertDto>> GetScanHistoryAsync(DateTime? startDate = null, DateTime? endDate = null, string? search = null, string? dosageForm = null, Guid? retailerId = null, int limit = 500)
        {
            // Read-only query; the includes supply the retailer and user names used by search and
            // mapping.
            var query = _db.ScanLogs
                .AsNoTracking()
                .Include(l => l.Retailer)
                .Include(l => l.ScannedByUser)
                .AsQueryable();

            // Both bounds are inclusive and compare against ScannedAt, which is set from UtcNow,
            // so the bounds should be UTC.
            if (startDate.HasValue)
                query = query.Where(l => l.ScannedAt >= startDate.Value);
            if (endDate.HasValue)
                query = query.Where(l => l.ScannedAt <= endDate.Value);

            // Guid.Empty means no retailer filter.
            if (retailerId.HasValue && retailerId.Value != Guid.Empty)
            {
                query = query.Where(l => l.RetailerId == retailerId.Value);
            }

            // "All" or blank means no filter. Otherwise any dosage form containing the text
            // matches, so "tab" finds "Tablet", and logs with no dosage form are excluded.
            if (!string.IsNullOrWhiteSpace(dosageForm) && !dosageForm.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                var dosageLower = dosageForm.Trim().ToLower();
                query = query.Where(l =>
                    (l.ProductDosageForm != null && l.ProductDosageForm.ToLower().Contains(dosageLower))
                );
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.Trim().ToLower();
                // The term is checked as a substring of each keyword. For example, "exact" or "ex"
                // also selects EXACT_BATCH logs, and "no" selects NO_MATCH logs, in addition to the
                // text matches.
                bool checkExact = "exact_batch".Contains(searchLower) || "exact".Contains(searchLower);
                bool checkDate = "date_match".Contains(searchLower) || "date".Contains(searchLower);
                bool checkMrp = "mrp_match".Contains(searchLower) || "mrp".Contains(searchLower);
                bool checkNo = "no_match".Contains(searchLower) || "no".Contains(searchLower);

                // A log is kept if any text column contains the term or if its match type was
                // selected by the keyword flags above.
                query = query.Where(l =>
                    l.BatchNo.ToLower().Contains(searchLower) ||
                    (l.ProductName != null && l.ProductName.ToLower().Contains(searchLower)) ||
                    (l.Brand != null && l.Brand.ToLower().Contains(searchLower)) ||
                    (l.ProductComposition != null && l.ProductComposition.ToLower().Contains(searchLower)) ||
                    (l.ProductBarcode != null && l.ProductBarcode.ToLower().Contains(searchLower)) ||
                    (l.InvoiceNo != null && l.InvoiceNo.ToLower().Contains(searchLower)) ||
                    (l.ProductCategorySchedule != null && l.ProductCategorySchedule.ToLower().Contains(searchLower)) ||
                    (l.Retailer != null && l.Retailer.Name.ToLower().Contains(searchLower)) ||
                    (l.ScannedByUsername != null && l.ScannedByUsername.ToLower().Contains(searchLower)) ||
                    (l.ScannedByUser != null && (l.ScannedByUser.Username.ToLower().Contains(searchLower) || l.ScannedByUser.FullName.ToLower().Contains(searchLower))) ||
                    (checkExact && l.MatchType == MatchType.EXACT_BATCH) ||
                    (checkDate && l.MatchType == MatchType.DATE_MATCH) ||
                    (checkMrp && l.MatchType == MatchType.MRP_MATCH) ||
                    (checkNo && l.MatchType == MatchType.NO_MATCH)
                );
            }

            // Newest first, cut to the limit after all filters are applied.
            var logs = await query
                .OrderByDescending(l => l.ScannedAt)
                .Take(limit)
                .ToListAsync();

            var historyDtos = logs.Select(l =>
            {
                // A name stored on the log wins; otherwise the joined user's Username, then
                // FullName.
                var resolvedUsername = string.IsNullOrEmpty(l.ScannedByUsername) 
                    ? (l.ScannedByUser?.Username ?? l.ScannedByUser?.FullName) 
                    : l.ScannedByUsername;

                // Unresolved logs get a placeholder product with Guid.Empty as Id, "Unresolved
                // Scan" as name, stock 0 and 10 units per pack. MatchedProduct is therefore never
                // null in history, and clients must test the Id to detect unresolved scans.
                return new ScanAlertDto
                {
                    ScanId = l.Id,
                    BatchNo = l.BatchNo,
                    MfgDate = l.MfgDate,
                    ExpDate = l.ExpDate,
                    ScannedMrp = l.ScannedMrp,
                    MatchType = l.MatchType.ToString(),
                    ScannedAt = l.ScannedAt,
                    InvoiceNo = l.InvoiceNo,
                    Quantity = l.Quantity,
                    TotalAmount = l.TotalAmount,
                    RetailerId = l.RetailerId,
                    RetailerName = l.Retailer?.Name,
                    ScannedByUserId = l.ScannedByUserId,
                    ScannedByUsername = resolvedUsername,
                    UserName = resolvedUsername,
                    
                    MatchedProduct = new ProductDto
                    {
                        Id = l.MatchedProductId ?? Guid.Empty,
                        Name = l.ProductName ?? "Unresolved Scan",
                        Brand = l.Brand ?? "-",
                        BatchNo = l.ProductBatchNo ?? l.BatchNo,
                        MfgDate = l.ProductMfgDate ?? l.MfgDate,
                        ExpDate = l.ProductExpDate ?? l.ExpDate,
                        Mrp = l.Mrp ?? l.ScannedMrp,
                        StockQty = l.StockQty ?? 0,
                        RackLocation = l.RackLocation ?? "Unassigned",
                        Composition = l.ProductComposition,
                        DosageForm = l.ProductDosageForm,
                        UnitsPerPack = l.ProductUnitsPerPack ?? 10,
                        CategorySchedule = l.ProductCategorySchedule,
                        UnitPrice = l.ProductUnitPrice,
                        Barcode = l.ProductBarcode,
                        StorageInstructions = l.ProductStorageInstructions
                    }
                };
            }).ToList();

            // For unresolved logs the placeholder MRP falls back to the scanned MRP, so no
            // mismatch is flagged. Expiry uses the log's label date first.
            foreach (var dto in historyDtos)
            {
                PopulateAlertStatus(dto);
            }

            return historyDtos;
        }

        public async Task<PagedResult<ScanAlertDto>> GetPagedScanHistoryAsync(int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null, string? search = null, string? dosageForm = null, Guid? retailerId = null)
        {
            // Out-of-range paging is corrected instead of rejected. For example, page 0 becomes 1,
            // pageSize 0 becomes 50 and pageSize 1000 becomes 500.
            if (page < 1) page = 1;
            if (pageSize < 1) pageSize = 50;
            if (pageSize > 500) pageSize = 500;

            // Same filters and search as GetScanHistoryAsync, followed by counting and paging
            // instead of a fixed limit.
            var query = _db.ScanLogs
                .AsNoTracking()
                .Include(l => l.Retailer)
                .Include(l => l.ScannedByUser)
                .AsQueryable();

            if (startDate.HasValue)
                query = query.Where(l => l.ScannedAt >= startDate.Value);
            if (endDate.HasValue)
                query = query.Where(l => l.ScannedAt <= endDate.Value);

            if (retailerId.HasValue && retailerId.Value != Guid.Empty)
            {
                query = query.Where(l => l.RetailerId == retailerId.Value);
            }

            if (!string.IsNullOrWhiteSpace(dosageForm) && !dosageForm.Equals("All", StringComparison.OrdinalIgnoreCase))
            {
                var dosageLower = dosageForm.Trim().ToLower();
                query = query.Where(l =>
                    (l.ProductDosageForm != null && l.ProductDosageForm.ToLower().Contains(dosageLower))
                );
            }

            if (!string.IsNullOrWhiteSpace(search))
            {
                var searchLower = search.Trim().ToLower();
                bool checkExact = "exact_batch".Contains(searchLower) || "exact".Contains(searchLower);
                bool checkDate = "date_match".Contains(searchLower) || "date".Contains(searchLower);
                bool checkMrp = "mrp_match".Contains(searchLower) || "mrp".Contains(searchLower);
                bool checkNo = "no_match".Contains(searchLower) || "no".Contains(searchLower);

                query = query.Where(l =>
                    l.BatchNo.ToLower().Contains(searchLower) ||
                    (l.ProductName != null && l.ProductName.ToLower().Contains(searchLower)) ||
                    (l.Brand != null && l.Brand.ToLower().Contains(searchLower)) ||
                    (l.ProductComposition != null && l.ProductComposition.ToLower().Contains(searchLower)) ||
                    (l.ProductBarcode != null && l.ProductBarcode.ToLower().Contains(searchLower)) ||
                    (l.InvoiceNo != null && l.InvoiceNo.ToLower().Contains(searchLower)) ||
                    (l.ProductCategorySchedule != null && l.ProductCategorySchedule.ToLower().Contains(searchLower)) ||
                    (l.Retailer != null && l.Retailer.Name.ToLower().Contains(searchLower)) ||
                    (l.ScannedByUsername != null && l.ScannedByUsername.ToLower().Contains(searchLower)) ||
                    (l.ScannedByUser != null && (l.ScannedByUser.Username.ToLower().Contains(searchLower) || l.ScannedByUser.FullName.ToLower().Contains(searchLower))) ||
                    (checkExact && l.MatchType == MatchType.EXACT_BATCH) ||
                    (checkDate && l.MatchType == MatchType.DATE_MATCH) ||
                    (checkMrp && l.MatchType == MatchType.MRP_MATCH) ||
                    (checkNo && l.MatchType == MatchType.NO_MATCH)
                );
            }

            // Counted after filtering but before paging, so the total covers every matching log.
            int totalCount = await query.CountAsync();

            // Page 3 with size 50 skips the newest 100 logs and returns the next 50.
            var logs = await query
                .OrderByDescending(l => l.ScannedAt)
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToListAsync();

            // Same mapping and placeholder product as GetScanHistoryAsync.
            var items = logs.Select(l =>
            {
                var resolvedUsername = string.IsNullOrEmpty(l.ScannedByUsername) 
                    ? (l.ScannedByUser?.Username ?? l.ScannedByUser?.FullName) 
                    : l.ScannedByUsername;

                return new ScanAlertDto
                {
                    ScanId = l.Id,
                    BatchNo = l.BatchNo,
                    MfgDate = l.MfgDate,
                    ExpDate = l.ExpDate,
                    ScannedMrp = l.ScannedMrp,
                    MatchType = l.MatchType.ToString(),
                    ScannedAt = l.ScannedAt,
                    InvoiceNo = l.InvoiceNo,
                    Quantity = l.Quantity,
                    TotalAmount = l.TotalAmount,
                    RetailerId = l.RetailerId,
                    RetailerName = l.Retailer?.Name,
                    ScannedByUserId = l.ScannedByUserId,
                    ScannedByUsername = resolvedUsername,
                    UserName = resolvedUsername,
                    
                    MatchedProduct = new ProductDto
                    {
                        Id = l.MatchedProductId ?? Guid.Empty,
                        Name = l.ProductName ?? "Unresolved Scan",
                        Brand = l.Brand ?? "-",
                        BatchNo = l.ProductBatchNo ?? l.BatchNo,
                        MfgDate = l.ProductMfgDate ?? l.MfgDate,
                        ExpDate = l.ProductExpDate ?? l.ExpDate,
                        Mrp = l.Mrp ?? l.ScannedMrp,
                        StockQty = l.StockQty ?? 0,
                        RackLocation = l.RackLocation ?? "Unassigned",
                        Composition = l.ProductComposition,
                        DosageForm = l.ProductDosageForm,
                        UnitsPerPack = l.ProductUnitsPerPack ?? 10,
                        CategorySchedule = l.ProductCategorySchedule,
                        UnitPrice = l.ProductUnitPrice,
                        Barcode = l.ProductBarcode,
                        StorageInstructions = l.ProductStorageInstructions
                    }
                };
            }).ToList();

            foreach (var dto in items)
            {
                PopulateAlertStatus(dto);
            }

            // PageNumber and PageSize report the corrected values, not the requested ones.
            return new PagedResult<ScanAlertDto>
            {
                Items = items,
                TotalCount = totalCount,
                PageNumber = page,
                PageSize = pageSize
            };
        }

        public async Task<ScanAlertDto?> UpdateScanAndReevaluateAsync(Guid scanId, UpdateScanPayloadDto payload)
        {
            // Loaded with tracking so the edits below are saved.
            var scanLog = await _db.ScanLogs.FirstOrDefaultAsync(l => l.Id == scanId);
            if (scanLog == null) return null;

            // A null batch becomes empty, which makes MatchProductAsync skip every tier and leaves
            // the log unlinked as NO_MATCH.
            scanLog.BatchNo = (payload.BatchNo ?? string.Empty).Trim();
            scanLog.MfgDate = NormalizeOcrDate(payload.MfgDate) ?? payload.MfgDate;
            scanLog.ExpDate = NormalizeOcrDate(payload.ExpDate) ?? payload.ExpDate;
            scanLog.ScannedMrp = payload.ScannedMrp;

            // Re-runs matching on the edited values, passing the already normalized dates.
            var matchRes = await MatchProductAsync(new ScanPayloadDto
            {
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp
            });

            var matchedProductDtos = matchRes.MatchedProducts;
            ProductDto? product = null;
            // As with the first log, only a single match links a product.
            if (matchedProductDtos.Count == 1)
            {
                product = matchedProductDtos.First();
            }

            // Every snapshot field is overwritten and cleared when there is no single match. This
            // path also copies the product discount.
            scanLog.MatchedProductId = product?.Id;
            scanLog.ProductName = product?.Name;
            scanLog.Brand = product?.Brand;
            scanLog.ProductBatchNo = product?.BatchNo;
            scanLog.ProductMfgDate = product?.MfgDate;
            scanLog.ProductExpDate = product?.ExpDate;
            scanLog.Mrp = product?.Mrp;
            scanLog.StockQty = product?.StockQty;
            scanLog.RackLocation = product?.RackLocation;
            scanLog.ProductComposition = product?.Composition;
            scanLog.ProductDosageForm = product?.DosageForm;
            scanLog.ProductUnitsPerPack = product?.UnitsPerPack;
            scanLog.ProductCategorySchedule = product?.CategorySchedule;
            scanLog.ProductUnitPrice = product?.UnitPrice;
            scanLog.ProductDiscount = product?.Discount;
            scanLog.ProductBarcode = product?.Barcode;
            scanLog.ProductStorageInstructions = product?.StorageInstructions;
            
            // The quantity changes only when a positive value is supplied; otherwise the stored
            // quantity is kept.
            if (payload.Quantity.HasValue && payload.Quantity.Value > 0)
            {
                scanLog.Quantity = payload.Quantity.Value;
            }

            // The total is recomputed with the current product MRP, then the scanned MRP, then 0.
            scanLog.TotalAmount = (product?.Mrp ?? scanLog.ScannedMrp ?? 0) * (decimal)scanLog.Quantity;

            // The string comes from an enum ToString, so it parses back. Any match reports
            // EXACT_BATCH, and no candidates gives NO_MATCH.
            Enum.TryParse<MatchType>(matchRes.MatchType, true, out var parsedMatchType);
            scanLog.MatchType = matchedProductDtos.Any() ? parsedMatchType : MatchType.NO_MATCH;

            // Saved before the broadcast, so clients only hear about persisted edits.
            await _db.SaveChangesAsync();

            var resolvedUsername = scanLog.ScannedByUsername;
            if (string.IsNullOrEmpty(resolvedUsername) && scanLog.ScannedByUserId.HasValue)
            {
                var dbUser = await _db.Users.AsNoTracking()
                    .FirstOrDefaultAsync(u => u.Id == scanLog.ScannedByUserId.Value);
                resolvedUsername = dbUser?.Username ?? dbUser?.FullName;
            }

            // The alert carries the single linked product, if any, plus every candidate.
            var alertDto = new ScanAlertDto
            {
                ScanId = scanLog.Id,
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp,
                MatchType = scanLog.MatchType.ToString(),
                ScannedAt = scanLog.ScannedAt,
                MatchedProduct = product,
                MatchedProducts = matchedProductDtos,
                ScannedByUserId = scanLog.ScannedByUserId,
                ScannedByUsername = resolvedUsername,
                UserName = resolvedUsername,
                Quantity = scanLog.Quantity,
                TotalAmount = scanLog.TotalAmount
            };

            PopulateAlertStatus(alertDto);

            // Every connected client receives the re-evaluated log.
            await _hubContext.Clients.All.SendAsync("ReceiveScanAlert", alertDto);
            Console.WriteLine($"📡 [SignalR Push] Scan log updated & re-evaluated: {scanId}. Matches: {matchedProductDtos.Count}");

            return alertDto;
        }

        public async Task<bool> UpdateScanQuantityAsync(Guid scanId, double quantity)
        {
            // Returns false without broadcasting when the log does not exist.
            var scanLog = await _db.ScanLogs.FirstOrDefaultAsync(l => l.Id == scanId);
            if (scanLog == null) return false;

            // A non-positive quantity is stored as 1.
            scanLog.Quantity = quantity > 0 ? quantity : 1.0;
            // Uses the MRP already copied into the log, not the current product price. For
            // example, Mrp null, scanned MRP 80 and quantity 3 give 240.
            scanLog.TotalAmount = (scanLog.Mrp ?? scanLog.ScannedMrp ?? 0) * (decimal)scanLog.Quantity;
            await _db.SaveChangesAsync();

            // This alert carries no product, so PopulateAlertStatus can only evaluate expiry from
            // the log's own date.
            var alertDto = new ScanAlertDto
            {
                ScanId = scanLog.Id,
                BatchNo = scanLog.BatchNo,
                MfgDate = scanLog.MfgDate,
                ExpDate = scanLog.ExpDate,
                ScannedMrp = scanLog.ScannedMrp,
                MatchType = scanLog.MatchType.ToString(),
                ScannedAt = scanLog.ScannedAt,
                Quantity = scanLog.Quantity,
                TotalAmount = scanLog.TotalAmount,
                RetailerId = scanLog.RetailerId,
                ScannedByUserId = scanLog.ScannedByUserId,
                ScannedByUsername = scanLog.ScannedByUsername,
                UserName = scanLog.ScannedByUsername
            };

            PopulateAlertStatus(alertDto);

            await _hubContext.Clients.All.SendAsync("ReceiveScanAlert", alertDto);

            return true;
        }

        /// <summary>
        /// Copies every product field to a DTO, including UpdatedAt and Discount. It is used both
        /// for match results and for the log snapshots.
        /// </summary>
        private static ProductDto MapToProductDto(Product p) => new()
        {
            Id = p.Id,
            Name = p.Name,
            Brand = p.Brand,
            BatchNo = p.BatchNo,
            MfgDate = p.MfgDate,
            ExpDate = p.ExpDate,
            Mrp = p.Mrp,
            StockQty = p.StockQty,
            RackLocation = p.RackLocation,
            Composition = p.Composition,
            DosageForm = p.DosageForm,
            UnitsPerPack = p.UnitsPerPack,
            CategorySchedule = p.CategorySchedule,
            UnitPrice = p.UnitPrice,
            Discount = p.Discount,
            Barcode = p.Barcode,
            StorageInstructions = p.StorageInstructions,
            UpdatedAt = p.UpdatedAt
        };
    }
}
