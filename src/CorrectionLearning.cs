namespace SottoVox;

/// <summary>
/// Correction-by-demonstration: Run compares the last dictation with what is in the field now
/// and hands every word the user fixed as a <see cref="CorrectionPair"/> to
/// <see cref="LearningStore.Teach"/>.
/// </summary>
public static class CorrectionLearning
{
    public const string NoRecordSentence = "Nothing to teach yet - dictate something first.";
    public const string StaleRecordSentence = "Nothing to teach - that dictation is more than 30 minutes old.";
    public const string WrongWindowSentence = "Click into the field with your correction first.";
    public const string OwnWindowSentence = "That text is in SottoVox's own window - nothing to teach.";
    public const string PrivateSentence = "This field is private - nothing was read.";
    public const string UnreadableSentence = "I cannot read this window's text - select the corrected words with the mouse, then press the key again.";
    public const string NoWordSentence = "No word change found - nothing to teach.";
    public const string NotFoundSentence = "I could not find that dictation in this field - nothing was taught.";
    public const string TimeoutSentence = "The field did not answer in time - nothing was taught.";
    public const string WriteFailureSentence = "The change could not be saved - {0}";

    /// <summary>How long a delivery stays teachable. Past this the user has moved on and the
    /// comparison would be noise.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);

    /// <summary>The bubble sentence plus the detail the log wants. <see cref="NeedsVocabularyReload"/>
    /// is true when any replacement was promoted to a vocabulary entry - only the owner knows what
    /// the prompt does tomorrow, so only the owner can rebuild it.</summary>
    public sealed class Outcome
    {
        public bool Ok { get; init; }
        public string Sentence { get; init; } = string.Empty;
        public int Pairs { get; init; }
        public int Promoted { get; init; }
        public bool NeedsVocabularyReload { get; init; }
        public IReadOnlyList<string> Kinds { get; init; } = Array.Empty<string>();
        public string LogLine { get; init; } = string.Empty;
    }

