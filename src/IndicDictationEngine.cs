namespace SottoVox;

/// <summary>
/// An Indic dictation ear: one IndicConformer model decoding one language.
/// </summary>
public sealed class IndicDictationEngine : IDictationEngine, IDisposable
{
    private readonly IndicEar _ear;
    private readonly string _language;
    private readonly string _modelPath;

    public IndicDictationEngine(string language, string modelPath, string vocabPath)
    {
        _language = language;
        _modelPath = modelPath;
        _ear = new IndicEar(modelPath, vocabPath);
    }

    public string EngineName => $"IndicConformer {_language.ToUpperInvariant()} ({Path.GetFileName(_modelPath)})";

    public string Describe() => _ear.Describe();

    /// <summary>Decodes one WAV clip, offloaded off the async path like every other decode. Longer
    /// clips are cut into windows of at most 30 s and rejoined.</summary>
    public Task<string> TranscribeAsync(Stream wavStream, CancellationToken cancellationToken = default)
    {
        // The token only stops a decode that has not started yet. A decode already running goes to
        // the end.
        return Task.Run(() =>
        {
            float[] audio = IndicFeatures.ReadWavMono(wavStream, out int sampleRate);
            // Example: 480,000 samples at 16000 Hz gives 30 s.
            double seconds = audio.Length / (double)sampleRate;
            // The window count is used only for the log line. The decode call does its own
            // windowing, on the samples resampled to 16 kHz, so they are counted the same way.
            int windows = IndicEar.WindowsFor((int)Math.Round((double)audio.Length * IndicFeatures.SampleRate / sampleRate));
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            string result = _ear.TranscribeAudio(audio, sampleRate);
            sw.Stop();
            Log.Info($"Indic ear ({_language}): {seconds:F2} s at {sampleRate} Hz" +
                     (sampleRate == IndicFeatures.SampleRate ? string.Empty : ", resampled to 16000 Hz") +
                     (windows > 1 ? $", cut into {windows} windows of at most 30 s" : string.Empty) +
                     $"; {result.Length} chars in {sw.Elapsed.TotalSeconds:F2} s " +
                     $"({sw.Elapsed.TotalSeconds / Math.Max(seconds, 0.01):F2}x realtime).");
            return result;
        }, cancellationToken);
    }

    public void Dispose()
    {
        _ear.Dispose();
    }
}
