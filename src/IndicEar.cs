/*
 * Turns Kannada speech audio into text. A WAV path or float samples are brought to 16 kHz and cut
 * into windows of at most 480000 samples. IndicFeatures turns each window into a normalised
 * log-mel spectrogram, the ONNX session scores it, and IndicDecoder.GreedyCtc decodes the
 * per-frame scores against the vocabulary. The constructor loads that vocabulary and checks the
 * model's two inputs by name and element type, so Transcribe can feed them without further checks.
 * Window texts are joined with single spaces, and windows that decode to nothing are skipped.
 */
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SottoVox;

/// <summary>
/// Kannada speech recognition with a CTC model run through ONNX Runtime. One [1, 80, T] log-mel input
/// gives [1, T, V] scores, decoded greedily against the vocabulary.
/// </summary>
public sealed class IndicEar : IDisposable
{
    /// <summary>The model's input names.</summary>
    public const string AudioSignalInput = "audio_signal";
    public const string LengthInput = "length";

    private readonly InferenceSession session;
    private readonly IReadOnlyList<string> vocab;

    /// <summary>Longer audio is decoded in windows of this many samples at 16 kHz.</summary>
    public const double MaxChunkSeconds = 30;
    /// <summary>
    /// Equals MaxChunkSeconds times IndicFeatures.SampleRate (30 × 16000); change both together.
    /// </summary>
    public const int MaxChunkSamples = 480000;

    /// <summary>A trailing window shorter than this is dropped.</summary>
    public const int MinChunkSamples = 320;

    /// <summary>
    /// How many windows <see cref="TranscribeAudio"/> decodes for this many samples. A clip of exactly
    /// <see cref="MaxChunkSamples"/> is one pass, and a trailing remainder under <see cref="MinChunkSamples"/> is not counted.
    /// </summary>
    public static int WindowsFor(int sampleCount)
    {
        // Example: 1,000,000 samples give whole 2 and rest 40000, so 3 windows; 960,100 samples
        // give rest 100, under 320, so 2 windows. This must match the break in TranscribeAudio's
        // loop.
        if (sampleCount <= MaxChunkSamples) return 1;
        int whole = sampleCount / MaxChunkSamples;
        int rest = sampleCount % MaxChunkSamples;
        if (rest == 0) return whole;
        if (rest >= MinChunkSamples) return whole + 1;
        return whole;
    }

    public IndicEar(string modelPath, string vocabPath, int threads = 0)
    {
        if (!File.Exists(modelPath)) throw new FileNotFoundException("Indic model not found: " + modelPath, modelPath);
        // Loaded before the session, so a bad vocabulary file fails before any model is opened.
        vocab = IndicDecoder.LoadVocab(vocabPath);

        // A thread count of 0 or less picks at most 4 intra-op threads, fewer on machines with
        // fewer processors. The options only need to live until the session is built.
        using var options = new SessionOptions { IntraOpNumThreads = threads > 0 ? threads : Math.Min(4, Environment.ProcessorCount), InterOpNumThreads = 1 };
        session = new InferenceSession(modelPath, options);

        if (!session.InputMetadata.TryGetValue(AudioSignalInput, out var input))
        {
            // A throwing constructor leaves no object for a caller to Dispose, so the session is
            // released here before each throw.
            session.Dispose();
            throw new InvalidDataException($"{modelPath}: no input named '{AudioSignalInput}'; it has [{string.Join(", ", session.InputMetadata.Keys)}]");
        }
        if (!session.InputMetadata.TryGetValue(LengthInput, out var length))
        {
            session.Dispose();
            throw new InvalidDataException($"{modelPath}: no input named '{LengthInput}'; it has [{string.Join(", ", session.InputMetadata.Keys)}]");
        }
        if (input.ElementType != typeof(float) || length.ElementType != typeof(long))
        {
            session.Dispose();
            throw new InvalidDataException($"{modelPath}: '{AudioSignalInput}' is {input.ElementType?.Name}, " +
                $"'{LengthInput}' is {length.ElementType?.Name}; expected float and long");
        }
    }

    public IReadOnlyList<string> Vocab => vocab;

    /// <summary>The mel bin count the model declares for its audio input, 0 when it declares none.</summary>
    public int DeclaredBins => session.InputMetadata[AudioSignalInput].Dimensions.Length < 2 ? 0 : session.InputMetadata[AudioSignalInput].Dimensions[1];

