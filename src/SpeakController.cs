/*
 * Holds the most recent dictated text and its language. Each toggle press either starts speaking
 * that text through the voice synthesizer on a background task or stops the run in progress.
 * Dictation calls append to or replace the stored text under a lock, capped at MaxTextChars by
 * keeping the newest characters. Each run is tagged with a generation number and its own
 * cancellation source, and stopping, disposing or starting bumps the generation so a finishing
 * task only clears state it still owns. Playback goes through an optional injected player, or
 * otherwise through NAudio over in-memory 16-bit PCM.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace SottoVox;

public sealed class SpeakController : IDisposable
{
    /// <summary>
    /// Cap on stored text; longer text keeps only its last characters, so the newest dictation
    /// survives.
    /// </summary>
    public const int MaxTextChars = 10_000;

    private readonly Config _config;
    private readonly KannadaVoice _voice;
    private readonly Action<string>? _onTrayLine;
    /// <summary>
    /// Optional playback replacement taking samples, sample rate and token; its bool result means
    /// playback completed, as with PlaySamplesInMemory.
    /// </summary>
    private readonly Func<float[], int, CancellationToken, bool>? _customPlayer;
    /// <summary>
    /// Guards every mutable field below, while slow work such as synthesis, playback and cancelling
    /// happens outside it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Set by BeginNewDictation so the next appended clause replaces the stored text instead of
    /// joining it.
    /// </summary>
    private bool _pendingNewDictation;
    private bool _isActive;
    /// <summary>
    /// Incremented on every start and stop; RunSpeak compares its captured value with this before
    /// clearing shared state, so a stale run cannot end a newer one.
    /// </summary>
    private int _generation;
    private string _lastText = string.Empty;
    private string _lastLanguage = "en";
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Last task started, kept after the run ends so WaitForIdleAsync and Dispose can wait on it.
    /// </summary>
    private Task? _activeTask;
    private bool _disposed;

    public SpeakController(
        Config config,
        KannadaVoice voice,
        Action<string>? onTrayLine = null,
        Func<float[], int, CancellationToken, bool>? customPlayer = null)
    {
        _config = config;
        _voice = voice;
        _onTrayLine = onTrayLine;
        _customPlayer = customPlayer;
    }

    public bool IsSpeaking
    {
        get { lock (_sync) return _isActive; }
    }

    public string LastLanguage
    {
        get { lock (_sync) return _lastLanguage; }
    }

    public int LastTextLength
    {
        get { lock (_sync) return _lastText.Length; }
    }

    /// <summary>
    /// Does not clear the text yet, so the old text stays speakable until the first clause of the
    /// new dictation arrives.
    /// </summary>
    public void BeginNewDictation()
    {
        lock (_sync)
            _pendingNewDictation = true;
    }

    public void AppendDictationClause(string text, string language)
    {
        // Null and whitespace-only text are ignored, leaving the stored text and the pending flag
        // untouched.
        string clause = (text ?? string.Empty).Trim();
        if (clause.Length == 0) return;

        string lang = Config.NormaliseLanguage(language);
        bool truncated = false;
        lock (_sync)
        {
            // Joins with a single space, so stored "hello" plus "world" gives "hello world"; a
            // pending new dictation or an empty store starts fresh.
            string next = _pendingNewDictation || _lastText.Length == 0
                ? clause
                : _lastText + " " + clause;
            if (next.Length > MaxTextChars)
            {
                next = TruncateToMostRecent(next, MaxTextChars);
                truncated = true;
            }

            _lastText = next;
            // The language of the latest clause becomes the language for the whole stored text.
            _lastLanguage = lang;
            _pendingNewDictation = false;
        }
        // Logged outside the lock to keep the critical section short.
        if (truncated) Log.Info($"SPEAK: text truncated to {MaxTextChars} chars");
    }

    /// <summary>
    /// Unlike AppendDictationClause, discards any earlier text whatever the pending flag says.
    /// </summary>
    public void ReplaceLastText(string text, string language)
    {
        string clause = (text ?? string.Empty).Trim();
        if (clause.Length == 0) return;

        string lang = Config.NormaliseLanguage(language);
        bool truncated = false;
        lock (_sync)
        {
            string next = clause;
            if (next.Length > MaxTextChars)
            {
                next = TruncateToMostRecent(next, MaxTextChars);
                truncated = true;
            }

            _lastText = next;
            _lastLanguage = lang;
            _pendingNewDictation = false;
        }
        if (truncated) Log.Info($"SPEAK: text truncated to {MaxTextChars} chars");
    }

    public void RememberLastText(string text, string language)
        => ReplaceLastText(text, language);

    /// <summary>
    /// Keeps the last maxChars characters, so a 10,005-char text starts at index 5. If that index
    /// lands on a low surrogate, the start moves one forward so a surrogate pair is not split,
    /// which leaves one character fewer. Leading whitespace is then trimmed.
    /// </summary>
    private static string TruncateToMostRecent(string text, int maxChars)
    {
        if (text.Length <= maxChars) return text;
        int start = text.Length - maxChars;
        if (start < text.Length && char.IsLowSurrogate(text[start])) start++;
        return text[start..].TrimStart();
    }

    public static bool TryResolveVoice(Config config, string language, out string voiceLanguage, out string voice)
    {
        // English is spoken with the Hindi voice, so only two voice languages come out of this: kn
        // and hi.
        switch (Config.NormaliseLanguage(language))
        {
            case "kn":
            case "kan":
            case "kan_knda":
            case "kannada":
                voiceLanguage = "kn";
                voice = Config.NormaliseVoice(config.KannadaVoice, "female");
                return true;
            case "hi":
            case "en":
            case "hin":
            case "eng":
            case "hin_deva":
            case "english":
            case "hindi":
                voiceLanguage = "hi";
                voice = Config.NormaliseVoice(config.HindiVoice, "male");
                return true;
            // Any other language yields false with empty outputs, which ToggleSpeak reports as no
            // voice.
            default:
                voiceLanguage = string.Empty;
                voice = string.Empty;
                return false;
        }
    }

    /// <summary>
    /// Acts as a press-to-start, press-to-stop switch. The lock is taken twice, once to decide and
    /// once to start, and the voice lookup runs between them unlocked.
    /// </summary>
    public void ToggleSpeak(bool isDictating)
    {
        string text = string.Empty;
        string targetLang = string.Empty;
        string voiceLang;
        string voice;
        int gen;
        CancellationTokenSource cts;

        // Requests during dictation are ignored rather than queued.
        if (isDictating)
        {
            Log.Info("SPEAK: ignored (dictation is running).");
            return;
        }

        CancellationTokenSource? oldCts = null;
        bool stopping = false;
        lock (_sync)
        {
            if (_disposed) return;

            // A press while speaking is a stop. The generation bump orphans the running task, and
            // its source is cancelled and disposed outside the lock.
            if (_isActive)
            {
                _isActive = false;
                _generation++;
                oldCts = _cts;
                _cts = null;
                stopping = true;
            }
            else
            {
                text = _lastText;
                targetLang = _lastLanguage;
            }
        }

        if (stopping)
        {
            if (oldCts != null)
            {
                Log.Info("SPEAK: stop (second press).");
                try { oldCts.Cancel(); } catch { }
                try { oldCts.Dispose(); } catch { }
            }
            return;
        }

        if (text.Length == 0)
        {
            Log.Info("SPEAK: ignored (no text produced yet).");
            return;
        }

        // A missing voice model is reported to the tray callback, and nothing starts.
        if (!TryResolveVoice(_config, targetLang, out voiceLang, out voice) ||
            !_voice.HasVoiceModel(voiceLang, voice))
        {
            string line = "No voice for " + Config.LanguageName(targetLang) + " yet.";
            Log.Info($"SPEAK: absent lang={targetLang} ({line})");
            _onTrayLine?.Invoke(line);
            return;
        }

        lock (_sync)
        {
            // Rechecked because another press or Dispose may have run while the lock was released
            // for the voice lookup.
            if (_disposed || _isActive) return;
            _isActive = true;
            gen = ++_generation;
            cts = new CancellationTokenSource();
            _cts = cts;
            // The task is created under the lock so _cts, _generation and _activeTask always
            // belong to the same run. The token is taken here, since a stop may dispose cts
            // before the task begins.
            CancellationToken token = cts.Token;
            _activeTask = Task.Run(() => RunSpeak(text, targetLang, voiceLang, voice, gen, token));
        }
    }

    /// <summary>
    /// Same stop path as a second press, for outside triggers. It does nothing when idle, and
    /// reason only goes into the log.
    /// </summary>
    public void StopIfSpeaking(string reason)
    {
        CancellationTokenSource? oldCts = null;
        lock (_sync)
        {
            if (!_isActive) return;
            _isActive = false;
            _generation++;
            oldCts = _cts;
            _cts = null;
        }

        Log.Info("SPEAK: stop (" + reason + ").");
        if (oldCts != null)
        {
            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Returns the last started task even after it has finished, or a completed task if none ever
    /// started.
    /// </summary>
    internal Task WaitForIdleAsync()
    {
        Task? task;
        lock (_sync) task = _activeTask;
        return task ?? Task.CompletedTask;
    }

    /// <summary>
    /// Runs on a pool thread. Synthesis takes no token, so cancellation is only checked after it
    /// returns and inside playback.
    /// </summary>
    private void RunSpeak(string text, string targetLang, string voiceLang, string voice, int generation, CancellationToken ct)
    {
        try
        {
            var info = KannadaVoice.GetVoiceInfo(voiceLang, voice);
            Log.Info($"SPEAK: start lang={targetLang} voice={voiceLang}/{voice} ({info.ModelName}) chars={text.Length}");

            float[] samples = _voice.Speak(text, voice, voiceLang);
            // A stop during synthesis discards the audio without playing it.
            if (ct.IsCancellationRequested) return;
            if (samples.Length == 0)
            {
                Log.Info($"SPEAK: stop (empty audio) lang={targetLang} voice={voiceLang}/{voice} chars={text.Length}");
                return;
            }

            // Used only for the log: the sample count divided by TargetSampleRate, so twice the
            // rate in samples logs 2.00s.
            double durationSeconds = samples.Length / (double)KannadaVoice.TargetSampleRate;
            bool complete = _customPlayer != null
                ? _customPlayer(samples, KannadaVoice.TargetSampleRate, ct)
                : PlaySamplesInMemory(samples, KannadaVoice.TargetSampleRate, ct);

            if (complete && !ct.IsCancellationRequested)
                Log.Info($"SPEAK: stop (finished) lang={targetLang} voice={voiceLang}/{voice} duration={durationSeconds:F2}s");
        }
        catch (FileNotFoundException)
        {
            // A missing model file that surfaces during synthesis is shown the same way as the
            // pre-check in ToggleSpeak.
            string line = "No voice for " + Config.LanguageName(targetLang) + " yet.";
            Log.Info($"SPEAK: absent lang={targetLang} ({line})");
            _onTrayLine?.Invoke(line);
        }
        catch (OperationCanceledException)
        {
            // Normal user cancellation.
        }
        catch (Exception ex)
        {
            Log.Error($"SPEAK: failed lang={targetLang} chars={text.Length}", ex);
        }
        finally
        {
            CancellationTokenSource? oldCts = null;
            lock (_sync)
            {
                // Only the run whose generation still matches clears the flag and disposes its
                // source. After a stop or a newer start the generation differs, and that state
                // belongs to another path.
                if (_generation == generation)
                {
                    _isActive = false;
                    oldCts = _cts;
                    _cts = null;
                }
            }
            try { oldCts?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Blocks the caller until playback stops or the token fires. It returns true only for
    /// uninterrupted playback, and false for empty input or cancellation.
    /// </summary>
    public static bool PlaySamplesInMemory(float[] samples, int sampleRate, CancellationToken ct)
    {
        if (samples.Length == 0 || ct.IsCancellationRequested) return false;

        byte[] pcm = FloatToPcm16(samples);
        using var ms = new MemoryStream(pcm, writable: false);
        using var reader = new RawSourceWaveStream(ms, new WaveFormat(sampleRate, 16, 1));
        using var waveOut = new WaveOutEvent();
        using var stopped = new ManualResetEventSlim(false);
        // Attached before Play so that an early stop still signals.
        waveOut.PlaybackStopped += (_, _) => stopped.Set();
        waveOut.Init(reader);
        waveOut.Play();

        // Stops the device on cancel, which also raises PlaybackStopped. Being declared last, the
        // registration is disposed before waveOut.
        using var registration = ct.Register(() =>
        {
            try { waveOut.Stop(); } catch { }
        });

        // Wakes on either handle, and cancellation decides the result even if playback also ended.
        WaitHandle.WaitAny([stopped.WaitHandle, ct.WaitHandle]);
        if (ct.IsCancellationRequested)
        {
            try { waveOut.Stop(); } catch { }
            return false;
        }
        return true;
    }

    private static byte[] FloatToPcm16(float[] samples)
    {
        var output = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Clamps to the range -1 to 1 and scales by 32767, so 0.5 becomes 16383 and -1 becomes
            // -32767. The outer clamp bounds the value before the cast.
            short value = (short)Math.Clamp(Math.Clamp(samples[i], -1f, 1f) * short.MaxValue, short.MinValue, short.MaxValue);
            // Little-endian: the low byte is written first, then the high byte.
            output[i * 2] = (byte)(value & 0xff);
            output[i * 2 + 1] = (byte)((value >> 8) & 0xff);
        }
        return output;
    }

    /// <summary>
    /// Runs only once. It cancels any run, waits for it, then disposes the voice.
    /// </summary>
    public void Dispose()
    {
        CancellationTokenSource? oldCts = null;
        Task? activeTask;
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            _isActive = false;
            _generation++;
            oldCts = _cts;
            _cts = null;
            activeTask = _activeTask;
        }
        if (oldCts != null)
        {
            try { oldCts.Cancel(); } catch { }
            try { oldCts.Dispose(); } catch { }
        }
        // Synthesis cannot be stopped partway, so a running read is waited for before the voice
        // it uses goes. The controller disposes the voice it was given, so callers must not use
        // that voice afterwards.
        try { activeTask?.Wait(); } catch { }
        _voice.Dispose();
    }
}
