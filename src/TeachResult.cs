namespace SottoVox;

/// <summary>
/// What <see cref="LearningStore.Teach"/> did with one pair. <paramref name="Kind"/> is "noted" (first
/// time), "learned" (promoted to the vocabulary), "present" (already in the vocabulary), "no-room"
/// (the vocabulary prompt is full), "rejected" (an empty side or two equal sides) or "failed" (a
/// file could not be read or written; <paramref name="Reason"/> holds the error). The prompt sizes
/// are the budgeted length of the prompt's term list before and after.
/// </summary>
public sealed record TeachResult(string Kind, CorrectionPair? Pair, bool Promoted, int PromptCharsBefore, int PromptCharsAfter, string? Reason);
