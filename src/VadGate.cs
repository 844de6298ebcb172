/*
 * Detects speech in 16 kHz mono 16-bit PCM with an ONNX voice-activity model and keeps only the
 * padded speech. VadGate loads the model once. GatePcm classifies every 512-sample frame of a
 * whole buffer and then cuts out padded, merged speech runs. CreateStreamGate hands out
 * VadStreamGate instances that push frames one at a time through InferFrame. Both paths share one
 * InferenceSession under a lock, so concurrent callers run one after another, while each stream
 * gate owns its own recurrent state and context window. TryExtractPcm16kMono and BuildWavStream
 * convert between WAV bytes and the raw PCM these methods take.
 */
using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace SottoVox;

public sealed class VadGate : IDisposable
{
    public const int SampleRate = 16000;
    public const int BytesPerSample = 2;
    /// <summary>
    /// 16000 samples per second times 2 bytes, divided by 1000, gives 32 bytes per millisecond.
    /// </summary>
    public const int BytesPerMs = 32;
    public const int FrameSamples = 512;
    /// <summary>
    /// 512 samples at 16000 Hz last 32 ms; every full frame is counted as exactly this long.
    /// </summary>
    public const int FrameMs = 32;
    /// <summary>
    /// Each model window is these 64 trailing samples of the previous window followed by 512 new
    /// samples, 576 floats in all.
    /// </summary>
    public const int ContextSamples = 64;
    public const float SpeechThreshold = 0.5f;
    public const int PrePadMs = 200;
    public const int PostPadMs = 300;
    /// <summary>
    /// Only GatePcm uses this: 12 speech frames make 384 ms and are rejected, while 13 make 416 ms
    /// and pass.
    /// </summary>
    public const int MinSpeechMs = 400;

    /// <summary>
    /// 200 ms gives 3200 samples before each speech run, and 300 ms gives 4800 samples after it.
    /// </summary>
    private const int PrePadSamples = PrePadMs * SampleRate / 1000;
    private const int PostPadSamples = PostPadMs * SampleRate / 1000;
    /// <summary>
    /// A scalar tensor (empty shape) holding the sample rate, shared by every InferFrame call.
    /// </summary>
    private static readonly DenseTensor<long> SampleRateTensor =
        new(new long[] { SampleRate }, [], false);

    private static readonly int[] InputDims = [1, FrameSamples + ContextSamples];
    private static readonly int[] StateDims = [2, 1, 128];
    /// <summary>
    /// Must equal the product of StateDims, because the state array is wrapped with those
    /// dimensions.
    /// </summary>
    internal const int StateSize = 2 * 1 * 128;

    private readonly InferenceSession _session;
    /// <summary>
    /// Guards every session run and the disposal flag, so one session serves all callers in turn.
    /// </summary>
    private readonly object _runSync = new();
    private bool _disposed;

    /// <summary>
    /// Throws if the file is missing, and disposes the session before throwing when the model lacks
    /// the three expected inputs; only input names are checked, not shapes.
    /// </summary>
    public VadGate(string modelPath)
    {
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            throw new FileNotFoundException("VAD model not found: " + modelPath, modelPath);
        ModelPath = modelPath;

        using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
        _session = new InferenceSession(modelPath, options);
        if (!_session.InputMetadata.ContainsKey("input") ||
            !_session.InputMetadata.ContainsKey("state") ||
            !_session.InputMetadata.ContainsKey("sr"))
        {
            _session.Dispose();
            throw new InvalidDataException(
                modelPath + ": expected Silero VAD v5 inputs [input, state, sr]; found [" +
                string.Join(", ", _session.InputMetadata.Keys) + "]");
        }
    }

    public string ModelPath { get; }

    public VadStreamGate CreateStreamGate() => new(this);

