namespace SottoVox;

/// <summary>One replacement the user made in a dictation: the words SottoVox typed
/// (<paramref name="Heard"/>) and the words the user put in their place (<paramref name="Meant"/>).</summary>
public sealed record CorrectionPair(string Heard, string Meant);
