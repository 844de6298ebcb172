namespace SottoVox.Tests;

public class VadTests
{
    static readonly string ModelPath = Path.Combine(AppContext.BaseDirectory, "silero_vad_v5.onnx");

    // A voice-like signal Silero accepts: a glottal pulse train (f0 set by seed) through three
    // vowel formant resonators, vowel changing and amplitude swinging at a 4 Hz syllable rate.
    static byte[] Voice(int frames, int seed)
    {
        double[][] vowels = [[730, 1090, 2440], [270, 2290, 3010], [300, 870, 2240], [530, 1840, 2480]];
        var rng = new Random(seed);
        var y1 = new double[3]; var y2 = new double[3];
        var pcm = new byte[frames * 1024];
        double phase = 0.999, r = Math.Exp(-Math.PI * 100 / 16000);
        for (int i = 0; i < frames * 512; i++)
        {
            double t = i / 16000.0, sum = 0;
            phase += (95 + 20 * seed + 15 * Math.Sin(2 * Math.PI * 0.7 * t)) / 16000;
            double x = 0.02 * (rng.NextDouble() - 0.5);
            if (phase >= 1) { phase -= 1; x += 1; }
            var f = vowels[((int)(t * 4) + seed) % 4];
            for (int k = 0; k < 3; k++)
            {
                double y = x + 2 * r * Math.Cos(2 * Math.PI * f[k] / 16000) * y1[k] - r * r * y2[k];
                y2[k] = y1[k]; y1[k] = y; sum += y / (k + 1);
            }
            short s = (short)Math.Max(-32000, Math.Min(32000, sum * (0.6 + 0.4 * Math.Cos(8 * Math.PI * t)) * 800));
            pcm[2 * i] = (byte)s; pcm[2 * i + 1] = (byte)(s >> 8);
        }
        return pcm;
    }

    // 3 s (48000 samples) of silence with voice bursts at the given 512-sample frames.
    static byte[] Clip(params (int At, int Frames)[] bursts)
    {
        var pcm = new byte[96000];
        int seed = 1;
        foreach (var (at, frames) in bursts)
            Buffer.BlockCopy(Voice(frames, seed++), 0, pcm, at * 1024, frames * 1024);
        return pcm;
    }

    static byte[] Slice(byte[] pcm, int fromSample, int toSample) => pcm.Skip(fromSample * 2).Take((toSample - fromSample) * 2).ToArray();

    // Bursts at frames 16-31 and 36-51 (gap 128 ms: their pads overlap, so they merge) and 72-83
    // (gap 640 ms: kept apart). Each run gets 3200 samples before and 4800 after.
    static readonly (int, int)[] ThreeBursts = [(16, 16), (36, 16), (72, 12)];
    static byte[] ThreeBurstsKept(byte[] pcm) =>
        Slice(pcm, 16 * 512 - 3200, 52 * 512 + 4800).Concat(Slice(pcm, 72 * 512 - 3200, 84 * 512 + 4800)).ToArray();

    [Fact]
    public void GatePcm_DropsSilence()
    {
        using var vad = new VadGate(ModelPath);
        var result = vad.GatePcm(new byte[32000]);
        Assert.True(result.Dropped);
        Assert.Empty(result.GatedPcm);
        Assert.Equal(0, result.SpeechMs);
        Assert.Equal(1000, result.TotalMs);
    }

    [Fact]
    public void GatePcm_DropsSpeechShorterThanMinimum()
    {
        using var vad = new VadGate(ModelPath);
        var result = vad.GatePcm(Clip((16, 6)));
        Assert.True(result.Dropped);
        Assert.Equal(6 * 32, result.SpeechMs);
        Assert.Empty(result.GatedPcm);
    }

    [Fact]
    public void GatePcm_KeepsPaddedRuns_MergingOverlappingPads()
    {
        using var vad = new VadGate(ModelPath);
        var pcm = Clip(ThreeBursts);
        var result = vad.GatePcm(pcm);
        Assert.False(result.Dropped);
        Assert.Equal(44 * 32, result.SpeechMs);
        Assert.Equal(ThreeBurstsKept(pcm), result.GatedPcm);
        Assert.Equal((26432 + 14144) / 16, result.KeptMs);
        Assert.Equal(3000, result.TotalMs);
    }

