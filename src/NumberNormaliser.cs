using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SottoVox;

/// <summary>
/// Normalises spelled-out numbers in speech-to-text transcripts to digits
/// (e.g. Czech "dvacet osm" → "28", "dvě stě padesát" → "250"), with a
/// language table per dictation language. The tables are JSON files in the
/// output directory's <c>data</c> folder; the directory can be overridden on
/// Apply. English is never normalised.
///
/// Deliberately conservative: a lone spelled-out number ("dvě v obchodě") is
/// left untouched; a run is only rewritten when it is the whole text, carries
/// a multiplier or is followed by a unit word. A run never crosses a
/// non-whitespace character, so punctuation separating two runs keeps them
/// independent.
/// </summary>
public static class NumberNormaliser
{
    /// <summary>
    /// Null results are cached as well, so a missing or unreadable table is not looked up again for
    /// the same directory and language until the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LanguageTable?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static string DefaultDataDirectory =>
        Path.Combine(AppContext.BaseDirectory, "data");

    /// <summary>True when a table exists for the given dictation language.</summary>
    public static bool HasLanguage(string? language, string? dataDirectory = null)
    {
        var lang = NormaliseCode(language);
        // English is never reported as available, even if a numbers-en.json file exists.
        if (lang.Length == 0 || lang == "en") return false;
        return LoadTable(lang, dataDirectory) is not null;
    }

    /// <summary>
    /// Normalises the spelled-out numbers in <paramref name="text"/> to
    /// digits, using the table for <paramref name="language"/>. Returns the
    /// text unchanged when there is no table for the language or nothing to
    /// normalise.
    /// </summary>
    public static string Apply(string? text, string? language, string? dataDirectory = null)
    {
        // Null input comes back as an empty string, not null.
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var lang = NormaliseCode(language);
        // An empty or whitespace language code means no normalisation.
        if (lang.Length == 0 || lang == "en") return text;
        var table = LoadTable(lang, dataDirectory);
        if (table is null) return text;

        var tokens = Tokenise(text);
        if (tokens.Count == 0) return text;

        StringBuilder? builder = null;
        var copied = 0;
        var i = 0;
        while (i < tokens.Count)
        {
            // When no number starts at this token, only this token is skipped and the next one is
            // tried as a run start.
            if (!TryParseNumberSpan(text, tokens, i, table, out var last, out var value, out var hasMultiplier))
            {
                i++;
                continue;
            }

            // Standalone: the whole text is this number ("dvacet osm" → "28").
            var standalone = i == 0 && last == tokens.Count - 1;
            // Multiplier-rich: "dvě stě padesát" → "250".
            var multiplier = hasMultiplier;
            // A unit keyword right after the run: "třináct milimetrů" → "13 milimetrů".
            var unitAfter = false;
            // Punctuation between the run and the next word means that word does not count as a
            // unit.
            if (last + 1 < tokens.Count
                && IsWhitespaceOnly(text, tokens[last].End, tokens[last + 1].Start))
            {
                var nextWord = StripZeroWidth(tokens[last + 1].Text);
                // Unit words match ordinally and case-sensitively, after ZWJ/ZWNJ removal.
                unitAfter = table.Units.Contains(nextWord);
            }

            if (standalone || multiplier || unitAfter)
            {
                builder ??= new StringBuilder(text.Length);
                // Text between the previous rewrite and this run, including its punctuation and
                // spacing, is copied verbatim. copied always marks the end of the last rewritten
                // run.
                builder.Append(text, copied, tokens[i].Start - copied);
                // Invariant culture keeps the digits free of group separators whatever the UI
                // locale.
                builder.Append(value.ToString(CultureInfo.InvariantCulture));
                copied = tokens[last].End;
                i = last + 1;
            }
            else
            {
                // The rest of a rejected run is skipped too, so a trailing word inside it cannot
                // be reparsed as its own number. In "dvacet osm milimetrů" mid-sentence the whole
                // run is rewritten as 28 and "osm" alone never matches.
                i = last + 1;
            }
        }

        // The builder is created only on the first rewrite, so text with no rewrites comes back as
        // the same instance.
        if (builder is null) return text;
        builder.Append(text, copied, text.Length - copied);
        return builder.ToString();
    }

