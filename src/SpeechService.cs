using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;

namespace SottoVox
{
    // Dictation speech service. Its ears share one contract (IDictationEngine):
    //
    //   * WHISPER - whisper models through Whisper.net, prompt-biased with
    //     vocab.txt, for English dictation.
    //     GUARD: whisper NEVER decodes Indic - it is transcribe-only for English.
    //
    //   * PARAKEET - the English fast ear, used when the configuration wants it.
    //
    //   * INDIC - the IndicConformer ear, used for every Indic language.
    public sealed class SpeechService : IDictationEngine, IDisposable
    {
        public const string IndicGuardLogLine =
            "GUARD: Indic language routed to the Indic ear; whisper is transcribe-only for English";

        public const string BusyRefusalMessage =
            "Cannot switch the dictation engine while a dictation is being transcribed - wait for it to finish, then try again.";

        public const string AccuracyNeedsEnglishMessage =
            "Accuracy applies to English dictation. Switch the dictation language to English first.";

        private readonly Config _config;
        /// <summary>
        /// One lock covers every change to the engine handles, the transcription snapshot and
        /// Dispose.
        /// </summary>
        private readonly object _switchSync = new();

        private WhisperFactory? _factory;
        private WhisperProcessor? _processor;
        private IndicDictationEngine? _indic; // the Indic ear (set while an Indic language is active)
        private ParakeetEar? _parakeet; // the Parakeet-CTC EN ear (the default EN fast ear)
        private VadGate? _vadGate;
        /// <summary>
        /// Number of transcriptions between their snapshot and their finally. It is changed only
        /// through Interlocked.
        /// </summary>
        private int _activeTranscriptions;
        /// <summary>
        /// 1 while a vocabulary reload waits for running transcriptions to finish, otherwise 0.
        /// </summary>
        private int _vocabularyReloadPending;

        /// <summary>
        /// Any code that is not Indic, including an unknown one, routes to whisper with the
        /// language forced to "en".
        /// </summary>
        public static DecodeRoute SelectDecodeRoute(string? language, bool logGuard = true)
        {
            string normalized = Config.NormaliseLanguage(language);
            if (Config.IsIndicLanguage(normalized))
            {
                if (logGuard)
                    Log.Info(IndicGuardLogLine);
                return new DecodeRoute(DecodeEar.IndicEar, normalized, "two-stage-indic-ear");
            }
            return new DecodeRoute(DecodeEar.WhisperTranscribeOnly, "en", "transcribe");
        }

        public string? LoadError { get; private set; }
        /// <summary>
        /// True when any one ear loaded. A failed startup load leaves all three null.
        /// </summary>
        public bool IsReady => _indic != null || _processor != null || _parakeet != null;

        // True while the Indic ear is the one in use (an Indic language active).
        public bool IsIndicActive => _indic != null;

        // The speech gate (see VadGate). Owned by the service: loaded once at
        // startup, survives every engine and language switch, disposed on Dispose.
        public VadGate? VadGate => _vadGate;
        public string EngineName =>
            _indic != null ? _indic.EngineName
            : _parakeet != null && _config.WantsParakeet ? "parakeet"
            : "whisper " + Path.GetFileName(ModelFilePath);
        /// <summary>
        /// This is read without the lock for the cheap early checks. The checks that decide are
        /// repeated under _switchSync.
        /// </summary>
        public bool IsTranscribing => Volatile.Read(ref _activeTranscriptions) > 0;
        public long ModelLoadMs { get; private set; }
        public string Language { get; private set; } = "en";
        public string ModelFilePath { get; private set; } = string.Empty;

        public SpeechService(Config config)
        {
            _config = config;
            InitializeEngineOnce();
            InitializeVadOnce();
        }

