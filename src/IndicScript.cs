using System.Text;
using System.Text.RegularExpressions;

namespace SottoVox;

/// <summary>
/// Kannada text prepared for translation: whitespace flattened, split into sentences of bounded length,
/// converted to Devanagari and prefixed with the language tags.
/// </summary>
public static class IndicScript
{
    public const string SourceTag = "kan_Knda";
    public const string TargetTag = "eng_Latn";
    public const int MaxSentenceChars = 220;

    static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    /// <summary>
    /// Sentences split after a danda, full stop, ! or ? that is followed by whitespace; the
    /// lookbehind keeps the mark with its sentence.
    /// </summary>
    static readonly Regex SentenceEnd = new(@"(?<=[\u0964.!?])\s+", RegexOptions.Compiled);

    /// <summary>Whitespace runs collapsed to single spaces, trimmed.</summary>
    public static string Flatten(string text)
        => Whitespace.Replace(text ?? string.Empty, " ").Trim();

    /// <summary>The source and target tags followed by the sentence in Devanagari.</summary>
    public static string Prepared(string sentence) => SourceTag + " " + TargetTag + " " + KannadaToDevanagari(sentence);

    /// <summary>
    /// Sentences of at most <paramref name="maxChars"/> code points. A longer sentence is cut at the last comma
    /// in its second half, else at the last space, else at the limit.
    /// </summary>
    public static List<string> SplitSentences(string text, int maxChars = MaxSentenceChars)
    {
        var parts = new List<string>();
        var flat = Flatten(text);
        if (flat.Length == 0) return parts;

        foreach (string sentence in SentenceEnd.Split(flat))
        {
            string rest = sentence.Trim();
            if (rest.Length == 0) continue;

            while (CodePoints(rest) > maxChars)
            {
                int limit = CharIndex(rest, maxChars);
                // The comma search only looks at characters before the code-point limit.
                int cut = rest.LastIndexOf(',', Math.Max(0, limit - 1), limit);
                // A comma in the first half would leave a short head, so the last space is used
                // instead.
                if (cut < limit / 2) cut = LastSpaceBefore(rest, limit);
                // With no usable comma or space, the cut falls at the limit itself, so every pass
                // shortens the rest and the loop ends.
                if (cut <= 0) cut = limit;

                string head = rest.Substring(0, cut).Trim();
                if (head.Length > 0) parts.Add(head);

                // Spaces and commas at the start of the remainder are dropped so that the next
                // part does not begin with them.
                rest = rest.Substring(cut).TrimStart(' ', ',');
            }
            if (rest.Length > 0) parts.Add(rest);
        }

        return parts;
    }

    /// <summary>
    /// Kannada letters moved to the matching Devanagari code points; pairs and letters without a plain
    /// counterpart go through <see cref="PairRules"/> and <see cref="SingleExceptions"/>.
    /// </summary>
    public static string KannadaToDevanagari(string text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var sb = new StringBuilder(text.Length + 8);
        for (int i = 0; i < text.Length; i++)
        {
            // Pair rules are checked before single letters, so a matching two-unit sequence is
            // replaced as one unit.
            if (i + 1 < text.Length && PairRules.TryGetValue(text[i] << 16 | text[i + 1], out var pair))
            {
                sb.Append(pair);
                i++;
                continue;
            }

            int c = text[i];
            if (c >= 0x0C80 && c <= 0x0CFF)
                sb.Append(SingleExceptions.TryGetValue(c, out var single) ? single : ((char)(c - 0x0380)).ToString());
            else
                sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>True when the text holds any character of the Kannada block.</summary>
    public static bool LooksKannada(string text)
    {
        string s = text ?? string.Empty;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c >= 0x0C80 && c <= 0x0CFF) return true;
        }
        return false;
    }

    static int CodePoints(string text)
    {
        int count = 0;
        for (int i = 0; i < text.Length; i++)
            if (!char.IsLowSurrogate(text[i])) count++;
        return count;
    }

    // The code-unit index just past the given number of code points.
    static int CharIndex(string text, int codePoints)
    {
        int seen = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsLowSurrogate(text[i])) continue;
            seen++;
            if (seen == codePoints)
                return i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]) ? i + 1 : i + 2;
        }
        return text.Length;
    }

    static int LastSpaceBefore(string text, int limit)
    {
        // Index 0 is never returned, and the caller treats -1 the same as 0 by falling back to the
        // limit.
        for (int i = limit - 1; i > 0; i--)
            if (text[i] == ' ') return i;
        return -1;
    }

    /// <summary>Kannada code points that do not map by plain offset to Devanagari.</summary>
    static readonly Dictionary<int, string> SingleExceptions = new()
    {
        [3200] = "ಀ", [3204] = "಄", [3213] = "\u0C8D", [3217] = "\u0C91", [3241] = "\u0CA9",
        [3252] = "\u0CB4", [3258] = "\u0CBA", [3259] = "\u0CBB", [3260] = "಼", [3269] = "\u0CC5",
        [3273] = "\u0CC9", [3278] = "\u0CCE", [3279] = "\u0CCF", [3280] = "\u0CD0", [3281] = "\u0CD1",
        [3282] = "\u0CD2", [3283] = "\u0CD3", [3284] = "\u0CD4", [3285] = "ೕ", [3286] = "ೖ",
        [3287] = "\u0CD7", [3288] = "\u0CD8", [3289] = "\u0CD9", [3290] = "\u0CDA", [3291] = "\u0CDB",
        [3292] = "श्री", [3293] = "न्", [3294] = "ऴ", [3295] = "\u0CDF", [3300] = "\u0CE4",
        [3301] = "\u0CE5", [3312] = "\u0CF0", [3313] = "ᳵ", [3314] = "ᳶ", [3315] = "ೳ",
        [3316] = "\u0CF4", [3317] = "\u0CF5", [3318] = "\u0CF6", [3319] = "\u0CF7", [3320] = "\u0CF8",
        [3321] = "\u0CF9", [3322] = "\u0CFA", [3323] = "\u0CFB", [3324] = "\u0CFC", [3325] = "\u0CFD",
        [3326] = "\u0CFE", [3327] = "\u0CFF",
    };

    /// <summary>Two Kannada code units, high one in the upper 16 bits, that map to one Devanagari letter.</summary>
    static readonly Dictionary<int, string> PairRules = new()
    {
        [210963586] = "ॐ",
        [211094716] = "क़",
        [211160252] = "ख़",
        [211225788] = "ग़",
        [211553468] = "ज़",
        [211881148] = "ड़",
        [211946684] = "ढ़",
        [212339900] = "ऩ",
        [212536508] = "फ़",
        [212798652] = "य़",
        [213388476] = "ज़",
    };
}
