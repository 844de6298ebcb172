using System.Text.Json;
using System.Text.Json.Serialization;

namespace SottoVox;

/// <summary>
/// One Harper lint: where it is (offset and length into the checked text), what Harper says about
/// it, and Harper's own suggested replacement.
/// </summary>
public sealed record HarperLint(
    [property: JsonPropertyName("offset")] int Offset,
    [property: JsonPropertyName("length")] int Length,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("replacement")] string Replacement);
