/*
 * Turns a captured WAV note into text with an in-process Whisper.net model, loaded lazily by the
 * first call that passes the audio checks. TranslateAsync rejects null or too-short seekable audio
 * and then calls EnsureLoaded. It streams the decoded segments, forwarding each to an optional
 * callback, and maps every ending to a TranslationResult. EnsureLoaded and Dispose share the
 * factory, the processor and the failure flag under one lock. A load that throws sets that flag,
 * so later calls fail without retrying.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Whisper.net;

namespace SottoVox;

/// <summary>
/// Local voice-note processing through an in-process Whisper.net model (ggml-small by
/// default). The model runs with English as its language; Indic source languages are
/// handled by a separate path and are refused here.
/// </summary>
public sealed class TranslationService : IDisposable
{
    // Shorter audio is refused rather than sent to the model.
    private const int MinimumWavBytes = 8044; // 44 header + 0.25 s of 16 kHz 16-bit mono

    /// <summary>
    /// 32000 bytes per second. Used to turn the WAV length, minus its 44-byte header, into seconds
    /// for messages and for the realtime log.
    /// </summary>
    private const double BytesPerSecond = 16000 * 2; // 16 kHz 16-bit mono PCM

    private readonly Config _config;
    private readonly object _sync = new();
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    /// <summary>
    /// Set when a model load throws and never cleared. From then on EnsureLoaded returns false and
    /// keeps the stored LoadError.
    /// </summary>
    private bool _loadFailedPermanently;

    public TranslationService(Config config)
    {
        _config = config;
    }

    /// <summary>
    /// Holds the last reason EnsureLoaded refused to load. A successful load clears it.
    /// </summary>
    public string? LoadError { get; private set; }

    public bool IsReady => _processor != null;

    public long ModelLoadMs { get; private set; }

    /// <summary>
    /// Resolved again from the current config on every access.
    /// </summary>
    public string ModelFilePath => ResolveModelPath();

    public string MissingModelMessage =>
        "Translation model not found: " + ModelFilePath + ". Translation needs ggml-small.bin (about 465 MB) in the models folder beside SottoVox. Dictation works without it.";

    private string ResolveModelPath()
    {
        // A null setting becomes empty, which EnsureLoaded treats as a missing model. A relative
        // path such as models/ggml-small.bin is joined to the app's base directory. A rooted path
        // is used as given.
        var configured = _config.TranslationModelPath ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(configured) && !Path.IsPathRooted(configured))
        {
            configured = Path.Combine(AppContext.BaseDirectory, configured);
        }
        return configured;
    }

    /// <summary>Runs a 16 kHz mono 16-bit WAV note through the model, reporting each decoded
    /// segment to <paramref name="onSegment"/> as it arrives.</summary>
    public async Task<TranslationResult> TranslateAsync(
        Stream? wavStream,
        CancellationToken cancellationToken = default,
        Action<string>? onSegment = null)
    {
        if (wavStream == null)
        {
            return TranslationResult.Failed("no audio was captured");
        }

        // Only seekable streams are rewound and length-checked. A non-seekable stream goes to the
        // model from its current position.
        if (wavStream.CanSeek)
        {
            wavStream.Position = 0;
            if (wavStream.Length < MinimumWavBytes) // 44 header + 0.25 s of 16 kHz 16-bit mono
            {
                // Example: a 3244-byte WAV gives (3244 - 44) / 32000 = 0.10 s and is refused
                // before any model is loaded.
                double seconds = Math.Max(0, wavStream.Length - 44) / BytesPerSecond;
                string message = $"audio too short to translate ({seconds:F2} s; need at least 0.25 s)";
                Log.Warn($"Translation refused: {wavStream.Length} WAV bytes ({seconds:F2} s); no native call made.");
                return TranslationResult.TooShort(message);
            }
        }

        // The model is loaded here, only after the audio checks pass, so refused notes never
        // trigger a load.
        if (!EnsureLoaded())
        {
            return TranslationResult.Unavailable(LoadError ?? "translation model not found");
        }

        // Zero for non-seekable streams, which leaves the realtime ratio out of the log line.
        double audioSeconds = wavStream.CanSeek ? Math.Max(0, wavStream.Length - 44) / BytesPerSecond : 0;
        try
        {
            Stopwatch sw = Stopwatch.StartNew();
            var text = new StringBuilder();
            await foreach (SegmentData segment in _processor!.ProcessAsync(wavStream, cancellationToken))
            {
                text.Append(segment.Text);
                if (onSegment != null && !string.IsNullOrEmpty(segment.Text))
                {
                    // A throwing callback is logged and ignored, so decoding continues.
                    try
                    {
                        onSegment(segment.Text);
                    }
                    catch (Exception progressEx)
                    {
                        Log.Warn("translation progress callback failed: " + progressEx.Message);
                    }
                }
            }
            sw.Stop();
            Log.Info($"Translation: {audioSeconds:F2} s of audio -> {sw.ElapsedMilliseconds} ms " +
                     (audioSeconds > 0 ? $"({sw.Elapsed.TotalSeconds / audioSeconds:F2}x realtime) " : string.Empty) +
                     $"{text.Length} chars out.");

            // Segments are joined exactly as decoded and only the whole result is trimmed.
            // Whitespace-only output therefore counts as empty.
            string result = text.ToString().Trim();
            if (result.Length == 0)
            {
                // An empty result is reported as an error rather than pasting nothing.
                Log.Warn("Translation produced no text; reporting an error rather than pasting nothing.");
                return TranslationResult.Empty("the model returned no text for that note");
            }
            return TranslationResult.Success(result);
        }
        catch (OperationCanceledException)
        {
            Log.Info("Translation cancelled before the model finished.");
            return TranslationResult.Cancelled("the translation was cancelled");
        }
        catch (Exception ex)
        {
            Log.Error("Translation failed inside the native call", ex);
            return TranslationResult.Failed("translation failed: " + ex.Message);
        }
    }

    private bool EnsureLoaded()
    {
        lock (_sync)
        {
            // Indic source languages take their own route; this model only handles English.
            DecodeRoute route = SpeechService.SelectDecodeRoute(_config.TranslationSourceLanguage, logGuard: true);
            if (route.UseIndicEar)
            {
                LoadError = "Indic languages use the two-stage Indic ear + IndicTrans path; whisper is transcribe-only for English.";
                return false;
            }

            if (_processor != null)
            {
                return true;
            }
            if (_loadFailedPermanently)
            {
                return false;
            }

            string modelPath = ResolveModelPath();
            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                LoadError = MissingModelMessage;
                Log.Warn(LoadError);
                return false;
            }

            try
            {
                var sw = Stopwatch.StartNew();
                // Threads falls back to 4 when the configured value is zero or less. Greedy
                // sampling and English are fixed.
                _factory = WhisperFactory.FromPath(modelPath);
                WhisperProcessorBuilder builder = _factory.CreateBuilder()
                    .WithThreads(_config.Threads > 0 ? _config.Threads : 4)
                    .WithGreedySamplingStrategy()
                    .WithLanguage("en");
                _processor = builder.Build();
                sw.Stop();
                ModelLoadMs = sw.ElapsedMilliseconds;
                LoadError = null;
                Log.Info($"Whisper note model loaded from {modelPath} in {ModelLoadMs} ms (transcribe-only, language=en).");
                return true;
            }
            catch (Exception ex)
            {
                LoadError = "translation model load failed: " + ex.Message;
                _loadFailedPermanently = true;
                Log.Error("Failed to load the translation model at " + modelPath, ex);
                // Releases a factory created before the failure. The lock is reentrant on this
                // thread, so the nested lock taken in Dispose does not block.
                Dispose();
                return false;
            }
        }
    }

    /// <summary>
    /// Clears both objects. A later EnsureLoaded, when the failure flag is not set, loads the model
    /// again.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _processor?.Dispose();
            _processor = null;
            _factory?.Dispose();
            _factory = null;
        }
    }
}
