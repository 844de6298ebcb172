using System.Diagnostics;
using System.IO;
using System.Text;
using Whisper.net;

namespace SottoVox;

/// <summary>
/// The on-device speech-to-text front end: hotkey → record (elsewhere) → transcribe →
/// (caller) paste. On construction it loads exactly one engine for the configured language —
/// the Indic ear for an Indic language, otherwise the English Whisper model — once, and reuses
/// it for every dictation. A failed load leaves <see cref="IsReady"/> false and records the
/// reason in <see cref="LoadError"/>; <see cref="TranscribeAsync"/> then throws with that reason
/// so the caller can show it. Engine selection is the pure <see cref="SelectDecodeRoute"/>: an
/// Indic language never enters the Whisper decode path.
///
/// When VAD gating is enabled, each transcription is passed through the <see cref="VadGate"/>,
/// which drops clauses without speech before decoding.
/// </summary>
public sealed class SpeechService : IDictationEngine, IDisposable {
    /// <summary>P0-2: the GUARD log line the Indic route emits.</summary>
    public const string IndicGuardLogLine = "GUARD: Indic language routed to the Indic ear; whisper is transcribe-only for English";

    // ── Engine switch (language change) ─────────────────────────────────

    /// <summary>Refusal given when an engine swap is asked for while a transcription is running.</summary>
    public const string BusyRefusalMessage =
        "Cannot switch the dictation engine while a dictation is being transcribed - wait for it to finish, then try again.";

    /// <summary>Refusal given when a Whisper model switch is asked for while an Indic language is active.</summary>
    public const string AccuracyNeedsEnglishMessage =
        "Accuracy applies to English dictation. Switch the dictation language to English first.";

    private readonly Config _config;
    private readonly object _switchSync = new();
    /// <summary>
    /// The Whisper decode machinery for English dictation. Null when dictation is on an Indic ear.
    /// </summary>
    private WhisperFactory? _factory;
    private WhisperProcessor? _processor;
    private IndicDictationEngine? _indic;
    private VadGate? _vadGate;
    private int _activeTranscriptions;
    private int _vocabularyReloadPending;

    public SpeechService(Config config) {
        _config = config;
        InitializeEngineOnce();
        InitializeVadOnce();
    }

    /// <summary>
    /// All engine-routing logic in one function, so the guarantee ("Indic ear →
    /// Indic decode path — Whisper is never used for Indic dictation") is unit-testable.
    /// P0-2 ONE EAR: the language is a switchable SETTING, not a TRANSLATE toggle — an Indic
    /// language pins the transcribe-only Indic ear; every other code (incl. explicit "en")
    /// selects the English Whisper engine.
    /// </summary>
    public static DecodeRoute SelectDecodeRoute(string language, bool logGuard = true) {
        string lang = Config.NormaliseLanguage(language);
        if (Config.IsIndicLanguage(lang)) {
            if (logGuard) Log.Info(IndicGuardLogLine);
            return new(DecodeEar.IndicEar, lang, "two-stage-indic-ear");
        }
        return new(DecodeEar.WhisperTranscribeOnly, "en", "transcribe");
    }

    public string? LoadError { get; private set; }

    public bool IsReady => _indic != null || _processor != null;
    public bool IsIndicActive => _indic != null;
    public VadGate? VadGate => _vadGate;

    /// <summary>Human-readable name of the engine in force (Whisper model filename or the ear's own name).</summary>
    public string EngineName => _indic == null
        ? "whisper " + Path.GetFileName(ModelFilePath)
        : _indic.EngineName;

    /// <summary>True while a recognition pass is actually executing. Engine swaps are refused while it is.</summary>
    public bool IsTranscribing => Volatile.Read(ref _activeTranscriptions) > 0;

    /// <summary>Active dictation language code.</summary>
    public string Language { get; private set; } = "en";
    /// <summary>Path of the loaded model file.</summary>
    public string ModelFilePath { get; private set; } = string.Empty;
    /// <summary>ms the loaded model took to load.</summary>
    public long ModelLoadMs { get; private set; }

    // ── Engine init (load once, keep warm) ──────────────────────────────

