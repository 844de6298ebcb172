/*
 * Outcome of a language switch. Success carries the load time, while Refused reports Changed
 * false, zero load time and a message.
 */
namespace SottoVox;

public sealed record LanguageSwitchResult(
    bool Ok,
    bool Changed,
    string Language,
    long LoadMs,
    string Message)
{
    public static LanguageSwitchResult Success(string language, bool changed, long loadMs)
        => new(true, changed, language, loadMs, string.Empty);

    public static LanguageSwitchResult Refused(string language, string message)
        => new(false, false, language, 0, message);
}
