/*
 * Records 16 kHz, 16-bit mono microphone audio through NAudio's WinMM capture into an in-memory
 * PCM buffer, and wraps it in a WAV header when recording stops. Each capture buffer arrives on
 * the device's audio thread in OnDataAvailable. With a streaming VAD gate, only the bytes the gate
 * passes are kept. Without one, every byte is kept and the chunk's peak amplitude decides whether
 * voice was heard. In clause mode, a ClauseSplitter receives the same PCM and callers pull
 * finished clauses with TakeClause and TakeClauseTail. NoteMode, ClauseMode, ClauseApplication and
 * VadGate are read only by StartRecording, so they must be set before it runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NAudio.Wave;

namespace SottoVox
{
    public sealed class AudioRecorder : IDisposable
    {
        /// <summary>
        /// The format is fixed at 32,000 bytes per second, which is 32 bytes per millisecond. That
        /// is the divisor behind the millisecond and second figures further down.
        /// </summary>
        private const int SampleRate = 16000;
        private const int BitsPerSample = 16;
        private const int Channels = 1;
        /// <summary>
        /// Guards the capture device, PCM buffer, splitter and VAD gate, which are shared between
        /// the audio thread and callers.
        /// </summary>
        private readonly object _sync = new object();

        private WaveInEvent? _waveIn;
        private MemoryStream? _pcmStream;
        private bool _isRecording;
        /// <summary>
        /// MinValue until voice is heard; SilenceFor ignores it while _sawVoice is false.
        /// </summary>
        private DateTime _lastVoiceUtc = DateTime.MinValue;
        private ClauseSplitter? _splitter;
        private VadStreamGate? _streamVad;
        /// <summary>
        /// 8,000 bytes at 32 bytes per millisecond is 250 ms of audio.
        /// </summary>
        private const int MinUsefulBytes = 8000; // below this the capture is too short to use
        private bool _sawVoice;
        /// <summary>
        /// These two counters feed only the periodic "capture alive" log line.
        /// </summary>
        private long _callbackCount;
        private long _bytesSeen;

        public bool IsRecording { get { lock (_sync) return _isRecording; } }
        /// <summary>
        /// Reset at start and set at stop to the PCM length, excluding the 44-byte WAV header.
        /// </summary>
        public int LastPcmByteCount { get; private set; }

        /// <summary>
        /// Voice note capture: the streaming VAD is not used, and the silence auto-stop is off.
        /// </summary>
        public bool NoteMode { get; set; }

        /// <summary>Cut the utterance at sentence ends instead of buffering it whole.</summary>
        public bool ClauseMode { get; set; }
        /// <summary>
        /// Chooses the splitter's size ceiling; read only when a recording starts.
        /// </summary>
        public ApplicationClass ClauseApplication { get; set; }
        public VadGate? VadGate { get; set; }
        /// <summary>
        /// True when the session's audio passed through the streaming VAD gate.
        /// </summary>
        public bool UsedStreamingVad { get; private set; }
        /// <summary>
        /// Reads 0 when the session has no stream gate, as in note mode or without a VadGate.
        /// </summary>
        public int StreamVadSpeechMs { get { lock (_sync) return _streamVad?.SessionSpeechMs ?? 0; } }
        public double StreamVadElapsedMs { get { lock (_sync) return _streamVad?.SessionVadMs ?? 0; } }

        /// <summary>
        /// Always false outside clause mode, because there is then no splitter.
        /// </summary>
        public bool ClauseReady { get { lock (_sync) return _splitter?.CutReady ?? false; } }
        public int ClauseSpeechMs { get { lock (_sync) return _splitter?.SpeechMs ?? 0; } }
        /// <summary>The completed clause, or null if there is none yet.</summary>
        public byte[]? TakeClause() => TakeClause(out _);
        /// <summary>
        /// Per-clause VAD stats are consumed only when a cut is actually returned, so a failed poll
        /// leaves them accumulating for the clause still open.
        /// </summary>
        public byte[]? TakeClause(out VadStreamStats vadStats)
        {
            lock (_sync)
            {
                var pcm = _splitter?.TakeCut();
                vadStats = pcm == null || _streamVad == null ? default : _streamVad.ConsumeClauseStats();
                return pcm;
            }
        }
        /// <summary>The end of the utterance. Null when there is nothing left.</summary>
        public byte[]? TakeClauseTail() => TakeClauseTail(out _);
        public byte[]? TakeClauseTail(out VadStreamStats vadStats)
        {
            lock (_sync)
            {
                var tail = _splitter?.TakeTail();
                // Unlike TakeClause, the stats are consumed even when there is no tail.
                vadStats = _streamVad == null ? default : _streamVad.ConsumeClauseStats();
                return tail;
            }
        }

        /// <summary>
        /// Drop whatever the open (not-yet-cut) clause has gathered. A language switch mid-clause
        /// would otherwise be decoded with a language the speaker had already left, or had not reached.
        /// Completed clauses are already in flight and are not affected.
        /// </summary>
        public int DiscardOpenClause(string previousLanguage, string newLanguage, bool logWhenDropped = true)
        {
            int dropped;
            lock (_sync)
            {
                // Outside clause mode, the buffered byte count divided by 32 gives milliseconds;
                // for example, 64,000 bytes logs as 2,000 ms.
                if (_splitter != null) dropped = _splitter.DiscardBufferedClause();
                else if (_pcmStream != null)
                {
                    // _splitter only exists in clause mode; otherwise the whole buffered recording
                    // is the open clause.
                    dropped = (int)(_pcmStream.Length / 32);
                    // SetLength(0) also moves the stream position back to 0, so later writes start
                    // a fresh buffer.
                    _pcmStream.SetLength(0);
                }
                else dropped = 0;
                // The result is thrown away so that stats from the dropped audio do not count
                // toward the next clause.
                _streamVad?.ConsumeClauseStats();
                // Clearing the voice state makes SilenceFor read zero until speech is heard after
                // the switch.
                _sawVoice = false;
                _lastVoiceUtc = DateTime.MinValue;
            }
            if (logWhenDropped && dropped > 0)
                Log.Info($"LANG SWITCH: dropped {dropped} ms of in-flight audio (was " +
                    $"{Config.NormaliseLanguage(previousLanguage)}, now {Config.NormaliseLanguage(newLanguage)})");
            return dropped;
        }

        /// <summary>The completed clause was delivered, so its text is final.</summary>
        public void ClausePasted()
        {
            // Forwards the delivery notice to the splitter; it does nothing when not in clause
            // mode.
            lock (_sync) _splitter?.ClausePasted();
        }

        /// <summary>This clause's size ceiling right now (acquaintance already applied).</summary>
        public int ClauseCapMs { get { lock (_sync) return _splitter?.EffectiveCapMs ?? 0; } }
        /// <summary>This clause's ending pause right now (acquaintance already applied).</summary>
        public int ClausePauseMs { get { lock (_sync) return _splitter?.EffectivePauseMs ?? 0; } }

        /// <summary>
        /// Lets the host reject captures under 250 ms before decoding them.
        /// </summary>
        public bool LastCaptureWasUsable => LastPcmByteCount >= MinUsefulBytes;

        /// <summary>
        /// Chooses the first device whose name contains "mic" (case-insensitive). Otherwise it
        /// falls back to the first device that reports input channels, and throws if there is none.
        /// Devices whose capabilities cannot be read are skipped.
        /// </summary>
        private static int PickDevice()
        {
            int count = WaveInEvent.DeviceCount;
            Log.Info($"WinMM capture devices: {count}");
            int first = -1;
            for (int i = 0; i < count; i++)
            {
                WaveInCapabilities caps;
                try { caps = WaveInEvent.GetCapabilities(i); }
                catch (Exception ex)
                {
                    Log.Warn($"  device {i}: capabilities unavailable ({ex.Message})");
                    continue;
                }
                Log.Info($"  device {i}: '{caps.ProductName}' channels={caps.Channels}");
                // Zero-channel devices are neither matched by name nor kept as the fallback.
                if (caps.Channels <= 0) continue;
                if (first < 0) first = i;
                var name = caps.ProductName;
                if (name.IndexOf("microphone", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("mic", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Log.Info($"selected device {i} ('{name}')");
                    return i;
                }
            }
            if (first < 0) throw new InvalidOperationException("no usable microphone input device was found");
            Log.Warn($"no device named like a microphone; using device {first}");
            return first;
        }

        public void StartRecording()
        {
            lock (_sync)
            {
                // A second start call while recording returns without restarting or clearing the
                // buffer.
                if (_isRecording) return;
                // This passes when devices exist but none has channels; PickDevice then throws
                // instead.
                if (WaveInEvent.DeviceCount < 1) throw new InvalidOperationException("no microphone");
                int device = PickDevice();

                _pcmStream?.Dispose();
                // An initial capacity of 320,000 bytes holds 10 s; the stream grows past that if
                // needed.
                _pcmStream = new MemoryStream(32000 * 10); // ~10s @16k/16-bit mono
                LastPcmByteCount = 0;
                // Note mode never gates audio, even when a VadGate is set.
                bool useStreamVad = !NoteMode && VadGate != null;
                _streamVad = useStreamVad ? VadGate!.CreateStreamGate() : null;
                UsedStreamingVad = useStreamVad;
                // The splitter is told whether a gate sits in front of it. Gated audio reaches it
                // through AppendGatedPcm, and raw audio through Append with a peak.
                _splitter = ClauseMode ? new ClauseSplitter(ClauseApplication, useStreamVad) : null;
                var waveIn = new WaveInEvent
                {
                    WaveFormat = new WaveFormat(SampleRate, BitsPerSample, Channels),
                    DeviceNumber = device
                };
                // The handler is attached before the device starts, so the first buffer is not
                // missed.
                waveIn.DataAvailable += OnDataAvailable;
                try
                {
                    // A failed start must not leave the recorder looking "recording".
                    // Start may throw before assignment; keep recorder fields cleared.
                    waveIn.StartRecording();

                    // The device and the recording flag are stored only after the start succeeds.
                    _waveIn = waveIn;
                    _isRecording = true;
                    _callbackCount = 0;
                    // Interlocked is used because the callback adds to and reads this counter with
                    // Interlocked as well.
                    System.Threading.Interlocked.Exchange(ref _bytesSeen, 0);
                    _sawVoice = false;
                    _lastVoiceUtc = DateTime.MinValue;
                    Log.Info("Microphone recording started (waiting for the first audio buffer).");
                }
                catch (NAudio.MmException mmEx) when (mmEx.Function == "waveInOpen")
                {
                    // waveInOpen failed (device held by another application). Clean up our handle so we don't leak and then bubble an actionable message so the user can close the owner and retry.
                    waveIn.DataAvailable -= OnDataAvailable;
                    // Detaching and disposing the unopened device frees its handle; the buffer is
                    // also dropped so no half-started state remains.
                    waveIn.Dispose();
                    _pcmStream?.Dispose(); _pcmStream = null;
                    Log.Error("waveInOpen refused: the device is already allocated (another program holds the microphone).", mmEx);
                    throw new InvalidOperationException("The microphone is held by another program. Close whatever is using it, then press the key again.", mmEx);
                }
                catch
                {
                    // Any other start failure gets the same cleanup and is rethrown with its
                    // original stack.
                    waveIn.DataAvailable -= OnDataAvailable;
                    waveIn.Dispose();
                    _pcmStream?.Dispose(); _pcmStream = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a WAV stream positioned at its start. When not recording, it returns a
        /// header-only WAV with zero data bytes and leaves LastPcmByteCount as it was.
        /// </summary>
        public MemoryStream StopRecording()
        {
            byte[] pcm;
            lock (_sync)
            {
                if (!_isRecording || _waveIn == null || _pcmStream == null)
                    return BuildWavStream(Array.Empty<byte>());

                // A stop failure is only logged; the finally still detaches and disposes the
                // device, so the recorder can start again.
                try { _waveIn.StopRecording(); }
                catch (Exception ex) { Log.Warn("WaveIn.StopRecording warning: " + ex.Message); }
                finally
                {
                    _waveIn.DataAvailable -= OnDataAvailable;
                    _waveIn.Dispose();
                    _waveIn = null;
                    _isRecording = false;
                }

                // After the device stops, frames still held inside the gate are flushed to the
                // same sinks the live callback uses. This happens before ToArray, so they are
                // included in the result.
                if (_streamVad != null)
                {
                    // When stop happens mid-flush, capture every flushed frame and the trailing PCM.
                    _streamVad.FlushTail(
                        (buf, off, cnt) => { _pcmStream?.Write(buf, off, cnt); _splitter?.AppendGatedPcm(buf, off, cnt); },
                        (frameMs, isSpeech) =>
                        {
                            _splitter?.RecordVadFrame(frameMs, isSpeech);
                            if (isSpeech)
                            {
                                _lastVoiceUtc = DateTime.UtcNow;
                                _sawVoice = true;
                            }
                        });
                }

                // The copy is taken under the lock; logging and header building happen outside it.
                pcm = _pcmStream.ToArray();
                _pcmStream.Dispose();
                _pcmStream = null;
            }

            LastPcmByteCount = pcm.Length;
            if (NoteMode)
                Log.Info($"Voice note capture stopped ({pcm.Length} PCM bytes, ~{pcm.Length / 32000.0:F2} s; " +
                    "silence auto-stop was off).");
            else
                Log.Info($"Microphone recording stopped ({pcm.Length} PCM bytes, ~{pcm.Length / 32000.0:F2}s).");

            return BuildWavStream(pcm);
        }

        /// <summary>Voice is noted on the audio thread; the host polls this and acts on the UI thread.</summary>
        public TimeSpan SilenceFor => _sawVoice ? DateTime.UtcNow - _lastVoiceUtc : TimeSpan.Zero;

        /// <summary>
        /// Read without the lock; it is written on the audio thread.
        /// </summary>
        public bool SawVoice => _sawVoice;

        /// <summary>
        /// Every exception is caught here so that nothing escapes onto NAudio's capture thread.
        /// </summary>
        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // This runs on the device's audio thread. An exception escaping NAudio's
            // worker thread is unhandled and terminates the whole process. So: trap
            // and log everything, and never touch `_waveIn` here.
            try
            {
                bool vadApplied = false;
                bool sawSpeechInChunk = false;
                float peak = 0;
                lock (_sync)
                {
                    // The gate decides which bytes survive. Its PCM sink writes them to both the
                    // buffer and the splitter, and its per-frame callback tells the splitter which
                    // frames held speech.
                    if (_streamVad != null)
                    {
                        vadApplied = true;
                        _streamVad.Process(
                            e.Buffer,
                            0,
                            e.BytesRecorded,
                            (buf, off, cnt) => { _pcmStream?.Write(buf, off, cnt); _splitter?.AppendGatedPcm(buf, off, cnt); },
                            (frameMs, isSpeech) =>
                        {
                            _splitter?.RecordVadFrame(frameMs, isSpeech);
                            if (isSpeech) sawSpeechInChunk = true;
                        });
                    }
                    else
                    {
                        // Reads 16-bit samples two bytes at a time; an odd trailing byte is not
                        // read as a sample.
                        for (int i = 0; i + 1 < e.BytesRecorded; i += 2)
                        {
                            // Samples are little-endian, and the short cast restores the sign; for
                            // example, bytes 0xFF, 0x7F give 32767, and 0x00, 0x80 give -32768.
                            short s = (short)(e.Buffer[i] | (e.Buffer[i + 1] << 8));
                            // Dividing by 32768 maps a sample into 0 to 1; -32768 gives exactly 1, taken as
                            // an int because the short has no +32768.
                            float a = Math.Abs((int)s) / 32768f;
                            if (a > peak) peak = a;
                        }
                        // Without a gate, every recorded byte is kept, silence included.
                        _pcmStream?.Write(e.Buffer, 0, e.BytesRecorded);
                        _splitter?.Append(e.Buffer, e.BytesRecorded, peak);
                    }
                }
                // The voice timestamp is updated after the lock is released.
                if (vadApplied)
                {
                    if (sawSpeechInChunk)
                    {
                        _lastVoiceUtc = DateTime.UtcNow;
                        _sawVoice = true;
                    }
                }
                else if (peak > 0.02f)
                {
                    // A chunk counts as voice when its loudest sample exceeds 2% of full scale,
                    // which is about 655 in sample units.
                    _lastVoiceUtc = DateTime.UtcNow;
                    _sawVoice = true;
                }
                // Reset to 0 by StartRecording; with 20 buffers per log line, the log shows 20,
                // 40, 60 and so on.
                _callbackCount++;
                System.Threading.Interlocked.Add(ref _bytesSeen, e.BytesRecorded);
                // Throttled proof-of-life: one line every 20 buffers.
                if (_callbackCount % 20 == 0)
                    Log.Info($"capture alive: {_callbackCount} buffers, {System.Threading.Interlocked.Read(ref _bytesSeen)} bytes");
            }
            catch (Exception ex)
            {
                Log.Error("Audio callback failed (this would otherwise kill the process)", ex);
            }
        }

        /// <summary>
        /// Writes the standard 44-byte PCM WAV header, little-endian through BinaryWriter, followed
        /// by the samples. For example, 32,000 PCM bytes give a RIFF size of 32,036 and a
        /// 32,044-byte stream.
        /// </summary>
        internal static MemoryStream BuildWavStream(byte[] pcm)
        {
            var ms = new MemoryStream(44 + pcm.Length);
            using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
            {
                // 16000 × 1 × 16 / 8 = 32,000 bytes per second; each sample frame takes 2 bytes.
                int byteRate = SampleRate * Channels * BitsPerSample / 8;
                short blockAlign = (short)(Channels * BitsPerSample / 8);
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + pcm.Length);
                w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt "));
                // The fmt chunk body is 16 bytes for plain PCM.
                w.Write(16);
                w.Write((short)1); // PCM
                w.Write((short)Channels);
                w.Write(SampleRate);
                w.Write(byteRate);
                w.Write(blockAlign);
                w.Write((short)BitsPerSample);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length);
                w.Write(pcm);
            }
            // Rewinds so readers start at "RIFF".
            ms.Position = 0;
            return ms;
        }

        /// <summary>
        /// Stops and releases the device without building a WAV, so any captured audio is
        /// discarded; stop errors are swallowed.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_waveIn != null)
                {
                    try { if (_isRecording) _waveIn.StopRecording(); } catch { }
                    _waveIn.DataAvailable -= OnDataAvailable;
                    _waveIn.Dispose();
                    _waveIn = null;
                }
                _pcmStream?.Dispose();
                _pcmStream = null;
                _isRecording = false;
            }
        }
    }
}