    /// <summary>Compares the remembered delivery with the field and writes every word change
    /// found. Nothing is written when no comparable difference exists.</summary>
    public static Outcome Run(DeliveryRecord record, LearningStore store, Func<FieldRead> read, DateTime nowUtc)
    {
        // The record checks come before the read, so a missing or stale dictation never touches
        // the focused field.
        if (record is null || string.IsNullOrWhiteSpace(record.Text))
        {
            return new Outcome { Ok = false, Sentence = NoRecordSentence, LogLine = "teach: refused, no dictation to compare." };
        }
        // The age limit is strict. A dictation exactly 30 minutes old still passes, and one 31
        // minutes old is refused.
        if (nowUtc - record.Utc > MaxAge)
        {
            return new Outcome { Ok = false, Sentence = StaleRecordSentence, LogLine = $"teach: refused, the last dictation is {(nowUtc - record.Utc).TotalMinutes:F0} min old." };
        }
        FieldRead fieldRead;
        try
        {
            // A throwing reader is reported like an unreadable field.
            fieldRead = read();
        }
        catch (Exception ex)
        {
            return new Outcome { Ok = false, Sentence = UnreadableSentence, LogLine = $"teach: the field read threw {ex.GetType().Name}." };
        }
        // A password read also has Ok false, so Private must be checked first to get its own
        // sentence.
        if (fieldRead.Private)
        {
            return new Outcome { Ok = false, Sentence = PrivateSentence, LogLine = $"teach: refused, the focused control is a password box ({fieldRead.Where})." };
        }
        if (!fieldRead.Ok)
        {
            return new Outcome { Ok = false, Sentence = UnreadableSentence, LogLine = $"teach: no text from {record.Process} (read {fieldRead.Failure} on {fieldRead.Where}) in {fieldRead.Millis} ms; nothing was read." };
        }
        // Only the part of the field that matches the delivery is compared, so other text in the
        // field never yields pairs.
        if (!WordDiff.TryLocate(fieldRead.Text, record.Text, out string segment))
        {
            return new Outcome { Ok = false, Sentence = NotFoundSentence, LogLine = $"teach: the delivered text was not found in {record.Process} ({record.Text.Length} delivered chars, {fieldRead.Text.Length} field chars)." };
        }
        List<CorrectionPair> pairs = WordDiff.Replacements(record.Text, segment);
        if (pairs.Count == 0)
        {
            return new Outcome { Ok = false, Sentence = NoWordSentence, LogLine = $"teach: no word replacement in {record.Process} ({record.Text.Length} delivered chars, {fieldRead.Text.Length} field chars{(fieldRead.FromSelection ? ", selection only" : string.Empty)}); nothing was written." };
        }
        List<TeachResult> results = new();
        int promoted = 0;
        int promptBefore = 0;
        int promptAfter = 0;
        foreach (CorrectionPair pair in pairs)
        {
            TeachResult result = store.Teach(pair, nowUtc);
            results.Add(result);
            if (result.Promoted)
            {
                promoted++;
            }
            // Only the last learned or present result's prompt sizes are kept. They are logged
            // only when something was promoted.
            if (result.Kind == "learned" || result.Kind == "present")
            {
                promptBefore = result.PromptCharsBefore;
                promptAfter = result.PromptCharsAfter;
            }
            // A failed write stops the loop. Pairs taught before it stay written, so their
            // promotions still ask for a reload, and Pairs counts the failed one too.
            if (result.Kind == "failed")
            {
                return new Outcome { Ok = false, Sentence = string.Format(WriteFailureSentence, result.Reason ?? "unknown error") + ".", Pairs = results.Count, Promoted = promoted, NeedsVocabularyReload = promoted > 0, LogLine = $"teach: write failed after {results.Count} pair(s): {result.Reason}" };
            }
        }
        string sentence = Compose(results);
        string logLine = $"teach: {results.Count} replacement(s) from {record.Process}, {promoted} promoted" +
                         $"{(string.IsNullOrEmpty(fieldRead.Where) ? string.Empty : ", read " + fieldRead.Where)}, {fieldRead.Text.Length} field chars{(fieldRead.FromSelection ? " (selection)" : string.Empty)}, read in {fieldRead.Millis} ms" +
                         $"{(promoted > 0 ? $", vocabulary prompt {promptBefore} -> {promptAfter} chars" : string.Empty)}.";
        return new Outcome
        {
            Ok = true,
            Sentence = sentence,
            Pairs = results.Count,
            Promoted = promoted,
            NeedsVocabularyReload = promoted > 0,
            Kinds = results.Select(r => r.Kind).ToList(),
            LogLine = logLine
        };
    }

    /// <summary>The bubble sentence for a set of results. Learned wins over noted in the framing
    /// when both happened; at most three pairs are named, the rest are counted.</summary>
    public static string Compose(IReadOnlyList<TeachResult> results)
    {
        // Any learned or present result switches the framing to "Learned", even if none of them is
        // among the three named.
        bool learned = results.Any(r => r.Kind == "learned" || r.Kind == "present");
        List<string> pieces = new();
        int shown = 0;
        foreach (TeachResult result in results)
        {
            // Rejected results and results without a pair are neither named nor counted toward the
            // three.
            if (result.Pair is null || result.Kind == "rejected")
            {
                continue;
            }
            if (shown >= 3)
            {
                // With five results and none skipped, three are named and this piece reads "2
                // more"; skipped results are not counted in it.
                pieces.Add($"{results.Count(r => r.Pair is not null && r.Kind != "rejected") - shown} more");
                break;
            }
            string how = result.Kind switch
            {
                "learned" => " (2nd time, now in your vocabulary)",
                "present" => " (already in your vocabulary)",
                "noted" => " (1 more and it is learned)",
                "no-room" => " (noted only - your own words fill the vocabulary)",
                _ => string.Empty
            };
            pieces.Add($"\"{result.Pair.Heard}\" → \"{result.Pair.Meant}\"{how}");
            shown++;
        }
        // When every result was skipped, this gives the same answer as finding no word change.
        if (pieces.Count == 0)
        {
            return NoWordSentence;
        }
        return (learned ? "Learned: " : "Noted: ") + string.Join("; ", pieces);
    }
}
