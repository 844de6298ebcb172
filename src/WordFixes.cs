// Exact-match phrase fixes for the three evidenced mishears.
namespace SottoVox;

/// <summary>
/// Wrong and Right may differ in length; the second rule turns three tokens into two.
/// WholeUtteranceOnly is set on two of the three rules.
/// </summary>
public sealed record WordFix(
    string[] Wrong,
    string[] Right,
    string Evidence,
    bool WholeUtteranceOnly);

public static class WordFixes
{
    /// <summary>
    /// Rules in declaration order. The first rule leaves "getting" and "empty" unchanged around its
    /// single replaced token, whereas the other two replace every token.
    /// </summary>
    public static readonly WordFix[] Rules =
    {
        new(
            Wrong: new[] { "getting", "goo", "empty" },
            Right: new[] { "getting", "too", "empty" },
            Evidence: "operator dictation 2026-11-10: said \"too empty\", whisper gave " +
                "\"getting goo. Empty\"",
            WholeUtteranceOnly: false),
        new(
            Wrong: new[] { "did", "going", "in" },
            Right: new[] { "good", "going" },
            Evidence: "operator dictation 2026-11-10: said \"good going\", whisper gave " +
                "\"did going in?\"",
            WholeUtteranceOnly: true),
        new(
            Wrong: new[] { "proof", "sub" },
            Right: new[] { "spruce", "up" },
            Evidence: "operator dictation 2026-11-10: said \"spruce up\", whisper gave " +
                "\"proof sub\"",
            WholeUtteranceOnly: true),
    };
}
