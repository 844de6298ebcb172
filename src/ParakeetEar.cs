/*
 * Loads an ONNX CTC speech model and its token table, and turns audio into text. The constructor
 * checks that the session has a float audio_signal input and a long length input before any
 * inference. TranscribeAudio resamples to the IndicFeatures rate when needed and cuts long input
 * into windows of MaxChunkSamples. Each window becomes a log-mel spectrogram, goes through one
 * session run, and is greedy-decoded against the token table. The session, token array and blank
 * index are built once and then only read; Dispose releases the session.
 */
using System.IO;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SottoVox;

/// <summary>
/// Parakeet-CTC, one utterance at a time, CPU only.
/// </summary>
public sealed class ParakeetEar : IDisposable
{
    public const string AudioSignalInput = "audio_signal";
    public const string LengthInput = "length";

    public const double MaxChunkSeconds = 30.0;
    /// <summary>
    /// TranscribeAudio splits on this sample count, counted after resampling; nothing in the code
    /// ties it to MaxChunkSeconds.
    /// </summary>
    public const int MaxChunkSamples = 480_000;

    readonly InferenceSession _session;
    readonly string[] _tokens;
    /// <summary>
    /// Index of the "&lt;blk&gt;" entry in _tokens; Decode never emits it.
    /// </summary>
    readonly int _blank;

    /// <summary>
    /// A threads value of zero or less means min(4, processor count), so on an 8-core machine the
    /// session uses 4 intra-op threads.
    /// </summary>
    public ParakeetEar(string modelPath, string tokensPath, int threads = 0)
    {
        if (!File.Exists(modelPath)) throw new FileNotFoundException("Parakeet model not found: " + modelPath, modelPath);

        (_tokens, _blank) = LoadTokens(tokensPath);

        // The options are disposed when the constructor returns, after the session has been built
        // from them.
        using var options = new SessionOptions
        {
            IntraOpNumThreads = threads > 0 ? threads : Math.Min(4, Environment.ProcessorCount),
            InterOpNumThreads = 1,
        };
        _session = new InferenceSession(modelPath, options);

        if (!_session.InputMetadata.TryGetValue(AudioSignalInput, out var signal))
        {
            // The half-built object is never returned to a caller who could dispose it, so the
            // session is released here before throwing.
            _session.Dispose();
            throw new InvalidDataException($"{modelPath}: no input named '{AudioSignalInput}'; it has [{string.Join(", ", _session.InputMetadata.Keys)}]");
        }
        if (!_session.InputMetadata.TryGetValue(LengthInput, out var length))
        {
            _session.Dispose();
            throw new InvalidDataException($"{modelPath}: no input named '{LengthInput}'; it has [{string.Join(", ", _session.InputMetadata.Keys)}]");
        }
        // Transcribe builds a float feature tensor and a long length tensor, so these element
        // types must match or every run would fail.
        if (signal.ElementType != typeof(float) || length.ElementType != typeof(long))
        {
            _session.Dispose();
            throw new InvalidDataException(
                $"{modelPath}: '{AudioSignalInput}' is {signal.ElementType?.Name}, " +
                $"'{LengthInput}' is {length.ElementType?.Name}; expected float and long");
        }
    }

    /// <summary>The bins axis the model was exported with, from its own metadata.</summary>
    public int DeclaredBins => _session.InputMetadata[AudioSignalInput].Dimensions.Length >= 2
        ? _session.InputMetadata[AudioSignalInput].Dimensions[1]
        : 0;

    public int TokenCount => _tokens.Length;

    public static (string[] Tokens, int Blank) LoadTokens(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Parakeet tokens not found: " + path, path);

        var pairs = new List<(int Id, string Symbol)>();
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
        {
            var clean = line.TrimEnd();
            if (clean.Length == 0) continue;
            // "<symbol> <id>", so the split is on the last space, never the first.
            var gap = clean.LastIndexOf(' ');
            // Lines without a space or without an integer after the last space are skipped
            // silently; "▁the 42" gives symbol "▁the" and id 42.
            if (gap > 0 && int.TryParse(clean[(gap + 1)..], out var id))
                pairs.Add((id, clean[..gap]));
        }
        if (pairs.Count == 0) throw new InvalidDataException(path + ": no 'symbol id' pairs");

        // Ids 0, 1 and 3 give size 4, and slot 2 stays an empty string that Decode appends as
        // nothing. A repeated id keeps the later symbol.
        var size = pairs.Max(e => e.Id) + 1;     // ids are dense; a hole stays empty
        var list = new string[size];
        for (int s = 0; s < list.Length; s++) list[s] = string.Empty;

        int blank = -1;
        foreach (var (id, symbol) in pairs)
        {
            list[id] = symbol;
            if (symbol == "<blk>") blank = id;
        }
        if (blank < 0) throw new InvalidDataException(path + ": no <blk> token; the CTC blank cannot be identified");

        return (list, blank);
    }

    public string TranscribeWav(string wavPath)
    {
        var audio = IndicFeatures.ReadWavMono(wavPath, out var sampleRate);
        return TranscribeAudio(audio, sampleRate);
    }

