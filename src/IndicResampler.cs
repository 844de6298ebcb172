namespace SottoVox;

/// <summary>
/// Band-limited sinc resampler with a Blackman window, the kernel read from a table with linear interpolation.
/// </summary>
public static class IndicResampler
{
    /// <summary>Kernel table resolution, in points per input sample.</summary>
    const int TablePointsPerSample = 64;

    /// <summary>Half the kernel width, in output samples.</summary>
    const double HalfWidthOutputSamples = 24.0;

    const double BlackmanA0 = 0.42;
    const double BlackmanA1 = 0.5;
    const double BlackmanA2 = 0.08;

    public static float[] Resample(float[] input, int inputRate, int outputRate)
    {
        if (inputRate == outputRate) return input;
        if (inputRate <= 0 || outputRate <= 0)
            throw new ArgumentException($"resample needs positive rates, got {inputRate} Hz and {outputRate} Hz");
        if (input.Length == 0) return input;

        double ratio  = (double)inputRate / outputRate;
        // The cutoff is lowered by a fixed margin below Nyquist and then expressed per input
        // sample by dividing by the ratio.
        double cutoff = (0.5 * Math.Min(1.0, ratio) - 0.057291666666666664) / ratio;
        // When downsampling, the kernel widens by the ratio so that it still spans 24 output
        // samples.
        double halfW  = HalfWidthOutputSamples * Math.Max(1.0, ratio);
        double[] table = BuildKernelTable(cutoff, halfW);

        int lobe = (int)Math.Ceiling(halfW);
        // The output length is rounded; 1000 samples from 44100 to 16000 Hz give 363.
        int outLength = (int)Math.Round((double)input.Length * outputRate / inputRate);
        if (outLength <= 0) return Array.Empty<float>();
        float[] output = new float[outLength];

        for (int m = 0; m < outLength; m++)
        {
            double center = m * ratio;
            int first = (int)Math.Floor(center) - lobe + 1;
            int last  = (int)Math.Floor(center) + lobe;
            double weightedSum = 0, weightSum = 0;
            for (int n = first; n <= last; n++)
            {
                if (n < 0 || n >= input.Length) continue;
                double weight = KernelAt(table, halfW, center - n);
                weightedSum += weight * input[n];
                weightSum += weight;
            }

            // Dividing by the sum of the weights keeps the gain at 1 near the edges, where part of
            // the kernel falls outside the input.
            output[m] = weightSum == 0 ? 0f : (float)(weightedSum / weightSum);
        }

        return output;
    }

    /// <summary>The kernel sampled every 1/<see cref="TablePointsPerSample"/> of an input sample.</summary>
    static double[] BuildKernelTable(double cutoff, double halfWidth)
    {
        // The two extra entries let KernelAt interpolate up to the half width without reading past
        // the end.
        int size = (int)Math.Ceiling(halfWidth * TablePointsPerSample) + 2;
        double[] table = new double[size];
        for (int i = 0; i < size; i++) table[i] = Kernel(i / (double)TablePointsPerSample, cutoff, halfWidth);
        return table;
    }

    /// <summary>The kernel at <paramref name="t"/>, interpolated from the table; zero outside the half width.</summary>
    static double KernelAt(double[] table, double halfWidth, double t)
    {
        double distance = Math.Abs(t);
        if (distance >= halfWidth) return 0;
        double position = distance * TablePointsPerSample;
        int index = (int)position;
        // Past the end of the table, the last entry is returned instead of an interpolated value.
        if (index + 1 >= table.Length) return table[table.Length - 1];
        double frac = position - index;
        return table[index] + (table[index + 1] - table[index]) * frac;
    }

    /// <summary>A sinc at <paramref name="cutoff"/> times the Blackman window over <c>t / halfWidth</c>.</summary>
    static double Kernel(double t, double cutoff, double halfWidth)
    {
        double x = t / halfWidth;
        double window = BlackmanA0 + BlackmanA1 * Math.Cos(Math.PI * x) + BlackmanA2 * Math.Cos(2 * Math.PI * x);
        double u = 2 * cutoff * t;
        double sinc = Math.Abs(u) < 1e-12 ? 1.0
                                          : Math.Sin(Math.PI * u) / (Math.PI * u);
        return sinc * window;
    }
}
