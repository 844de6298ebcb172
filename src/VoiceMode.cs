namespace SottoVox;

/// <summary>
/// Explicit values keep numbering fixed if stored or cast to int.
/// </summary>
internal enum VoiceMode
{
    Dictation = 0,
    Note = 1,
}