    private void InitializeVadOnce() {
        string path = _config.VadModelPath;
        // A missing or unloadable VAD model only disables gating. Dictation goes ahead ungated and
        // never fails over it.
        if (!File.Exists(path)) {
            Log.Warn($"VAD model not found at {path}; VAD gate will be bypassed.");
            return;
        }
        var sw = Stopwatch.StartNew();
        try {
            _vadGate = new VadGate(path);
            sw.Stop();
            Log.Info($"VAD model loaded from {path} in {sw.ElapsedMilliseconds} ms (VadGate={_config.VadGate}, VadMode={_config.VadMode}).");
        } catch (Exception ex) {
            sw.Stop();
            Log.Warn($"VAD model could not be loaded from {path}; VAD gate bypassed: {ex.Message}");
            _vadGate = null;
        }
    }

    private void InitializeEngineOnce() {
        Language = Config.NormaliseLanguage(_config.Language);
        // The language is normalised before routing, so an alias of an Indic code takes the same
        // route as the code itself.
        DecodeRoute route = SelectDecodeRoute(Language); // P0-2: one route, decided by language alone
        if (route.UseIndicEar) {
            // At startup a failed load leaves no engine at all. IsReady stays false and
            // TranscribeAsync throws with LoadError.
            if (!TryBuildIndic(route.Language, out var indic, out string? indicError, out long indicMs)) {
                LoadError = indicError;
                LogActiveEar();
                return;
            }
            _indic = indic;
            ModelFilePath = _config.IndicModelFile(route.Language);
            ModelLoadMs = indicMs;
            LoadError = null;
            LogActiveEar();
            return;
        }

        string accuratePath = _config.AccuracyModelPath();
        if (!TryBuildProcessor(accuratePath, out var f, out var p, out string? error, out long ms)) {
            LoadError = error;
            LogActiveEar();
            return;
        }
        _factory = f;
        _processor = p;
        ModelFilePath = accuratePath;
        ModelLoadMs = ms;
        LoadError = null;
        LogActiveEar();
    }

    private static string EarShortName(IndicDictationEngine? indic, string language) {
        return indic is null ? "whisper" : "IndicConformer " + language.ToUpperInvariant();
    }

    private static string ModelFileName(string modelPath) {
        return !string.IsNullOrWhiteSpace(modelPath) ? Path.GetFileName(modelPath) : "none";
    }

    /// <summary>
    /// P0-2 ONE EAR: logs the ear in force. The WARN is a regression tripwire — if language is
    /// en yet the Indic transcribe-only ear is active, dictated English comes out as Indic script.
    /// </summary>
    private void LogActiveEar() {
        bool indicActive = _indic != null;
        string ear = IsReady ? EarShortName(_indic, Language) : "none";
        string model = ModelFileName(ModelFilePath);
        Log.Info($"EAR: {ear} | model={model} | language={Language} | indic={(indicActive ? "true" : "false")}");
        if (indicActive && string.Equals(Language, "en", StringComparison.OrdinalIgnoreCase))
            Log.Warn("EAR: language=en but the Indic ear is active - this will produce Indic script");
    }

    private bool TryBuildIndic(string language, out IndicDictationEngine? engine, out string? error, out long loadMs) {
        engine = null;
        error = null;
        loadMs = 0;
        if (!_config.HasIndicModel(language)) {
            error = _config.MissingIndicModelMessageFor(language);
            Log.Error(error);
            return false;
        }

        string dir = _config.IndicModelFile(language);
        string vocab = _config.IndicVocabFile(language);
        var sw = Stopwatch.StartNew();
        try {
            var indic = new IndicDictationEngine(language, dir, vocab);
            sw.Stop();
            loadMs = sw.ElapsedMilliseconds;
            engine = indic;
            Log.Info($"Ear model loaded for {Config.LanguageName(language)} from {dir} in {loadMs} ms " +
                     $"({indic.Describe()}).");
            return true;
        } catch (Exception ex) {
            sw.Stop();
            error = $"{Config.LanguageName(language)} dictation could not load its ear model at {dir}: {ex.Message}";
            Log.Error("Failed to load the Indic ear at " + dir, ex);
            return false;
        }
    }

