namespace SottoVox;

/// <summary>
/// The dictation session: the clauses dictated since the last reset, joined into one passage, and
/// the time text last landed.
/// </summary>
public sealed class DictationSession
{
    public const string Separator = " ";

    private readonly List<string> _clauses = new();

    public string Text { get; private set; } = string.Empty;
    public int Clauses => _clauses.Count;
    public bool IsEmpty => _clauses.Count == 0;

    /// <summary>When dictated text last landed in the session.</summary>
    public DateTime LastActivityUtc { get; private set; } = DateTime.MinValue;

    /// <summary>True when this session has waited longer than <paramref name="span"/> without new
    /// dictated text. A session that has never landed does not count as idle.</summary>
    public bool IdleFor(TimeSpan span) => LastActivityUtc != DateTime.MinValue && DateTime.UtcNow - LastActivityUtc > span;

    /// <summary>Ends the session: the clauses are forgotten and the next dictation starts fresh.</summary>
    public void Reset()
    {
        _clauses.Clear();
        Text = string.Empty;
        LastActivityUtc = DateTime.MinValue;
    }

    /// <summary>Adds one trimmed clause to the session and appends it to the text after the
    /// separator. Returns false and adds nothing for empty input.</summary>
    public bool Add(string clause)
    {
        // Null is treated like empty input.
        string piece = (clause ?? string.Empty).Trim();
        if (piece.Length == 0)
        {
            return false;
        }
        _clauses.Add(piece);
        // The first clause becomes the text with no leading separator.
        Text = _clauses.Count == 1 ? piece : Text + Separator + piece;
        // Stored in UTC so it compares with the UtcNow in IdleFor.
        LastActivityUtc = DateTime.UtcNow;
        return true;
    }

    /// <summary>Joins the non-empty trimmed pieces with the session separator.</summary>
    public static string Join(IEnumerable<string> pieces)
    {
        if (pieces is null)
        {
            return string.Empty;
        }
        List<string> kept = new();
        foreach (string part in pieces)
        {
            string item = (part ?? string.Empty).Trim();
            if (item.Length > 0)
            {
                kept.Add(item);
            }
        }
        // Same rule as Add, so Join over the stored clauses equals Text. Example: "a ", "", " b"
        // gives "a b".
        return string.Join(Separator, kept);
    }
}
