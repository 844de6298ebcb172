/*
 * Drives TrayApplication end to end on the WinForms thread. Each test builds the app from a Config
 * whose files sit in a fresh temp folder, runs one job, then exits the app's thread. Asynchronous
 * work is awaited by pumping Windows messages, and private fields such as _record, _speak, _status
 * and _speech are read by reflection to check the outcome. The ONNX model from WriteLengthEar
 * makes the fast ear's words depend only on clause length, so audio built from tones and silence
 * gives predictable text.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

namespace SottoVox.Tests;

/// <summary>
/// The jobs as the tray application joins them. It needs an X display and the user32 and winmm
/// stand-ins (the README's test command), and runs one application at a time.
/// </summary>
[Collection("BaseDirectory")]
public sealed class ProgramTests : OnnxTempDir
{
    /// <summary>
    /// The app is given this same object, so tests that change TranslationSourceLanguage mid-run
    /// see the app follow the change.
    /// </summary>
    private readonly Config _config;

    /// <summary>
    /// Fast accuracy with the VAD gate off is what the dictation tests rely on to send clauses to
    /// the model under models/parakeet.
    /// </summary>
    public ProgramTests()
    {
        // Models, vocabulary and learning files all live in the temp folder.
        _config = new Config
        {
            WhisperModelPath = P("models/ggml-tiny.en.bin"),
            TranslationModelPath = P("models/ggml-small.bin"),
            IndicModelRoot = P("models/indic"),
            VocabularyFile = P("vocabulary.txt"),
            AccuracyMode = Config.FastAccuracyMode,
            VadGate = Config.VadGateOff,
        };
    }

    [Fact]
    public void DictationTypesEachClauseInOrderThroughTheFastEar()
    {
        // The model is written before Run constructs the app, so it is on disk when the app
        // starts.
        WriteLengthEar();
        // At 16,000 samples a second the whole recording lasts 8.3 s. The 2 s tone falls between
        // 1.5 s and 4 s and reads "one", and the 4.5 s tone passes 4 s and reads "two".
        string mic = P("mic.wav");
        // 0.3 s quiet, a 2 s tone, 1 s pause (a clause cut), a 4.5 s tone clipped to full scale, 0.5 s quiet.
        File.WriteAllBytes(mic, Wav(Quiet(0.3), Tone(2.0), Quiet(1.0), Tone(4.5, amplitude: 40000), Quiet(0.5)));
        // The prepared WAV is handed to the app through this variable, which is cleared in finally
        // so later tests do not inherit it.
        Environment.SetEnvironmentVariable("SOTTOVOX_MIC", mic);
        try
        {
            Run(app =>
            {
                app.ToggleDictation();
                // Nothing ends the pump early, so it always runs the full 9 s, longer than the 8.3
                // s of audio, while delivery messages are processed.
                Pump(() => false, seconds: 9.0);
                Wait(app.StopDictationAsync());
                DeliveryRecord record = Field<DeliveryRecord>(app, "_record");
                // The short first clause reads "one", the long second "two"; Polish capitalises each.
                Assert.Equal("One Two", record.Text);
                // Two pieces show that each clause was delivered separately. The speak
                // controller's last text length must equal the length of the whole record.
                Assert.Equal(2, record.Pieces);
                Assert.Equal(record.Text.Length, Field<SpeakController>(app, "_speak").LastTextLength);
            });
        }
        finally
        {
            Environment.SetEnvironmentVariable("SOTTOVOX_MIC", null);
        }
    }

    [Fact]
    public void AClauseThatFailsToDecodeIsHeldAndTheNextStillLands()
    {
        WriteLengthEar();
        Run(app =>
        {
            // The paster is built directly around the app's decode and deliver callbacks with a
            // no-op final callback, so PCM can be queued without recording anything.
            var paster = new ClausePaster(Field<StatusForm>(app, "_status"), app.DecodeClause, app.DeliverClause, _ => { });
            paster.Enqueue(Pcm(Tone(2.0)), IntPtr.Zero);
            // Asked while the first clause waits for this (the UI) thread: it waits for the later ones too.
            Task early = paster.DrainAsync();
            // Under a quarter of a second: SpeechService refuses it.
            paster.Enqueue(Pcm(Tone(0.1)), IntPtr.Zero);
            paster.Enqueue(Pcm(Tone(4.5)), IntPtr.Zero);
            paster.Close();
            Wait(paster.DrainAsync());
            // early must be finished by now, which shows that a drain asked for mid-queue also
            // waited for the clauses enqueued after it.
            Assert.True(early.IsCompleted);
            // Two clauses were pasted and one held: the 0.1 s clause failed, yet the 4.5 s clause
            // after it still landed.
            Assert.Equal((2, 1), (paster.PastedCount, paster.HeldCount));
            Assert.Equal("One Two", Field<DeliveryRecord>(app, "_record").Text);
        });
    }

    [Fact]
    public void TextForAWindowThatLostFocusIsHeldAndNotRecorded()
    {
        Run(app =>
        {
            // Text delivered for a window that is not the current target comes back Held, and the
            // record's piece count stays at zero.
            Assert.Equal(DeliveryOutcome.Held, app.DeliverClause("hello", 424242, 1));
            Assert.Equal(0, Field<DeliveryRecord>(app, "_record").Pieces);
        });
    }

    [Fact]
    public void TeachingTheSameCorrectionTwiceLearnsIt()
    {
        Run(app =>
        {
            // Delivering first gives the teacher a dictated sentence to compare the field against;
            // the field holds that sentence with one word corrected.
            app.DeliverClause("please send the report to Jon tomorrow", 0, 1);
            FieldRead field = new() { Ok = true, Text = "Hi all,\nplease send the report to John tomorrow.\nThanks" };
            // The first sighting of a correction is only noted, and the message says how many more
            // sightings are needed.
            CorrectionLearning.Outcome first = Wait(app.TeachAsync(0, 1, () => field, TimeSpan.FromSeconds(5)));
            Assert.Equal("Noted: \"Jon\" → \"John\" (1 more and it is learned)", first.Sentence);
            CorrectionLearning.Outcome second = Wait(app.TeachAsync(0, 1, () => field, TimeSpan.FromSeconds(5)));
            // The second sighting learns the word, writes it to the vocabulary file and asks for a
            // vocabulary reload. A third teach reports the word as already present.
            Assert.Equal(("learned", true), (second.Kinds.Single(), second.NeedsVocabularyReload));
            Assert.Equal(new[] { "John" }, File.ReadAllLines(_config.VocabularyFile));
            Assert.Equal("present", Wait(app.TeachAsync(0, 1, () => field, TimeSpan.FromSeconds(5))).Kinds.Single());
        });
    }

    [Fact]
    public void TeachingRefusesOwnWindowOtherWindowAndASilentField()
    {
        Run(app =>
        {
            app.DeliverClause("please send the report", 0, 1);
            // Never throws if it is called, so both refusals below prove the field is not read
            // first.
            FieldRead Never() => throw new InvalidOperationException("the field must not be read");
            // Passing this process's own id is what marks the target as the app's own window.
            Assert.Equal(CorrectionLearning.OwnWindowSentence,
                Wait(app.TeachAsync(0, Process.GetCurrentProcess().Id, Never, TimeSpan.FromSeconds(5))).Sentence);
            Assert.Equal(CorrectionLearning.WrongWindowSentence, Wait(app.TeachAsync(77, 1, Never, TimeSpan.FromSeconds(5))).Sentence);
            FieldRead Slow()
            {
                Thread.Sleep(3000);
                return new FieldRead { Ok = true, Text = "please send the report" };
            }
            // Slow takes 3 s against a 200 ms limit, so the outcome is the timeout sentence.
            Assert.Equal(CorrectionLearning.TimeoutSentence, Wait(app.TeachAsync(0, 1, Slow, TimeSpan.FromMilliseconds(200))).Sentence);
        });
    }

    [Fact]
    public void EveryVoiceNoteRefusalShowsItsMessageOnTheBadge()
    {
        Run(app =>
        {
            // 0.1 s is 1,600 samples, too short for a voice note, and the badge shows the refusal
            // message prefixed with "! ".
            TranslationResult tooShort = Wait(app.TranslateNoteAsync(new MemoryStream(Wav(Tone(0.1)))));
            Assert.Equal(TranslationOutcome.TooShort, tooShort.Outcome);
            Assert.Equal("! " + tooShort.Message, BadgeText(app));

            // With English as the source, the note needs the translation model, which the temp
            // folder does not contain.
            _config.TranslationSourceLanguage = "en";
            TranslationResult missing = Wait(app.TranslateNoteAsync(new MemoryStream(Wav(Tone(1.0)))));
            Assert.Equal((TranslationOutcome.Unavailable, Field<TranslationService>(app, "_translation").MissingModelMessage), (missing.Outcome, missing.Message));

            // Kannada goes to the Indic ear, which voice-note translation refuses with its own
            // message.
            _config.TranslationSourceLanguage = "kn";
            TranslationResult indic = Wait(app.TranslateNoteAsync(new MemoryStream(Wav(Tone(1.0)))));
            Assert.Equal(TranslationOutcome.Unavailable, indic.Outcome);
            Assert.StartsWith("Indic languages use the two-stage Indic ear", indic.Message);
            Assert.Equal("! " + indic.Message, BadgeText(app));
        });
    }

    [Fact]
    public void ALanguageSwitchRefusedLeavesEverythingAsItWas()
    {
        Run(app =>
        {
            var speech = Field<SpeechService>(app, "_speech");
            // No Indic model exists in the temp folder, so the switch is refused and both the
            // config and the speech service stay on English.
            Wait(app.SwitchLanguageAsync("kn"));
            Assert.StartsWith(_config.MissingIndicModelMessageFor("kn"), BadgeText(app));
            Assert.Equal(("en", "en"), (_config.Language, speech.Language));

            // A dictation in flight: the switch waits for it rather than pull its engine away.
            FieldInfo active = typeof(SpeechService).GetField("_activeTranscriptions", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Setting the private in-flight counter to 1 imitates a running transcription. It is
            // reset to 0 afterwards so the app ends with none counted.
            active.SetValue(speech, 1);
            Wait(app.ApplyAccuracyAsync(Config.AccurateAccuracyMode));
            Assert.Equal(SpeechService.BusyRefusalMessage, BadgeText(app));
            active.SetValue(speech, 0);
        });
    }

    /// <summary>
    /// A fast ear whose transcript follows the clause's length: blank under 1.5 s, "one" up to 4 s,
    /// "two" beyond. Scores per frame: blank 0.5, one 0.01·frames − 1, two 0.02·frames − 5.
    /// </summary>
    private void WriteLengthEar()
    {
        // The audio enters only through a mean multiplied by zero, so each frame's scores are
        // [0.5, 0.01·L − 1, 0.02·L − 5], where L is the length input. "one" beats blank above 150
        // frames, and "two" beats "one" above 400, because 0.02L − 5 > 0.01L − 1 there.
        new TinyOnnx.Graph()
            .Input("audio_signal", TinyOnnx.Float, 1, 80, "T")
            .Input("length", TinyOnnx.Int64, 1)
            .Floats("blank", new long[] { 1 }, 0.5f)
            .Floats("zero", new long[] { 1 }, 0f)
            .Floats("slopes", new long[] { 2 }, 0.01f, 0.02f)
            .Floats("offsets", new long[] { 2 }, -1f, -5f)
            .Node("Cast", "length", "frames", ("to", (long)TinyOnnx.Float))
            .Node("Mul", "frames,slopes", "scaled")
            .Node("Add", "scaled,offsets", "words")
            .Node("Concat", "blank,words", "row", ("axis", 0L))
            .Node("Transpose", "audio_signal", "steps", ("perm", new long[] { 0, 2, 1 }))
            .Node("ReduceMean", "steps", "mean", ("axes", new long[] { 2 }))
            .Node("Mul", "mean,zero", "flat")
            .Node("Add", "flat,row", "logits")
            .Output("logits", TinyOnnx.Float, 1, "T", 3)
            .Save(P("models/parakeet/model.onnx"));
        // Token ids follow the logits columns: 0 is the CTC blank, and 1 and 2 are the two words.
        Write("models/parakeet/tokens.txt", "<blk> 0\n▁one 1\n▁two 2\n");
    }

    private void Run(Action<TrayApplication> job)
    {
        // Continuations come back to the WinForms thread, as in the program.
        SynchronizationContext.SetSynchronizationContext(null);
        // using disposes the app after ExitThread in finally, even when the job throws.
        using var app = new TrayApplication(_config);
        // A startup error would make every later assertion meaningless, so it is checked before
        // the job runs.
        Assert.Null(app.StartupError);
        try
        {
            job(app);
        }
        finally
        {
            app.ExitThread();
        }
    }

    /// <summary>
    /// Pumps messages in 10 ms steps until done is true or time runs out. It returns silently on
    /// timeout, leaving callers to check the result.
    /// </summary>
    private static void Pump(Func<bool> done, double seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static void Wait(Task task)
    {
        Pump(() => task.IsCompleted);
        // GetResult rethrows the task's own exception rather than wrapping it in an
        // AggregateException.
        task.GetAwaiter().GetResult();
    }

    private static T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    /// <summary>
    /// Reads a private instance field by name through reflection, because the tests check state the
    /// app does not expose.
    /// </summary>
    private static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    private static string BadgeText(TrayApplication app)
    {
        // One pump applies any pending badge update before the form's only label is read.
        Application.DoEvents();
        return Field<StatusForm>(app, "_status").Controls.OfType<Label>().Single().Text;
    }

    /// <summary>
    /// 16,000 zero samples per second make silence.
    /// </summary>
    private static short[] Quiet(double seconds) => new short[(int)(seconds * 16000)];

    /// <summary>
    /// A 300 Hz sine clamped to the short range, so an amplitude of 40000 saturates at ±32767.
    /// </summary>
    private static short[] Tone(double seconds, double amplitude = 10000) =>
        Enumerable.Range(0, (int)(seconds * 16000)).Select(i => (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, amplitude * Math.Sin(2 * Math.PI * 300 * i / 16000)))).ToArray();

    private static byte[] Pcm(params short[][] parts)
    {
        short[] samples = parts.SelectMany(part => part).ToArray();
        var pcm = new byte[samples.Length * 2];
        // BlockCopy keeps each short's bytes in machine order, which on little-endian machines
        // matches 16-bit PCM.
        Buffer.BlockCopy(samples, 0, pcm, 0, pcm.Length);
        return pcm;
    }

    private static byte[] Wav(params short[][] parts) => AudioRecorder.BuildWavStream(Pcm(parts)).ToArray();
}
