/*
 * Two numbered outcomes, Pasted or Held; Pasted is zero, the default.
 */
namespace SottoVox;

public enum DeliveryOutcome
{
    Pasted = 0,
    Held = 1,
}
