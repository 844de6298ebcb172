namespace SottoVox;

/// <summary>
/// The corrections the user taught. Every pair taught is noted in the learning file; the second
/// time the same pair is taught, the meant words are promoted to the vocabulary file, whose terms
/// become the decoder prompt (see SpeechService.LoadVocabularyPrompt).
/// </summary>
public sealed class LearningStore
{
    /// <summary>The decoder prompt's budget for its term list; each term costs its length + 2.</summary>
    private const int PromptBudget = 220;

    private readonly string _vocabularyPath;
    private readonly string _learningPath;

    /// <summary>Nothing is read until the first <see cref="Teach"/>.</summary>
    public LearningStore(string vocabularyPath, string learningPath)
    {
        _vocabularyPath = vocabularyPath;
        _learningPath = learningPath;
    }

    /// <summary>Notes the pair (one tab-separated line: time, heard, meant) and promotes it when
    /// the same pair, compared ignoring case, was noted before. A term already in the vocabulary
    /// is neither noted nor promoted, one the prompt would not feed is noted only, and a pair with
    /// an empty side or two equal sides is rejected.</summary>
    public TeachResult Teach(CorrectionPair pair, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(pair.Heard) || string.IsNullOrWhiteSpace(pair.Meant) ||
            string.Equals(pair.Heard.Trim(), pair.Meant.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return new TeachResult("rejected", pair, false, 0, 0, "the pair teaches nothing");
        }
        try
        {
            string vocabulary = ReadAll(_vocabularyPath);
            List<string> terms = Terms(vocabulary);
            int before = PromptChars(terms);
            if (terms.Contains(pair.Meant, StringComparer.OrdinalIgnoreCase))
            {
                return new TeachResult("present", pair, false, before, before, null);
            }
            string learning = ReadAll(_learningPath);
            bool seen = Lines(learning).Any(line => line.Split('\t') is { Length: 3 } f &&
                string.Equals(f[1], pair.Heard, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(f[2], pair.Meant, StringComparison.OrdinalIgnoreCase));
            AppendLine(_learningPath, learning, $"{nowUtc:yyyy-MM-ddTHH:mm:ssZ}\t{pair.Heard}\t{pair.Meant}");
            if (!seen)
            {
                return new TeachResult("noted", pair, false, 0, 0, null);
            }
            List<string> after = terms.Append(pair.Meant).ToList();
            // The new term is last, so the prompt feeds it only when every term before it fits too.
            if (Fed(after) < after.Count)
            {
                return new TeachResult("no-room", pair, false, before, before, null);
            }
            AppendLine(_vocabularyPath, vocabulary, pair.Meant);
            return new TeachResult("learned", pair, true, before, PromptChars(after), null);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // The caller ends the bubble sentence with its own full stop.
            return new TeachResult("failed", pair, false, 0, 0, ex.Message.TrimEnd('.'));
        }
    }

    private static string ReadAll(string path) => File.Exists(path) ? File.ReadAllText(path) : string.Empty;

    private static IEnumerable<string> Lines(string text) => text.Split('\n').Select(line => line.Trim());

    /// <summary>Vocabulary terms as SpeechService reads them: trimmed lines, blank lines and lines
    /// starting with '#' skipped.</summary>
    private static List<string> Terms(string vocabulary) =>
        Lines(vocabulary).Where(line => line.Length > 0 && !line.StartsWith("#")).ToList();

    /// <summary>How many terms SpeechService feeds the prompt: in file order, each charged its
    /// length plus 2 for the separator, up to the first that passes the budget.</summary>
    private static int Fed(List<string> terms)
    {
        int length = 0;
        int fed = 0;
        while (fed < terms.Count && length + terms[fed].Length + 2 <= PromptBudget)
        {
            length += terms[fed++].Length + 2;
        }
        return fed;
    }

    /// <summary>The budgeted length of the term list the prompt feeds.</summary>
    private static int PromptChars(List<string> terms) => terms.Take(Fed(terms)).Sum(term => term.Length + 2);

    /// <summary>Appends a line, first ending a last line the user left without a line break.</summary>
    private static void AppendLine(string path, string existing, string line)
    {
        string lead = existing.Length > 0 && !existing.EndsWith("\n") ? Environment.NewLine : string.Empty;
        File.AppendAllText(path, lead + line + Environment.NewLine);
    }
}