    /// <summary>
    /// Parses a run of number words starting at tokens[startIndex]
    /// (separated by whitespace only) with a small state machine:
    /// TensStem → Number ("dvacet" + "osm" = 28), Hundred/Complete + Number
    /// → tied figures ("sto padesát" = 150), and explicit multiplier words
    /// compose across the run ("dva × sto = 200", "padesát × tisíc = 50000").
    /// </summary>
    private static bool TryParseNumberSpan(
        string text, List<Token> tokens, int startIndex, LanguageTable table,
        out int endIndex, out long value, out bool hasMultiplier)
    {
        endIndex = startIndex;
        value = 0;
        hasMultiplier = false;

        long confirmedPart = 0L;
        long partial = 0L;
        // Multipliers of 1000 and up must come in strictly falling order; starting at
        // long.MaxValue lets the first one through, while "tisíc milion" ends the run at "tisíc".
        long lastMultiplier = long.MaxValue;
        var state = SpanState.None;
        var seenNumber = false;

        // Last complete prefix — accepted wherever the run stops making sense
        // ("dva v obchodě" → the span ends at "dva" and "v" stays).
        var acceptedEnd = -1;
        long acceptedValue = 0L;
        bool acceptedHasMultiplier = false;

        for (var t = startIndex; t < tokens.Count; t++)
        {
            if (t > startIndex && !IsWhitespaceOnly(text, tokens[t - 1].End, tokens[t].Start))
                break;

            if (!TryClassifyWord(StripZeroWidth(tokens[t].Text), table, out var kind, out var number))
                break;

            var consumed = false;
            switch (kind)
            {
                case WordKind.Multiplier:
                    if (number == 100)
                    {
                        if (state == SpanState.None)
                        {
                            partial = 100;
                            state = SpanState.Hundred;
                            hasMultiplier = true;
                            consumed = true;
                        }
                        else if (state == SpanState.Complete && partial is >= 1 and <= 9)
                        {
                            partial *= 100;
                            state = SpanState.Hundred;
                            hasMultiplier = true;
                            consumed = true;
                        }
                    }
                    else if (number >= 1000 && number < lastMultiplier
                             && state is SpanState.None or SpanState.Complete or SpanState.Hundred)
                    {
                        // A bare multiplier counts once, so "tisíc" is 1000. Otherwise the pending
                        // figure scales it: "dvě stě tisíc" gives 200 × 1000 = 200000 added to
                        // confirmedPart, and partial restarts for the next group.
                        var weight = partial == 0 ? 1L : partial; // "tisíc" alone = 1000
                        confirmedPart += weight * number;
                        partial = 0;
                        state = SpanState.None;
                        lastMultiplier = number;
                        hasMultiplier = true;
                        consumed = true;
                    }
                    break;
                case WordKind.FusedHundred:
                    // A fused hundred such as a single-word 200 can only open a group. Its value
                    // comes from the table as is.
                    if (state == SpanState.None)
                    {
                        partial = number;
                        state = SpanState.Hundred;
                        hasMultiplier = true;
                        consumed = true;
                    }
                    break;
                case WordKind.TensStem:
                    if (state == SpanState.None || state == SpanState.Hundred)
                    {
                        partial += number;
                        state = SpanState.TensStem;
                        consumed = true;
                    }
                    break;
                case WordKind.Number:
                    if (state == SpanState.TensStem)
                    {
                        if (number is >= 1 and <= 9)
                        {
                            partial += number;
                            state = SpanState.Complete;
                            consumed = true;
                        }
                    }
                    else if (state == SpanState.Hundred)
                    {
                        // After a hundred, a figure from 1 to 99 completes it ("sto padesát" =
                        // 150). Anything larger ends the run at the hundred.
                        if (number is >= 1 and <= 99)
                        {
                            partial += number;
                            state = SpanState.Complete;
                            consumed = true;
                        }
                    }
                    else if (state == SpanState.None)
                    {
                        // At the start of a group any table value is taken whole. A second plain
                        // Number right after it ends the run.
                        partial = number;
                        state = SpanState.Complete;
                        consumed = true;
                    }
                    break;
            }

            if (!consumed) break;
            seenNumber = true;
            // A run is never accepted while it ends on a tens stem. A word listed only in
            // tens_stems cannot finish a run by itself, because a word found in numbers is
            // classified as Number first.
            if (state != SpanState.TensStem)
            {
                acceptedEnd = t;
                acceptedValue = confirmedPart + partial;
                acceptedHasMultiplier = hasMultiplier;
            }
        }

        // This is false when even the first word did not leave an acceptable state. The caller
        // then advances by one token only.
        if (!seenNumber || acceptedEnd < startIndex) return false;
        endIndex = acceptedEnd;
        value = acceptedValue;
        hasMultiplier = acceptedHasMultiplier;
        return true;
    }