        // Runs once per process, in the constructor: the speech gate is shared
        // by every ear and survives every engine/language switch, so switching
        // a model later must never construct (or leak) a VAD session.
        private void InitializeVadOnce()
        {
            string path = _config.VadModelPath;
            // A missing VAD model is not an error: dictation runs ungated.
            if (!File.Exists(path))
            {
                Log.Warn($"VAD model not found at {path}; VAD gate will be bypassed.");
                return;
            }
            var stopwatch = Stopwatch.StartNew();
            try
            {
                _vadGate = new VadGate(path);
                stopwatch.Stop();
                Log.Info($"VAD model loaded from {path} in {stopwatch.ElapsedMilliseconds} ms " +
                         $"(VadGate={_config.VadGate}, VadMode={_config.VadMode}).");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Log.Warn($"VAD model could not be loaded from {path}; VAD gate bypassed: {ex.Message}");
                // A load failure leaves the gate null, and every later check treats null as
                // bypass.
                _vadGate = null;
            }
        }

        // Loads the engine selected by the configured dictation language, once.
        // Indic languages load their Indic ear. English loads the Parakeet ear
        // when it is wanted and usable, otherwise the whisper model of the
        // current accuracy mode. A failed load leaves LoadError set.
        private void InitializeEngineOnce()
        {
            // This writes back to the shared Config, so later reads of AccuracyMode and
            // AccuracyModelPath see "fast" for the rest of the process.
            if (_config.IsAccurateMode && !_config.HasAccurateModel)
            {
                Log.Warn("Accuracy mode was Accurate but the accurate model is not installed; using Fast.");
                _config.AccuracyMode = "fast";
            }

            Language = Config.NormaliseLanguage(_config.Language);
            DecodeRoute route = SelectDecodeRoute(Language);

            if (route.UseIndicEar)
            {
                // On failure no ear is set, IsReady stays false, and the load message is kept in
                // LoadError.
                if (!TryBuildIndic(route.Language, out IndicDictationEngine? indic, out string? error, out long loadMs))
                {
                    LoadError = error;
                    LogActiveEar();
                    return;
                }
                _indic = indic;
                ModelFilePath = _config.IndicModelFile(route.Language);
                ModelLoadMs = loadMs;
                LoadError = null;
                LogActiveEar();
                return;
            }

            // Parakeet is tried only for English and only here. If it fails, the whisper model
            // below is loaded instead.
            if (_config.WantsParakeet)
            {
                if (TryBuildParakeet(out ParakeetEar? ear, out string? error, out long loadMs))
                {
                    _parakeet = ear;
                    ModelFilePath = Path.Combine(_config.ParakeetModelDirectory, "model.onnx");
                    ModelLoadMs = loadMs;
                    LoadError = null;
                    LogActiveEar();
                    return;
                }
                Log.Warn("Parakeet ear requested but not usable; Fast falls back to whisper: " + error);
            }

            string modelPath = _config.AccuracyModelPath();
            if (!TryBuildProcessor(modelPath, out WhisperFactory? factory, out WhisperProcessor? processor, out string? err, out long ms))
            {
                LoadError = err;
                LogActiveEar();
                return;
            }

            _factory = factory;
            _processor = processor;
            ModelFilePath = modelPath;
            ModelLoadMs = ms;
            LoadError = null;
            LogActiveEar();
        }

        // Short name of the ear for the EAR log lines.
        private static string EarShortName(IndicDictationEngine? indic, string language)
        {
            if (indic == null)
                return "whisper";
            return "IndicConformer " + language.ToUpperInvariant();
        }

        private static string ModelFileName(string? modelPath)
        {
            return string.IsNullOrWhiteSpace(modelPath) ? "none" : Path.GetFileName(modelPath);
        }

        private void LogActiveEar()
        {
            bool indic = _indic != null;
            bool parakeet = _parakeet != null;
            // Parakeet is named only where TranscribeAsync would use it, because EarShortName only
            // tells Indic from whisper.
            string earName = !IsReady ? "none" : parakeet && !indic && _config.WantsParakeet ? "parakeet" : EarShortName(_indic, Language);
            string model = ModelFileName(ModelFilePath);
            Log.Info($"EAR: {earName} | model={model} | language={Language} | indic={(indic ? "true" : "false")}"
                + (parakeet ? " | fastEar=parakeet" : ""));
            if (indic && string.Equals(Language, "en", StringComparison.OrdinalIgnoreCase))
                Log.Warn("EAR: language=en but the Indic ear is active - this will produce Indic script");
        }