    private bool TryBuildProcessor(string modelPath, out WhisperFactory? factory,
        out WhisperProcessor? processor, out string? error, out long loadMs) {
        factory = null; processor = null; error = null; loadMs = 0;

        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath)) {
            error = "model not found: " + modelPath;
            Log.Error(error);
            return false;
        }

        WhisperFactory? f = null;
        var sw = Stopwatch.StartNew();
        try {
            f = WhisperFactory.FromPath(modelPath);
            // Language is pinned to English. This processor is built only for the Whisper route,
            // and Indic languages never reach it.
            var builder = f.CreateBuilder()
                .WithLanguage("en")
                .WithThreads(_config.Threads > 0 ? _config.Threads : 4)
                .WithGreedySamplingStrategy();
            // P1 accuracy bias: condition the decoder on the vocabulary file, which includes
            // any learned mishearing replacements. Read per load, so a learned correction
            // reaches the decoder on the next model reload / app start.
            string? vocabPrompt = LoadVocabularyPrompt();
            if (!string.IsNullOrWhiteSpace(vocabPrompt))
                builder = builder.WithPrompt(vocabPrompt);
            WhisperProcessor p = builder.Build();
            sw.Stop();
            factory = f;
            processor = p;
            loadMs = sw.ElapsedMilliseconds;
            Log.Info($"Whisper model loaded from {modelPath} in {loadMs} ms " +
                     $"({(vocabPrompt == null ? "no vocabulary bias" : $"vocabulary bias: {vocabPrompt.Length} chars")}).");
            return true;
        } catch (Exception e) {
            sw.Stop();
            error = "model load failed: " + e.Message;
            Log.Error("Failed to load Whisper model at " + modelPath, e);
            // Only the factory can be live here. The processor out parameter is assigned only
            // after Build succeeds, and nothing after that point throws before return.
            try { processor?.Dispose(); } catch { }
            try { f?.Dispose(); } catch { }
            return false;
        }
    }

    // ── Model switching (runtime accuracy change, revert support) ───────

    /// <summary>
    /// Swap to a different Whisper model file: load the new processor first, and only once it
    /// has loaded successfully replace the old processor and factory and dispose them. A failed
    /// load leaves the current, working engine untouched (P1 model revert). Serialised with
    /// transcriptions. Unlike the language swap, this is blocked outright while the Indic
    /// ear is active — there is no Whisper processor to swap.
    /// </summary>
    public Task<ModelSwitchResult> SwitchModelAsync(string modelPath) {
        return Task.Run(() => SwitchModel(modelPath));
    }

    private ModelSwitchResult SwitchModel(string modelPath) {
        string path = modelPath ?? string.Empty;

        // Accuracy is an ENGLISH-dictation setting with no meaning in the active Indic ear.
        // Refuse with a language-switch hint instead of silently loading an English model that
        // would be unreachable behind the Indic routing — same contract as the busy refusal below.
        if (_indic != null) {
            Log.Warn("Model switch refused: " + AccuracyNeedsEnglishMessage);
            return ModelSwitchResult.Refused(path, AccuracyNeedsEnglishMessage);
        }

        // This unlocked check lets a busy engine refuse quickly. The check is repeated under the
        // lock because a transcription can start between the two.
        if (IsTranscribing) {
            Log.Warn("Model switch refused: " + BusyRefusalMessage);
            return ModelSwitchResult.Refused(path, BusyRefusalMessage);
        }

        lock (_switchSync) {
            if (IsTranscribing) {
                Log.Warn("Model switch refused: " + BusyRefusalMessage);
                return ModelSwitchResult.Refused(path, BusyRefusalMessage);
            }

            if (string.IsNullOrWhiteSpace(path)) {
                Log.Warn("No model was named, so accuracy was left as it was.");
                return ModelSwitchResult.Refused(path, "No model was named, so accuracy was left as it was.");
            }

            // The paths are compared in full form and case-insensitively, so "model.bin" and its
            // absolute path count as the same file and do not trigger a needless reload.
            if (string.Equals(SafeFullPath(path), SafeFullPath(ModelFilePath), StringComparison.OrdinalIgnoreCase)) {
                Log.Info($"Model switch is a no-op: {path} is already loaded.");
                return ModelSwitchResult.Success(path, false, 0);
            }

            if (!File.Exists(path)) {
                // If the missing file is the configured accurate model, the user gets its setup
                // message rather than a bare "not found".
                string message = string.Equals(SafeFullPath(path), SafeFullPath(_config.ResolveAccurateModelPath()), StringComparison.OrdinalIgnoreCase)
                    ? _config.MissingAccurateModelMessage
                    : $"Model not found: {path}. Nothing was changed.";
                Log.Warn("Model switch refused: " + message);
                return ModelSwitchResult.Refused(path, message);
            }

            if (!TryBuildProcessor(path, out var newFactory, out var newProcessor, out string? error, out long loadMs)) {
                string refusal = error + " The previous model is still in use.";
                Log.Warn("Model switch failed; the previous model is untouched. " + refusal);
                return ModelSwitchResult.Refused(path, refusal);
            }

            // Old references are kept until the new ones are published, so the engine in force is
            // never null partway through. They are disposed only after the swap, which keeps the
            // rule that a failed load changes nothing.
            var oldFactory = _factory;
            var oldProcessor = _processor;
            _factory = newFactory;
            _processor = newProcessor;
            ModelFilePath = path;
            ModelLoadMs = loadMs;
            LoadError = null;

            try { oldProcessor?.Dispose(); } catch (Exception e) { Log.Warn("old processor dispose failed: " + e.Message); }
            try { oldFactory?.Dispose(); } catch (Exception e) { Log.Warn("old factory dispose failed: " + e.Message); }

            Log.Info($"Dictation model switched to {path} (loaded in {loadMs} ms; the previous model was released).");
            LogActiveEar();
            return ModelSwitchResult.Success(path, true, loadMs);
        }
    }

    private static string SafeFullPath(string path) {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        // If GetFullPath throws on malformed input, the trimmed text is returned so that the
        // comparison still works instead of failing the switch.
        try { return Path.GetFullPath(path); } catch { return path.Trim(); }
    }

    // ── Language switching (live engine change, single active engine) ───

    /// <summary>
    /// Switch the dictation language live, keeping exactly ONE engine resident. An Indic
    /// language requires its ear model already on disk (Config.HasIndicModel) — a missing
    /// model refuses with the setup hint and the engine in force is left fully usable.
    /// Switching away from Indic loads the accuracy Whisper processor and releases the ear
    /// only after the new engine is live; a failed load leaves the current engine untouched
    /// (same contract as <see cref="SwitchModelAsync"/>). Serialised with transcriptions.
    /// </summary>
    public Task<LanguageSwitchResult> SwitchLanguageAsync(string code) {
        return Task.Run(() => SwitchLanguage(code));
    }

    private LanguageSwitchResult SwitchLanguage(string code) {
        string lang = Config.NormaliseLanguage(code);

        if (IsTranscribing) {
            Log.Warn("Language switch refused: " + BusyRefusalMessage);
            return LanguageSwitchResult.Refused(lang, BusyRefusalMessage);
        }

        lock (_switchSync) {
            if (IsTranscribing) {
                Log.Warn("Language switch refused: " + BusyRefusalMessage);
                return LanguageSwitchResult.Refused(lang, BusyRefusalMessage);
            }

            // The comparison is ordinal because both sides have already been through
            // NormaliseLanguage.
            if (string.Equals(lang, Language, StringComparison.Ordinal)) {
                Log.Info($"Dictation language switch is a no-op: {Config.LanguageName(lang)} is already in use.");
                return LanguageSwitchResult.Success(lang, false, 0);
            }

            DecodeRoute route = SelectDecodeRoute(lang); // P0-2: language alone picks the ear

            if (route.UseIndicEar) {
                if (!TryBuildIndic(route.Language, out var newIndic, out string? error, out long loadMs)) {
                    string refusal = error + " Nothing has changed.";
                    Log.Warn("Language switch failed; the previous language is untouched. " + refusal);
                    return LanguageSwitchResult.Refused(lang, refusal);
                }
                // The new ear is already loaded at this point. Whisper and any previous ear are
                // released only afterwards, so exactly one engine is live once the swap completes.
                var oldIndic = _indic;
                var oldFactory = _factory;
                var oldProcessor = _processor;
                _factory = null;
                _processor = null;
                _indic = newIndic;
                Language = route.Language;
                ModelFilePath = _config.IndicModelFile(route.Language);
                ModelLoadMs = loadMs;
                LoadError = null;
                try { oldProcessor?.Dispose(); } catch (Exception e) { Log.Warn("old processor dispose failed: " + e.Message); }
                try { oldFactory?.Dispose(); } catch (Exception e) { Log.Warn("old factory dispose failed: " + e.Message); }
                try { oldIndic?.Dispose(); } catch (Exception e) { Log.Warn("old ear dispose failed: " + e.Message); }
                Log.Info($"Dictation language switched to {Config.LanguageName(route.Language)} " +
                         $"({newIndic!.EngineName}, loaded in {loadMs} ms; whisper was released).");
                LogActiveEar();
                return LanguageSwitchResult.Success(route.Language, true, loadMs);
            }

            string accuratePath = _config.AccuracyModelPath();
            if (!TryBuildProcessor(accuratePath, out var newFactory, out var newProcessor, out string? whisperError, out long whisperMs)) {
                string refusal = whisperError + " Nothing has changed.";
                Log.Warn("Language switch failed; the previous language is untouched. " + refusal);
                return LanguageSwitchResult.Refused(lang, refusal);
            }
            // On the English route the order is the same: the Whisper processor is built first,
            // then the ear is released.
            var oldIndicEngine = _indic;
            _indic = null;
            _factory = newFactory;
            _processor = newProcessor;
            Language = lang;
            ModelFilePath = accuratePath;
            ModelLoadMs = whisperMs;
            LoadError = null;
            try { oldIndicEngine?.Dispose(); } catch (Exception e) { Log.Warn("old ear dispose failed: " + e.Message); }
            Log.Info($"Dictation language switched to {Config.LanguageName(lang)} " +
                     $"({EngineName}, loaded in {whisperMs} ms; the ear was released).");
            LogActiveEar();
            return LanguageSwitchResult.Success(lang, true, whisperMs);
        }
    }

    // ── Transcription (the delivery-mechanism seam) ─────────────────────

    /// <summary>
    /// Transcribe one complete 16 kHz mono PCM WAV, returning the finished text.
    /// Serialised with engine swaps. VAD clause gating, when enabled, is applied
    /// here at the single decode seam so every caller is gated identically.
    /// Throws InvalidOperationException when no model is loaded or the clip is
    /// too short to be speech.
    /// </summary>
    public Task<string> TranscribeAsync(Stream wavStream, CancellationToken cancellationToken = default) {
        // Callers that already gated the audio themselves pass alreadyVadGated: true
        // so the seam doesn't gate twice.
        return TranscribeAsync(wavStream, alreadyVadGated: false, cancellationToken);
    }

    /// <param name="alreadyVadGated">
    /// true when the caller has ALREADY applied clause gating to the audio. The seam then
    /// skips its own gate, so the audio is not gated twice.
    /// </param>
    public async Task<string> TranscribeAsync(Stream wavStream, bool alreadyVadGated,
        CancellationToken cancellationToken = default) {
        if (wavStream.CanSeek) wavStream.Position = 0;
        // 8044 bytes is a 44-byte canonical WAV header plus 8000 bytes of PCM, which at 16 kHz
        // mono 16-bit is 4000 samples, or 250 ms of audio. A non-seekable stream skips this check
        // and goes straight to decoding.
        if (wavStream.CanSeek && wavStream.Length < 8044) {
            throw new InvalidOperationException($"audio too short to transcribe ({wavStream.Length} bytes; need at least {8044})");
        }

        // VAD clause gating: clauses without speech are dropped before decoding.
        Stream decodeStream = wavStream;
        MemoryStream? gatedStream = null;
        if (!alreadyVadGated
            && _config.IsVadGateEnabled
            && _vadGate != null
            && VadGate.TryExtractPcm16kMono(wavStream, out byte[] rawPcm)) {
            VadGateResult gated = _vadGate.GatePcm(rawPcm);
            // A clause with no detected speech returns empty text without decoding and without
            // touching the engine.
            if (gated.Dropped) {
                Log.Info($"VAD: dropped clause, {gated.SpeechMs} ms of speech");
                return string.Empty;
            }
            Log.Info($"VAD (clause): kept {gated.KeptMs} ms ({gated.SpeechMs} ms speech) of {gated.TotalMs} ms in {gated.ElapsedMs:F1} ms.");
            gatedStream = VadGate.BuildWavStream(gated.GatedPcm);
            decodeStream = gatedStream;
        }

        // No await inside the lock scope — MoveNextAsync / DisposeAsync run after it exits.
        IndicDictationEngine? indic;
        WhisperProcessor? processor;
        string language;
        string modelName;
        // The counter is raised under the same lock the swaps hold, so a swap that has passed its
        // own IsTranscribing check inside the lock cannot interleave with this capture. Either the
        // swap finishes first and this pass sees the new engine, or this pass is counted first and
        // the swap refuses.
        lock (_switchSync) {
            Interlocked.Increment(ref _activeTranscriptions);
            // The engine references are copied into locals so that a swap finishing after the lock
            // is released cannot replace them mid-decode. Swaps refuse while the counter is above
            // zero, so the captured engine is not disposed while it is in use.
            indic = _indic;
            processor = _processor;
            language = Language;
            modelName = ModelFileName(ModelFilePath);
        }

        try {
            // P0-2 ONE EAR: the route is decided by the language captured under the lock.
            DecodeRoute route = SelectDecodeRoute(language);
            string earName = EarShortName(indic, language);
            // This repeats the tripwire from LogActiveEar for each pass. It also checks the
            // configured language, in case the live language and the setting disagree.
            if (indic != null &&
                (string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(Config.NormaliseLanguage(_config.Language), "en", StringComparison.OrdinalIgnoreCase))) {
                Log.Warn("EAR: language=en but the Indic ear is active - this will produce Indic script");
            }
            var swDecode = Stopwatch.StartNew();
            string text;
            if (route.UseIndicEar) {
                // The Indic route with no ear can only come from a failed startup load. LoadError
                // carries its reason.
                if (indic == null)
                    throw new InvalidOperationException(LoadError ?? _config.MissingIndicModelMessageFor(route.Language));
                text = (await indic.TranscribeAsync(decodeStream, cancellationToken).ConfigureAwait(false)).Trim();
            } else {
                if (processor == null) throw new InvalidOperationException(LoadError ?? $"model not found: {_config.WhisperModelPath}");
                var phrases = new StringBuilder();
                await foreach (SegmentData segment in processor.ProcessAsync(decodeStream, cancellationToken)) {
                    phrases.Append(segment.Text);
                }
                text = phrases.ToString().Trim();
            }
            swDecode.Stop();
            Log.Info($"EAR: decoded {text.Length} chars in {swDecode.ElapsedMilliseconds} ms with {earName}/{modelName} (path={route.Task})");
            return text;
        } finally {
            gatedStream?.Dispose();
            Interlocked.Decrement(ref _activeTranscriptions);
            // The deferred vocabulary rebuild runs only once no other pass is counted. With
            // overlapping dictations, only the last one to finish triggers it. The rebuild then
            // runs synchronously on this caller before the task completes.
            if (Volatile.Read(ref _vocabularyReloadPending) != 0 && !IsTranscribing)
                ReloadVocabulary("a correction learned during the last dictation");
        }
    }

    // ── P0-3: live vocabulary reload ───────────────────────────────────

    /// <summary>
    /// P0-3 live vocabulary take-on: after a correction is learned, the next dictation must pick
    /// the new term up WITHOUT an app restart — and without requiring the user to first switch
    /// to another engine. Whisper's decoder prompt is fixed at processor build
    /// (LoadVocabularyPrompt reads the vocabulary file only there), so this rebuilds that
    /// processor in place and swaps it: load FIRST (a failed load keeps the current
    /// engine untouched — same contract as SwitchModel/SwitchLanguage), then swap and release the
    /// old one. Serialised with engine swaps under _switchSync; if a transcription is running the
    /// rebuild is DEFERRED to the moment it finishes rather than refused.
    /// </summary>
    public Task<bool> ReloadVocabularyAsync() {
        return Task.Run(() => ReloadVocabulary("a learned correction"));
    }

    private bool ReloadVocabulary(string why) {
        // The flag is cleared here. Otherwise the post-transcription hook would retry on every
        // Indic dictation and the Indic ear would keep skipping.
        if (_indic != null) { // the Indic ear has no decoder prompt
            Volatile.Write(ref _vocabularyReloadPending, 0);
            Log.Info("Vocabulary reload skipped: the ear in force has no decoder prompt; the term is saved for English dictation.");
            return false;
        }
        if (IsTranscribing) { // deferred, not refused: the post-transcription hook in
            Volatile.Write(ref _vocabularyReloadPending, 1);                       // TranscribeAsync reloads once the engine is free
            Log.Info($"Vocabulary reload deferred ({why}): a transcription is running. It is applied as soon as the last one finishes.");
            return false;
        }

        lock (_switchSync) {
            if (IsTranscribing || _factory == null || _processor == null || string.IsNullOrWhiteSpace(ModelFilePath)) {
                // The flag stays set only while a transcription is running. A missing processor or
                // model path means there is nothing to rebuild, so no retry is queued.
                Volatile.Write(ref _vocabularyReloadPending, IsTranscribing ? 1 : 0);
                return false;
            }

            if (!TryBuildProcessor(ModelFilePath, out var newFactory, out var newProcessor, out string? error, out long loadMs)) {
                Volatile.Write(ref _vocabularyReloadPending, 0); // flag cleared: retrying each dictation would just re-fail the same load
                Log.Warn("Vocabulary reload failed (" + why + "); the previous prompt is still in force. " + error);
                return false;
            }

            var oldProcessor = _processor;
            var oldFactory = _factory;
            _factory = newFactory;
            _processor = newProcessor;
            Volatile.Write(ref _vocabularyReloadPending, 0);
            try { oldProcessor.Dispose(); } catch (Exception e) { Log.Warn("old processor dispose failed: " + e.Message); }
            try { oldFactory.Dispose(); } catch (Exception e) { Log.Warn("old factory dispose failed: " + e.Message); }

            // The prompt length is read from the file again just for the log line. If the file
            // changed since the build, this count may not match the prompt now in the decoder.
            int promptChars = LoadVocabularyPrompt()?.Length ?? 0;
            Log.Info($"Vocabulary reloaded ({why}): decoder prompt now {promptChars} chars, rebuilt in {loadMs} ms; " +
                     "the next dictation uses it.");
            return true;
        }
    }

    // ── Professional vocabulary inference bias (P1 accuracy) ────────────

    /// <summary>
    /// The decoder prompt injected at model build. It biases decoding toward the terms in the
    /// configured vocabulary file (blank lines and # comments skipped), so a correction saved
    /// there survives a model reload. Budgeted to 220 characters; null when there is nothing
    /// to bias (unreadable file included — vocabulary must never gate dictation).
    /// </summary>
    private string? LoadVocabularyPrompt() {
        try {
            string path = _config.VocabularyFile;
            // A relative path resolves against the application folder, not the working directory.
            if (!Path.IsPathRooted(path)) path = Path.Combine(AppContext.BaseDirectory, path);
            if (!File.Exists(path)) return null;
            string[] raw = File.ReadAllLines(path);
            var terms = new List<string>();
            foreach (string line in raw) {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                terms.Add(trimmed);
            }
            if (terms.Count == 0) return null;

            // Each kept term costs its own length plus 2 for the ", " separator. The prefix
            // sentence is not counted. Terms are kept in file order until the next one would pass
            // the budget. For example, terms of 100, 100 and 30 characters keep the first two
            // (204) and drop the third (236 > 220).
            const int budget = 220; // ~55-token ceiling, chars
            var kept = new List<string>();
            int used = 0;
            foreach (string t in terms) {
                // The loop breaks rather than skipping, so a long term stops all later terms even
                // if a shorter one would still fit.
                if (used + t.Length + 2 > budget) break;
                kept.Add(t);
                used += t.Length + 2;
            }
            return "Terms used in this dictation: " + string.Join(", ", kept) + ".";
        } catch (Exception e) {
            Log.Warn("vocabulary could not be read: " + e.Message);
            return null;
        }
    }

    public void Dispose() {
        // Disposal takes the switch lock so that it cannot interleave with a swap or with a
        // transcription capturing engine references.
        lock (_switchSync) {
            _processor?.Dispose();
            _processor = null;
            _factory?.Dispose();
            _factory = null;
            try {
                _indic?.Dispose();
            } catch (Exception e) {
                Log.Warn("ear dispose failed: " + e.Message);
            }
            _indic = null;
            try {
                _vadGate?.Dispose();
            } catch (Exception e) {
                Log.Warn("VAD dispose failed: " + e.Message);
            }
            _vadGate = null;
        }
    }
}
