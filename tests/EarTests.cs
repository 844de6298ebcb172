/*
 * Tests the Indic speech pipeline: vocabulary loading and greedy CTC decoding, resampling to 16
 * kHz, WAV reading and log-mel features, and the two ONNX-backed ears, IndicEar and ParakeetEar.
 * The ear tests build tiny models with TinyOnnx.WriteParakeetLike. In those models each class has
 * a constant score plus optional weights on mel bins, so the expected text can be worked out by
 * hand. EarFixture supplies a tone–silence–tone signal and a model that reads tone as one class
 * and silence as another, shared by both ears. The OnnxTempDir base provides the temp paths used
 * through P and Write.
 */
using System.Text;

namespace SottoVox.Tests;

public class IndicDecoderTests : OnnxTempDir
{
    /// <summary>One frame per winner: score 1 for that class, 0 for the rest.</summary>
    internal static float[] Rows(int classes, params int[] winners)
    {
        // The layout is row-major, one row of classes per frame; for example Rows(3, 0, 2) gives
        // {1,0,0, 0,0,1}.
        var logits = new float[winners.Length * classes];
        for (int t = 0; t < winners.Length; t++) logits[t * classes + winners[t]] = 1;
        return logits;
    }

    [Fact]
    public void LoadVocab_ArrayIsIndexedByPosition() =>
        Assert.Equal(new[] { "▁ಕ", "ನ" }, IndicDecoder.LoadVocab(Write("v.json", "[\"▁ಕ\",\"ನ\"]")));

    /// <summary>
    /// For an object vocabulary the values are ids, so entries are placed by id whatever their
    /// order in the file: c with id 2 comes last.
    /// </summary>
    [Fact]
    public void LoadVocab_ObjectIsOrderedById() =>
        Assert.Equal(new[] { "a", "b", "c" }, IndicDecoder.LoadVocab(Write("v.json", "{\"c\":2,\"a\":0,\"b\":1}")));

    [Fact]
    public void LoadVocab_RefusesNonStringEntryNonIntegerIdAndScalarRoot()
    {
        // Three shapes are refused: a number inside the string array, a fractional id, and a root
        // that is neither array nor object.
        Assert.Throws<InvalidDataException>(() => IndicDecoder.LoadVocab(Write("a.json", "[\"a\",3]")));
        Assert.Throws<InvalidDataException>(() => IndicDecoder.LoadVocab(Write("o.json", "{\"a\":1.5}")));
        Assert.Throws<InvalidDataException>(() => IndicDecoder.LoadVocab(Write("s.json", "\"a\"")));
    }

    [Fact]
    public void GreedyCtc_CollapsesRepeatsAndBlankSeparatesARepeat()
    {
        // Blank is class 2 (just past the vocab): a a b _ b a -> a b b a, markers become spaces.
        var logits = Rows(3, 0, 0, 1, 2, 1, 0);
        // The marker on the first piece produces no leading space, which is why the output starts
        // "abb" and not " abb".
        Assert.Equal("abb a", IndicDecoder.GreedyCtc(logits, 6, 3, new[] { "▁a", "b" }));
    }

    /// <summary>
    /// Classes 0 and 1 both score 1 in the single frame, and class 0 ("a") must win, so argmax
    /// keeps the first maximum.
    /// </summary>
    [Fact]
    public void GreedyCtc_TieGoesToLowerClass() =>
        Assert.Equal("a", IndicDecoder.GreedyCtc(new float[] { 1, 1, 0 }, 1, 3, new[] { "a", "b" }));

    /// <summary>
    /// Two steps of three classes need 6 values and only 5 are given.
    /// </summary>
    [Fact]
    public void GreedyCtc_RefusesLogitsShorterThanStepsTimesClasses() =>
        Assert.Throws<ArgumentException>(() => IndicDecoder.GreedyCtc(new float[5], 2, 3, new[] { "a", "b" }));
}