    private static bool TryClassifyWord(
        string word, LanguageTable table, out WordKind kind, out long value)
    {
        // Lookup order sets precedence when a word appears in several sections: multipliers first,
        // then hundreds, numbers and tens stems. The tables are lower case, and a sentence may
        // start with a capital.
        word = word.ToLowerInvariant();
        if (table.Multipliers.TryGetValue(word, out value)) { kind = WordKind.Multiplier; return true; }
        if (table.Hundreds.TryGetValue(word, out value)) { kind = WordKind.FusedHundred; return true; }
        if (table.Numbers.TryGetValue(word, out value)) { kind = WordKind.Number; return true; }
        if (table.TensStems.TryGetValue(word, out value)) { kind = WordKind.TensStem; return true; }

        // Fused tens + unit with no space ("dvacetosm"). Needs a known prefix
        // so unrelated words are never split.
        if (table.TensStems.Count > 0 && table.UnitSuffixes.Count > 0)
        {
            // The first tens prefix in dictionary order that leaves a known suffix wins. The
            // suffix must be non-empty because the word has to be strictly longer than the prefix.
            foreach (var (prefix, prefixValue) in table.TensStems)
            {
                if (word.Length > prefix.Length && word.StartsWith(prefix, StringComparison.Ordinal)
                    && table.UnitSuffixes.TryGetValue(word[prefix.Length..], out var suffixValue))
                {
                    // A fused "dvacetosm" acts as a finished Number worth 28, so it can follow a
                    // hundred or start a run.
                    kind = WordKind.Number;
                    value = prefixValue + suffixValue;
                    return true;
                }
            }
        }

        kind = default;
        value = 0;
        return false;
    }

