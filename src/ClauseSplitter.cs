/*
 * Buffers 16 kHz 16-bit mono PCM and decides where to cut it into clauses. Audio arrives either
 * through Append, which also tracks speech and pause time from each chunk's peak, or through
 * AppendGatedPcm with RecordVadFrame, which split the audio from the accounting. CutReady reports
 * when a pause follows enough speech or the length cap is reached. TakeCut then removes the front
 * piece, keeps the rest buffered and rebuilds the counters. The cap and pause limits change with
 * the clause count that ClausePasted raises.
 */
namespace SottoVox;

public sealed class ClauseSplitter
{
    public const int SampleRate = 16000;
    public const int BytesPerSample = 2;
    /// <summary>
    /// 16000 samples a second at 2 bytes each gives 32 bytes per millisecond, and every millisecond
    /// figure in the class is converted with it.
    /// </summary>
    public const int BytesPerMs = SampleRate * BytesPerSample / 1000;
    /// <summary>
    /// 320 bytes is 160 samples, or 10 ms, and peak scans and cut points step by this size.
    /// </summary>
    public const int FrameBytes = 320;
    public const float VoiceFloor = 0.02f;
    public const int PauseMs = 600;
    public const int MinSpeechMs = 1500;
    public const int MaxClauseMs = 30_000;

    private const int PauseKeepMs = 200;
    private const int QuietSearchMs = 5_000;

    private byte[] _pcm = new byte[SampleRate * BytesPerSample * 32];
    private int _length;
    /// <summary>
    /// _speechMs totals voiced time since the last reset, and _pauseMs counts unvoiced time after
    /// the most recent voiced chunk; each new voiced chunk zeroes it, and silence before any voice
    /// never adds to it.
    /// </summary>
    private int _speechMs;
    private int _pauseMs;
    private bool _voice;
    private readonly bool _streamVadMode;

    public ClauseSplitter()
        : this(ApplicationClass.Other)
    {
    }

    public ClauseSplitter(ApplicationClass application, bool streamVadMode = false)
    {
        Application = application;
        _streamVadMode = streamVadMode;
    }

    public ApplicationClass Application { get; }

    public int ClausesDelivered { get; private set; }

    /// <summary>Count a successfully typed clause so the cap ramps after the first one lands.</summary>
    public void ClausePasted()
    {
        // The count stops at 10,000, so later clauses no longer change the limits it feeds.
        if (ClausesDelivered < 10_000)
        {
            ClausesDelivered++;
        }
    }

    /// <summary>
    /// Both limits are asked for the next clause, numbered from 1, so before any paste they use
    /// clause 1.
    /// </summary>
    public int EffectiveCapMs => ClausePolicy.EffectiveCapMs(Application, ClausesDelivered + 1);

    public int EffectivePauseMs => ClausePolicy.RampPauseMs(ClausesDelivered + 1);

    public int BufferedMs => _length / BytesPerMs;

    public int SpeechMs => _speechMs;

    public bool HasVoice => _voice;

    public bool CutReady
    {
        get
        {
            // A pause closes a clause only after at least 1500 ms of voiced time, so a short noise
            // followed by quiet does not cut.
            bool pausedVoice = _speechMs >= MinSpeechMs && _pauseMs >= EffectivePauseMs;
            bool capReached = BufferedMs >= EffectiveCapMs;
            return pausedVoice || capReached;
        }
    }

    /// <summary>Append one captured buffer; peak is the chunk's loudest sample, 0..1.</summary>
    public void Append(byte[] buffer, int count, float peak)
    {
        if (buffer is null || count <= 0)
        {
            return;
        }
        if (count > buffer.Length)
        {
            count = buffer.Length;
        }
        if (_length + count > _pcm.Length)
        {
            Array.Resize(ref _pcm, Math.Max(_length + count, _pcm.Length * 2));
        }
        Buffer.BlockCopy(buffer, 0, _pcm, _length, count);
        _length += count;

        // Integer division means a chunk shorter than 32 bytes adds its audio but no time to
        // either counter.
        int ms = count / BytesPerMs;
        if (peak > VoiceFloor)
        {
            _voice = true;
            _speechMs += ms;
            _pauseMs = 0;
        }
        else if (_voice)
        {
            _pauseMs += ms;
        }
    }

    /// <summary>Append PCM that the VAD gate let through, without touching speech/pause accounting.</summary>
    public void AppendGatedPcm(byte[] buffer, int offset, int count)
    {
        if (buffer is null || count <= 0)
        {
            return;
        }
        if (offset + count > buffer.Length)
        {
            count = buffer.Length - offset;
        }
        if (count <= 0)
        {
            return;
        }
        if (_length + count > _pcm.Length)
        {
            Array.Resize(ref _pcm, Math.Max(_length + count, _pcm.Length * 2));
        }
        Buffer.BlockCopy(buffer, offset, _pcm, _length, count);
        _length += count;
    }

    /// <summary>Update speech/pause accounting from a VAD frame decision instead of PCM peaks.</summary>
    public void RecordVadFrame(int frameMs, bool isSpeech)
    {
        if (frameMs <= 0)
        {
            return;
        }
        // AppendGatedPcm never moves the counters, so in the gated path CutReady and TakeCut see
        // only the time reported here.
        if (isSpeech)
        {
            _voice = true;
            _speechMs += frameMs;
            _pauseMs = 0;
        }
        else if (_voice)
        {
            _pauseMs += frameMs;
        }
    }

