using System.Text;
using System.Text.Json;

namespace SottoVox;

/// <summary>
/// The decode half of the attached model, isolated so it can be checked
/// without a microphone or a downloaded model: vocab.json to token list,
/// greedy CTC over the logits the model returns, blank collapse, then
/// U+2581 back into spaces.
/// </summary>
public static class IndicDecoder
{
    /// <summary>U+2581. SentencePiece writes a space this way.</summary>
    public const char WordMarker = '\u2581';

    /// <summary>Loads the model's own vocabulary, indexed by token id.</summary>
    public static IReadOnlyList<string> LoadVocab(string path)
    {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
        JsonElement root = doc.RootElement;

        // An array is indexed by position. An object is sorted by its ids, so both forms give the
        // token at index id.
        if (root.ValueKind == JsonValueKind.Array)
        {
            var tokens = new List<string>(root.GetArrayLength());
            foreach (JsonElement item in root.EnumerateArray())
            {
                // Every entry must be a string.
                if (item.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException(
                        $"{path}: vocab array holds a {item.ValueKind}, expected a string");
                }
                tokens.Add(item.GetString() ?? string.Empty);
            }
            return tokens;
        }

        if (root.ValueKind == JsonValueKind.Object)
        {
            var pairs = new List<(int Id, string Token)>();
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Number ||
                    !property.Value.TryGetInt32(out int id))
                {
                    throw new InvalidDataException(
                        $"{path}: token '{property.Name}' does not map to an integer");
                }
                pairs.Add((id, property.Name));
            }
            // The list index is taken from the sorted position, not from the numeric id itself.
            return pairs.OrderBy(p => p.Id).Select(p => p.Token).ToList();
        }

        throw new InvalidDataException($"{path}: vocab root is {root.ValueKind}, expected an array or an object");
    }

    /// <summary>
    /// Greedy CTC decode: per frame the argmax class, then collapse repeats
    /// and drop the blank (the class just past the vocabulary). Returns the
    /// transcript, with U+2581 word markers already turned back into spaces.
    /// </summary>
    public static string GreedyCtc(
        ReadOnlySpan<float> logits,
        int timeSteps,
        int classes,
        IReadOnlyList<string> vocab)
    {
        if (timeSteps <= 0 || classes <= 0)
            throw new ArgumentException($"empty logits: {timeSteps} x {classes}");
        // The product is computed in long so that a large timeSteps × classes cannot wrap around
        // and pass the check.
        if (logits.Length < (long)timeSteps * classes)
        {
            throw new ArgumentException(
                $"logits hold {logits.Length} values, {timeSteps} x {classes} = {(long)timeSteps * classes} needed");
        }

        // The blank is the class just past the vocabulary.
        int blank = vocab.Count;

        var sb = new StringBuilder(timeSteps);
        int previous = -1;

        for (int t = 0; t < timeSteps; t++)
        {
            // Logits are laid out row-major, with time step t at offsets t*classes ..
            // t*classes+classes-1.
            int offset = t * classes;
            int best = 0;
            float bestScore = logits[offset];
            for (int c = 1; c < classes; c++)
            {
                float score = logits[offset + c];
                // The strict > means a tie goes to the lower class.
                if (score > bestScore) { bestScore = score; best = c; }
            }

            // A repeated label is merged; a blank resets, so a double letter
            // in the transcript survives as long as a blank frame separates it.
            if (best != previous && best != blank && best < vocab.Count)
                sb.Append(vocab[best]);

            // previous is updated on blank frames too. That is how a blank separates two identical
            // labels.
            previous = best;
        }

        // Markers become spaces, and Trim removes the leading one from the first word.
        return sb.ToString().Replace(WordMarker, ' ').Trim();
    }
}