    /// <summary>
    /// Letter/number runs separated by anything else (whitespace,
    /// punctuation). Digits are word material too — "1 sto" breaks out of a
    /// run exactly like "a sto", so a digit in the middle is never pasted over.
    /// </summary>
    private static List<Token> Tokenise(string text)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            if (!IsWordChar(text[i]))
            {
                i++;
                continue;
            }
            var start = i;
            i++;
            while (i < text.Length && IsWordChar(text[i])) i++;
            tokens.Add(new Token(start, i - start, text[start..i]));
        }
        return tokens;
    }

    private static bool IsWordChar(char c)
    {
        // Because digits count as word characters, "12sto" is one token and matches no table.
        if (char.IsLetterOrDigit(c)) return true;
        // Combining marks stay inside a word, and so do format controls such
        // as ZWJ/ZWNJ; those are stripped again before number matching.
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
            || category == UnicodeCategory.Format;
    }

    private static bool IsWhitespaceOnly(string text, int start, int end)
    {
        // An empty gap is not treated as whitespace. This only happens when tokens touch, which
        // the tokeniser never produces.
        if (end <= start) return false;
        for (var i = start; i < end; i++)
            if (!char.IsWhiteSpace(text[i])) return false;
        return true;
    }

    private static string StripZeroWidth(string word)
    {
        // ZWJ/ZWNJ never belong inside a spelled-out number word; removing them
        // lets such split words still match their number.
        if (word.IndexOf('\u200C') < 0 && word.IndexOf('\u200D') < 0) return word;
        return word.Replace("\u200C", string.Empty, StringComparison.Ordinal)
                   .Replace("\u200D", string.Empty, StringComparison.Ordinal);
    }

    private static string NormaliseCode(string? language) =>
        string.IsNullOrWhiteSpace(language) ? string.Empty : language.Trim().ToLowerInvariant();

    private static LanguageTable? LoadTable(string lang, string? dataDirectory)
    {
        var dir = string.IsNullOrWhiteSpace(dataDirectory) ? DefaultDataDirectory : dataDirectory!;
        // The data directory is part of the key, so different directories keep separate tables for
        // the same language.
        var key = dir + "|" + lang;
        return Cache.GetOrAdd(key, _ => ReadTableFromDisk(dir, lang));
    }

    private static LanguageTable? ReadTableFromDisk(string dir, string lang)
    {
        // The file name uses the lower-cased, trimmed code, e.g. "cs" gives numbers-cs.json.
        var path = Path.Combine(dir, "numbers-" + lang + ".json");
        if (!File.Exists(path)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<TableDto>(File.ReadAllText(path, System.Text.Encoding.UTF8));
            if (dto is null) return null;
            return new LanguageTable(
                Numbers: dto.Numbers ?? new Dictionary<string, long>(StringComparer.Ordinal),
                TensStems: dto.TensStems ?? new Dictionary<string, long>(StringComparer.Ordinal),
                UnitSuffixes: dto.UnitSuffixes ?? new Dictionary<string, long>(StringComparer.Ordinal),
                Hundreds: dto.Hundreds ?? new Dictionary<string, long>(StringComparer.Ordinal),
                Multipliers: dto.Multipliers ?? new Dictionary<string, long>(StringComparer.Ordinal),
                Units: new HashSet<string>(dto.Units ?? Array.Empty<string>(), StringComparer.Ordinal));
        }
        catch (Exception ex)
        {
            // A file that fails to parse is treated the same as a missing one and leaves the text
            // unchanged.
            Log.Warn("NumberNormaliser: failed to load " + path + ": " + ex.Message);
            return null;
        }
    }

    private enum WordKind { Number, TensStem, FusedHundred, Multiplier }
    private enum SpanState { None, Hundred, TensStem, Complete }

    private readonly record struct Token(int Start, int Length, string Text)
    {
        public int End => Start + Length;
    }

    /// <summary>Sparse: missing sections default to "no such words".</summary>
    private sealed class TableDto
    {
        [JsonPropertyName("lang")] public string? Lang { get; set; }
        [JsonPropertyName("numbers")] public Dictionary<string, long>? Numbers { get; set; }
        [JsonPropertyName("tens_stems")] public Dictionary<string, long>? TensStems { get; set; }
        [JsonPropertyName("unit_suffixes")] public Dictionary<string, long>? UnitSuffixes { get; set; }
        [JsonPropertyName("hundreds")] public Dictionary<string, long>? Hundreds { get; set; }
        [JsonPropertyName("multipliers")] public Dictionary<string, long>? Multipliers { get; set; }
        [JsonPropertyName("units")] public string[]? Units { get; set; }
    }

    private sealed record LanguageTable(
        Dictionary<string, long> Numbers,
        Dictionary<string, long> TensStems,
        Dictionary<string, long> UnitSuffixes,
        Dictionary<string, long> Hundreds,
        Dictionary<string, long> Multipliers,
        HashSet<string> Units);
}
