namespace SottoVox;

/// <summary>
/// Word-level comparison of a delivered dictation with the text the user left in the field. A word
/// is a run of non-space characters; case and the punctuation at a word's edges are not word
/// changes, and a word of punctuation only is no word at all.
/// </summary>
public static class WordDiff
{
    /// <summary>Finds the stretch of <paramref name="field"/> that is the delivery as the user left
    /// it: the span of field words the fewest word edits (changed, dropped or added words) away from
    /// <paramref name="delivered"/>, the last such span when several tie. It is found only when the
    /// edits number at most half the delivered words.</summary>
    public static bool TryLocate(string field, string delivered, out string segment)
    {
        List<(string Core, int Start, int End)> f = Words(field);
        List<(string Core, int Start, int End)> d = Words(delivered);
        int n = d.Count;
        // For the current field word j: cost[i] is the fewest edits from the first i delivered words
        // to a span of field words ending at j, and start[i] the field word where that span starts.
        // Field words before the span cost nothing.
        int[] cost = Enumerable.Range(0, n + 1).ToArray();
        int[] start = new int[n + 1];
        int best = n;
        int bestStart = 0;
        int bestEnd = 0;
        for (int j = 1; j <= f.Count; j++)
        {
            // Column j - 1's values for row i - 1, the diagonal step.
            int diagonalCost = cost[0];
            int diagonalStart = start[0];
            cost[0] = 0;
            start[0] = j;
            for (int i = 1; i <= n; i++)
            {
                // A kept or changed word is tried first, so a first or last delivered word the
                // user changed stays inside the span rather than counting as dropped.
                int c = diagonalCost + (Same(d[i - 1].Core, f[j - 1].Core) ? 0 : 1);
                int s = diagonalStart;
                if (cost[i - 1] + 1 < c)
                {
                    (c, s) = (cost[i - 1] + 1, start[i - 1]);
                }
                if (cost[i] + 1 < c)
                {
                    (c, s) = (cost[i] + 1, start[i]);
                }
                (diagonalCost, diagonalStart) = (cost[i], start[i]);
                (cost[i], start[i]) = (c, s);
            }
            if (cost[n] <= best)
            {
                (best, bestStart, bestEnd) = (cost[n], start[n], j);
            }
        }
        segment = string.Empty;
        // Fewer edits than delivered words means at least one word was kept or changed in place,
        // so the span is never empty.
        if (n == 0 || 2 * best > n)
        {
            return false;
        }
        segment = field.Substring(f[bestStart].Start, f[bestEnd - 1].End - f[bestStart].Start);
        return true;
    }

    /// <summary>Every run of delivered words the user replaced with other words, in order, as
    /// words stripped of edge punctuation and joined by single spaces. Added or dropped words with
    /// no counterpart on the other side are not replacements.</summary>
    public static List<CorrectionPair> Replacements(string delivered, string corrected)
    {
        List<(string Core, int Start, int End)> a = Words(delivered);
        List<(string Core, int Start, int End)> b = Words(corrected);
        // common[i, j]: the longest common word sequence of a[i..] and b[j..].
        int[,] common = new int[a.Count + 1, b.Count + 1];
        for (int i = a.Count - 1; i >= 0; i--)
        {
            for (int j = b.Count - 1; j >= 0; j--)
            {
                common[i, j] = Same(a[i].Core, b[j].Core) ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
            }
        }
        List<CorrectionPair> pairs = new();
        int x = 0;
        int y = 0;
        int runX = 0;
        int runY = 0;
        while (x < a.Count || y < b.Count)
        {
            if (x < a.Count && y < b.Count && Same(a[x].Core, b[y].Core))
            {
                Flush();
                x++;
                y++;
                (runX, runY) = (x, y);
            }
            else if (y == b.Count || (x < a.Count && common[x + 1, y] >= common[x, y + 1]))
            {
                x++;
            }
            else
            {
                y++;
            }
        }
        Flush();
        return pairs;

        void Flush()
        {
            if (x > runX && y > runY)
            {
                pairs.Add(new CorrectionPair(Join(a, runX, x), Join(b, runY, y)));
            }
        }
    }

    private static bool IsEdge(char c) => char.IsPunctuation(c) || char.IsSymbol(c);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Join(List<(string Core, int Start, int End)> words, int from, int to) =>
        string.Join(" ", words.Skip(from).Take(to - from).Select(w => w.Core));

    private static List<(string Core, int Start, int End)> Words(string text)
    {
        List<(string Core, int Start, int End)> words = new();
        int i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                i++;
                continue;
            }
            int start = i;
            while (i < text.Length && !char.IsWhiteSpace(text[i]))
            {
                i++;
            }
            int from = start;
            int to = i;
            while (from < to && IsEdge(text[from]))
            {
                from++;
            }
            while (to > from && IsEdge(text[to - 1]))
            {
                to--;
            }
            if (to > from)
            {
                words.Add((text.Substring(from, to - from), start, i));
            }
        }
        return words;
    }
}
