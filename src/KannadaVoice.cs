/*
 * Turns Kannada or Hindi text into 24 kHz mono float samples by running a VITS model through ONNX
 * Runtime. A static table maps a normalized (language, voice) pair to a model folder, an input
 * layout, a fallback blank id and the model's native rate. Speak picks the voice, loads one
 * session and token map under a lock, turns each known character into a token id with blanks
 * between them, and runs the Syspin or Rasa input layout. Syspin output is resampled from 22050
 * Hz. Only one model is held at a time, so switching voice disposes the previous session. Release
 * and Dispose unload the model, and after Dispose, Speak throws. SaveWav writes the samples as a
 * 16-bit PCM WAV file.
 */
using System.IO;
using System.Text;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SottoVox;

/// <summary>
/// Native Windows VITS voice used by traditional SottoVox dictation output.
/// It replaces the timing-unstable indic-tiny-tts dependency with the same
/// model families used by VoiceLab.
/// </summary>
public sealed class KannadaVoice : IDisposable
{
    /// <summary>
    /// These strings are both the canonical values returned by NormalizeVoice and NormalizeLanguage
    /// and the keys used in VoiceTable.
    /// </summary>
    public const string FemaleVoice = "female";
    public const string MaleVoice = "male";
    public const string KannadaLanguage = "kn";
    public const string HindiLanguage = "hi";
    /// <summary>
    /// Every Speak result is at this rate. Syspin output is resampled to it, while the Rasa entry
    /// declares 24000 natively and is returned unchanged.
    /// </summary>
    public const int TargetSampleRate = 24000;
    public const int SyspinSampleRate = 22050;
    /// <summary>
    /// Fallback blank ids, used only when a model's tokens.txt has no &lt;BLNK&gt; line; LoadTokens
    /// replaces them otherwise.
    /// </summary>
    public const long SyspinBlankId = 81;
    public const long SyspinHiFemaleBlankId = 121;
    public const long SyspinHiMaleBlankId = 119;
    public const long RasaBlankId = 0;
    /// <summary>
    /// Passed to the Rasa model as its sid and emotion_id inputs.
    /// </summary>
    public const long RasaMaleSpeakerId = 9;
    public const long RasaDefaultEmotionId = 0;

    /// <summary>
    /// Guards all mutable fields below. Session, token map and blank id are replaced together, so
    /// they are read and written only while holding this lock.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _modelsRoot;
    private readonly int _threads;
    private readonly bool _useLegacyIndicTinyTts;
    private readonly Config? _config;

    /// <summary>
    /// Describes the currently loaded model; null or 0 when nothing is loaded.
    /// </summary>
    private InferenceSession? _session;
    private Dictionary<char, long>? _tokens;
    private long _blankId;
    /// <summary>
    /// Compared with == in EnsureVoiceLoaded to decide whether the existing session can be reused.
    /// </summary>
    private VoiceEntry? _loadedEntry;
    private string? _loadedVoice;
    private string? _loadedLanguage;
    /// <summary>
    /// Set before the model loads, so it names the requested voice even if loading then throws.
    /// </summary>
    private string? _lastVoiceLog;
    private bool _disposed;

    /// <summary>
    /// Fixed for all voices because every output path ends at TargetSampleRate.
    /// </summary>
    public int SampleRate => TargetSampleRate;

    public string? LoadedVoice
    {
        get
        {
            lock (_lock)
            {
                return _loadedVoice;
            }
        }
    }

    public string? LoadedLanguage
    {
        get
        {
            lock (_lock)
            {
                return _loadedLanguage;
            }
        }
    }

    public string? LastVoiceLog
    {
        get
        {
            lock (_lock)
            {
                return _lastVoiceLog;
            }
        }
    }

    public bool UseLegacyIndicTinyTts => _useLegacyIndicTinyTts;

    public sealed record VoiceInfo(
        string Language,
        string Voice,
        string ModelName,
        int RhythmScore,
        bool Recommended)
    {
        /// <summary>
        /// For the Hindi female entry this gives "syspin-hi-female - not recommended (rhythm 17)".
        /// </summary>
        public string SettingsLabel =>
            Recommended
                ? $"{ModelName} (rhythm {RhythmScore})"
                : $"{ModelName} - not recommended (rhythm {RhythmScore})";

        public string FormatVoiceLog() =>
            $"VOICE: {Language}/{Voice} ({ModelName}, rhythm {RhythmScore})";
    }

