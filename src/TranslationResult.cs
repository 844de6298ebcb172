/*
 * Carries the outcome of one TranslationService.TranslateAsync call as an immutable record, built
 * through the named factories. Success holds the text with an empty message. Every other factory
 * holds a message with empty text.
 */
namespace SottoVox;

/// <summary>Outcome of a local translation (voice note) call.</summary>
public sealed record TranslationResult(TranslationOutcome Outcome, string Text, string Message)
{
    /// <summary>
    /// Only Success counts as ok. TooShort, Empty and Cancelled all read as not ok.
    /// </summary>
    public bool Ok => Outcome == TranslationOutcome.Success;

    public static TranslationResult Success(string text) =>
        new(TranslationOutcome.Success, text, string.Empty);

    public static TranslationResult Unavailable(string message) =>
        new(TranslationOutcome.Unavailable, string.Empty, message);

    public static TranslationResult TooShort(string message) =>
        new(TranslationOutcome.TooShort, string.Empty, message);

    public static TranslationResult Empty(string message) =>
        new(TranslationOutcome.Empty, string.Empty, message);

    public static TranslationResult Cancelled(string message) =>
        new(TranslationOutcome.Cancelled, string.Empty, message);

    public static TranslationResult Failed(string message) =>
        new(TranslationOutcome.Failed, string.Empty, message);
}
