using System.Text;

namespace SottoVox;

/// <summary>
/// Timestamped lines appended to SottoVox.log beside the executable. Logging never throws: a line
/// that cannot be written is dropped.
/// </summary>
public static class Log
{
    private static readonly object Sync = new();

    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "SottoVox.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Error(string message, Exception ex) => Write("ERROR", message + ": " + ex);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}", new UTF8Encoding(false));
            }
        }
        catch
        {
        }
    }
}