    /// <summary>
    /// NativeSampleRate is read only on the Syspin path. SpeakerId and EmotionId are read only on
    /// the Rasa path.
    /// </summary>
    private sealed record VoiceEntry(
        VoiceInfo Info,
        string FolderName,
        VitsRunnerKind Runner,
        long DefaultBlankId,
        int NativeSampleRate,
        long SpeakerId = 0,
        long EmotionId = 0);

    /// <summary>
    /// Selects which input names and tensor shapes Speak feeds to the session.
    /// </summary>
    private enum VitsRunnerKind
    {
        Syspin,
        Rasa,
    }

    // The only traditional voice table. Production never loads Hindi male+Rasa
    // and never loads indic-tiny-tts.
    private static readonly Dictionary<(string Language, string Voice), VoiceEntry> VoiceTable = new()
    {
        [(KannadaLanguage, FemaleVoice)] = new(
            new VoiceInfo(KannadaLanguage, FemaleVoice, "syspin-kn-female", 88, true),
            "syspin-kn-female",
            VitsRunnerKind.Syspin,
            SyspinBlankId,
            SyspinSampleRate),
        [(KannadaLanguage, MaleVoice)] = new(
            new VoiceInfo(KannadaLanguage, MaleVoice, "vits-rasa-13-male", 97, true),
            "vits-rasa-13",
            VitsRunnerKind.Rasa,
            RasaBlankId,
            24000,
            SpeakerId: RasaMaleSpeakerId,
            EmotionId: RasaDefaultEmotionId),
        [(HindiLanguage, MaleVoice)] = new(
            new VoiceInfo(HindiLanguage, MaleVoice, "syspin-hi-male", 81, true),
            "syspin-hi-male",
            VitsRunnerKind.Syspin,
            SyspinHiMaleBlankId,
            SyspinSampleRate),
        [(HindiLanguage, FemaleVoice)] = new(
            new VoiceInfo(HindiLanguage, FemaleVoice, "syspin-hi-female", 17, false),
            "syspin-hi-female",
            VitsRunnerKind.Syspin,
            SyspinHiFemaleBlankId,
            SyspinSampleRate),
    };

    /// <summary>
    /// Each list puts its language's default voice first, matching DefaultVoiceForLanguage.
    /// </summary>
    private static readonly IReadOnlyList<VoiceInfo> KannadaVoices =
    [
        VoiceTable[(KannadaLanguage, FemaleVoice)].Info,
        VoiceTable[(KannadaLanguage, MaleVoice)].Info,
    ];

    private static readonly IReadOnlyList<VoiceInfo> HindiVoices =
    [
        VoiceTable[(HindiLanguage, MaleVoice)].Info,
        VoiceTable[(HindiLanguage, FemaleVoice)].Info,
    ];

    /// <summary>
    /// An empty modelsRoot falls back to "models" under the app directory. A non-positive thread
    /// count becomes min(4, cores), so 8 cores give 4 and 2 cores give 2. The stored config is used
    /// only when Speak gets no voice.
    /// </summary>
    public KannadaVoice(string? modelsRoot = null, int threads = 0, bool useLegacyIndicTinyTts = false, Config? config = null)
    {
        _modelsRoot = string.IsNullOrWhiteSpace(modelsRoot)
            ? Path.Combine(AppContext.BaseDirectory, "models")
            : modelsRoot;
        _threads = threads > 0 ? threads : Math.Min(4, Environment.ProcessorCount);
        _useLegacyIndicTinyTts = useLegacyIndicTinyTts;
        _config = config;
    }

    /// <summary>
    /// Every normalized language other than Hindi gets the Kannada list. An unrecognized language
    /// throws from NormalizeLanguage before this comparison.
    /// </summary>
    public static IReadOnlyList<VoiceInfo> VoicesForLanguage(string language) =>
        NormalizeLanguage(language) == HindiLanguage ? HindiVoices : KannadaVoices;

