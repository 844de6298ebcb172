using System.Text;

namespace SottoVox.Tests;

/// <summary>
/// A models root holding tiny VITS voices: each token id comes out as 2205 samples of its own value
/// at 22 050 Hz, which is exactly 2400 samples (0.1 s) once resampled to 24 000 Hz.
/// </summary>
public abstract class VoiceFixture : OnnxTempDir
{
    protected string Root => Path.Combine(Dir, "models");

    protected void AddVoice(string folder, string tokens)
    {
        TinyOnnx.WriteVitsLike(P($"models/tts/{folder}/model.onnx"), 2205);
        File.WriteAllText(P($"models/tts/{folder}/tokens.txt"), tokens, new UTF8Encoding(false));
    }

    /// <summary>The ids the model was fed, read from the middle of each 2400-sample run.</summary>
    protected static long[] Ids(float[] audio)
    {
        Assert.Equal(0, audio.Length % 2400);
        return Enumerable.Range(0, audio.Length / 2400).Select(k => (long)Math.Round(audio[k * 2400 + 1200])).ToArray();
    }
}

[Collection("BaseDirectory")]
public class KannadaVoiceTests : VoiceFixture
{
    long[] Speak(string tokens, string text)
    {
        AddVoice("syspin-kn-female", tokens);
        using var voice = new KannadaVoice(Root);
        return Ids(voice.Speak(text, "female", "kn"));
    }

    [Fact]
    public void Speak_WrapsEachKnownCharInTableBlankAndDropsUnknown() =>
        // No <BLNK> line, so the Syspin Kannada blank 81 is used; 'x' is not in the map.
        Assert.Equal(new long[] { 81, 5, 81, 6, 81 }, Speak("ಕ 5\nನ 6\n", "ಕxನ"));

    [Fact]
    public void Speak_TokensFileBlnkOverridesTableBlank() =>
        Assert.Equal(new long[] { 3, 5, 3 }, Speak("<BLNK> 3\nಕ 5\n", "ಕ"));

    [Fact]
    public void Speak_StripsZeroWidthComposesNfcAndMergesSplitVowelSign()
    {
        // ZWSP/ZWNJ are in the map but must never reach the model; U+0CC2 U+0CD5 becomes ೋ and
        // the decomposed U+0CC6 U+0CC2 composes to ೊ.
        var tokens = "ಕ 5\n\u200B 7\n\u200C 8\nೋ 9\nೊ 10\n";
        var ids = Speak(tokens, "\u200Bಕ\u200C\u0CC2\u0CD5ಕ\u0CC6\u0CC2");
        Assert.Equal(new long[] { 81, 5, 81, 9, 81, 5, 81, 10, 81 }, ids);
    }

    [Fact]
    public void SaveWav_WritesMono16BitHeaderAndClampedSamples()
    {
        KannadaVoice.SaveWav(new[] { 0.5f, -1f, 2f }, P("out/a.wav"), 22050);
        using var r = new BinaryReader(File.OpenRead(P("out/a.wav")));
        string Tag() => Encoding.ASCII.GetString(r.ReadBytes(4));

        Assert.Equal(("RIFF", 36 + 6, "WAVE", "fmt ", 16), (Tag(), r.ReadInt32(), Tag(), Tag(), r.ReadInt32()));
        // PCM, mono, rate, byte rate, block align, bits.
        Assert.Equal((1, 1, 22050, 44100, 2, 16), (r.ReadInt16(), r.ReadInt16(), r.ReadInt32(), r.ReadInt32(), r.ReadInt16(), r.ReadInt16()));
        Assert.Equal(("data", 6), (Tag(), r.ReadInt32()));
        Assert.Equal((16383, -32767, 32767), (r.ReadInt16(), r.ReadInt16(), r.ReadInt16()));
        Assert.Equal(50, r.BaseStream.Length);
    }
}

[Collection("BaseDirectory")]
public class SpeakControllerTests : VoiceFixture
{
    readonly List<string> _lines = new();
    readonly List<(float[] Samples, int Rate)> _played = new();

    SpeakController Controller(Func<float[], int, CancellationToken, bool>? player = null) =>
        new(new Config(), new KannadaVoice(Root), _lines.Add, player ?? ((s, rate, _) => { _played.Add((s, rate)); return true; }));

    static void Idle(SpeakController c) => Assert.True(c.WaitForIdleAsync().Wait(TimeSpan.FromSeconds(30)));

    [Fact]
    public void ToggleSpeak_PlaysKannadaClauseAt24k()
    {
        AddVoice("syspin-kn-female", "ಕ 5\nನ 6\n");
        using var c = Controller();
        c.AppendDictationClause("ಕನ", "kn");
        c.ToggleSpeak(false);
        Idle(c);

        var (samples, rate) = Assert.Single(_played);
        Assert.Equal(24000, rate);
        Assert.Equal(new long[] { 81, 5, 81, 6, 81 }, Ids(samples));
    }

    [Fact]
    public void ToggleSpeak_SecondPressStopsPlayback()
    {
        AddVoice("syspin-kn-female", "ಕ 5\n");
        using var started = new ManualResetEventSlim();
        bool sawCancel = false;
        using var c = Controller((_, _, ct) =>
        {
            started.Set();
            // Polled: a stop disposes the token source, after which ct.WaitHandle would throw.
            sawCancel = SpinWait.SpinUntil(() => ct.IsCancellationRequested, TimeSpan.FromSeconds(30));
            return !sawCancel;
        });
        c.AppendDictationClause("ಕ", "kn");
        c.ToggleSpeak(false);
        Assert.True(started.Wait(TimeSpan.FromSeconds(30)));

        c.ToggleSpeak(true);          // ignored while dictating
        Assert.True(c.IsSpeaking);
        c.ToggleSpeak(false);
        Idle(c);
        Assert.True(sawCancel);
        Assert.False(c.IsSpeaking);
    }

    [Fact]
    public void ToggleSpeak_WithoutModelSaysNoVoice()
    {
        using var c = Controller();
        c.AppendDictationClause("ಕನ್ನಡ", "kn");
        c.ToggleSpeak(false);
        Idle(c);
        Assert.Equal(new[] { "No voice for Kannada yet." }, _lines);
        Assert.Empty(_played);
    }

    [Fact]
    public void ToggleSpeak_ReadsEnglishWithHindiMaleVoice()
    {
        // Only the Hindi male voice exists; its table blank is 119.
        AddVoice("syspin-hi-male", "h 1\ni 2\n");
        using var c = Controller();
        c.AppendDictationClause("hi", "en");
        c.ToggleSpeak(false);
        Idle(c);
        Assert.Equal(new long[] { 119, 1, 119, 2, 119 }, Ids(Assert.Single(_played).Samples));
    }
}
