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
        [0x0C80] = "\u0C80", [0x0C84] = "\u0C84", [0x0C8D] = "\u0C8D", [0x0C91] = "\u0C91", [0x0CA9] = "\u0CA9",
        [0x0CB4] = "\u0CB4", [0x0CBA] = "\u0CBA", [0x0CBB] = "\u0CBB", [0x0CBC] = "\u0CBC", [0x0CC5] = "\u0CC5",
        [0x0CC9] = "\u0CC9", [0x0CCE] = "\u0CCE", [0x0CCF] = "\u0CCF", [0x0CD0] = "\u0CD0", [0x0CD1] = "\u0CD1",
        [0x0CD2] = "\u0CD2", [0x0CD3] = "\u0CD3", [0x0CD4] = "\u0CD4", [0x0CD5] = "\u0CD5", [0x0CD6] = "\u0CD6",
        [0x0CD7] = "\u0CD7", [0x0CD8] = "\u0CD8", [0x0CD9] = "\u0CD9", [0x0CDA] = "\u0CDA", [0x0CDB] = "\u0CDB",
        [0x0CDC] = "श्री", [0x0CDD] = "न्", [0x0CDE] = "ऴ", [0x0CDF] = "\u0CDF", [0x0CE4] = "\u0CE4",
        [0x0CE5] = "\u0CE5", [0x0CF0] = "\u0CF0", [0x0CF1] = "ᳵ", [0x0CF2] = "ᳶ", [0x0CF3] = "\u0CF3",
        [0x0CF4] = "\u0CF4", [0x0CF5] = "\u0CF5", [0x0CF6] = "\u0CF6", [0x0CF7] = "\u0CF7", [0x0CF8] = "\u0CF8",
        [0x0CF9] = "\u0CF9", [0x0CFA] = "\u0CFA", [0x0CFB] = "\u0CFB", [0x0CFC] = "\u0CFC", [0x0CFD] = "\u0CFD",
        [0x0CFE] = "\u0CFE", [0x0CFF] = "\u0CFF",
    };

    /// <summary>Two Kannada code units, high one in the upper 16 bits, that map to one Devanagari letter.</summary>
    static readonly Dictionary<int, string> PairRules = new()
    {
        [0x0C930C82] = "ॐ",
        [0x0C950CBC] = "क़",
        [0x0C960CBC] = "ख़",
        [0x0C970CBC] = "ग़",
        [0x0C9C0CBC] = "ज़",
        [0x0CA10CBC] = "ड़",
        [0x0CA20CBC] = "ढ़",
        [0x0CA80CBC] = "ऩ",
        [0x0CAB0CBC] = "फ़",
        [0x0CAF0CBC] = "य़",
        [0x0CB80CBC] = "ज़",
    };
}
