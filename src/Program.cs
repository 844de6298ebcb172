/*
 * Builds the tray program and refuses to run when its hotkeys cannot be held. TrayApplication ties
 * hotkeys and the tray menu to dictation, voice notes, undo, teaching and the settings card.
 * During dictation a 100 ms timer hands each finished clause to a per-dictation ClausePaster
 * together with the window focused at the cut. ClausePaster calls back into DecodeClause to get
 * text and DeliverClause to type it, and StopDictationAsync queues the last tail and waits for the
 * queue to empty. The _stopping and _noteRecording flags keep the two recording kinds and their
 * stops from overlapping, and _record holds the last typed dictation that teaching compares
 * against.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SottoVox;

internal static class Program
{
    /// <summary>
    /// Windows Forms, and the Clipboard.SetText call in Deliver, need the UI thread to be a
    /// single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Config config = Config.LoadOrCreate();
        // The using disposes the app after Run returns and also on the early return below, where
        // the Dispose override does the cleanup.
        using var app = new TrayApplication(config);
        if (app.StartupError is not null)
        {
            // Without the record and undo hotkeys there is nothing the tray can do.
            MessageBox.Show("SottoVox cannot start: " + app.StartupError, "SottoVox", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // Blocks until the Exit menu item calls ExitThread, which runs ExitThreadCore.
        Application.Run(app);
    }
}

/// <summary>
/// The tray application: owns the badge, the ears, the recorder, the hotkeys and the tray icon, and
/// joins them into the jobs the hotkeys and the tray menu start.
/// </summary>
internal sealed class TrayApplication : ApplicationContext
{
    private const int PollMs = 100;
    private const int DoneHideMs = 1500;
    private const int MessageHideMs = 6000;
    /// <summary>
    /// Clips are 16 kHz mono at two bytes a sample, 32000 bytes a second, so 8000 bytes is the
    /// quarter second the tail check uses.
    /// </summary>
    private const int MinClauseBytes = 8000;
    /// <summary>
    /// The focused-field read runs on a pool thread; once this passes, teaching gives up and the
    /// read is left to finish alone.
    /// </summary>
    private static readonly TimeSpan TeachReadTimeout = TimeSpan.FromSeconds(3);

    private readonly Config _config;
    private readonly StatusForm _status;
    private readonly SpeechService _speech;
    private readonly TranslationService _translation;
    private readonly KannadaVoice _voice;
    private readonly SpeakController _speak;
    private readonly AudioRecorder _recorder = new();
    private readonly HotKeyWindow _hotkeys;
    private readonly NotifyIcon _tray;
    private readonly LearningStore _store;
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = PollMs };

    /// <summary>
    /// The text typed during the last dictation or delivered note, plus the window and process it
    /// went to; teaching compares against it.
    /// </summary>
    private DeliveryRecord _record = new();
    /// <summary>
    /// Replaced by each dictation and closed by its stop; Poll tolerates null before the first
    /// dictation.
    /// </summary>
    private ClausePaster? _paster;
    /// <summary>
    /// True only while a voice note records; it blocks the dictation hotkey and keeps Poll from
    /// cutting clauses or stopping on silence.
    /// </summary>
    private bool _noteRecording;
    /// <summary>
    /// Held for the whole asynchronous stop so that hotkeys and Poll ignore input until decoding
    /// and delivery finish.
    /// </summary>
    private bool _stopping;
    private DateTime _recordingStartedUtc;
    private nint _windowAtStart;
    /// <summary>
    /// Counts pasted clauses; zero means the next pasted clause opens a new record and gets no
    /// leading space.
    /// </summary>
    private int _deliveredThisDictation;
    /// <summary>
    /// Written on ClausePaster's worker thread and read after the drain; a later failing clause
    /// overwrites an earlier one.
    /// </summary>
    private string? _lastDecodeError;

    public TrayApplication(Config config)
    {
        _config = config;
        _status = new StatusForm(config.StatusCorner, config.BadgeTransparent);
        _speech = new SpeechService(config);
        _translation = new TranslationService(config);
        _voice = new KannadaVoice(config.ModelsDirectory, config.Threads, config.UseLegacyIndicTinyTts, config);
        _speak = new SpeakController(config, _voice, Bubble);
        string vocabulary = ResolveBesideApp(config.VocabularyFile);
        // learning.txt is kept in the vocabulary file's directory.
        _store = new LearningStore(vocabulary, Path.Combine(Path.GetDirectoryName(vocabulary)!, "learning.txt"));
        _hotkeys = new HotKeyWindow(config);
        _tray = new NotifyIcon
        {
            Icon = Glyphs.Tray("idle") ?? SystemIcons.Application,
            Text = "SottoVox",
            ContextMenuStrip = BuildMenu(),
        };
        // The tray icon and badge already exist so Dispose can release them, but no handlers are
        // wired and nothing is shown.
        if (StartupError is not null)
        {
            return;
        }

        _hotkeys.RecordingHotkeyPressed += (_, _) => ToggleDictation();
        _hotkeys.UndoHotkeyPressed += (_, _) => VoiceUndo();
        _hotkeys.NoteHotkeyPressed += (_, _) => ToggleNote();
        _hotkeys.TeachHotkeyPressed += (_, _) => TeachLastCorrection();
        _hotkeys.SpeakHotkeyPressed += (_, _) => _speak.ToggleSpeak(isDictating: _recorder.IsRecording && !_noteRecording);
        _poll.Tick += (_, _) => Poll();
        _status.Click += (_, _) => OpenSettingsCard();
        // The badge's child controls take their own clicks, so each one needs the handler as well
        // as the form.
        foreach (Control child in _status.Controls)
        {
            child.Click += (_, _) => OpenSettingsCard();
        }
        _tray.Visible = true;
        _status.ShowStatus(_speech.LoadError is null ? "SottoVox Ready" : "SottoVox: " + _speech.LoadError, MessageHideMs, _speech.LoadError is not null);

        // Only the first run after the config file was created opens the listening quality screen.
        if (config.ConfigFileWasCreatedThisRun)
        {
            OpenListeningQuality(isFirstRun: true);
        }
    }

    /// <summary>Why the program cannot run, or null: a record or undo hotkey another app holds.</summary>
    public string? StartupError => _hotkeys.RegistrationError;

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Teach the last correction", null, (_, _) => TeachLastCorrection());
        menu.Items.Add("Translate a voice note", null, (_, _) => ToggleNote());
        menu.Items.Add(ListeningQualityForm.ScreenTitle, null, (_, _) => OpenListeningQuality(isFirstRun: false));
        menu.Items.Add("Exit", null, (_, _) => ExitThread());
        return menu;
    }

    /// <summary>
    /// A relative path is taken from the executable's directory, not the working directory.
    /// </summary>
    private static string ResolveBesideApp(string path) =>
        Path.IsPathRooted(path) ? path : Path.Combine(AppContext.BaseDirectory, path);

    private void Bubble(string text)
    {
        // Read-aloud reports from its own thread; the tray icon belongs to the UI thread.
        if (_status.InvokeRequired)
        {
            // BeginInvoke queues the call and returns at once; on the UI thread InvokeRequired is
            // false, so the call shows the balloon.
            _status.BeginInvoke(() => Bubble(text));
            return;
        }
        Log.Info("bubble: " + text);
        _tray.ShowBalloonTip(MessageHideMs, "SottoVox", text, ToolTipIcon.Info);
    }

    // ---- Dictation --------------------------------------------------------------------------

    internal void ToggleDictation()
    {
        // The dictation hotkey never stops a voice note; only the note hotkey or Poll does.
        if (_stopping || _noteRecording)
        {
            return;
        }
        if (_recorder.IsRecording)
        {
            // A second press stops; the task is not awaited, and _stopping blocks further presses
            // until it ends.
            _ = StopDictationAsync();
            return;
        }
        _speak.StopIfSpeaking("dictation started");
        _speak.BeginNewDictation();
        _windowAtStart = GetForegroundWindow();
        _recorder.NoteMode = false;
        _recorder.ClauseMode = _config.ClausePaste;
        // The foreground window's process name picks the clause policy for this dictation.
        _recorder.ClauseApplication = ClausePolicy.Classify(ProcessName(_windowAtStart));
        _recorder.VadGate = _config.IsVadStreamMode ? _speech.VadGate : null;
        if (!StartRecording())
        {
            return;
        }
        // Reset only once recording started, so a failed start leaves the previous dictation's
        // state alone.
        _deliveredThisDictation = 0;
        _lastDecodeError = null;
        _paster = new ClausePaster(_status, DecodeClause, DeliverClause, stage => _status.ShowStatus(stage));
        _status.ShowState("listening");
    }

    private bool StartRecording()
    {
        try
        {
            _recorder.StartRecording();
        }
        catch (Exception ex)
        {
            Log.Error("Recording could not start", ex);
            _status.ShowStatus(ex.Message, MessageHideMs, isError: true);
            return false;
        }
        // Poll measures the maximum length from here.
        _recordingStartedUtc = DateTime.UtcNow;
        _poll.Start();
        return true;
    }

    private void Poll()
    {
        // The timer stops itself once recording ends or a stop is under way.
        if (!_recorder.IsRecording || _stopping)
        {
            _poll.Stop();
            return;
        }
        // The foreground window at the cut goes with the clause, so delivery later checks that
        // focus has not moved.
        if (!_noteRecording && _recorder.ClauseReady && _recorder.TakeClause() is { } clause)
        {
            _paster?.Enqueue(clause, GetForegroundWindow());
        }
        // Silence counts only after voice was heard, so a pause before speaking does not stop;
        // with SilenceStopMs 1500, 1.5 s of quiet stops it, and 0 turns this off.
        bool silent = !_noteRecording && _config.SilenceStopMs > 0 && _recorder.SawVoice
            && _recorder.SilenceFor.TotalMilliseconds >= _config.SilenceStopMs;
        // A zero MaxRecordingSeconds turns the length limit off.
        bool tooLong = _config.MaxRecordingSeconds > 0
            && DateTime.UtcNow - _recordingStartedUtc >= TimeSpan.FromSeconds(_config.MaxRecordingSeconds);
        if (silent || tooLong)
        {
            Log.Info(silent ? "Silence stop." : $"Recording reached {_config.MaxRecordingSeconds} s; stopping.");
            if (_noteRecording)
            {
                _ = StopNoteAsync();
            }
            else
            {
                _ = StopDictationAsync();
            }
        }
    }

    /// <summary>Stops the recording and waits until every clause is decoded and delivered.</summary>
    internal async Task StopDictationAsync()
    {
        // Set before stopping the recorder so Poll and the hotkeys ignore input during the stop.
        _stopping = true;
        _poll.Stop();
        ClausePaster paster = _paster!;
        try
        {
            using MemoryStream wav = _recorder.StopRecording();
            // The tail of an unfinished clause exists only in clause mode.
            byte[]? rest = _recorder.ClauseMode ? _recorder.TakeClauseTail() : null;
            if (!_recorder.LastCaptureWasUsable)
            {
                paster.Close();
                _status.ShowStatus("too short", DoneHideMs);
                return;
            }
            // Without clause mode the whole recording is the one clause.
            if (!_recorder.ClauseMode && VadGate.TryExtractPcm16kMono(wav, out byte[] whole))
            {
                rest = whole;
            }
            // A tail under a quarter of a second is too short to decode.
            if (rest is { Length: >= MinClauseBytes })
            {
                paster.Enqueue(rest, GetForegroundWindow());
            }
            // Close before DrainAsync: no more clauses can be queued, and the drain waits for the
            // queued ones.
            paster.Close();
            await paster.DrainAsync();
            // One failed clause shows its error instead of "done", even if the others were
            // delivered.
            if (_lastDecodeError is not null)
            {
                _status.ShowStatus(_lastDecodeError, MessageHideMs, isError: true);
            }
            else
            {
                _status.ShowState("done", DoneHideMs);
            }
        }
        finally
        {
            _stopping = false;
        }
    }

    /// <summary>ClausePaster's decode, on its worker thread.</summary>
    internal string DecodeClause(byte[] pcm)
    {
        try
        {
            using MemoryStream wav = VadGate.BuildWavStream(pcm);
            // Blocking here is on ClausePaster's worker, not the UI thread; alreadyVadGated tells
            // the service whether the recorder already trimmed silence.
            string text = _speech.TranscribeAsync(wav, alreadyVadGated: _recorder.UsedStreamingVad).GetAwaiter().GetResult();
            string language = _speech.Language;
            // Polish runs only for English; number normalising is decided per language by the
            // config.
            if (language == "en")
            {
                text = Polish.Apply(text);
            }
            if (_config.UsesNumberNormalise(language))
            {
                text = NumberNormaliser.Apply(text, language);
            }
            return text;
        }
        catch (Exception ex)
        {
            // Rethrown after being kept so ClausePaster sees the failure too.
            _lastDecodeError = ex.Message;
            throw;
        }
    }

    /// <summary>ClausePaster's delivery, on the UI thread.</summary>
    internal DeliveryOutcome DeliverClause(string text, nint windowAtCut, int number)
    {
        // Every clause after the first pasted one gets a leading space: "hello" then "world" types
        // "hello" and " world".
        string piece = _deliveredThisDictation > 0 ? " " + text : text;
        // A held clause does not raise the count, so the next pasted clause still opens a new
        // record.
        DeliveryOutcome outcome = Deliver(piece, windowAtCut, newDictation: _deliveredThisDictation == 0);
        if (outcome == DeliveryOutcome.Pasted)
        {
            _deliveredThisDictation++;
            _speak.AppendDictationClause(text, _speech.Language);
            _recorder.ClausePasted();
        }
        return outcome;
    }

    /// <summary>
    /// Types the text into the window that had focus when it was spoken. When focus has moved since,
    /// the text is left on the clipboard instead.
    /// </summary>
    private DeliveryOutcome Deliver(string text, nint window, bool newDictation)
    {
        if (GetForegroundWindow() != window)
        {
            // Trimmed because the leading space only joins clauses typed in place; a held clause
            // leaves _record unchanged.
            Clipboard.SetText(text.Trim());
            Bubble("The window you spoke into lost focus, so the text is on the clipboard.");
            return DeliveryOutcome.Held;
        }
        TextInjector.Type(text);
        if (newDictation)
        {
            // The record collects every pasted piece of one dictation, while Window and Process
            // follow the last one.
            _record = new DeliveryRecord();
        }
        _record.Append(text);
        _record.Window = window;
        _record.Process = ProcessName(window);
        return DeliveryOutcome.Pasted;
    }

    // ---- Voice undo -------------------------------------------------------------------------

    private void VoiceUndo()
    {
        // Ignored while any recording runs, so undo never lands in the middle of a dictation.
        if (_recorder.IsRecording)
        {
            return;
        }
        TextInjector.Undo();
    }

    // ---- Voice note -------------------------------------------------------------------------

    private void ToggleNote()
    {
        if (_stopping)
        {
            return;
        }
        if (_recorder.IsRecording)
        {
            // While a dictation records, the note hotkey does nothing.
            if (_noteRecording)
            {
                _ = StopNoteAsync();
            }
            return;
        }
        _speak.StopIfSpeaking("voice note started");
        _windowAtStart = GetForegroundWindow();
        _recorder.NoteMode = true;
        // A note is one recording translated at once: no clauses and no streaming VAD gate.
        _recorder.ClauseMode = false;
        _recorder.VadGate = null;
        _noteRecording = StartRecording();
        if (_noteRecording)
        {
            _status.ShowState("listening");
        }
    }

    private async Task StopNoteAsync()
    {
        _stopping = true;
        _poll.Stop();
        try
        {
            using MemoryStream wav = _recorder.StopRecording();
            // Cleared right after the recorder stops; _stopping still holds off hotkeys while
            // translation runs.
            _noteRecording = false;
            if (_config.SaveNoteAudioForDebug)
            {
                SaveNoteAudio(wav);
            }
            TranslationResult result = await TranslateNoteAsync(wav);
            if (result.Ok)
            {
                // Goes to the window focused when the note started and replaces the dictation
                // record; read-aloud remembers the text only if it was typed.
                if (Deliver(result.Text, _windowAtStart, newDictation: true) == DeliveryOutcome.Pasted)
                {
                    _speak.RememberLastText(result.Text, "en");
                }
                // The translated line shows in the badge whether it was typed or left on the
                // clipboard.
                _status.ShowNoteLine(result.Text, MessageHideMs);
            }
        }
        finally
        {
            _stopping = false;
        }
    }

    /// <summary>Runs the note through the translation model; every outcome but Success shows as an error line.</summary>
    internal async Task<TranslationResult> TranslateNoteAsync(Stream wav)
    {
        using var cts = new CancellationTokenSource();
        // Each partial segment shows as a provisional line while translation runs.
        TranslationResult result = await _translation.TranslateAsync(
            wav, cts.Token, segment => _status.ShowNoteLine(segment, provisional: true));
        if (!result.Ok)
        {
            Log.Info($"Voice note: {result.Outcome}: {result.Message}");
            _status.ShowNoteLine(result.Message, MessageHideMs, isError: true);
        }
        return result;
    }

    private static void SaveNoteAudio(MemoryStream wav)
    {
        // Saved next to the log, named by local time to the second.
        string path = Path.Combine(Path.GetDirectoryName(Log.FilePath)!, $"note-{DateTime.Now:yyyyMMdd-HHmmss}.wav");
        try
        {
            File.WriteAllBytes(path, wav.ToArray());
            Log.Info("Voice note audio saved to " + path);
        }
        catch (Exception ex)
        {
            Log.Warn("Voice note audio could not be saved: " + ex.Message);
        }
    }

    // ---- Teach the last correction ----------------------------------------------------------

    private async void TeachLastCorrection()
    {
        nint window = GetForegroundWindow();
        // The window is taken at the moment of the press, before the awaited read.
        CorrectionLearning.Outcome outcome = await TeachAsync(window, ProcessId(window), FieldReader.ReadFocused, TeachReadTimeout);
        Bubble(outcome.Sentence);
        Log.Info(outcome.LogLine);
        // Only a promotion to the vocabulary file needs the decoder prompt rebuilt.
        if (outcome.NeedsVocabularyReload)
        {
            await _speech.ReloadVocabularyAsync();
        }
    }

    /// <summary>
    /// Refuses SottoVox's own window, a window the last dictation did not go to, and a field that does
    /// not answer in time; otherwise compares the last dictation with the field.
    /// </summary>
    internal async Task<CorrectionLearning.Outcome> TeachAsync(nint window, int processId, Func<FieldRead> read, TimeSpan timeout)
    {
        // Reading SottoVox's own badge or cards would teach nothing.
        if (processId == Process.GetCurrentProcess().Id)
        {
            return new CorrectionLearning.Outcome { Sentence = CorrectionLearning.OwnWindowSentence, LogLine = "teach: refused, SottoVox's own window has focus." };
        }
        // With no dictation recorded yet, any window passes and CorrectionLearning.Run decides.
        if (_record.Text.Length > 0 && window != _record.Window)
        {
            return new CorrectionLearning.Outcome { Sentence = CorrectionLearning.WrongWindowSentence, LogLine = $"teach: refused, focus is not on {_record.Process}, where the last dictation went." };
        }
        Task<FieldRead> reading = Task.Run(read);
        // Whichever task finishes first wins; on timeout the read keeps running but its answer is
        // ignored.
        if (await Task.WhenAny(reading, Task.Delay(timeout)) != reading)
        {
            return new CorrectionLearning.Outcome { Sentence = CorrectionLearning.TimeoutSentence, LogLine = $"teach: the field read did not answer within {timeout.TotalSeconds:F0} s." };
        }
        // The read has already completed here, so GetResult returns without waiting.
        return CorrectionLearning.Run(_record, _store, () => reading.GetAwaiter().GetResult(), DateTime.UtcNow);
    }

    // ---- Listening quality and the settings card --------------------------------------------

    private void OpenListeningQuality(bool isFirstRun)
    {
        var form = new ListeningQualityForm(_config, isFirstRun, ApplyAccuracyAsync);
        // The form is shown modeless, so it disposes itself when it closes.
        form.FormClosed += (_, _) => form.Dispose();
        form.Show();
    }

    internal async Task ApplyAccuracyAsync(string mode)
    {
        // The mode is saved before the switch, so the config keeps it even when loading the model
        // fails.
        _config.AccuracyMode = Config.NormaliseAccuracyMode(mode);
        _config.Save();
        ModelSwitchResult result = await _speech.SwitchModelAsync(_config.ModelPathForMode(mode));
        if (!result.Ok)
        {
            _status.ShowStatus(result.Message, MessageHideMs, isError: true);
        }
    }

    internal async Task SwitchLanguageAsync(string code)
    {
        // The open clause is dropped before the switch, given both the old and the new language.
        _recorder.DiscardOpenClause(_speech.Language, code);
        LanguageSwitchResult result = await _speech.SwitchLanguageAsync(code);
        if (result.Ok)
        {
            // Saved only on success, with the language code the service reports back.
            _config.Language = result.Language;
            _config.Save();
        }
        else
        {
            _status.ShowStatus(result.Message, MessageHideMs, isError: true);
        }
    }

    private void OpenSettingsCard()
    {
        try
        {
            ShowSettingsCard();
        }
        catch (Exception ex)
        {
            // WPF is missing under Mono: the card's construction fails here.
            Log.Error("The settings card could not open", ex);
        }
    }

    /// <summary>
    /// The WPF types are loaded when this method is compiled; kept separate and not inlined, that
    /// failure happens at the call inside OpenSettingsCard's try.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowSettingsCard()
    {
        // The badge bounds are read once, so the card places itself by where the badge was when it
        // opened.
        Rectangle pill = _status.Bounds;
        var card = new PillSettingsWindow(
            _config.StatusCorner,
            () => new System.Windows.Rect(pill.X, pill.Y, pill.Width, pill.Height),
            _config,
            () => _speech.Language,
            ApplyAccuracyAsync,
            SwitchLanguageAsync,
            ms => { _config.SilenceStopMs = ms; _config.Save(); },
            on => { _config.SponsorCard = on; _config.Save(); },
            SetVoice);
        card.Show();
    }

    internal void SetVoice(string language, string voice)
    {
        // Hindi gets its own voice setting; every other language sets the Kannada voice.
        if (Config.NormaliseLanguage(language) == KannadaVoice.HindiLanguage)
        {
            _config.HindiVoice = voice;
        }
        else
        {
            _config.KannadaVoice = voice;
        }
        _config.Save();
    }

    // ---- The host -------------------------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    private static int ProcessId(nint window)
    {
        GetWindowThreadProcessId(window, out uint processId);
        return (int)processId;
    }

    private static string ProcessName(nint window)
    {
        try
        {
            int id = ProcessId(window);
            // A window whose process id is unknown, or whose process lookup throws, gives an empty
            // name.
            return id == 0 ? string.Empty : Process.GetProcessById(id).ProcessName;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    protected override void ExitThreadCore()
    {
        // The timer stops first so no Poll reaches a disposed recorder; the icon is hidden before
        // disposal so it leaves the notification area.
        _poll.Stop();
        _recorder.Dispose();
        _speak.Dispose();
        _voice.Dispose();
        _speech.Dispose();
        _translation.Dispose();
        _tray.Visible = false;
        _tray.Dispose();
        _status.Dispose();
        ReleaseHotkeys();
        base.ExitThreadCore();
    }

    private void ReleaseHotkeys()
    {
        try
        {
            _hotkeys.Dispose();
        }
        catch (InvalidCastException ex)
        {
            // Mono's NativeWindow.DestroyHandle throws for a window it did not create as a form;
            // the hotkeys were already released before it.
            Log.Warn("Hotkey window teardown: " + ex.Message);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the startup-error path cleans up here, because Application.Run and so
        // ExitThreadCore never ran; otherwise ExitThreadCore already disposed these.
        if (disposing && StartupError is not null)
        {
            _tray.Dispose();
            _status.Dispose();
            ReleaseHotkeys();
        }
        base.Dispose(disposing);
    }
}