    [Fact]
    public void StreamGate_EmitsPaddedSpeechAndDropsSilence()
    {
        using var vad = new VadGate(ModelPath);
        var gate = vad.CreateStreamGate();
        var pcm = Clip(ThreeBursts);
        var emitted = new List<byte>();
        var frames = new List<(int Ms, bool Speech)>();
        Action<byte[], int, int> emit = (b, o, n) => emitted.AddRange(b.Skip(o).Take(n));
        Action<int, bool> classified = (ms, speech) => frames.Add((ms, speech));
        // Odd-sized buffers: the gate must assemble whole frames itself.
        for (int at = 0; at < pcm.Length; at += 700)
            gate.Process(pcm, at, Math.Min(700, pcm.Length - at), emit, classified);
        gate.FlushTail(emit, classified);

        // Same bytes as the batch gate: silence past the 300 ms post pad is held back and only
        // its last 200 ms is emitted ahead of the next speech frame.
        Assert.Equal(ThreeBurstsKept(pcm), emitted.ToArray());
        // 93 whole frames, then a 384-sample tail counted as 768 / 32 = 24 ms.
        Assert.Equal(94, frames.Count);
        Assert.Equal(24, frames[^1].Ms);
        var speechFrames = Enumerable.Range(0, 94).Where(i => frames[i].Speech);
        Assert.Equal(Enumerable.Range(16, 16).Concat(Enumerable.Range(36, 16)).Concat(Enumerable.Range(72, 12)), speechFrames);
        Assert.Equal(3000, gate.SessionTotalMs);
        Assert.Equal(44 * 32, gate.ConsumeClauseStats().SpeechMs);
        Assert.Equal(0, gate.ClauseSpeechMs);
    }

    [Fact]
    public void TryExtractPcm16kMono_ReadsBuiltWavAndRestoresPosition()
    {
        var pcm = new byte[] { 1, 2, 3, 4, 5, 6 };
        using var wav = VadGate.BuildWavStream(pcm);
        wav.Position = 10;
        Assert.True(VadGate.TryExtractPcm16kMono(wav, out var read));
        Assert.Equal(pcm, read);
        Assert.Equal(10, wav.Position);
    }

    [Fact]
    public void TryExtractPcm16kMono_RefusesOtherFormats()
    {
        // Header offsets: channels at 22, sample rate at 24, bits per sample at 34.
        static bool Extract(int offset, byte[] value)
        {
            var wav = VadGate.BuildWavStream(new byte[100]).ToArray();
            Buffer.BlockCopy(value, 0, wav, offset, value.Length);
            bool ok = VadGate.TryExtractPcm16kMono(new MemoryStream(wav), out var pcm);
            Assert.Empty(pcm);
            return ok;
        }
        Assert.False(Extract(24, BitConverter.GetBytes(8000)));
        Assert.False(Extract(22, BitConverter.GetBytes((short)2)));
        Assert.False(Extract(34, BitConverter.GetBytes((short)8)));
        // A fmt chunk size at 16 that runs far past the end.
        Assert.False(Extract(16, BitConverter.GetBytes(int.MaxValue)));
    }

    [Fact]
    public void Constructor_RefusesModelWithoutSileroInputs()
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".onnx");
        File.WriteAllBytes(path, IdentityModel());
        try
        {
            var ex = Assert.Throws<InvalidDataException>(() => new VadGate(path));
            Assert.Contains("found [x]", ex.Message);
        }
        finally { File.Delete(path); }
    }

    // A valid ONNX protobuf: one Identity node from float input "x" to output "y".
    static byte[] IdentityModel()
    {
        static byte[] Varint(ulong v) { var b = new List<byte>(); for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80)); b.Add((byte)v); return b.ToArray(); }
        static byte[] Num(int field, long v) => [.. Varint((ulong)(field << 3)), .. Varint((ulong)v)];
        static byte[] Msg(int field, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return [.. Varint((ulong)(field << 3 | 2)), .. Varint((ulong)body.Length), .. body];
        }
        static byte[] Str(int field, string s) => Msg(field, System.Text.Encoding.UTF8.GetBytes(s));
        static byte[] Value(int field, string name) =>
            Msg(field, Str(1, name), Msg(2, Msg(1, Num(1, 1), Msg(2, Msg(1, Num(1, 1))))));
        var graph = Msg(7, Msg(1, Str(1, "x"), Str(2, "y"), Str(4, "Identity")), Str(2, "g"), Value(11, "x"), Value(12, "y"));
        return [.. Num(1, 7), .. Msg(8, Num(2, 13)), .. graph];
    }
}
