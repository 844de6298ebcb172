/*
 * Defines four numbered categories; Other is zero, so it is the default.
 */
namespace SottoVox;

public enum ApplicationClass
{
    Other = 0,
    Messaging = 1,
    Document = 2,
    CodeOrTerminal = 3,
}
