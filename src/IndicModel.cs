/*
 * Turns 16-bit PCM WAV data into the model's input features. ReadWavMono walks the RIFF chunks,
 * takes the format and sample data, and averages the channels into floats in [-1, 1). LogMel then
 * pre-emphasises and pads the audio and frames it every 160 samples. Each frame gets a 400-point
 * Hann window inside a 512-point FFT, and its 257 power bins are projected onto 80 mel filters.
 * Normalise takes the log of each bin and standardises it. The static constructor builds the
 * twiddle factors, window and mel bank once, and Fft and LogMel read them for every frame.
 */
using System.Buffers.Binary;
using System.Text;

namespace SottoVox;

/// <summary>A mel spectrogram stored bin by bin: <c>Data[bin * Frames + frame]</c>.</summary>
public sealed class MelSpectrogram
{
    public MelSpectrogram(int bins, int frames, float[] data)
    {
        Bins = bins;
        Frames = frames;
        // The array is stored as given, not copied, so later writes by the caller show through.
        Data = data;
    }

    public int Bins { get; }

    public int Frames { get; }

    public float[] Data { get; }

    /// <summary>
    /// Example: with 100 frames, bin 2 at frame 5 reads Data[205].
    /// </summary>
    public float this[int bin, int frame] => Data[bin * Frames + frame];
}

/// <summary>
/// The Kannada model's feature pipeline: 16-bit PCM WAV reading, pre-emphasis, a Hann-windowed 512-point FFT,
/// a Slaney mel bank of 80 bins, log and per-bin normalisation.
/// </summary>
public static class IndicFeatures
{
    /// <summary>The only sample rate the model accepts.</summary>
    public const int SampleRate = 16000;

    public const int MelBins = 80;

    public const int FftSize = 512;

    public const int HopLength = 160;

    public const int WindowLength = 400;

    /// <summary>
    /// Half the FFT size. It is both the number of twiddle factors the FFT needs and the zero
    /// padding placed before the audio.
    /// </summary>
    private const int Pad = 256;
    /// <summary>
    /// A real 512-point FFT has 257 non-redundant bins, from 0 Hz up to 8000 Hz in 31.25 Hz steps.
    /// </summary>
    private const int RfftBins = 257;
    private const double Preemphasis = 0.97;
    private const double MelFmin = 0;
    private const double MelFmax = 8000;
    /// <summary>
    /// Added before the log so that a zero mel power still gives a finite value.
    /// </summary>
    private const double LogGuard = 5.960464477539063e-08;
    private const double StdEpsilon = 1e-05;

    private static readonly double[] TwiddleRe;
    private static readonly double[] TwiddleIm;
    private static readonly float[] Window;
    private static readonly double[] MelBank;

