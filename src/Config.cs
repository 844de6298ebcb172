/*
 * Holds the user's settings and reads and writes them as config.json beside the executable with
 * System.Text.Json. LoadOrCreate either creates the file with defaults or reads it, normalises it
 * through ApplyDefaultsIfBlank and writes it straight back. A file that fails to load is copied
 * aside and, once copied, overwritten with defaults. Mode strings are reduced to their known
 * values ignoring case, and unrecognised ones fall to a default, so the Is, Uses and Has members
 * read the normalised values. Model paths are derived from the fast model's folder, and the Has
 * members check the disk on every read.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SottoVox;

public sealed class Config
{
    public const string FastAccuracyMode = "fast";
    public const string AccurateAccuracyMode = "accurate";
    public const string AccurateInNoiseAccuracyMode = "accurate_in_noise";
    public const string VadGateOn = "on";
    public const string VadGateOff = "off";
    public const string VadModeStream = "stream";
    public const string VadModeClause = "clause";
    public const string GrammarPassOff = "off";
    public const string GrammarPassHarper = "harper";
    public const string NumberNormaliseOn = "on";
    public const string NumberNormaliseOff = "off";

    /// <summary>
    /// IsIndicLanguage and LanguageName match these codes exactly, after trimming and lowercasing
    /// the input.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string English)> IndicLanguages =
    [
        ("kn", "Kannada"),
        ("hi", "Hindi"),
        ("ta", "Tamil"),
        ("te", "Telugu"),
        ("ml", "Malayalam"),
        ("mr", "Marathi"),
        ("bn", "Bengali"),
        ("gu", "Gujarati"),
        ("pa", "Punjabi"),
        ("ur", "Urdu"),
        ("as", "Assamese"),
        ("or", "Odia"),
    ];

    /// <summary>
    /// Property names must match JSON keys in case, and a key that differs only in case does not
    /// bind; it is kept in ExtensionData instead.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = false,
    };

    public string WhisperModelPath { get; set; } = DefaultModelPath();

    public string TranslationModelPath { get; set; } = DefaultTranslationModelPath();

    public string ModelBaseUrl { get; set; } = "https://models.example/";
    public string AccuracyMode { get; set; } = AccurateAccuracyMode;
    public string IndicModelRoot { get; set; } = DefaultIndicModelRoot();
    public string TranslationSourceLanguage { get; set; } = "kn";
    public string VocabularyFile { get; set; } = "vocabulary.txt";
    public string PolishMode { get; set; } = "rules";
    public string VadGate { get; set; } = VadGateOn;
    public string VadMode { get; set; } = VadModeStream;
    public string GrammarPass { get; set; } = GrammarPassHarper;
    public string NumberNormalise { get; set; } = NumberNormaliseOn;
    public int LocalBridgePort { get; set; } = 8099;

    [JsonIgnore]
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "config.json");

    private static string DefaultModelPath()
    {
        return Path.Combine(AppContext.BaseDirectory, "models", "ggml-tiny.en.bin");
    }

    private static string DefaultTranslationModelPath() =>
        Path.Combine(AppContext.BaseDirectory, "models", "ggml-small.bin");

    /// <summary>
    /// The value is trimmed and compared ignoring case, so " FAST " gives "fast", while null, blank
    /// or any unknown value gives accurate.
    /// </summary>
    public static string NormaliseAccuracyMode(string? mode)
    {
        string normalised = (mode ?? string.Empty).Trim();
        if (normalised.Equals(FastAccuracyMode, StringComparison.OrdinalIgnoreCase))
        {
            return FastAccuracyMode;
        }
        if (normalised.Equals(AccurateInNoiseAccuracyMode, StringComparison.OrdinalIgnoreCase))
        {
            return AccurateInNoiseAccuracyMode;
        }
        return AccurateAccuracyMode;
    }

    [JsonIgnore]
    public bool IsAccurateMode
    {
        get
        {
            string n = NormaliseAccuracyMode(AccuracyMode);
            // Both the plain and the in-noise accurate modes count as accurate.
            return n == AccurateAccuracyMode || n == AccurateInNoiseAccuracyMode;
        }
    }

    [JsonIgnore]
    public bool IsAccurateInNoiseMode => NormaliseAccuracyMode(AccuracyMode) == AccurateInNoiseAccuracyMode;

    public string ResolvedFastModelPath()
    {
        // A blank path falls back to the default file, and a relative one is rooted at
        // AppContext.BaseDirectory, so "m/a.bin" becomes m/a.bin under that folder.
        string path = string.IsNullOrWhiteSpace(WhisperModelPath) ? DefaultModelPath() : WhisperModelPath.Trim();
        return Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
    }

    [JsonIgnore]
    public string ModelsDirectory
    {
        get
        {
            // The folder of the resolved fast model is the base for the other model paths, so
            // changing WhisperModelPath moves them too. An empty folder name falls back to models
            // under the executable.
            string dir = Path.GetDirectoryName(ResolvedFastModelPath()) ?? string.Empty;
            return dir.Length > 0 ? dir : Path.Combine(AppContext.BaseDirectory, "models");
        }
    }

    /// <summary>English fast mode decodes with the Parakeet ear.</summary>
    [JsonIgnore]
    public bool WantsParakeet => NormaliseAccuracyMode(AccuracyMode) == FastAccuracyMode;

    /// <summary>Holds the Parakeet ear's model.onnx and tokens.txt.</summary>
    [JsonIgnore]
    public string ParakeetModelDirectory => Path.Combine(ModelsDirectory, "parakeet");

    [JsonIgnore]
    public string NoiseModelDirectory => Path.Combine(ModelsDirectory, "noise");

    [JsonIgnore]
    public string VadModelPath
    {
        get
        {
            // Prefers the copy under ModelsDirectory. Otherwise it returns the path under the
            // executable's own models folder whether or not that file exists, so HasVadModel is
            // true only if one of the two is present.
            string inModels = Path.Combine(ModelsDirectory, "vad", "silero_vad.onnx");
            if (File.Exists(inModels))
            {
                return inModels;
            }
            return Path.Combine(AppContext.BaseDirectory, "models", "vad", "silero_vad.onnx");
        }
    }

    [JsonIgnore]
    public bool HasVadModel => File.Exists(VadModelPath);

    [JsonIgnore]
    public bool HasNoiseModel
    {
        get
        {
            string dir = NoiseModelDirectory;
            if (!Directory.Exists(dir))
            {
                return false;
            }
            // The manifest file alone is enough. Without it, any .onnx or .bin file in the folder
            // counts, and an error while listing reports no model.
            if (File.Exists(Path.Combine(dir, "manifest.verified.json")))
            {
                return true;
            }
            try
            {
                return Directory.EnumerateFiles(dir, "*.onnx").Any()
                    || Directory.EnumerateFiles(dir, "*.bin").Any();
            }
            catch
            {
                return false;
            }
        }
    }

    [JsonIgnore]
    public bool HasFastModel => File.Exists(ResolvedFastModelPath());

    public string ResolveAccurateModelPath()
    {
        string dir = Path.GetDirectoryName(ResolvedFastModelPath()) ?? string.Empty;
        if (dir.Length == 0)
        {
            dir = Path.Combine(AppContext.BaseDirectory, "models");
        }
        // The quantised file wins when present. Otherwise the full-size path is returned even if
        // it is missing, which HasAccurateModel then reports.
        string quantised = Path.Combine(dir, "ggml-small-q5_1.bin");
        if (File.Exists(quantised))
        {
            return quantised;
        }
        return Path.Combine(dir, "ggml-small.bin");
    }

    [JsonIgnore]
    public bool HasAccurateModel => File.Exists(ResolveAccurateModelPath());

    public string ModelPathForMode(string mode)
    {
        string normalised = NormaliseAccuracyMode(mode);
        // Goes by the given mode rather than the saved one, so callers can ask for another mode's
        // file; both accurate modes share one model.
        bool accurate = normalised == AccurateAccuracyMode || normalised == AccurateInNoiseAccuracyMode;
        return accurate ? ResolveAccurateModelPath() : ResolvedFastModelPath();
    }

    /// <summary>Model to preload for the saved mode. Falls back to fast tiny.</summary>
    public string AccuracyModelPath()
    {
        // When an accurate mode's file is missing, the fast path is returned with a warning. The
        // fast path itself is returned without checking that it exists.
        string wanted = ModelPathForMode(AccuracyMode);
        if (IsAccurateMode && !File.Exists(wanted))
        {
            Log.Warn($"AccuracyMode is '{AccurateAccuracyMode}' but its model is missing ({wanted}); " +
                     $"loading the fast model instead. {MissingAccurateModelMessage}");
            return ResolvedFastModelPath();
        }
        return wanted;
    }

    [JsonIgnore]
    public string MissingAccurateModelMessage =>
        "Accurate model not found: " + ResolveAccurateModelPath() + ". Accurate needs ggml-small.bin (about 465 MB) in the " +
        "models folder beside SottoVox - the translation package includes it. Fast dictation is unaffected.";

    private static string DefaultIndicModelRoot() =>
        Path.Combine(AppContext.BaseDirectory, "models", "indic");

    [JsonIgnore]
    public string ResolvedIndicModelRoot
    {
        get
        {
            string path = string.IsNullOrWhiteSpace(IndicModelRoot)
                ? DefaultIndicModelRoot()
                : IndicModelRoot.Trim();
            // Resolved like the fast model path: blank means the default folder, and relative
            // means under the executable.
            return Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);
        }
    }

    /// <summary>
    /// The code is normalised first, so " KN " maps to the kn folder.
    /// </summary>
    public string IndicModelDirectory(string language) =>
        Path.Combine(ResolvedIndicModelRoot, NormaliseLanguage(language));

    public string IndicModelFile(string language) =>
        Path.Combine(IndicModelDirectory(language), "model.onnx");

    public string IndicVocabFile(string language) =>
        Path.Combine(IndicModelDirectory(language), "vocab.json");

    public static string NormaliseLanguage(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            // Null or blank means English, and any other code is only trimmed and lowercased, not
            // checked against a list.
            return "en";
        }
        return code.Trim().ToLowerInvariant();
    }

    public static bool IsIndicLanguage(string? code)
    {
        string normalised = NormaliseLanguage(code);
        // The match is exact, so a regional form such as "kn-in" is not treated as Indic.
        foreach (var (languageCode, _) in IndicLanguages)
        {
            if (languageCode == normalised)
            {
                return true;
            }
        }
        return false;
    }

    public static string LanguageName(string? code)
    {
        string normalised = NormaliseLanguage(code);
        if (normalised == "en")
        {
            return "English";
        }
        foreach (var (languageCode, englishName) in IndicLanguages)
        {
            if (languageCode == normalised)
            {
                return englishName;
            }
        }
        // An unknown code comes back as the normalised code itself, for example "fr".
        return normalised;
    }

    [JsonIgnore]
    public bool NeedsIndicEar => IsIndicLanguage(Language);

    /// <summary>
    /// True only when the language is Indic and both model.onnx and vocab.json exist for it.
    /// </summary>
    [JsonIgnore]
    public bool UsesIndicEar => NeedsIndicEar && HasIndicModel(Language);

    public bool HasIndicModel(string language)
    {
        string n = NormaliseLanguage(language);
        // A non-Indic code returns false without touching the disk.
        return IsIndicLanguage(n)
            && File.Exists(IndicModelFile(n))
            && File.Exists(IndicVocabFile(n));
    }

    [JsonIgnore]
    public string MissingIndicModelMessage => MissingIndicModelMessageFor(Language);

    public string MissingIndicModelMessageFor(string language)
    {
        // The message names the folder for the normalised code, and for an unknown code the
        // language name is the code itself.
        string n = NormaliseLanguage(language);
        return $"{LanguageName(n)} dictation needs the ear model in {IndicModelDirectory(n)}: " +
               "model.onnx (about 470 MB) and vocab.json. English dictation is unaffected.";
    }

    public static string NormaliseVadGate(string? mode)
    {
        // Only an explicit off turns the gate off, and blank or unknown values mean on.
        if ((mode ?? string.Empty).Trim().Equals(VadGateOff, StringComparison.OrdinalIgnoreCase))
        {
            return VadGateOff;
        }
        return VadGateOn;
    }

    [JsonIgnore]
    public bool IsVadGateEnabled => NormaliseVadGate(VadGate) == VadGateOn;

    public static string NormaliseVadMode(string? mode)
    {
        // Only clause selects clause mode, and anything else is stream.
        if ((mode ?? string.Empty).Trim().Equals(VadModeClause, StringComparison.OrdinalIgnoreCase))
        {
            return VadModeClause;
        }
        return VadModeStream;
    }

    /// <summary>
    /// With the gate off, both the stream and clause flags are false whatever VadMode says.
    /// </summary>
    [JsonIgnore]
    public bool IsVadStreamMode => IsVadGateEnabled && NormaliseVadMode(VadMode) == VadModeStream;

    [JsonIgnore]
    public bool IsVadClauseMode => IsVadGateEnabled && NormaliseVadMode(VadMode) == VadModeClause;

    public static string NormaliseGrammarPass(string? mode)
    {
        if ((mode ?? string.Empty).Trim().Equals(GrammarPassOff, StringComparison.OrdinalIgnoreCase))
        {
            return GrammarPassOff;
        }
        return GrammarPassHarper;
    }

    /// <summary>English only; Indic output is left untouched.</summary>
    public bool UsesHarperGrammarPass(string language) =>
        NormaliseLanguage(language) == "en" &&
        !IsIndicLanguage(language) &&
        NormaliseGrammarPass(GrammarPass) == GrammarPassHarper;

    public static string NormaliseNumberNormalise(string? mode)
    {
        if ((mode ?? string.Empty).Trim().Equals(NumberNormaliseOff, StringComparison.OrdinalIgnoreCase))
        {
            return NumberNormaliseOff;
        }
        return NumberNormaliseOn;
    }

    public bool UsesNumberNormalise(string language)
    {
        string lang = NormaliseLanguage(language);
        // Applies only to languages other than English, only while the setting is on, and only
        // where NumberNormaliser.HasLanguage accepts the normalised code.
        return lang != "en" &&
            NormaliseNumberNormalise(NumberNormalise) == NumberNormaliseOn &&
            NumberNormaliser.HasLanguage(lang);
    }

    public bool LocalBridgeEnabled { get; set; }

    public bool SaveNoteAudioForDebug { get; set; }

    public bool BadgeTransparent { get; set; }

    public bool UseLegacyIndicTinyTts { get; set; }

    /// <summary>Unknown keys survive load/save.</summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    public string Language { get; set; } = "en";
    public int Threads { get; set; } = 4;

    public string InjectMode { get; set; } = "inprocess";

    public string RecordingHotkey { get; set; } = "Ctrl+Space";
    public string NoteHotkey { get; set; } = "Ctrl+Alt+T";
    public string TeachLastCorrectionHotkey { get; set; } = "Ctrl+Alt+L";
    public string SpeakHotkey { get; set; } = "Ctrl+Alt+S";
    public string UndoHotkey { get; set; } = "Ctrl+Shift+U";

    /// <summary>Where the recording badge sits; defaults to BottomRight.</summary>
    public string StatusCorner { get; set; } = "BottomRight";

    public int SilenceStopMs { get; set; } = 8_000;

    /// <summary>Paste cut phrases while push-to-talk is still held. Default on.</summary>
    public bool ClausePaste { get; set; } = true;

    /// <summary>Runaway recording cap in seconds.</summary>
    public int MaxRecordingSeconds { get; set; } = 300;

    public bool SponsorCard { get; set; } = true;

    public string KannadaVoice { get; set; } = "female";
    public string HindiVoice { get; set; } = "male";

    public string VoiceForLanguage(string language)
    {
        string n = NormaliseLanguage(language);
        // These four spellings select the Hindi voice, and every other language, English included,
        // gets KannadaVoice.
        if (n == "hi" || n == "hin" || n == "hin_deva" || n == "hindi")
        {
            return NormaliseVoice(HindiVoice, "male");
        }
        return NormaliseVoice(KannadaVoice, "female");
    }

    [JsonIgnore]
    public bool ConfigFileWasCreatedThisRun { get; private set; }

    public static string NormaliseVoice(string? voice, string fallback)
    {
        // Only female or male survive, in any case and spacing, and anything else becomes the
        // fallback.
        string v = (voice ?? string.Empty).Trim().ToLowerInvariant();
        if (v == "female") return "female";
        if (v == "male") return "male";
        return fallback;
    }

    public static Config LoadOrCreate()
    {
        string path = FilePath;
        // A missing file yields defaults that are saved at once and flagged through
        // ConfigFileWasCreatedThisRun.
        if (!File.Exists(path))
        {
            var defaults = new Config { ConfigFileWasCreatedThisRun = true };
            defaults.Save();
            Log.Info($"Created default config at {path}");
            return defaults;
        }

        try
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            Config? config = JsonSerializer.Deserialize<Config>(json, JsonOptions);
            if (config is null)
            {
                // A file holding the JSON literal null deserialises to null and is handled as
                // malformed.
                throw new JsonException("Deserialized config was null.");
            }
            config.ApplyDefaultsIfBlank();
            // Saving right after loading rewrites the file in its normalised, indented form and
            // keeps unknown keys.
            config.Save();
            return config;
        }
        catch (Exception ex)
        {
            // Any failure to read, parse or normalise lands here. The file is copied beside itself
            // with a .bad suffix, replacing any earlier backup.
            string badPath = path + ".bad";
            Log.Error($"Malformed config at {path}; backing up to {badPath} and continuing with defaults", ex);
            bool backedUp = false;
            try
            {
                File.Copy(path, badPath, overwrite: true);
                backedUp = true;
            }
            catch (Exception backupEx)
            {
                Log.Error($"Failed to copy malformed config to {badPath}", backupEx);
            }
            // These defaults are not flagged as newly created, unlike the missing-file case.
            var defaults = new Config();
            // Without a backup the file is left as it is, so its settings are not lost.
            if (backedUp) defaults.Save();
            return defaults;
        }
    }

    public void Save()
    {
        try
        {
            // Normalising before every write keeps unrecognised mode values out of the file.
            // Errors are logged rather than thrown, so Save can run inside LoadOrCreate's catch
            // path.
            ApplyDefaultsIfBlank();
            string json = JsonSerializer.Serialize(this, JsonOptions);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(FilePath, json, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to save config to {FilePath}", ex);
        }
    }

    private void ApplyDefaultsIfBlank()
    {
        // Blank model paths are restored to the defaults under the executable's folder rather than
        // left empty.
        if (string.IsNullOrWhiteSpace(WhisperModelPath))
        {
            WhisperModelPath = DefaultModelPath();
        }
        if (string.IsNullOrWhiteSpace(TranslationModelPath))
        {
            TranslationModelPath = DefaultTranslationModelPath();
        }
        // An unknown non-blank accuracy mode is logged before NormaliseAccuracyMode turns it into
        // accurate, while a blank one changes silently.
        if (!string.IsNullOrWhiteSpace(AccuracyMode)
            && !AccuracyMode.Trim().Equals(AccurateAccuracyMode, StringComparison.OrdinalIgnoreCase)
            && !AccuracyMode.Trim().Equals(AccurateInNoiseAccuracyMode, StringComparison.OrdinalIgnoreCase)
            && !AccuracyMode.Trim().Equals(FastAccuracyMode, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warn($"AccuracyMode '{AccuracyMode}' is not a known mode; using '{AccurateAccuracyMode}'.");
        }
        AccuracyMode = NormaliseAccuracyMode(AccuracyMode);
        VadGate = NormaliseVadGate(VadGate);
        VadMode = NormaliseVadMode(VadMode);
        GrammarPass = NormaliseGrammarPass(GrammarPass);
        NumberNormalise = NormaliseNumberNormalise(NumberNormalise);
        // A null base URL becomes empty rather than staying null.
        ModelBaseUrl = (ModelBaseUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(Language))
        {
            Language = "en";
        }
        Language = NormaliseLanguage(Language);
        if (string.IsNullOrWhiteSpace(IndicModelRoot))
        {
            IndicModelRoot = DefaultIndicModelRoot();
        }
        // Zero or negative thread counts fall back to 4.
        if (Threads <= 0)
        {
            Threads = 4;
        }
        if (string.IsNullOrWhiteSpace(InjectMode))
        {
            InjectMode = "inprocess";
        }
        if (string.IsNullOrWhiteSpace(RecordingHotkey))
        {
            RecordingHotkey = "Ctrl+Space";
        }
        if (string.IsNullOrWhiteSpace(NoteHotkey))
        {
            NoteHotkey = "Ctrl+Alt+T";
        }
        if (string.IsNullOrWhiteSpace(TeachLastCorrectionHotkey))
        {
            TeachLastCorrectionHotkey = "Ctrl+Alt+L";
        }
        if (string.IsNullOrWhiteSpace(SpeakHotkey))
        {
            SpeakHotkey = "Ctrl+Alt+S";
        }
        if (string.IsNullOrWhiteSpace(UndoHotkey))
        {
            UndoHotkey = "Ctrl+Shift+U";
        }
        if (string.IsNullOrWhiteSpace(StatusCorner))
        {
            StatusCorner = "BottomRight";
        }
        KannadaVoice = NormaliseVoice(KannadaVoice, "female");
        HindiVoice = NormaliseVoice(HindiVoice, "male");

        // Removes a KannadaVoiceGender key if it arrived among the unknown keys, so it is not
        // written back to the file.
        ExtensionData?.Remove("KannadaVoiceGender");
    }
}
