/*
 * Six numbered outcomes; Success is zero and each other value names a non-success case.
 */
namespace SottoVox;

public enum TranslationOutcome
{
    Success = 0,
    Unavailable = 1,
    TooShort = 2,
    Empty = 3,
    Cancelled = 4,
    Failed = 5,
}