    /// <summary>
    /// All four language/voice pairs exist in VoiceTable, so after normalization the indexer finds
    /// an entry. Unknown input throws ArgumentException from the normalizers instead.
    /// </summary>
    public static VoiceInfo GetVoiceInfo(string language, string voice)
    {
        var normalizedLanguage = NormalizeLanguage(language);
        var normalizedVoice = NormalizeVoice(voice);
        return VoiceTable[(normalizedLanguage, normalizedVoice)].Info;
    }

    public static string DefaultVoiceForLanguage(string language) =>
        NormalizeLanguage(language) == HindiLanguage ? MaleVoice : FemaleVoice;

    /// <summary>
    /// The language's default voice is passed to Config.NormaliseVoice as the second argument.
    /// </summary>
    public static string ResolveVoiceFromConfig(Config config, string language)
    {
        if (NormalizeLanguage(language) == HindiLanguage)
        {
            return Config.NormaliseVoice(config.HindiVoice, MaleVoice);
        }

        return Config.NormaliseVoice(config.KannadaVoice, FemaleVoice);
    }

    /// <summary>
    /// Reports availability without throwing. A resolved folder holding model.onnx but no
    /// tokens.txt still returns false, because ResolveModelDir checks only the model file.
    /// </summary>
    public bool HasVoiceModel(string language, string voice)
    {
        string normalizedLanguage;
        string normalizedVoice;
        try
        {
            normalizedLanguage = NormalizeLanguage(language);
            normalizedVoice = NormalizeVoice(voice);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (!VoiceTable.TryGetValue((normalizedLanguage, normalizedVoice), out var entry))
        {
            return false;
        }

        var modelDir = ResolveModelDir(entry.FolderName);
        return File.Exists(Path.Combine(modelDir, "model.onnx"))
            && File.Exists(Path.Combine(modelDir, "tokens.txt"));
    }

    /// <summary>
    /// This overload always takes the voice from the config argument, never from the config given
    /// to the constructor.
    /// </summary>
    public float[] Speak(string text, Config config, string language = KannadaLanguage)
    {
        var normalizedLanguage = NormalizeLanguage(language);
        var voice = ResolveVoiceFromConfig(config, normalizedLanguage);
        return Speak(text, voice, normalizedLanguage);
    }

    /// <summary>
    /// An explicit voice is normalized and throws on unknown names. An empty voice uses the
    /// constructor config if present, otherwise the language default. Normalization runs before
    /// taking the lock.
    /// </summary>
    public float[] Speak(string text, string? voice = null, string language = KannadaLanguage)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        var normalizedLanguage = NormalizeLanguage(language);
        var normalizedVoice = string.IsNullOrWhiteSpace(voice)
            ? (_config is null ? DefaultVoiceForLanguage(normalizedLanguage) : ResolveVoiceFromConfig(_config, normalizedLanguage))
            : NormalizeVoice(voice);

        lock (_lock)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(KannadaVoice));
            }

            // This check runs before any model is loaded, so a legacy-mode instance never opens a
            // session.
            if (_useLegacyIndicTinyTts)
            {
                throw new NotSupportedException(
                    "Legacy indic-tiny-tts fallback is not bundled on Windows; set UseLegacyIndicTinyTts=false.");
            }

            if (!VoiceTable.TryGetValue((normalizedLanguage, normalizedVoice), out var entry))
            {
                throw new ArgumentException(
                    $"Unsupported voice table key: language='{normalizedLanguage}', voice='{normalizedVoice}'.");
            }

            // Logged before loading, so the VOICE line appears even when the model files are
            // missing.
            var formatted = entry.Info.FormatVoiceLog();
            _lastVoiceLog = formatted;
            Log.Info(formatted);

            // May dispose the current model and load another; throws FileNotFoundException if the
            // files are absent.
            EnsureVoiceLoaded(entry);

            var normalized = NormalizeIndicText(text);
            var ids = Tokenize(normalized, _tokens!, _blankId);
            // Tokenize always appends one trailing blank, so a length of 1 means no character was
            // found in the token map. For example, text made only of unknown characters yields
            // [blank], and Speak returns an empty array.
            if (ids.Length <= 1)
            {
                return [];
            }

            return entry.Runner == VitsRunnerKind.Syspin
                ? RunSyspin(_session!, ids, entry.NativeSampleRate)
                : RunRasa(_session!, ids, entry.SpeakerId, entry.EmotionId);
        }
    }

    /// <summary>
    /// Frees the model but leaves the instance usable; the next Speak reloads it.
    /// </summary>
    public void Release()
    {
        lock (_lock)
        {
            UnloadCurrent();
        }
    }

    /// <summary>
    /// Repeated calls return early, so disposing twice does nothing extra.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            UnloadCurrent();
        }
    }

    /// <summary>
    /// Must be called while holding _lock, because it replaces shared fields that Speak reads right
    /// afterwards.
    /// </summary>
    private void EnsureVoiceLoaded(VoiceEntry entry)
    {
        if (_session is not null && _loadedEntry == entry)
        {
            return;
        }

        // Unloading first means a failure further down leaves nothing loaded, rather than an old
        // session paired with new tokens.
        UnloadCurrent();

        var modelDir = ResolveModelDir(entry.FolderName);
        var modelPath = Path.Combine(modelDir, "model.onnx");
        var tokensPath = Path.Combine(modelDir, "tokens.txt");
        if (!File.Exists(modelPath))
        {
            throw new FileNotFoundException($"Voice model not found: {modelPath}", modelPath);
        }
        if (!File.Exists(tokensPath))
        {
            throw new FileNotFoundException($"Voice tokens not found: {tokensPath}", tokensPath);
        }

        // The tokens are loaded before the session. If the InferenceSession constructor throws,
        // _session stays null and the next call reloads everything.
        _tokens = LoadTokens(tokensPath, entry.DefaultBlankId, out _blankId);

        // The options are disposed at the end of this method, after the session has been built
        // from them.
        using var options = new SessionOptions
        {
            IntraOpNumThreads = _threads,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
        };
        _session = new InferenceSession(modelPath, options);
        _loadedEntry = entry;
        _loadedVoice = entry.Info.Voice;
        _loadedLanguage = entry.Info.Language;
    }

    private void UnloadCurrent()
    {
        _session?.Dispose();
        _session = null;
        _tokens = null;
        _blankId = 0;
        _loadedEntry = null;
        _loadedVoice = null;
        _loadedLanguage = null;
    }

    /// <summary>
    /// Returns the first candidate folder that contains model.onnx. If none does, it returns the
    /// first candidate path, which then fails the callers' existence checks.
    /// </summary>
    private string ResolveModelDir(string folderName)
    {
        string[] candidates =
        [
            // Prefer packaged models next to the app before walking into the dev tree.
            Path.Combine(_modelsRoot, "tts", folderName),
            Path.Combine(_modelsRoot, folderName),
            Path.Combine(AppContext.BaseDirectory, "models", "tts", folderName),
            Path.Combine(AppContext.BaseDirectory, "models", folderName),
            Path.Combine(Directory.GetCurrentDirectory(), ".cache", "voice-lab", folderName),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", ".cache", "voice-lab", folderName),
        ];

        // Candidates are tried in order: the configured root with and without "tts", the app
        // directory with and without "tts", a .cache/voice-lab folder under the working directory,
        // and one five levels above the app directory.
        foreach (var candidate in candidates)
        {
            // GetFullPath collapses the ".." segments, so the returned path is absolute.
            var full = Path.GetFullPath(candidate);
            if (File.Exists(Path.Combine(full, "model.onnx")))
            {
                return full;
            }
        }

        return Path.Combine(_modelsRoot, "tts", folderName);
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, so " Female " gives "female". Null or empty input
    /// throws ArgumentException.
    /// </summary>
    public static string NormalizeVoice(string? voice) =>
        (voice ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            FemaleVoice => FemaleVoice,
            MaleVoice => MaleVoice,
            _ => throw new ArgumentException($"Unknown voice '{voice}'. Expected '{FemaleVoice}' or '{MaleVoice}'.", nameof(voice)),
        };

    /// <summary>
    /// Null, empty or blank input maps to Kannada. For example, "  HINDI " gives "hi" and
    /// "kan_knda" gives "kn".
    /// </summary>
    public static string NormalizeLanguage(string? language) =>
        (language ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            KannadaLanguage or "kan" or "kan_knda" or "kannada" or "" => KannadaLanguage,
            HindiLanguage or "hin" or "hin_deva" or "hindi" => HindiLanguage,
            _ => throw new ArgumentException($"Unknown voice language '{language}'. Expected '{KannadaLanguage}' or '{HindiLanguage}'.", nameof(language)),
        };

    /// <summary>
    /// Each line is split at its last space into a token and a numeric id, so "x 12" maps 'x' to
    /// 12. Lines lacking a token before that space or an id after it are skipped. The &lt;BLNK&gt;
    /// line sets the blank id. Other multi-character tokens are ignored, and a later duplicate
    /// overwrites an earlier one.
    /// </summary>
    private static Dictionary<char, long> LoadTokens(string path, long defaultBlankId, out long blankId)
    {
        blankId = defaultBlankId;
        var map = new Dictionary<char, long>(1024);
        foreach (var raw in File.ReadLines(path, Encoding.UTF8))
        {
            var line = raw.TrimEnd('\r', '\n');
            if (line.Length == 0)
            {
                continue;
            }
            var sep = line.LastIndexOf(' ');
            if (sep <= 0 || sep >= line.Length - 1)
            {
                continue;
            }

            var tokenText = line[..sep];
            if (!long.TryParse(line[(sep + 1)..], out var tokenId))
            {
                continue;
            }

            if (tokenText == "<BLNK>")
            {
                blankId = tokenId;
                continue;
            }

            if (tokenText.Length == 1)
            {
                map[tokenText[0]] = tokenId;
            }
        }

        return map;
    }

    /// <summary>
    /// NFC is applied first so composed characters match single-character token entries. Zero-width
    /// characters, joiners and soft hyphens are then removed, and one two-character sign sequence
    /// is folded into a single character the token map can look up.
    /// </summary>
    private static string NormalizeIndicText(string raw)
    {
        var normalized = raw.Normalize(NormalizationForm.FormC);
        return normalized
            .Replace("\u200B", "", StringComparison.Ordinal)
            .Replace("\uFEFF", "", StringComparison.Ordinal)
            .Replace("\u2060", "", StringComparison.Ordinal)
            .Replace("\u00AD", "", StringComparison.Ordinal)
            .Replace("\u200C", "", StringComparison.Ordinal)
            .Replace("\u200D", "", StringComparison.Ordinal)
            .Replace("ೂೕ", "ೋ", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// Every mapped character is preceded by a blank and one more blank ends the list. For example,
    /// with two mapped characters giving 5 and 7 and a blank of 0, the result is [0,5,0,7,0].
    /// Characters missing from the map, possibly including spaces, are dropped. The capacity 2n+1
    /// is the largest possible length.
    /// </summary>
    private static long[] Tokenize(string text, Dictionary<char, long> tokens, long blankId)
    {
        var list = new List<long>(text.Length * 2 + 1);

        foreach (var ch in text)
        {
            if (tokens.TryGetValue(ch, out var id))
            {
                list.Add(blankId);
                list.Add(id);
            }
        }

        list.Add(blankId);
        return list.ToArray();
    }

    /// <summary>
    /// Sends one batch row of N ids with its length N. The three scale values are the same, in the
    /// same order, as Rasa's noise_scale, length_scale and noise_scale_w inputs. The first output
    /// is flattened and resampled from the model's native rate.
    /// </summary>
    private static float[] RunSyspin(InferenceSession session, long[] tokenIds, int nativeSampleRate)
    {
        var inputTensor = new DenseTensor<long>(tokenIds, [1, tokenIds.Length]);
        var lengthTensor = new DenseTensor<long>(new long[] { tokenIds.Length }, [1]);
        var scaleTensor = new DenseTensor<float>(new float[] { 0.667f, 1.0f, 0.8f }, [3]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", inputTensor),
            NamedOnnxValue.CreateFromTensor("input_lengths", lengthTensor),
            NamedOnnxValue.CreateFromTensor("scales", scaleTensor),
        };

        using var results = session.Run(inputs);
        var output = results[0].AsEnumerable<float>().ToArray();
        return ResampleLinear(output, nativeSampleRate, TargetSampleRate);
    }

    /// <summary>
    /// The three scales are rank-0 scalar tensors, while sid and emotion_id are one-element
    /// vectors. The output is returned unchanged because the Rasa entry already runs at 24000 Hz.
    /// </summary>
    private static float[] RunRasa(InferenceSession session, long[] tokenIds, long speakerId, long emotionId)
    {
        var inputTensor = new DenseTensor<long>(tokenIds, [1, tokenIds.Length]);
        var lengthTensor = new DenseTensor<long>(new long[] { tokenIds.Length }, [1]);
        var noiseScale = new DenseTensor<float>(new float[] { 0.667f }, []);
        var lengthScale = new DenseTensor<float>(new float[] { 1.0f }, []);
        var noiseScaleW = new DenseTensor<float>(new float[] { 0.8f }, []);
        var sid = new DenseTensor<long>(new long[] { speakerId }, [1]);
        var emotion = new DenseTensor<long>(new long[] { emotionId }, [1]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("x", inputTensor),
            NamedOnnxValue.CreateFromTensor("x_length", lengthTensor),
            NamedOnnxValue.CreateFromTensor("noise_scale", noiseScale),
            NamedOnnxValue.CreateFromTensor("length_scale", lengthScale),
            NamedOnnxValue.CreateFromTensor("noise_scale_w", noiseScaleW),
            NamedOnnxValue.CreateFromTensor("sid", sid),
            NamedOnnxValue.CreateFromTensor("emotion_id", emotion),
        };

        using var results = session.Run(inputs);
        return results[0].AsEnumerable<float>().ToArray();
    }

    /// <summary>
    /// Linear interpolation that lines up the first and last samples. Going from 22050 to 24000 Hz
    /// with 22050 input samples gives outLen 24000 and a step of 22049/23999, about 0.91875. Output
    /// 1 reads 0.91875 of the way from input 0 to input 1, and output 23999 lands exactly on input
    /// 22049.
    /// </summary>
    private static float[] ResampleLinear(float[] input, int srcRate, int dstRate)
    {
        if (input.Length == 0 || srcRate == dstRate)
        {
            return input;
        }

        var outLen = (int)Math.Round(input.Length * (double)dstRate / srcRate);
        // A very short input can round to one sample or none; for example, 1 sample at 22050→24000
        // rounds to 1, and the method returns empty.
        if (outLen <= 1)
        {
            return [];
        }

        var output = new float[outLen];
        var scale = (input.Length - 1) / (double)(outLen - 1);
        for (var i = 0; i < outLen; i++)
        {
            var srcPos = i * scale;
            var left = (int)srcPos;
            var frac = srcPos - left;
            var a = input[left];
            // At the final position left is the last index, so the missing right neighbour falls
            // back to the left sample.
            var b = left + 1 < input.Length ? input[left + 1] : a;
            output[i] = (float)(a + (b - a) * frac);
        }

        return output;
    }

    /// <summary>
    /// Writes a 44-byte header (format 1, mono, 16-bit) followed by the samples. BinaryWriter
    /// stores the fields little-endian, as WAV requires. For example, 24000 samples give a data
    /// size of 48000 and a RIFF size of 48036.
    /// </summary>
    public static void SaveWav(float[] samples, string filePath, int sampleRate = TargetSampleRate)
    {
        var directory = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var dataSize = samples.Length * 2;
        using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var writer = new BinaryWriter(fs, Encoding.ASCII);

        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));

        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        // The byte rate is sampleRate times a block align of 2 bytes: one 16-bit channel.
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);

        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);

        foreach (var s in samples)
        {
            // Samples are clamped to [-1, 1], scaled by 32767 and truncated toward zero. So 0.5
            // gives 16383 and -1 gives -32767.
            var val = (short)Math.Clamp((int)(Math.Clamp(s, -1f, 1f) * 32767f), short.MinValue, short.MaxValue);
            writer.Write(val);
        }
    }
}