    static IndicFeatures()
    {
        TwiddleRe = new double[Pad];
        TwiddleIm = new double[Pad];
        // The window array is FftSize long but only its first 400 entries are set. The other 112
        // stay zero, so each frame takes 400 samples zero-padded to 512.
        Window = new float[FftSize];
        MelBank = new double[MelBins * RfftBins];
        for (int k = 0; k < Pad; k++)
        {
            // Only the first half of the twiddle factors, k below 256, is stored; Fft never
            // indexes past that.
            double angle = -2 * Math.PI * k / FftSize;
            TwiddleRe[k] = Math.Cos(angle);
            TwiddleIm[k] = Math.Sin(angle);
        }

        for (int n = 0; n < WindowLength; n++)
            Window[n] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / WindowLength));

        BuildMelBank();
    }

    /// <summary>How many frames <see cref="LogMel"/> yields for this many samples.</summary>
    public static int FramesFor(int sampleCount)
    {
        // Works out to sampleCount / 160 + 1 in integer division: 480000 samples give 3001 frames,
        // 159 give 1, and 160 give 2.
        return (sampleCount + FftSize - FftSize) / HopLength + 1;
    }

    /// <summary>Reads a 16-bit PCM WAV from disk, mixing multiple channels down to mono.</summary>
    public static float[] ReadWavMono(string path, out int sampleRate)
    {
        return ReadWavMono(File.ReadAllBytes(path), path, out sampleRate);
    }

    public static float[] ReadWavMono(Stream stream, out int sampleRate)
    {
        // Seekable streams are rewound, so a stream that has already been read is still decoded
        // from its start.
        if (stream.CanSeek) stream.Position = 0;
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        return ReadWavMono(buffer.ToArray(), "capture stream", out sampleRate);
    }

    static float[] ReadWavMono(byte[] bytes, string path, out int sampleRate)
    {
        // 44 bytes is the smallest canonical WAV header, and it covers both tag reads.
        if (bytes.Length < 44 || Ascii(bytes, 0, 4) != "RIFF" || Ascii(bytes, 8, 4) != "WAVE")
            throw new InvalidDataException("not a RIFF/WAVE file: " + path);

        int channels = 0, bits = 0, audioFormat = 0;
        sampleRate = 0;
        int dataOfs = -1, dataLen = 0;
        // Chunks begin after the 12-byte RIFF header (tag, size, WAVE).
        int off = 12;
        while (off + 8 <= bytes.Length)
        {
            string id = Ascii(bytes, off, 4);
            int size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(off + 4, 4));
            int body = off + 8;
            // Checking each size against the buffer keeps every later read, including the sample
            // loop, inside the byte array.
            if (size < 0 || body + size > bytes.Length)
                throw new InvalidDataException($"chunk '{id}' claims {size} bytes past the end of {path}");

            if (id == "fmt ")
            {
                // These fmt fields sit at body offsets 0, 2, 4 and 14. If a chunk ID appears
                // twice, the last one read wins.
                audioFormat = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(body, 2));
                channels = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(body + 2, 2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(body + 4, 4));
                bits = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(body + 14, 2));
            }
            else if (id == "data")
            {
                dataOfs = body;
                dataLen = size;
            }

            // RIFF pads odd-sized chunks with one byte. Example: a chunk with size 17 puts the
            // next header at body + 18.
            off = body + size + (size & 1);
        }

        if (dataOfs < 0) throw new InvalidDataException("no 'data' chunk: " + path);
        if (audioFormat != 1 || bits != 16)
            throw new NotSupportedException($"{path}: WAV format {audioFormat} with {bits}-bit samples; only 16-bit PCM (format 1) is supported");
        if (channels < 1) throw new InvalidDataException($"{path}: {channels} channels");

        // Counts whole sample frames, so trailing bytes that don't fill one are ignored. Example:
        // 10 bytes in 2 channels give 2 frames.
        int count = dataLen / (2 * channels);
        float[] mono = new float[count];
        for (int i = 0; i < count; i++)
        {
            int p = dataOfs + i * 2 * channels;
            if (channels == 1)
            {
                // Dividing by 32768 maps -32768..32767 onto [-1, 1).
                mono[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(p, 2)) / 32768f;
                continue;
            }

            float sum = 0;
            for (int c = 0; c < channels; c++)
                sum += BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(p + c * 2, 2)) / 32768f;
            mono[i] = sum / channels;
        }

        return mono;
    }

    /// <summary>
    /// The normalised log-mel spectrogram of <paramref name="audio"/>, the way the model wants it:
    /// [80, T], each bin scaled to zero mean and unit sample standard deviation.
    /// </summary>
    public static MelSpectrogram LogMel(float[] audio, int sampleRate)
    {
        if (sampleRate != SampleRate)
            throw new ArgumentException($"expected {SampleRate} Hz audio, got {sampleRate} Hz", nameof(sampleRate));
        if (audio.Length == 0)
            throw new ArgumentException("empty audio", nameof(audio));

        float[] preemphasised = new float[audio.Length];
        // The first sample has no predecessor, so it passes through unchanged; each later sample
        // becomes x[n] - 0.97·x[n-1].
        preemphasised[0] = audio[0];
        for (int n = 1; n < audio.Length; n++)
            preemphasised[n] = audio[n] - (float)Preemphasis * audio[n - 1];

        // The audio sits after 256 zeros and is followed by 256 more, so frames can start before
        // the first sample and run past the last.
        float[] padded = new float[audio.Length + FftSize];
        Array.Copy(preemphasised, 0, padded, Pad, preemphasised.Length);

        int frames = FramesFor(audio.Length);
        // Fewer than 160 samples give one frame, and the sample standard deviation in Normalise
        // divides by frames - 1.
        if (frames < 2) throw new ArgumentException($"{audio.Length} samples give {frames} frame; a sample std needs 2");

        float[] melPower = new float[MelBins * frames];
        double[] real = new double[FftSize];
        double[] imag = new double[FftSize];
        double[] power = new double[RfftBins];

        for (int frame = 0; frame < frames; frame++)
        {
            // The last frame starts at (frames - 1) × 160, which is at most the audio length, so
            // start + 511 stays inside padded.
            int start = frame * HopLength;
            for (int n = 0; n < FftSize; n++)
            {
                real[n] = padded[start + n] * Window[n];
                imag[n] = 0;
            }

            Fft(real, imag);
            for (int k = 0; k < RfftBins; k++)
            {
                float re = (float)real[k];
                float im = (float)imag[k];
                float magnitude = MathF.Sqrt(re * re + im * im);
                // Squared magnitude per bin. Only bins 0..256 are kept, because the rest mirror
                // them for real input.
                power[k] = magnitude * magnitude;
            }

            for (int bin = 0; bin < MelBins; bin++)
            {
                int binBase = bin * RfftBins;
                double acc = 0;
                for (int k = 0; k < RfftBins; k++)
                    acc += MelBank[binBase + k] * power[k];
                // Written bin-major to match MelSpectrogram's layout, which Normalise also walks
                // row by row.
                melPower[bin * frames + frame] = (float)acc;
            }
        }

        return Normalise(melPower, frames);
    }

    /// <summary>
    /// Per bin: <c>x = ln(mel + log_guard); out = (x - mean) / (std + 1e-5)</c>, with the sample standard deviation.
    /// </summary>
    static MelSpectrogram Normalise(float[] mel, int frames)
    {
        float[] logMel = new float[mel.Length];
        float[] output = new float[mel.Length];

        for (int bin = 0; bin < MelBins; bin++)
        {
            int row = bin * frames;
            for (int frame = 0; frame < frames; frame++)
                logMel[row + frame] = (float)Math.Log(mel[row + frame] + LogGuard);

            double sum = 0;
            for (int frame = 0; frame < frames; frame++) sum += logMel[row + frame];
            double mean = sum / frames;
            double sumSquares = 0;
            for (int frame = 0; frame < frames; frame++)
            {
                double d = logMel[row + frame] - mean;
                sumSquares += d * d;
            }

            // The divisor is frames - 1, giving the sample standard deviation. Example: log values
            // 1, 2, 3 give mean 2, sum of squares 2, std 1, and outputs close to -1, 0, 1.
            double std = Math.Sqrt(sumSquares / (frames - 1));
            for (int frame = 0; frame < frames; frame++)
                output[row + frame] = (float)((logMel[row + frame] - mean) / (std + StdEpsilon));
        }

        return new MelSpectrogram(MelBins, frames, output);
    }

    /// <summary>Iterative radix-2 FFT, in place on <paramref name="re"/> and <paramref name="im"/>.</summary>
    static void Fft(double[] re, double[] im)
    {
        int n = FftSize;

        // Bit-reversal permutation: j tracks i with its 9 bits reversed. Swapping only when i < j
        // exchanges each pair exactly once.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Nine butterfly stages, span 2 through 512. k × step stays under 256: span 2 uses step
        // 256 with k = 0 only, and span 512 uses step 1 with k up to 255.
        for (int span = 2; span <= n; span <<= 1)
        {
            int half = span >> 1;
            int step = n / span;
            for (int start = 0; start < n; start += span)
            {
                for (int k = 0; k < half; k++)
                {
                    double wre = TwiddleRe[k * step];
                    double wim = TwiddleIm[k * step];
                    int a = start + k, b = a + half;
                    double tre = re[b] * wre - im[b] * wim;
                    double tim = re[b] * wim + im[b] * wre;
                    re[b] = re[a] - tre; im[b] = im[a] - tim;
                    re[a] += tre;        im[a] += tim;
                }
            }
        }
    }

    /// <summary>
    /// The Slaney-scale triangular mel filters from <c>MelFmin</c> to <c>MelFmax</c>, each scaled by
    /// <c>2 / (upper edge - lower edge)</c>.
    /// </summary>
    static void BuildMelBank()
    {
        // The Slaney scale is linear below 1000 Hz at 200/3 Hz per mel, so 1000 Hz is 15 mel.
        // Above that it is logarithmic, with ln(6.4)/27 per mel.
        double melFsp = 200.0 / 3;
        double minLogHz = 1000.0;
        double minLogMel = minLogHz / melFsp;
        double logStep = Math.Log(6.4) / 27;

        double HzToMel(double hz) => hz >= minLogHz ? minLogMel + Math.Log(hz / minLogHz) / logStep : hz / melFsp;
        double MelToHz(double mel) => mel >= minLogMel ? minLogHz * Math.Exp(logStep * (mel - minLogMel)) : melFsp * mel;

        double[] fftFreqs = new double[RfftBins];
        for (int k = 0; k < RfftBins; k++)
            fftFreqs[k] = k * MelFmax / 256.0;

        double[] edge = new double[MelBins + 2];
        double mLow = HzToMel(MelFmin), mHigh = HzToMel(MelFmax);
        for (int n = 0; n < MelBins + 2; n++)
        {
            // 82 edges spaced evenly in mel from 0 to about 45.25 (8000 Hz). The last edge is set
            // to mHigh directly rather than computed.
            double m = n == MelBins + 1 ? mHigh : n * (mHigh - mLow) / (MelBins + 1) + mLow;
            edge[n] = MelToHz(m);
        }

        for (int mel = 0; mel < MelBins; mel++)
        {
            (double l, double c, double r) = (edge[mel], edge[mel + 1], edge[mel + 2]);
            // The 1e-9 floor keeps a zero-width side from dividing by zero.
            double lowerWidth = Math.Max(c - l, 1e-9);
            double upperWidth = Math.Max(r - c, 1e-9);
            double slaneyNorm = 2.0 / (edge[mel + 2] - edge[mel]);

            int row = mel * RfftBins;
            for (int k = 0; k < RfftBins; k++)
            {
                double up = (fftFreqs[k] - l) / lowerWidth;
                double down = (r - fftFreqs[k]) / upperWidth;
                // The smaller of the rising and falling slopes, clipped at 0, forms a triangle
                // that peaks at 1 on the centre edge.
                double weight = Math.Max(0.0, Math.Min(up, down));
                MelBank[row + k] = (float)(weight * slaneyNorm);
            }
        }
    }

    static string Ascii(byte[] bytes, int offset, int count) =>
        Encoding.ASCII.GetString(bytes, offset, count);
}