public class IndicResamplerTests
{
    /// <summary>
    /// A sine at hz Hz sampled at rate, with peak amp.
    /// </summary>
    internal static float[] Tone(int count, double hz, int rate, float amp = 0.5f) =>
        Enumerable.Range(0, count).Select(n => (float)(amp * Math.Sin(2 * Math.PI * hz * n / rate))).ToArray();

    /// <summary>
    /// RMS over the half-open range [from, to), used to skip samples near the ends.
    /// </summary>
    static double Rms(float[] x, int from, int to) =>
        Math.Sqrt(x.Skip(from).Take(to - from).Sum(v => (double)v * v) / (to - from));

    [Fact]
    public void Resample_44100To16000_KeepsLengthRatioAndLevel()
    {
        // One second at 44.1 kHz must come out as exactly 16000 samples. A sine of peak 0.5 has an
        // RMS of 0.5/√2 ≈ 0.354, checked to ±2% with 100 samples trimmed from each end.
        var sine = IndicResampler.Resample(Tone(44100, 1000, 44100), 44100, 16000);
        Assert.Equal(16000, sine.Length);
        Assert.InRange(Rms(sine, 100, 15900), 0.5 / Math.Sqrt(2) * 0.98, 0.5 / Math.Sqrt(2) * 1.02);

        // The weight sum divides out, so a constant survives even where the kernel overhangs the ends.
        var dc = IndicResampler.Resample(Enumerable.Repeat(0.3f, 4410).ToArray(), 44100, 16000);
        // 4410 samples is 0.1 s, which is 1600 samples at 16 kHz.
        Assert.Equal(1600, dc.Length);
        Assert.All(dc, v => Assert.InRange(v, 0.299f, 0.301f));
    }

    [Fact]
    public void Resample_44100To16000_RemovesToneAboveNewNyquist()
    {
        // 12 kHz lies above the 8 kHz Nyquist of the output rate, so what passes through must stay
        // under 1% of the tone's RMS.
        var alias = IndicResampler.Resample(Tone(44100, 12000, 44100), 44100, 16000);
        Assert.True(Rms(alias, 100, 15900) < 0.01 * 0.5 / Math.Sqrt(2));
    }

    [Fact]
    public void Resample_SameRateReturnsInput()
    {
        var x = new float[] { 1, 2 };
        // Assert.Same checks that the very same array comes back, not a copy.
        Assert.Same(x, IndicResampler.Resample(x, 16000, 16000));
    }

    [Fact]
    public void Resample_RefusesNonPositiveRates()
    {
        Assert.Throws<ArgumentException>(() => IndicResampler.Resample(new float[8], 0, 16000));
        Assert.Throws<ArgumentException>(() => IndicResampler.Resample(new float[8], 44100, -1));
    }
}

public class IndicFeaturesTests : OnnxTempDir
{
    /// <summary>
    /// Builds a 44-byte canonical PCM header. claimedData overrides the data chunk size so a header
    /// can claim more bytes than the file holds.
    /// </summary>
    internal static byte[] Wav(short channels, int rate, short bits, short[] samples, int? claimedData = null)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        int data = samples.Length * 2;
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write(channels); w.Write(rate);
        // Byte rate and block align are derived from channels, rate and bits.
        w.Write(rate * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(claimedData ?? data);
        foreach (var s in samples) w.Write(s);
        return ms.ToArray();
    }

    float[] Read(byte[] wav, out int rate)
    {
        var path = P("x.wav");
        File.WriteAllBytes(path, wav);
        return IndicFeatures.ReadWavMono(path, out rate);
    }

    [Fact]
    public void ReadWavMono_AveragesStereoChannels()
    {
        // Frames (0.5, -0.25) and (-1, 0) average to 0.125 and -0.5.
        var mono = Read(Wav(2, 8000, 16, new short[] { 16384, -8192, -32768, 0 }), out int rate);
        Assert.Equal(8000, rate);
        Assert.Equal(new[] { 0.125f, -0.5f }, mono);
    }

    [Fact]
    public void ReadWavMono_RefusesChunkRunningPastEnd() =>
        Assert.Throws<InvalidDataException>(() => Read(Wav(1, 16000, 16, new short[4], claimedData: 100), out _));