    /// <summary>The finished clause plus the quiet keep-tail, or null if nothing to say.</summary>
    public byte[]? TakeCut()
    {
        if (_length == 0)
        {
            return null;
        }

        bool hasPause = _speechMs >= MinSpeechMs && _pauseMs >= EffectivePauseMs;
        int cut;
        if (_streamVadMode && hasPause)
        {
            // In stream mode the whole buffer is the clause; no extra keep window.
            int speechBytes = _length - (_length % 2);
            if (speechBytes <= 0)
            {
                return null;
            }
            byte[] speech = new byte[speechBytes];
            Buffer.BlockCopy(_pcm, 0, speech, 0, speechBytes);
            Reset();
            return speech;
        }
        if (hasPause)
        {
            cut = PauseCutBytes();
        }
        else
        {
            // With no qualifying pause, the cut goes at the quietest frame from 5 s before the cap
            // to the buffer end. With a 30,000 ms cap the search starts at 25,000 ms, which is
            // byte 800,000. A cap under 5 s searches from the start.
            cut = QuietestFrame(Math.Max(0, EffectiveCapMs - QuietSearchMs) * BytesPerMs, _length);
        }
        // Keeps the cut on a sample boundary. A quietest frame at offset 0 gives cut 0, and null
        // is returned with nothing removed.
        cut -= cut % 2;
        if (cut <= 0)
        {
            return null;
        }
        cut = Math.Min(cut, _length);

        byte[] piece = new byte[cut];
        Buffer.BlockCopy(_pcm, 0, piece, 0, cut);

        int rest = _length - cut;
        if (rest > 0)
        {
            Buffer.BlockCopy(_pcm, cut, _pcm, 0, rest);
        }
        _length = rest;
        if (_streamVadMode)
        {
            // In stream mode the leftover is all counted as speech, with no pause: 6400 bytes
            // becomes 200 ms.
            _speechMs = rest / BytesPerMs;
            _pauseMs = 0;
            _voice = rest > 0;
        }
        else
        {
            Recount();
        }
        return piece;
    }

    /// <summary>Everything buffered, or null if empty.</summary>
    public byte[]? TakeTail()
    {
        if (_length == 0)
        {
            return null;
        }
        byte[] tail = new byte[_length];
        Buffer.BlockCopy(_pcm, 0, tail, 0, _length);
        Reset();
        return tail;
    }

    /// <summary>Drop clause audio without decoding; PTT end must not transcribe this tail.</summary>
    public int DiscardBufferedClause()
    {
        int buffered = BufferedMs;
        Reset();
        return buffered;
    }

    public void Reset()
    {
        _length = 0;
        _speechMs = 0;
        _pauseMs = 0;
        _voice = false;
    }

    private int PauseCutBytes()
    {
        // Keeps 200 ms (6400 bytes) after the end of the last voiced frame. Voice ending at byte
        // 96,000 gives a cut at 102,400, or at the buffer end if that comes first. With no voiced
        // frame the whole buffer is cut.
        int end = LastVoiceEnd();
        if (end <= 0)
        {
            return _length;
        }
        int cut = end + (PauseKeepMs * BytesPerMs);
        return cut <= _length ? cut : _length;
    }

    private int LastVoiceEnd()
    {
        // Scans backwards in 320-byte windows and returns the end offset of the first voiced one.
        // When _length is not a multiple of 320, the last window checked is the short one at the
        // buffer start.
        for (int offset = _length; offset > 0; offset -= FrameBytes)
        {
            int at = offset - FrameBytes;
            if (at < 0)
            {
                at = 0;
            }
            if (Peak(_pcm, at, offset - at) > VoiceFloor)
            {
                return offset;
            }
        }
        return 0;
    }

    private int QuietestFrame(int fromBytes, int toBytes)
    {
        if (fromBytes < 0)
        {
            fromBytes = 0;
        }
        fromBytes -= fromBytes % FrameBytes;

        int best = -1;
        float bestPeak = float.MaxValue;
        for (int offset = fromBytes; offset + FrameBytes <= toBytes; offset += FrameBytes)
        {
            float peak = Peak(_pcm, offset, FrameBytes);
            // Using <= lets a later frame with the same peak win, so among equally quiet frames
            // the one nearest the end is chosen.
            if (peak <= bestPeak)
            {
                bestPeak = peak;
                best = offset;
            }
        }
        return best >= 0 ? best : toBytes;
    }

    private void Recount()
    {
        _speechMs = 0;
        _pauseMs = 0;
        _voice = false;
        int at = 0;
        for (; at + FrameBytes <= _length; at += FrameBytes)
        {
            CountFrame(at, FrameBytes);
        }
        if (at < _length)
        {
            CountFrame(at, _length - at);
        }
    }

    private void CountFrame(int offset, int count)
    {
        int ms = count / BytesPerMs;
        if (Peak(_pcm, offset, count) > VoiceFloor)
        {
            _voice = true;
            _speechMs += ms;
            _pauseMs = 0;
        }
        else if (_voice)
        {
            _pauseMs += ms;
        }
    }

    private static float Peak(byte[] buffer, int offset, int count)
    {
        float peak = 0f;
        int end = offset + count;
        for (int at = offset; at + 1 < end; at += 2)
        {
            // Samples are little-endian: the low byte comes first, the high byte is shifted up,
            // and the result is cast to a signed short.
            short sample = (short)(buffer[at] | (buffer[at + 1] << 8));
            // As an int, so that -32768 gives 1 instead of overflowing the short.
            float value = Math.Abs((int)sample) / 32768f;
            if (value > peak)
            {
                peak = value;
            }
        }
        return peak;
    }
}