    /// <summary>
    /// Audio of any length, any rate. Input longer than 30 s is cut into
    /// windows of that length and the transcripts joined.
    /// </summary>
    public string TranscribeAudio(float[] audio, int sampleRate)
    {
        // Audio already at the model rate is passed through as the same array.
        var mono16 = sampleRate == IndicFeatures.SampleRate ? audio : IndicResampler.Resample(audio, sampleRate, IndicFeatures.SampleRate);

        if (mono16.Length <= MaxChunkSamples)
            return Transcribe(IndicFeatures.LogMel(mono16, IndicFeatures.SampleRate));

        var all = new StringBuilder();

        // Windows do not overlap; 1,000,000 samples give windows of 480,000, 480,000 and 40,000.
        for (int c = 0; c < mono16.Length; c += MaxChunkSamples)
        {
            var length = Math.Min(MaxChunkSamples, mono16.Length - c);
            // Only the last window can be shorter than MaxChunkSamples, so stopping here drops
            // nothing else.
            if (length < IndicFeatures.SampleRate / 50) break;           // under 20 ms of audio, nothing said
            var piece = new float[length];
            Array.Copy(mono16, c, piece, 0, length);

            var text = Transcribe(IndicFeatures.LogMel(piece, IndicFeatures.SampleRate));
            // Empty windows add no separator, so silent stretches never leave double spaces.
            if (text.Length == 0) continue;

            if (all.Length > 0) all.Append(' ');
            all.Append(text);
        }
        return all.ToString();
    }

    public string Transcribe(MelSpectrogram mel)
    {
        if (mel.Bins != IndicFeatures.MelBins)
            throw new ArgumentException($"mel has {mel.Bins} bins, the model wants {IndicFeatures.MelBins}");

        // The tensor wraps mel.Data with shape [1, bins, frames], so its length must be Bins times
        // Frames.
        var feats = new DenseTensor<float>(mel.Data, new[] { 1, mel.Bins, mel.Frames });
        // The length input carries the frame count of the single utterance in the batch.
        var len   = new DenseTensor<long> (new long[] { mel.Frames }, new[] { 1 });

        var inputs = new List<NamedOnnxValue>(2)
        {
            NamedOnnxValue.CreateFromTensor(AudioSignalInput, feats),
            NamedOnnxValue.CreateFromTensor(LengthInput, len),
        };

        using var reply = _session.Run(inputs);
        // The first output is taken as the per-step class scores.
        var logits = reply[0].AsTensor<float>();

        // [1, T, V], or [T, V] from an exporter that drops the batch axis.
        int timeSteps, classes;
        if (logits.Dimensions.Length == 3)
        {
            if (logits.Dimensions[0] != 1)
                throw new InvalidDataException($"model returned batch {logits.Dimensions[0]}; this ear sends one utterance at a time");
            timeSteps = logits.Dimensions[1];
            classes = logits.Dimensions[2];
        }
        else if (logits.Dimensions.Length == 2)
        {
            timeSteps = logits.Dimensions[0];
            classes = logits.Dimensions[1];
        }
        else
            throw new InvalidDataException($"model returned rank {logits.Dimensions.Length}; expected [1, T, V] or [T, V]");

        // Decode indexes _tokens with class numbers, so a mismatched count would read past the
        // array or attach the wrong symbols.
        if (classes != _tokens.Length)
            throw new InvalidDataException(
                $"model returns {classes} classes but {_tokens.Length} tokens were loaded; " +
                $"the tokens file does not belong to this model");

        // Flatten once rather than indexing the tensor at every step.
        var buffer = logits.ToDenseTensor().Buffer.Span;
        // The buffer is row-major, so step t's scores sit at t * classes through t * classes +
        // classes - 1.
        return Decode(buffer, timeSteps, classes);
    }

    /// <summary>
    /// Greedy CTC: take the best class at every step, collapse runs, drop blanks.
    /// </summary>
    string Decode(ReadOnlySpan<float> logits, int timeSteps, int classes)
    {
        // Best classes a, a, blank, a, b give "aab": the second a repeats prev and is dropped, the
        // blank makes prev the blank so the next a is kept. Ties go to the lowest index because
        // the comparison is strict.
        var sb = new StringBuilder(timeSteps);
        int prev = -1;

        for (int t = 0; t < timeSteps; t++)
        {
            var baseIdx = t * classes;
            var best = 0;
            var bestVal = logits[baseIdx];
            for (int v = 1; v < classes; v++)
            {
                var x = logits[baseIdx + v];
                if (x > bestVal) { bestVal = x; best = v; }
            }

            // A repeat collapses into its predecessor; a blank resets the previous
            // choice, which is what lets the same character legitimately occur twice.
            if (best != prev && best != _blank)
            {
                var token = _tokens[best];
                if (token.Length > 0) sb.Append(token);
            }
            prev = best;
        }

        // The '▁' word marker becomes a space, and Trim removes the space in front of the first
        // word.
        return sb.ToString().Replace('▁', ' ').Trim();
    }

    public string Describe()
    {
        // Each input is listed as name, element type and declared dimensions, for diagnostics.
        var inputs = _session.InputMetadata
            .Select(kv => $"{kv.Key}={kv.Value.ElementType?.Name}[{string.Join(",", kv.Value.Dimensions)}]");
        return $"tokens {_tokens.Length} (blank {_blank}); inputs {string.Join(" ", inputs)}";
    }

    public void Dispose() => _session.Dispose();
}