        private bool TryBuildIndic(string language, out IndicDictationEngine? engine, out string? error, out long loadMs)
        {
            engine = null;
            error = null;
            loadMs = 0;

            if (!_config.HasIndicModel(language))
            {
                error = _config.MissingIndicModelMessageFor(language);
                Log.Error(error);
                return false;
            }

            string modelPath = _config.IndicModelFile(language);
            string vocabPath = _config.IndicVocabFile(language);
            var stopwatch = Stopwatch.StartNew();
            try
            {
                var candidate = new IndicDictationEngine(language, modelPath, vocabPath);
                stopwatch.Stop();
                loadMs = stopwatch.ElapsedMilliseconds;
                engine = candidate;
                Log.Info($"Ear model loaded for {Config.LanguageName(language)} from {modelPath} in {loadMs} ms " +
                    $"({candidate.Describe()}).");
                return true;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                error = $"{Config.LanguageName(language)} dictation could not load its ear model at {modelPath}: {ex.Message}";
                Log.Error("Failed to load the Indic ear at " + modelPath, ex);
                return false;
            }
        }

        private bool TryBuildParakeet(out ParakeetEar? ear, out string? error, out long loadMs)
        {
            ear = null;
            error = null;
            loadMs = 0;
            string dir = _config.ParakeetModelDirectory;
            string modelPath = Path.Combine(dir, "model.onnx");
            string tokensPath = Path.Combine(dir, "tokens.txt");
            var sw = Stopwatch.StartNew();
            try
            {
                var candidate = new ParakeetEar(modelPath, tokensPath, 0);
                sw.Stop();
                loadMs = sw.ElapsedMilliseconds;
                ear = candidate;
                Log.Info($"Parakeet ear loaded from {dir} in {loadMs} ms ({candidate.Describe()}).");
                return true;
            }
            catch (Exception ex)
            {
                sw.Stop();
                error = Path.GetFileName(modelPath) + ": " + ex.Message;
                Log.Error("Parakeet ear failed to load: " + error);
                return false;
            }
        }

        private bool TryBuildProcessor(string modelPath, out WhisperFactory? factory, out WhisperProcessor? processor, out string? error, out long loadMs)
        {
            factory = null;
            processor = null;
            error = null;
            loadMs = 0;

            if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            {
                error = "model not found: " + modelPath;
                Log.Error(error);
                return false;
            }

            WhisperFactory? localFactory = null;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                localFactory = WhisperFactory.FromPath(modelPath);
                var builder = localFactory.CreateBuilder()
                    .WithLanguage("en")
                    .WithThreads(_config.Threads > 0 ? _config.Threads : 4)
                    .WithGreedySamplingStrategy();

                // The vocabulary terms become the decoder's prompt bias.
                string? prompt = LoadVocabularyPrompt();
                // An empty or missing vocabulary builds without a prompt rather than with an empty
                // one.
                if (!string.IsNullOrWhiteSpace(prompt))
                    builder = builder.WithPrompt(prompt);
                processor = builder.Build();
                stopwatch.Stop();
                loadMs = stopwatch.ElapsedMilliseconds;
                // The factory is handed out only on success, so a caller never receives one that
                // the catch has disposed.
                factory = localFactory;
                Log.Info($"Whisper model loaded from {modelPath} in {loadMs} ms " +
                         $"({(prompt == null ? "no vocabulary bias" : $"vocabulary bias: {prompt.Length} chars")}).");
                return true;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                error = "model load failed: " + ex.Message;
                Log.Error("Failed to load Whisper model at " + modelPath, ex);
                // processor is non-null here only if Build returned before a later step threw.
                try { processor?.Dispose(); } catch { }
                try { localFactory?.Dispose(); } catch { }
                return false;
            }
        }

        // Rebuild the whisper decoder around a different dictation model.
        // Accurate and Fast are concrete model files, and every decode reads
        // `_processor`, so the whole swap lives under `_switchSync`: it is the
        // same lock the language switch holds, so the two cannot interleave and
        // every transcription uses one whole model, never half. A new model
        // builds off to the side and only replaces the live one once it loads,
        // so a refusal or a load failure always leaves the running model
        // untouched. The previous factory and processor are disposed only after
        // the new pair is live.
        public Task<ModelSwitchResult> SwitchModelAsync(string modelPath)
        {
            return Task.Run(() => SwitchModel(modelPath));
        }