    /// <summary>
    /// Gates one complete buffer using a fresh recurrent state, so separate calls never influence
    /// each other. The first result argument is true on the early exits where nothing is kept and
    /// false when speech survives.
    /// </summary>
    public VadGateResult GatePcm(byte[] pcm)
    {
        var clock = Stopwatch.StartNew();
        if (pcm is null || pcm.Length < BytesPerSample)
        {
            clock.Stop();
            return new VadGateResult(true, Array.Empty<byte>(), 0, 0, 0, clock.Elapsed.TotalMilliseconds);
        }

        // An odd trailing byte is ignored. The frame count rounds up: for example, 1000 samples
        // give 2 frames, and the second frame has 488 real samples followed by zeros.
        int samples = pcm.Length / BytesPerSample;
        int originalMs = (int)Math.Round(samples * 1000.0 / SampleRate);
        int frameCount = (samples + FrameSamples - 1) / FrameSamples;
        var isSpeech = new bool[frameCount];
        int speechFrames = 0;

        lock (_runSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            var state = new float[StateSize];
            var inputBuffer = new float[FrameSamples + ContextSamples];
            var sampleRateTensor = new DenseTensor<long>(new long[] { SampleRate }, [], false);

            for (int frameIndex = 0; frameIndex < frameCount; frameIndex++)
            {
                // The first frame sees zero context. Later frames shift input positions 512 to
                // 575, the last new samples of the previous frame, into the context slot.
                if (frameIndex == 0)
                    Array.Clear(inputBuffer, 0, ContextSamples);
                else
                    Array.Copy(inputBuffer, FrameSamples, inputBuffer, 0, ContextSamples);

                int sampleStart = frameIndex * FrameSamples;
                int valid = Math.Min(FrameSamples, samples - sampleStart);
                for (int i = 0; i < valid; i++)
                {
                    int byteIndex = (sampleStart + i) * BytesPerSample;
                    // Reads signed little-endian 16-bit samples and scales them into the range -1
                    // to just under 1.
                    short pcmSample = unchecked((short)(pcm[byteIndex] | (pcm[byteIndex + 1] << 8)));
                    inputBuffer[ContextSamples + i] = pcmSample / 32768f;
                }
                // Zeroes the unused tail of a short final frame so samples from the previous frame
                // do not leak into it.
                if (valid < FrameSamples)
                    Array.Clear(inputBuffer, ContextSamples + valid, FrameSamples - valid);

                var input = new DenseTensor<float>(new Memory<float>(inputBuffer), InputDims, false);
                var stateTensor = new DenseTensor<float>(new Memory<float>(state), StateDims, false);
                var named = new NamedOnnxValue[]
                {
                    NamedOnnxValue.CreateFromTensor("input", input),
                    NamedOnnxValue.CreateFromTensor("state", stateTensor),
                    NamedOnnxValue.CreateFromTensor("sr", sampleRateTensor)
                };

                using var outputs = _session.Run(named);
                float probability = outputs[0].AsEnumerable<float>().First();
                // The second output is the next recurrent state; it is copied back so the
                // following frame continues from it.
                var nextState = outputs[1].AsTensor<float>();
                int stateIndex = 0;
                foreach (float value in nextState) state[stateIndex++] = value;

                if (probability >= SpeechThreshold)
                {
                    isSpeech[frameIndex] = true;
                    speechFrames++;
                }
            }
        }

        // Every speech frame counts 32 ms, including a short final one.
        int speechMs = speechFrames * FrameMs;
        if (speechMs < MinSpeechMs)
        {
            clock.Stop();
            return new VadGateResult(true, Array.Empty<byte>(), speechMs, 0, originalMs,
                clock.Elapsed.TotalMilliseconds);
        }

        // Collects half-open sample ranges in ascending order. For example, speech frames 10 to 12
        // give runStart 10 and runEnd 13, so the range is 5120-3200=1920 to 6656+4800=11456,
        // clamped to the buffer length.
        var ranges = new List<(int Start, int EndExclusive)>();
        for (int i = 0; i < frameCount;)
        {
            if (!isSpeech[i]) { i++; continue; }
            int runStart = i;
            while (i < frameCount && isSpeech[i]) i++;
            int runEnd = i;
            int paddedStart = Math.Max(0, runStart * FrameSamples - PrePadSamples);
            int paddedEnd = Math.Min(samples, runEnd * FrameSamples + PostPadSamples);
            // Runs merge when their padded ranges touch or overlap, that is when the silent gap is
            // at most 8000 samples. A gap of 15 frames (7680 samples) merges; a gap of 16 frames
            // (8192 samples) does not.
            if (ranges.Count > 0 && paddedStart <= ranges[^1].EndExclusive)
            {
                var previous = ranges[^1];
                ranges[^1] = (previous.Start, Math.Max(previous.EndExclusive, paddedEnd));
            }
            else ranges.Add((paddedStart, paddedEnd));
        }

        int totalSamples = 0;
        foreach ((int start, int endExclusive) in ranges)
            totalSamples += endExclusive - start;
        // The output concatenates the kept ranges back to back, so the silence between them is
        // removed.
        var output = new byte[totalSamples * BytesPerSample];
        int offset = 0;
        foreach ((int start, int endExclusive) in ranges)
        {
            int byteCount = (endExclusive - start) * BytesPerSample;
            Buffer.BlockCopy(pcm, start * BytesPerSample, output, offset, byteCount);
            offset += byteCount;
        }

        int outputMs = (int)Math.Round(totalSamples * 1000.0 / SampleRate);
        clock.Stop();
        return new VadGateResult(false, output, speechMs, outputMs, originalMs,
            clock.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Runs one 576-float window for a stream gate. The caller's state array, 256 floats, is
    /// overwritten with the model's next state, and the speech probability is returned.
    /// </summary>
    internal float InferFrame(float[] inputWithContext, float[] state)
    {
        lock (_runSync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var input = new DenseTensor<float>(new Memory<float>(inputWithContext), InputDims, false);
            var stateTensor = new DenseTensor<float>(new Memory<float>(state), StateDims, false);
            var named = new NamedOnnxValue[]
            {
                NamedOnnxValue.CreateFromTensor("input", input),
                NamedOnnxValue.CreateFromTensor("state", stateTensor),
                NamedOnnxValue.CreateFromTensor("sr", SampleRateTensor)
            };
            using var outputs = _session.Run(named);
            float probability = outputs[0].AsEnumerable<float>().First();
            var nextState = outputs[1].AsTensor<float>();
            int idx = 0;
            foreach (float v in nextState) state[idx++] = v;
            return probability;
        }
    }

    /// <summary>
    /// Reads the whole stream, from the start when it can seek, then walks the RIFF chunks. It
    /// accepts only format 1, mono, 16000 Hz, 16-bit data, and a data chunk that comes before fmt
    /// is rejected. The finally block restores a seekable stream's position on every return; a
    /// non-seekable stream is left consumed.
    /// </summary>
    public static bool TryExtractPcm16kMono(Stream wavStream, out byte[] pcm)
    {
        pcm = Array.Empty<byte>();
        if (wavStream is null || !wavStream.CanRead) return false;
        long originalPosition = wavStream.CanSeek ? wavStream.Position : 0;
        try
        {
            using var buffer = new MemoryStream();
            if (wavStream.CanSeek) wavStream.Position = 0;
            wavStream.CopyTo(buffer);
            byte[] wav = buffer.ToArray();
            // 44 bytes is the size of the smallest canonical header, so anything shorter cannot
            // hold audio.
            if (wav.Length < 44) return false;
            if (System.Text.Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" ||
                System.Text.Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                return false;

            // Chunks begin after the 12-byte RIFF size and WAVE header.
            int offset = 12;
            short audioFormat = 0, channels = 0, bits = 0;
            int sampleRate = 0;
            bool sawFormat = false;
            while (offset + 8 <= wav.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
                int size = BitConverter.ToInt32(wav, offset + 4);
                offset += 8;
                // A negative or overlong chunk size is clamped to the remaining bytes instead of
                // failing; it is compared with what remains, since offset + size can overflow.
                if (size < 0 || size > wav.Length - offset) size = Math.Max(0, wav.Length - offset);
                // Within the fmt chunk the format sits at offset 0, channels at 2, sample rate at
                // 4 and bits per sample at 14.
                if (id == "fmt " && size >= 16)
                {
                    audioFormat = BitConverter.ToInt16(wav, offset);
                    channels = BitConverter.ToInt16(wav, offset + 2);
                    sampleRate = BitConverter.ToInt32(wav, offset + 4);
                    bits = BitConverter.ToInt16(wav, offset + 14);
                    sawFormat = true;
                }
                else if (id == "data")
                {
                    if (!sawFormat || audioFormat != 1 || channels != 1 || sampleRate != SampleRate || bits != 16)
                        return false;
                    // Trims an odd data size to whole samples; for example, 1025 bytes become
                    // 1024.
                    int byteCount = size - (size % BytesPerSample);
                    pcm = new byte[byteCount];
                    Buffer.BlockCopy(wav, offset, pcm, 0, byteCount);
                    return true;
                }
                // RIFF pads odd-sized chunks with one byte, so a chunk of size 3 advances 4 bytes.
                offset += size + (size & 1);
            }
            return false;
        }
        finally
        {
            if (wavStream.CanSeek) wavStream.Position = originalPosition;
        }
    }

    /// <summary>
    /// Writes a 44-byte canonical header for the fixed 16 kHz mono 16-bit layout, then the samples;
    /// pcm must not be null. The RIFF size is 36 plus the data length, counting WAVE (4), the fmt
    /// chunk (8+16) and the data header (8).
    /// </summary>
    public static MemoryStream BuildWavStream(byte[] pcm)
    {
        // 16000 samples per second times 2 bytes per sample.
        const int byteRate = 32000;
        const short blockAlign = 2;
        var stream = new MemoryStream(44 + pcm.Length);
        // leaveOpen keeps the stream usable after the writer is disposed, and the position is
        // rewound so readers start at the header.
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcm.Length);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(SampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write((short)16);
            writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm.Length);
            writer.Write(pcm);
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// Takes the lock, so disposal waits for any run in progress. Repeated calls do nothing, and
    /// later GatePcm or InferFrame calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (_runSync)
        {
            if (_disposed) return;
            _disposed = true;
            _session.Dispose();
        }
    }
}

/// <summary>
/// Speech duration and audio duration in milliseconds, plus the time spent in model inference.
/// </summary>
public readonly record struct VadStreamStats(int SpeechMs, int TotalMs, double VadMs);

// Stateful streaming counterpart to VadGate.GatePcm. The pinned Silero v5 model
// carries an RNN state (2x1x128) across 512-sample frames; its input window is
// [64 context samples][512 new samples] at 16 kHz mono s16le, 32 ms per frame.
public sealed class VadStreamGate
{
    public const int FrameBytes = VadGate.FrameSamples * VadGate.BytesPerSample; // 1024
    public const int PrePadBytes = VadGate.PrePadMs * VadGate.BytesPerMs;        // 6400
    public const int PostPadBytes = VadGate.PostPadMs * VadGate.BytesPerMs;      // 9600

    private readonly VadGate _vad;
    private readonly float[] _state = new float[VadGate.StateSize];
    private readonly float[] _inputBuf = new float[VadGate.FrameSamples + VadGate.ContextSamples];
    /// <summary>
    /// Holds a partial frame between Process calls until 1024 bytes have gathered.
    /// </summary>
    private readonly byte[] _pending = new byte[FrameBytes];
    /// <summary>
    /// Keeps at most the most recent 6400 bytes of non-speech audio, released in front of the next
    /// speech frame.
    /// </summary>
    private readonly byte[] _prePad = new byte[PrePadBytes];
    private bool _hasContext;
    private int _pendingLen;
    private int _prePadLen;
    /// <summary>
    /// Counts the bytes still to be emitted after speech stops; each speech frame resets it to
    /// 9600.
    /// </summary>
    private int _postPadRemainingBytes;
    /// <summary>
    /// Clause counters are zeroed by ConsumeClauseStats; session counters keep growing for the
    /// gate's lifetime.
    /// </summary>
    public int ClauseSpeechMs { get; private set; }
    public int ClauseTotalMs { get; private set; }
    public double ClauseVadMs { get; private set; }
    public int SessionSpeechMs { get; private set; }
    public int SessionTotalMs { get; private set; }
    public double SessionVadMs { get; private set; }

    internal VadStreamGate(VadGate vad)
    {
        _vad = vad ?? throw new ArgumentNullException(nameof(vad));
    }

    /// <summary>
    /// Splits arbitrary chunks into 1024-byte frames, and any remainder waits in _pending for the
    /// next call. The count is clamped to the buffer's end. emitPcm receives the kept audio in
    /// order, and onFrameClassified receives each frame's duration and its speech flag.
    /// </summary>
    public void Process(byte[] buffer, int offset, int count,
        Action<byte[], int, int> emitPcm, Action<int, bool> onFrameClassified)
    {
        if (buffer is null || count <= 0) return;
        int pos = offset, end = Math.Min(buffer.Length, offset + count);
        while (pos < end)
        {
            int take = Math.Min(FrameBytes - _pendingLen, end - pos);
            Buffer.BlockCopy(buffer, pos, _pending, _pendingLen, take);
            _pendingLen += take; pos += take;
            if (_pendingLen == FrameBytes)
            {
                ProcessPendingFrame(FrameBytes, VadGate.FrameMs, emitPcm, onFrameClassified);
                _pendingLen = 0;
            }
        }
    }

    /// <summary>
    /// Classifies the leftover partial frame without resetting the state. An odd byte is dropped
    /// and fewer than 2 bytes are simply discarded. The duration is valid/32 with a minimum of 1:
    /// 100 bytes count 3 ms, and 20 bytes count 1 ms.
    /// </summary>
    public void FlushTail(Action<byte[], int, int> emitPcm, Action<int, bool> onFrameClassified)
    {
        int valid = _pendingLen - (_pendingLen % VadGate.BytesPerSample);
        if (valid < VadGate.BytesPerSample) { _pendingLen = 0; return; }
        if (valid < FrameBytes) Array.Clear(_pending, valid, FrameBytes - valid);
        int tailMs = Math.Max(1, valid / VadGate.BytesPerMs);
        ProcessPendingFrame(valid, tailMs, emitPcm, onFrameClassified);
        _pendingLen = 0;
    }

    /// <summary>
    /// Returns the clause counters and zeroes them; the session counters are left untouched.
    /// </summary>
    public VadStreamStats ConsumeClauseStats()
    {
        var stats = new VadStreamStats(ClauseSpeechMs, ClauseTotalMs, ClauseVadMs);
        ClauseSpeechMs = 0; ClauseTotalMs = 0; ClauseVadMs = 0;
        return stats;
    }

    /// <summary>
    /// Builds the model window, runs inference, updates both sets of counters, then routes the
    /// frame's bytes. A speech frame first flushes the pre-pad, then emits itself and rearms the
    /// post-pad. A silent frame emits up to the remaining post-pad and sends the rest to the
    /// pre-pad.
    /// </summary>
    private void ProcessPendingFrame(int validBytes, int frameMs,
        Action<byte[], int, int> emitPcm, Action<int, bool> onFrameClassified)
    {
        if (!_hasContext)
        {
            Array.Clear(_inputBuf, 0, VadGate.ContextSamples);
            _hasContext = true;
        }
        else
        {
            Array.Copy(_inputBuf, VadGate.FrameSamples, _inputBuf, 0, VadGate.ContextSamples);
        }
        int samples = validBytes / VadGate.BytesPerSample;
        for (int i = 0; i < samples; i++)
        {
            int byteIndex = i * VadGate.BytesPerSample;
            short pcm = unchecked((short)(_pending[byteIndex] | (_pending[byteIndex + 1] << 8)));
            _inputBuf[VadGate.ContextSamples + i] = pcm / 32768f;
        }
        if (samples < VadGate.FrameSamples)
            Array.Clear(_inputBuf, VadGate.ContextSamples + samples, VadGate.FrameSamples - samples);

        var inferClock = Stopwatch.StartNew();
        float probability = _vad.InferFrame(_inputBuf, _state);
        inferClock.Stop();
        double inferMs = inferClock.Elapsed.TotalMilliseconds;
        ClauseVadMs += inferMs;
        SessionVadMs += inferMs;
        ClauseTotalMs += frameMs;
        SessionTotalMs += frameMs;

        bool speech = probability >= VadGate.SpeechThreshold;

        if (speech)
        {
            ClauseSpeechMs += frameMs;
            SessionSpeechMs += frameMs;
            if (_prePadLen > 0)
            {
                // Segment start: emit retained silence once before this frame.
                emitPcm(_prePad, 0, _prePadLen);
                _prePadLen = 0;
            }
            // After speech ends, 9600 bytes cover nine full frames (9216 bytes) plus 384 bytes of
            // the tenth; the other 640 bytes of that frame go to the pre-pad.
            _postPadRemainingBytes = PostPadBytes;
            emitPcm(_pending, 0, validBytes);
        }
        else if (_postPadRemainingBytes > 0)
        {
            int take = Math.Min(validBytes, _postPadRemainingBytes);
            emitPcm(_pending, 0, take);
            _postPadRemainingBytes -= take;
            // The part of a frame that is not emitted becomes pre-pad, so it can lead the next
            // segment without any audio being lost or duplicated.
            if (take < validBytes)
                PushPrePad(_pending, take, validBytes - take);
        }
        else
        {
            PushPrePad(_pending, 0, validBytes);
        }
        // Called after the frame's audio has been emitted.
        onFrameClassified(frameMs, speech);
    }

    /// <summary>
    /// Appends silence while keeping only the newest 6400 bytes. For example, with 6000 bytes held
    /// and 1024 arriving, 624 are dropped and 5376 shift to the front, leaving 6400. An input of
    /// 6400 bytes or more keeps only its own last 6400 bytes.
    /// </summary>
    private void PushPrePad(byte[] src, int offset, int count)
    {
        if (count <= 0) return;
        if (count >= PrePadBytes)
        {
            Buffer.BlockCopy(src, offset + count - PrePadBytes, _prePad, 0, PrePadBytes);
            _prePadLen = PrePadBytes;
            return;
        }
        int drop = _prePadLen + count - PrePadBytes;
        if (drop > 0)
        {
            int keep = _prePadLen - drop;
            if (keep > 0) Buffer.BlockCopy(_prePad, drop, _prePad, 0, keep);
            _prePadLen = Math.Max(0, keep);
        }
        Buffer.BlockCopy(src, offset, _prePad, _prePadLen, count);
        _prePadLen += count;
    }
}