    [Fact]
    public void ReadWavMono_RefusesNon16Bit() =>
        Assert.Throws<NotSupportedException>(() => Read(Wav(1, 16000, 8, new short[4]), out _));

    [Fact]
    public void LogMel_GivesHopFramesAndZeroMeanUnitStdPerBin()
    {
        var rng = new Random(1);
        // The fixed seed makes the noise, and so the statistics, the same on every run.
        var noise = Enumerable.Range(0, 16000).Select(_ => (float)(rng.NextDouble() - 0.5)).ToArray();
        var mel = IndicFeatures.LogMel(noise, 16000);

        Assert.Equal(80, mel.Bins);
        // A hop of 160 samples at 16 kHz is 10 ms, so one second gives 16000/160 + 1 = 101 frames.
        Assert.Equal(16000 / 160 + 1, mel.Frames);
        for (int bin = 0; bin < 80; bin++)
        {
            var row = Enumerable.Range(0, mel.Frames).Select(f => (double)mel[bin, f]).ToArray();
            double mean = row.Average();
            // This uses the sample standard deviation (n − 1); the per-bin normalisation must
            // match it to within 0.001.
            double std = Math.Sqrt(row.Sum(v => (v - mean) * (v - mean)) / (row.Length - 1));
            Assert.InRange(mean, -1e-4, 1e-4);
            Assert.InRange(std, 0.999, 1.001);
        }
    }
}

/// <summary>Models and a signal shared by both ears.</summary>
internal static class EarFixture
{
    /// <summary>Tone 1000 Hz, silence, tone; 0.3 s each at 16 kHz.</summary>
    public static float[] ToneSilenceTone()
    {
        // 4800 samples at 16 kHz is 0.3 s.
        var tone = IndicResamplerTests.Tone(4800, 1000, 16000);
        return tone.Concat(new float[4800]).Concat(tone).ToArray();
    }

    /// <summary>
    /// Three classes scored from mel bin 26, whose triangle peaks near 1006 Hz: class 0 = +bin,
    /// class 1 = -bin, class 2 = a flat 0.3. Per-bin normalisation puts tone frames (2/3 of them)
    /// near +0.71 and silent ones near -1.41, so tone reads as class 0 and silence as class 1.
    /// </summary>
    public static void WriteToneReader(string path)
    {
        var w = new float[80, 3];
        w[26, 0] = 1;
        w[26, 1] = -1;
        TinyOnnx.WriteParakeetLike(path, new float[] { 0, 0, 0.3f }, w);
    }
}

public class IndicEarTests : OnnxTempDir
{
    /// <summary>
    /// Two pieces, so class 2 is the blank in these models.
    /// </summary>
    string Vocab() => Write("vocab.json", "[\"▁ಕ\",\"ನ\"]");

    [Fact]
    public void Ctor_RefusesModelWithoutAudioSignal()
    {
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[3], signalInput: "features");
        var ex = Assert.Throws<InvalidDataException>(() => new IndicEar(P("m.onnx"), Vocab()));
        // The message names the required input and lists the inputs the model actually has.
        Assert.Contains("no input named 'audio_signal'; it has [features, length]", ex.Message);
    }

    [Fact]
    public void TranscribeAudio_DecodesEach30sWindowAndJoinsWithSpaces()
    {
        // Every frame scores class 0, so each window reads "ಕ"; two full windows plus a trailing
        // window of exactly MinChunkSamples (320) make three.
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[] { 1, 0, 0 });
        using var ear = new IndicEar(P("m.onnx"), Vocab());
        Assert.Equal("ಕ ಕ ಕ", ear.TranscribeAudio(new float[2 * 480_000 + 320], 16000));
    }

    [Fact]
    public void TranscribeAudio_ReadsToneSilenceTone()
    {
        EarFixture.WriteToneReader(P("m.onnx"));
        using var ear = new IndicEar(P("m.onnx"), Vocab());
        // Tone gives "▁ಕ", silence gives "ನ", and the second tone gives "▁ಕ" again, whose marker
        // becomes the space in "ಕನ ಕ".
        Assert.Equal("ಕನ ಕ", ear.TranscribeAudio(EarFixture.ToneSilenceTone(), 16000));
    }
}

