/*
 * Outcome of a model switch. Success carries the load time, while Refused reports Changed false,
 * zero load time and a message.
 */
namespace SottoVox;

public sealed record ModelSwitchResult(
    bool Ok,
    bool Changed,
    string ModelPath,
    long LoadMs,
    string Message)
{
    public static ModelSwitchResult Success(string modelPath, bool changed, long loadMs)
        => new(true, changed, modelPath, loadMs, string.Empty);

    public static ModelSwitchResult Refused(string modelPath, string message)
        => new(false, false, modelPath, 0, message);
}
