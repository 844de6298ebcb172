using System.Drawing;
using System.IO;

namespace SottoVox;

/// <summary>
/// Loads the published icon and glyph files from the assets folder next to the executable. When a
/// file is missing, callers get null and keep the geometry they already draw; a missing file can
/// only lose artwork, never break dictation or the tray.
/// </summary>
internal static class Glyphs
{
    private static string Dir => Path.Combine(AppContext.BaseDirectory, "assets");

    /// <summary>The tray icon for this state, or null when the .ico is missing.</summary>
    public static Icon? Tray(string state)
    {
        try
        {
            string path = Path.Combine(Dir, "icons", state + ".ico");
            // A missing file returns null without a log line. A file that fails to load is logged.
            return File.Exists(path) ? new Icon(path) : null;
        }
        catch (Exception ex)
        {
            Log.Warn($"tray icon '{state}' unavailable: {ex.Message}");
            return null;
        }
    }

    /// <summary>One frame of the done animation from assets/glyphs, or null.</summary>
    public static Image? DoneFrame(int step)
    {
        try
        {
            string path = Path.Combine(Dir, "glyphs", $"done-{step}.png");
            if (!File.Exists(path))
            {
                return null;
            }
            using FileStream stream = File.OpenRead(path);
            using Image image = Image.FromStream(stream);
            // The pixels are copied because an image from FromStream needs its stream open for its
            // whole life. The copy outlives both usings and leaves the file unlocked.
            return new Bitmap(image);
        }
        catch
        {
            // Every failure here returns null without a log line, unlike Tray and Badge.
            return null;
        }
    }

    /// <summary>A transcribing/clean/done glyph from assets/glyphs, or null.</summary>
    public static Image? Badge(string state)
    {
        try
        {
            // "transcribing" has its own fixed file name. Every other state uses
            // "<state>-badge.png".
            string path = state == "transcribing"
                ? Path.Combine(Dir, "glyphs", "transcribing-96.png")
                : Path.Combine(Dir, "glyphs", state + "-badge.png");
            if (!File.Exists(path))
            {
                // Unlike the tray icon and the done frames, a missing badge is logged.
                Log.Warn($"badge glyph '{state}' missing at " + path);
                return null;
            }
            using FileStream stream = File.OpenRead(path);
            using Image image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception ex)
        {
            Log.Warn($"badge glyph '{state}' failed: " + ex.Message);
            return null;
        }
    }
}
