using System.Security.Cryptography;

namespace SottoVox
{
    /// <summary>The MathF members the code calls; net48 keeps its own MathF internal.</summary>
    internal static class MathF
    {
        public static float Sqrt(float x) => (float)Math.Sqrt(x);
    }
}

/// <summary>
/// net48 compatibility for the few newer framework APIs the code calls that neither net48 nor
/// Polyfill provides.
/// </summary>
internal static class Net48Shims
{
    extension(Application)
    {
        /// <summary>net48 has no per-monitor DPI switch in code; the request is accepted and ignored.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }

    extension(nint)
    {
        public static nint Zero => 0;
    }

    extension(string text)
    {
        public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
        {
            var result = new System.Text.StringBuilder(text.Length);
            int start = 0;
            int found;
            while ((found = text.IndexOf(oldValue, start, comparisonType)) >= 0)
            {
                result.Append(text, start, found - start).Append(newValue);
                start = found + oldValue.Length;
            }
            return result.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(HashAlgorithm algorithm)
    {
        public async Task<byte[]> ComputeHashAsync(Stream stream, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[64 * 1024];
            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
            {
                algorithm.TransformBlock(buffer, 0, read, null, 0);
            }
            algorithm.TransformFinalBlock(buffer, 0, 0);
            return algorithm.Hash!;
        }
    }
}

namespace System.Windows.Forms
{
    /// <summary>The one DPI mode the code names; see Net48Shims.SetHighDpiMode.</summary>
    internal enum HighDpiMode
    {
        PerMonitorV2 = 2,
    }
}