        private ModelSwitchResult SwitchModel(string modelPath)
        {
            // A null path becomes empty and is refused under the lock with its own message.
            string requested = modelPath ?? string.Empty;

            // Accuracy applies to English dictation only. While an Indic ear is
            // in charge the whisper processor is disposed, and building another
            // whisper model here would silently hand English dictation back to
            // it - the one outcome this build never produces.
            if (_indic != null)
            {
                Log.Warn("Model switch refused: " + AccuracyNeedsEnglishMessage);
                return ModelSwitchResult.Refused(requested, AccuracyNeedsEnglishMessage);
            }

            // Cheap early refusal. The real guarantee - that no dictation is in
            // flight while the processor is replaced - is the check made again
            // inside the lock below.
            if (IsTranscribing)
            {
                Log.Warn("Model switch refused: " + BusyRefusalMessage);
                return ModelSwitchResult.Refused(requested, BusyRefusalMessage);
            }

            lock (_switchSync)
            {
                if (IsTranscribing)
                {
                    Log.Warn("Model switch refused: " + BusyRefusalMessage);
                    return ModelSwitchResult.Refused(requested, BusyRefusalMessage);
                }

                if (string.IsNullOrWhiteSpace(requested))
                {
                    Log.Warn("No model was named, so accuracy was left as it was.");
                    return ModelSwitchResult.Refused(requested, "No model was named, so accuracy was left as it was.");
                }

                // Relative and absolute spellings of one file compare equal, case-insensitively.
                // The no-op reports success with changed false and 0 ms.
                if (string.Equals(SafeFullPath(requested), SafeFullPath(ModelFilePath), StringComparison.OrdinalIgnoreCase))
                {
                    Log.Info($"Model switch is a no-op: {requested} is already loaded.");
                    return ModelSwitchResult.Success(requested, changed: false, 0);
                }

                // Only a request for the accurate model gets its own install message. Any other
                // missing path names the file.
                if (!File.Exists(requested))
                {
                    // Still nothing changed - say which word the user asked for.
                    string detail = string.Equals(
                        SafeFullPath(requested),
                        SafeFullPath(_config.ResolveAccurateModelPath()),
                        StringComparison.OrdinalIgnoreCase)
                            ? _config.MissingAccurateModelMessage
                            : "Model not found: " + requested + ". Nothing was changed.";
                    Log.Warn("Model switch refused: " + detail);
                    return ModelSwitchResult.Refused(requested, detail);
                }

                if (!TryBuildProcessor(requested, out WhisperFactory? newFactory, out WhisperProcessor? newProcessor, out string? loadError, out long loadMs))
                {
                    string detail = loadError + " The previous model is still in use.";
                    Log.Warn("Model switch failed; the previous model is untouched. " + detail);
                    return ModelSwitchResult.Refused(requested, detail);
                }

                // Swap first, then dispose: the old pair is released only once the new one is
                // live. A dispose failure is logged, never thrown, because the switch has already
                // succeeded.
                WhisperProcessor? oldProcessor = _processor;
                WhisperFactory? oldFactory = _factory;
                _factory = newFactory;
                _processor = newProcessor;
                ModelFilePath = requested;
                ModelLoadMs = loadMs;
                LoadError = null;

                try { oldProcessor?.Dispose(); } catch (Exception ex) { Log.Warn("old processor dispose failed: " + ex.Message); }
                try { oldFactory?.Dispose(); } catch (Exception ex) { Log.Warn("old factory dispose failed: " + ex.Message); }

                Log.Info($"Dictation model switched to {requested} " +
                         $"(loaded in {loadMs} ms; the previous model was released).");
                LogActiveEar();
                return ModelSwitchResult.Success(requested, changed: true, loadMs);
            }
        }

