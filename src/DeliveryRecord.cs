namespace SottoVox;

/// <summary>
/// Collects delivered pieces into a bounded text tail.
/// </summary>
public sealed class DeliveryRecord
{
    /// <summary>Rolling tail length in code units, so a long stream of pieces does not grow without bounds.</summary>
    public const int MaxChars = 100_000;

    public string Text { get; private set; } = string.Empty;

    public nint Window { get; set; }

    public string Process { get; set; } = string.Empty;

    public DateTime Utc { get; set; }

    public int Pieces { get; private set; }

    public void Append(string piece)
    {
        if (string.IsNullOrEmpty(piece))
        {
            return;
        }
        // Empty or null pieces change neither the count nor the time.
        Pieces++;
        Utc = DateTime.UtcNow;
        // With Text at 99,990 and a 20-unit piece, 99,980 units are kept, leaving 100,000 after
        // the append; a piece longer than MaxChars replaces everything.
        if (Text.Length + piece.Length > MaxChars)
        {
            int keep = Math.Max(0, MaxChars - piece.Length);
            Text = Text.Length <= keep ? Text : Text[^keep..];
        }
        Text += piece;
    }
}