    public string TranscribeWav(string wavPath)
    {
        float[] audio = IndicFeatures.ReadWavMono(wavPath, out int sampleRate);
        return TranscribeAudio(audio, sampleRate);
    }

    public string TranscribeAudio(float[] audio, int sampleRate)
    {
        // Audio already at 16 kHz is used as is; any other rate is resampled first.
        float[] samples = sampleRate == IndicFeatures.SampleRate ? audio : IndicResampler.Resample(audio, sampleRate, IndicFeatures.SampleRate);
        // Clips up to 480000 samples take one pass without copying. LogMel throws on empty audio
        // and on fewer than 160 samples, since normalisation needs two frames.
        if (samples.Length <= MaxChunkSamples) return Transcribe(IndicFeatures.LogMel(samples, IndicFeatures.SampleRate));

        StringBuilder said = new();
        bool started = false;
        for (int start = 0; start < samples.Length; start += MaxChunkSamples)
        {
            int count = Math.Min(MaxChunkSamples, samples.Length - start);
            // `started` is set after the first window, so only a trailing window can be dropped,
            // exactly as WindowsFor counts it. A kept trailing window has at least 320 samples, so
            // it gives at least 3 frames.
            if (started && count < MinChunkSamples) break;

            float[] chunk = new float[count];
            Array.Copy(samples, start, chunk, 0, count);
            started = true;
            var part = Transcribe(IndicFeatures.LogMel(chunk, IndicFeatures.SampleRate));
            if (part.Length != 0)
            {
                // A space is added only between non-empty parts, so empty windows leave no double
                // or leading spaces.
                if (said.Length > 0) said.Append(' ');
                said.Append(part);
            }
        }
        return said.ToString();
    }

    public string Transcribe(MelSpectrogram mel)
    {
        // The input is built as [1, Bins, Frames], so a wrong bin count is rejected here rather
        // than by the runtime.
        if (mel.Bins != IndicFeatures.MelBins)
            throw new ArgumentException($"mel has {mel.Bins} bins, the model wants {IndicFeatures.MelBins}");

        var signal = new DenseTensor<float>(mel.Data, new[] { 1, mel.Bins, mel.Frames });
        // The length input is the frame count, in a tensor of shape [1].
        var length = new DenseTensor<long>(new long[] { mel.Frames }, new[] { 1 });
        var inputs = new List<NamedOnnxValue>(2)
        {
            NamedOnnxValue.CreateFromTensor(AudioSignalInput, signal),
            NamedOnnxValue.CreateFromTensor(LengthInput, length),
        };

        using var results = session.Run(inputs);
        // Only the first output is read. Rank 3 must have batch 1; rank 2 is read as [T, V].
        var output = results[0].AsTensor<float>();
        int frames, vocabSize;
        if (output.Dimensions.Length == 3)
        {
            if (output.Dimensions[0] != 1)
                throw new InvalidDataException($"model returned batch {output.Dimensions[0]}; this ear sends one utterance at a time");
            frames = output.Dimensions[1];
            vocabSize = output.Dimensions[2];
        }
        else if (output.Dimensions.Length == 2)
        {
            frames = output.Dimensions[0];
            vocabSize = output.Dimensions[1];
        }
        else
        {
            throw new InvalidDataException($"model returned rank {output.Dimensions.Length}; expected [1, T, V] or [T, V]");
        }

        // The flat buffer is read frame by frame, vocabSize scores per frame.
        return IndicDecoder.GreedyCtc(output.ToDenseTensor().Buffer.Span, frames, vocabSize, vocab);
    }

    /// <summary>The vocabulary size and the model's inputs and outputs, for logs.</summary>
    public string Describe()
    {
        var inputs = session.InputMetadata.Select(kv => $"{kv.Key}={kv.Value.ElementType?.Name}[{string.Join(",", kv.Value.Dimensions)}]");
        var outputs = session.OutputMetadata.Select(kv => $"{kv.Key}={kv.Value.ElementType?.Name}[{string.Join(",", kv.Value.Dimensions)}]");
        return $"vocab {vocab.Count} tokens; inputs {string.Join(" ", inputs)}; outputs {string.Join(" ", outputs)}";
    }

    public void Dispose()
    {
        session.Dispose();
    }
}