        /// <summary>
        /// This falls back to the trimmed input when GetFullPath rejects the path, so a malformed
        /// name compares as text instead of throwing.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;
            try { return Path.GetFullPath(path); }
            catch { return path.Trim(); }
        }

        // Rebuild the decoder for another dictation language, live. This joins
        // the single ear-switch lock, so transcriptions always use one whole
        // engine. English uses the whisper model of the current accuracy mode;
        // Indic languages use the Indic ear for that language.
        public Task<LanguageSwitchResult> SwitchLanguageAsync(string code)
        {
            return Task.Run(() => SwitchLanguage(code));
        }

        private LanguageSwitchResult SwitchLanguage(string code)
        {
            string target = Config.NormaliseLanguage(code);

            // Cheap early refusal (no lock needed): never lose an in-flight
            // dictation's engine. Re-checked under the lock below.
            if (IsTranscribing)
            {
                Log.Warn("Language switch refused: " + BusyRefusalMessage);
                return LanguageSwitchResult.Refused(target, BusyRefusalMessage);
            }

            lock (_switchSync)
            {
                if (IsTranscribing)
                {
                    Log.Warn("Language switch refused: " + BusyRefusalMessage);
                    return LanguageSwitchResult.Refused(target, BusyRefusalMessage);
                }

                // Both sides are normalised codes, so ordinal comparison is enough. Asking for the
                // current language reports success with changed false.
                if (string.Equals(target, Language, StringComparison.Ordinal))
                {
                    Log.Info($"Dictation language switch is a no-op: {Config.LanguageName(target)} is already in use.");
                    return LanguageSwitchResult.Success(target, changed: false, 0);
                }

                DecodeRoute route = SelectDecodeRoute(target);

                if (route.UseIndicEar)
                {
                    if (!TryBuildIndic(route.Language, out IndicDictationEngine? indic, out string? indicError, out long indicLoadMs))
                    {
                        string detail = indicError + " Nothing has changed.";
                        Log.Warn("Language switch failed; the previous language is untouched. " + detail);
                        return LanguageSwitchResult.Refused(target, detail);
                    }

                    // Going to Indic releases the whisper pair and any previous Indic ear. _parakeet
                    // stays loaded, and the Indic route is checked before it in TranscribeAsync.
                    WhisperProcessor? oldProcessor = _processor;
                    WhisperFactory? oldFactory = _factory;
                    IndicDictationEngine? previousIndic = _indic;
                    _factory = null;
                    _processor = null;
                    _indic = indic;
                    Language = route.Language;
                    ModelFilePath = _config.IndicModelFile(route.Language);
                    ModelLoadMs = indicLoadMs;
                    LoadError = null;

                    try { oldProcessor?.Dispose(); } catch (Exception ex) { Log.Warn("old processor dispose failed: " + ex.Message); }
                    try { oldFactory?.Dispose(); } catch (Exception ex) { Log.Warn("old factory dispose failed: " + ex.Message); }
                    try { previousIndic?.Dispose(); } catch (Exception ex) { Log.Warn("old ear dispose failed: " + ex.Message); }

                    Log.Info($"Dictation language switched to {Config.LanguageName(route.Language)} " +
                             $"({indic.EngineName}, loaded in {indicLoadMs} ms; whisper was released).");
                    LogActiveEar();
                    return LanguageSwitchResult.Success(route.Language, changed: true, indicLoadMs);
                }

                // English always rebuilds whisper for the current accuracy mode. Parakeet is only
                // ever built in InitializeEngineOnce.
                string modelPath = _config.AccuracyModelPath();
                if (!TryBuildProcessor(modelPath, out WhisperFactory? factory, out WhisperProcessor? processor, out string? error, out long loadMs))
                {
                    string detail = error + " Nothing has changed.";
                    Log.Warn("Language switch failed; the previous language is untouched. " + detail);
                    return LanguageSwitchResult.Refused(target, detail);
                }

                // The old Indic ear is disposed only after the whisper pair has loaded, so a
                // failed load leaves the Indic language fully working.
                IndicDictationEngine? oldIndic = _indic;
                _indic = null;
                _factory = factory;
                _processor = processor;
                Language = target;
                ModelFilePath = modelPath;
                ModelLoadMs = loadMs;
                LoadError = null;

                try { oldIndic?.Dispose(); } catch (Exception ex) { Log.Warn("old ear dispose failed: " + ex.Message); }

                Log.Info($"Dictation language switched to {Config.LanguageName(target)} " +
                         $"({EngineName}, loaded in {loadMs} ms; the ear was released).");
                LogActiveEar();
                return LanguageSwitchResult.Success(target, changed: true, loadMs);
            }
        }

        public Task<string> TranscribeAsync(Stream wavStream, CancellationToken cancellationToken = default)
        {
            return TranscribeAsync(wavStream, alreadyVadGated: false, cancellationToken);
        }

        // alreadyVadGated = true: the caller (the clause reassembler) already
        // fed these samples through VadGate.GatePcm, so running the whole-file
        // gate again at transcription time would double-gate and corrupt the
        // cross-chunk VAD state.
        public async Task<string> TranscribeAsync(Stream wavStream, bool alreadyVadGated, CancellationToken cancellationToken = default)
        {
            const long WhisperMinSampleBytes = 8044;

            // Rewind so the length check, the VAD extraction and the decoder all read from the
            // first byte. Non-seekable streams are neither rewound nor length-checked.
            if (wavStream.CanSeek)
                wavStream.Position = 0;

            // Audio this short is an exception, not an empty result. A clause dropped by the gate
            // below returns an empty string instead.
            if (wavStream.CanSeek && wavStream.Length < WhisperMinSampleBytes)
                throw new InvalidOperationException(
                    $"audio too short to transcribe ({wavStream.Length} bytes; need at least {WhisperMinSampleBytes})");

            // Speech gate (live ears only - call sites gate WAV files whole).
            // Off, or the gate failed to load: the ear still dictates.
            Stream audioToDecode = wavStream;
            MemoryStream? gatedStream = null;
            // If any condition fails, the original stream is decoded ungated: gate off, gate not
            // loaded, caller already gated, or audio that cannot be extracted as 16 kHz mono PCM.
            if (!alreadyVadGated &&
                _config.IsVadGateEnabled &&
                _vadGate != null &&
                VadGate.TryExtractPcm16kMono(wavStream, out var whole))
            {
                VadGateResult verdict = _vadGate.GatePcm(whole);
                if (verdict.Dropped)
                {
                    // Logged before every model: the gate must never silently shape dictation.
                    Log.Info($"VAD: dropped clause, {verdict.SpeechMs} ms of speech");
                    return string.Empty;
                }
                Log.Info($"VAD (clause): kept {verdict.KeptMs} ms ({verdict.SpeechMs} ms speech) " +
                         $"of {verdict.TotalMs} ms in {verdict.ElapsedMs:F1} ms.");
                gatedStream = VadGate.BuildWavStream(verdict.GatedPcm);
                audioToDecode = gatedStream;
            }

            try
            {
                // Snapshot the engine handle under the switch lock, so a
                // switch that completes while this transcription is awaiting
                // disposes only the old engine; this decode keeps its pair.
                IndicDictationEngine? indic;
                WhisperProcessor? processor;
                ParakeetEar? parakeet;
                string activeLanguage;
                string modelName;
                lock (_switchSync)
                {
                    // The count is raised inside the switch lock, before the handles are read. A
                    // switch that takes the lock afterwards sees IsTranscribing and refuses. A
                    // switch that held the lock first has already finished its swap. Either way
                    // the snapshot below is one whole engine.
                    Interlocked.Increment(ref _activeTranscriptions);
                    indic = _indic;
                    processor = _processor;
                    parakeet = _parakeet;
                    activeLanguage = Language;
                    modelName = ModelFileName(ModelFilePath);
                }

                DecodeRoute route = SelectDecodeRoute(activeLanguage);
                string earName = !route.UseIndicEar && parakeet != null && _config.WantsParakeet ? "parakeet" : EarShortName(indic, activeLanguage);
                // This also checks the configured language, which may say English while the
                // snapshot holds an Indic one.
                if (indic != null &&
                    (string.Equals(activeLanguage, "en", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(Config.NormaliseLanguage(_config.Language), "en", StringComparison.OrdinalIgnoreCase)))
                    Log.Warn("EAR: language=en but the Indic ear is active - this will produce Indic script");
                var decodeTimer = Stopwatch.StartNew();
                string result;
                // Order of preference: the Indic route first, then Parakeet while the
                // configuration still wants it, then whisper. A whisper processor built by a model
                // or language switch is not used while Parakeet is loaded and wanted.
                if (route.UseIndicEar)
                {
                    // This is reached when the language is Indic but no ear loaded at startup.
                    // LoadError carries that load's message.
                    if (indic == null)
                        throw new InvalidOperationException(
                            LoadError ?? _config.MissingIndicModelMessageFor(route.Language));
                    // This task holds the snapshotted ear alive.
                    result = (await indic.TranscribeAsync(audioToDecode, cancellationToken)
                        .ConfigureAwait(false)).Trim();
                }
                else if (parakeet != null && _config.WantsParakeet)
                {
                    // Fast EN = Parakeet-CTC, decoded on a pool thread.
                    float[] pcm = IndicFeatures.ReadWavMono(audioToDecode, out int pcmRate);
                    // The token only stops the pool task before it starts. TranscribeAudio itself
                    // takes no token.
                    result = (await Task.Run(() => parakeet.TranscribeAudio(pcm, pcmRate),
                        cancellationToken).ConfigureAwait(false)).Trim();
                }
                else
                {
                    if (processor == null)
                        throw new InvalidOperationException(
                            LoadError ?? "model not found: " + _config.WhisperModelPath);
                    var sb = new StringBuilder();
                    // Segment texts are appended as returned, and only the joined result is
                    // trimmed.
                    await foreach (SegmentData segment in processor.ProcessAsync(audioToDecode, cancellationToken))
                        sb.Append(segment.Text);
                    result = sb.ToString().Trim();
                }
                decodeTimer.Stop();
                Log.Info($"EAR: decoded {result.Length} chars in {decodeTimer.ElapsedMilliseconds} ms with {earName}/{modelName} (path={route.Task})");
                return result;
            }
            finally
            {
                // Only the stream built here is disposed. wavStream belongs to the caller.
                gatedStream?.Dispose();
                // This runs on every path once the try is entered, including a decoder exception,
                // so the count always drops back. A clause dropped by the gate returns before the
                // try and never raises the count.
                Interlocked.Decrement(ref _activeTranscriptions);
                // A vocabulary change that saw this transcription running asked
                // for a deferred reload; the last one out applies it here.
                if (Volatile.Read(ref _vocabularyReloadPending) != 0 && !IsTranscribing)
                    ReloadVocabulary("a correction learned during the last dictation");
            }
        }

        // Live vocabulary reload (the learning loop must change the very next
        // dictation): rebuild the whisper processor around the new bias prompt
        // and swap it in. Runs under the engine-switch lock, so it never
        // interleaves a language/model switch; it is DEFERRED while a
        // transcription is in flight (the finishing transcription retries it).
        // GUARD: WHISPER is transcribe-only for English - this switch never
        // selects or reactivates an Indic ear.
        public Task<bool> ReloadVocabularyAsync()
        {
            return Task.Run(() => ReloadVocabulary("a learned correction"));
        }

        private bool ReloadVocabulary(string why)
        {
            // The Indic ear takes no prompt, so a pending reload is dropped rather than deferred.
            // vocab.txt is read again whenever a whisper model is next built, so the saved term
            // takes effect on the return to English.
            if (_indic != null)
            {
                Volatile.Write(ref _vocabularyReloadPending, 0);
                Log.Info("Vocabulary reload skipped: the ear in force has no decoder prompt; the term is saved for English dictation.");
                return false;
            }

            // Cheap early deferral (no lock needed): one rebuild per dictation,
            // applied between dictations only. The transcription task re-checks
            // the flag after its own count drops; the flag is raised before the
            // check, so a transcription that finishes in between still sees it.
            Interlocked.Exchange(ref _vocabularyReloadPending, 1);
            if (IsTranscribing)
            {
                Log.Info($"Vocabulary reload deferred ({why}): a transcription is running. It is applied as soon as the last one finishes.");
                return false;
            }

            lock (_switchSync)
            {
                // This is also reached when Parakeet or the Indic ear is active with no whisper
                // pair, or after a failed startup load, when there is nothing to rebuild. The
                // pending flag survives only if a transcription started after the early check.
                if (IsTranscribing || _factory == null || _processor == null || string.IsNullOrWhiteSpace(ModelFilePath))
                {
                    Volatile.Write(ref _vocabularyReloadPending, IsTranscribing ? 1 : 0);
                    return false;
                }

                // This rebuilds the same model file. Only the prompt read from vocab.txt changes.
                if (!TryBuildProcessor(ModelFilePath, out WhisperFactory? factory, out WhisperProcessor? processor, out string? error, out long loadMs))
                {
                    Volatile.Write(ref _vocabularyReloadPending, 0);
                    Log.Warn($"Vocabulary reload failed ({why}); the previous prompt is still in force. {error}");
                    return false;
                }

                WhisperProcessor? oldProcessor = _processor;
                WhisperFactory? oldFactory = _factory;
                _factory = factory;
                _processor = processor;
                Volatile.Write(ref _vocabularyReloadPending, 0);

                try { oldProcessor.Dispose(); } catch (Exception ex) { Log.Warn("old processor dispose failed: " + ex.Message); }
                try { oldFactory.Dispose(); } catch (Exception ex) { Log.Warn("old factory dispose failed: " + ex.Message); }

                // vocab.txt is read again here only to report the prompt length.
                int promptChars = LoadVocabularyPrompt()?.Length ?? 0;
                Log.Info($"Vocabulary reloaded ({why}): decoder prompt now {promptChars} chars, rebuilt in {loadMs} ms; " +
                         "the next dictation uses it.");
                return true;
            }
        }

        // The decoder prompt is whisper's natural-audio bias: it conditions the
        // decode toward listed TERMS (names, jargon) without teaching anything.
        // vocab.txt carries exactly that - a term vocabulary, never curated
        // sentence pairs - and whisper.net's WithPrompt is the mechanism.
        // CAPPED well below whisper's prompt-token budget: longer prompts
        // overflow, and the overflow spills into the start of dictation as
        // garbage words. Extra entries are simply not fed.
        private string? LoadVocabularyPrompt()
        {
            try
            {
                string path = _config.VocabularyFile;
                // Relative names resolve against the application directory, not the working
                // directory.
                if (!Path.IsPathRooted(path))
                    path = Path.Combine(AppContext.BaseDirectory, path);
                if (!File.Exists(path))
                    return null;

                var terms = new List<string>();
                foreach (string line in File.ReadAllLines(path))
                {
                    string term = line.Trim();
                    // Blank lines and lines starting with '#' are ignored. A file holding only
                    // those gives no prompt.
                    if (term.Length == 0 || term.StartsWith("#"))
                        continue;
                    terms.Add(term);
                }
                if (terms.Count == 0)
                    return null;

                const int maxChars = 220;
                var kept = new List<string>();
                int length = 0;
                foreach (string term in terms)
                {
                    // Each term is charged two extra characters for the ", " separator. The loop
                    // stops at the first term that does not fit, so later terms are dropped even
                    // when they are shorter, and file order is priority. Example: five
                    // 48-character terms cost 50 each, so four fit (200) and the fifth (250) is
                    // dropped. The cap covers the term list only, not the fixed prefix.
                    if (length + term.Length + 2 > maxChars)
                        break;
                    kept.Add(term);
                    length += term.Length + 2;
                }
                // A first term over the cap leaves no terms, so the model builds without a prompt.
                if (kept.Count == 0)
                    return null;
                return "Terms used in this dictation: " + string.Join(", ", kept) + ".";
            }
            catch (Exception ex)
            {
                // Any read failure yields no prompt, so the model still loads, just without bias.
                Log.Warn("vocabulary could not be read: " + ex.Message);
                return null;
            }
        }

        public void Dispose()
        {
            // Taking the switch lock means Dispose never runs in the middle of a switch or reload.
            lock (_switchSync)
            {
                _processor?.Dispose();
                _processor = null;
                _factory?.Dispose();
                _factory = null;
                try { _indic?.Dispose(); } catch (Exception ex) { Log.Warn("ear dispose failed: " + ex.Message); }
                _indic = null;
                try { _parakeet?.Dispose(); } catch (Exception ex) { Log.Warn("parakeet dispose failed: " + ex.Message); }
                _parakeet = null;
                try { _vadGate?.Dispose(); } catch (Exception ex) { Log.Warn("VAD dispose failed: " + ex.Message); }
                _vadGate = null;
            }
        }
    }
}
