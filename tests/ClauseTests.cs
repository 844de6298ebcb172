/*
 * Checks ClauseSplitter and ClausePolicy through their public members only. The splitter tests
 * feed synthetic PCM with a caller-chosen peak and check when a cut becomes ready and how many
 * bytes the cut and the tail hold. The policy tests check the per-clause cap and pause ramps, the
 * class cap and process-name classification.
 */
namespace SottoVox.Tests;

/// <summary>ClauseSplitter on 16 kHz 16-bit mono PCM; a default splitter is at clause 1 (cap 8000 ms, pause 450 ms).</summary>
public class ClauseSplitterTests
{
    private const float Loud = 0.5f;

    /// <summary>
    /// Samples alternate between +amplitude and -amplitude, low byte first. For short.MinValue,
    /// negating and casting back wraps to short.MinValue, so every sample is full-scale negative.
    /// </summary>
    private static byte[] Pcm(int ms, short amplitude)
    {
        var pcm = new byte[ms * ClauseSplitter.BytesPerMs];
        for (int i = 0; i < pcm.Length / 2; i++)
        {
            short s = (short)(i % 2 == 0 ? amplitude : -amplitude);
            pcm[i * 2] = (byte)s;
            pcm[i * 2 + 1] = (byte)(s >> 8);
        }
        return pcm;
    }

    /// <summary>
    /// The peak comes from the caller, not the samples, so a test can mark a buffer loud (0.5) or
    /// silent (0).
    /// </summary>
    private static void Append(ClauseSplitter splitter, byte[] pcm, float peak) => splitter.Append(pcm, pcm.Length, peak);

    [Theory]
    [InlineData(16000)]
    [InlineData(short.MinValue)] // clipped speech
    public void CutsAtPauseAfterEnoughSpeechKeepingTheQuietTail(short amplitude)
    {
        var splitter = new ClauseSplitter();
        Append(splitter, Pcm(1500, amplitude), Loud);
        // 440 ms of silence is still under the 450 ms pause; the next 10 ms reaches it.
        Append(splitter, Pcm(440, 0), 0f);
        Assert.False(splitter.CutReady);
        Append(splitter, Pcm(10, 0), 0f);
        Assert.True(splitter.CutReady);

        // Cut at the end of the voice plus 200 ms keep: 1700 ms; the remaining 250 ms of silence is the tail.
        var clause = splitter.TakeCut();
        Assert.Equal(1700 * ClauseSplitter.BytesPerMs, clause!.Length);
        Assert.Equal(new byte[250 * ClauseSplitter.BytesPerMs], splitter.TakeTail());
        // The tail is handed over once; a second call gives null.
        Assert.Null(splitter.TakeTail());
    }

    [Fact]
    public void NoCutOnPauseBeforeMinimumSpeech()
    {
        var splitter = new ClauseSplitter();
        // Speech 10 ms short of the minimum, then a 2000 ms pause, must not cut.
        Append(splitter, Pcm(ClauseSplitter.MinSpeechMs - 10, 16000), Loud);
        Append(splitter, Pcm(2000, 0), 0f);
        Assert.False(splitter.CutReady);
    }

    [Fact]
    public void CutsAtCapAtQuietestFrameOfLastFiveSeconds()
    {
        // 8 s of speech, no pause: a silent frame at 1000 ms (outside the 3000..8000 ms search
        // window) and a softer frame at 5000 ms inside it.
        var pcm = Pcm(8000, 16000);
        Array.Clear(pcm, 1000 * ClauseSplitter.BytesPerMs, ClauseSplitter.FrameBytes);
        // Only FrameBytes bytes are copied, so one frame at 5000 ms becomes soft.
        Array.Copy(Pcm(10, 400), 0, pcm, 5000 * ClauseSplitter.BytesPerMs, ClauseSplitter.FrameBytes);

        var splitter = new ClauseSplitter();
        // All but the last frame is 7990 ms, below the 8000 ms cap.
        splitter.Append(pcm, pcm.Length - ClauseSplitter.FrameBytes, Loud);
        Assert.False(splitter.CutReady);
        splitter.Append(Pcm(10, 16000), ClauseSplitter.FrameBytes, Loud);
        Assert.True(splitter.CutReady);

        Assert.Equal(5000 * ClauseSplitter.BytesPerMs, splitter.TakeCut()!.Length);
        // 8000 ms buffered minus the 5000 ms cut leaves 3000 ms.
        Assert.Equal(3000, splitter.BufferedMs);
    }
}

public class ClausePolicyTests
{
    [Fact]
    public void CapRampsFromPinnedOpeningToDocumentCeiling()
    {
        // 8000 + 22000 × k / 3, truncated, for clauses 3 and 4.
        int[] expected = { 8_000, 8_000, 8_000, 15_333, 22_666, 30_000, 30_000 };
        // Clause 4: 8000 + 44000 / 3 = 22666.67, kept as 22666.
        Assert.Equal(expected, Enumerable.Range(0, 7).Select(ClausePolicy.RampCapMs));
    }

    [Fact]
    public void PauseRampsFrom450To600()
    {
        int[] expected = { 450, 450, 450, 500, 550, 600, 600 };
        Assert.Equal(expected, Enumerable.Range(0, 7).Select(ClausePolicy.RampPauseMs));
    }

    [Fact]
    public void EffectiveCapIsTheSmallerOfClassCapAndRamp()
    {
        Assert.Equal(8_000, ClausePolicy.EffectiveCapMs(ApplicationClass.Messaging, 2));
        // At clause 4 the ramp is 22666, so the class cap must be the smaller; at clause 2 the
        // ramp's 8000 wins.
        Assert.Equal(ClausePolicy.MessagingCapMs, ClausePolicy.EffectiveCapMs(ApplicationClass.Messaging, 4));
    }

    [Fact]
    public void ClassifyTrimsAndStripsExeIgnoringCase()
    {
        Assert.Equal(ApplicationClass.Messaging, ClausePolicy.Classify(" Slack.EXE "));
        // A name without ".exe" is classified too.
        Assert.Equal(ApplicationClass.CodeOrTerminal, ClausePolicy.Classify("pwsh"));
    }

    [Fact]
    public void UnknownOrMissingProcessIsOther()
    {
        Assert.Equal(ApplicationClass.Other, ClausePolicy.Classify("notepad.exe"));
        Assert.Equal(ApplicationClass.Other, ClausePolicy.Classify("  "));
    }
}