public class ParakeetEarTests : OnnxTempDir
{
    /// <summary>
    /// Each line is a piece and its id; &lt;blk&gt; marks the blank.
    /// </summary>
    string Tokens(string text = "▁ಕ 0\nನ 1\n<blk> 2\n") => Write("tokens.txt", text);

    [Fact]
    public void Ctor_RefusesModelWithoutAudioSignal()
    {
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[3], signalInput: "features");
        var ex = Assert.Throws<InvalidDataException>(() => new ParakeetEar(P("m.onnx"), Tokens()));
        Assert.Contains("no input named 'audio_signal'; it has [features, length]", ex.Message);
    }

    [Fact]
    public void Ctor_RefusesTokensWithoutBlank()
    {
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[2]);
        var ex = Assert.Throws<InvalidDataException>(() => new ParakeetEar(P("m.onnx"), Tokens("a 0\nb 1\n")));
        Assert.Contains("no <blk> token", ex.Message);
    }

    [Fact]
    public void Transcribe_RefusesModelClassCountOtherThanTokenCount()
    {
        // A model with four classes loads without complaint; the mismatch with three tokens is
        // only caught when Transcribe runs.
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[4]);
        using var ear = new ParakeetEar(P("m.onnx"), Tokens());
        // 80 bins by 2 frames, all zero.
        var ex = Assert.Throws<InvalidDataException>(() => ear.Transcribe(new MelSpectrogram(80, 2, new float[160])));
        Assert.Contains("model returns 4 classes but 3 tokens", ex.Message);
    }

    [Fact]
    public void Transcribe_GreedyDecodesWithBlankFromTokensFile()
    {
        // Logits are mel bins 0..2. Blank is id 0 here: a a b _ b tie(a=b) -> a b b a.
        var w = new float[80, 3];
        for (int c = 0; c < 3; c++) w[c, c] = 1;
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[3], w);
        using var ear = new ParakeetEar(P("m.onnx"), Tokens("<blk> 0\n▁a 1\nb 2\n"));

        var rows = IndicDecoderTests.Rows(3, 1, 1, 2, 0, 2, 1);
        // Frame 5 also gets class 2, so a and b tie and the lower class, a, is read.
        rows[5 * 3 + 2] = 1;
        var data = new float[80 * 6];
        for (int t = 0; t < 6; t++)
            for (int c = 0; c < 3; c++) data[c * 6 + t] = rows[t * 3 + c];
        Assert.Equal("abb a", ear.Transcribe(new MelSpectrogram(80, 6, data)));
    }

    [Fact]
    public void TranscribeAudio_CutsWindowsAfterResamplingTo16k()
    {
        // 31 s at 32 kHz is 992 000 samples (three raw windows) but 496 000 at 16 kHz: two windows.
        TinyOnnx.WriteParakeetLike(P("m.onnx"), new float[] { 1, 0, 0 });
        using var ear = new ParakeetEar(P("m.onnx"), Tokens());
        Assert.Equal("ಕ ಕ", ear.TranscribeAudio(new float[31 * 32000], 32000));
    }

    [Fact]
    public void TranscribeWav_ReadsToneSilenceTone()
    {
        EarFixture.WriteToneReader(P("m.onnx"));
        // The float signal is scaled to 16-bit PCM so it can be written as a WAV.
        var pcm = EarFixture.ToneSilenceTone().Select(v => (short)(v * 32767)).ToArray();
        File.WriteAllBytes(P("a.wav"), IndicFeaturesTests.Wav(1, 16000, 16, pcm));
        using var ear = new ParakeetEar(P("m.onnx"), Tokens());
        // The WAV path must give the same text as TranscribeAudio on the float signal.
        Assert.Equal("ಕನ ಕ", ear.TranscribeWav(P("a.wav")));
    }
}
