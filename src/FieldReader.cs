using System.Diagnostics;
using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace SottoVox;

public sealed class FieldRead
{
    /// <summary>DocumentRange text when available; ValuePattern only as a last resort.</summary>
    public string Text { get; init; } = string.Empty;

    public bool Ok { get; init; }

    public bool FromSelection { get; init; }

    public bool Private { get; init; }

    public string Failure { get; init; } = string.Empty;

    public string Where { get; init; } = string.Empty;

    public long Millis { get; init; }
}

/// <summary>
/// What is in the field the user just dictated into, read through Windows UI  Automation - the
/// reverse of <see cref="TextInjector"/>, so the text is taken from the active application's own
/// point of view instead of keystroke recording. Correction learning compares the last dictation
/// with what this returns.
/// </summary>
public static class FieldReader
{
    /// <summary>At most this many characters are read - a guard against DocumentRange on a document
    /// control, which can hand back an entire file.</summary>
    public const int MaxReadChars = 200000;

    /// <summary>Reads the focused control, walking up to five ancestors. Returns the whole document
    /// when a control offers one (edit boxes, browser fields), otherwise the selection, otherwise the
    /// focused control's own value. Never returns text from a password box.</summary>
    public static FieldRead ReadFocused()
    {
        // Started before the focus call, so every result, failures included, reports the time
        // spent waiting on UI Automation.
        Stopwatch watch = Stopwatch.StartNew();
        AutomationElement? focused;
        try
        {
            focused = AutomationElement.FocusedElement;
        }
        catch (Exception ex)
        {
            // Some apps refuse this call outright - the honest answer is "cannot read".
            return Fail("uia-error", ex.GetType().Name, watch);
        }
        if (focused is null)
        {
            // Nothing has focus. Not an error.
            return Fail("no-focus", string.Empty, watch);
        }
        AutomationElement? element = focused;
        // Examines at most five elements: the focused one and up to four ancestors. A null parent
        // ends the walk early.
        for (int up = 0; up < 5 && element is not null; up++)
        {
            bool isPassword;
            string where;
            try
            {
                isPassword = element.Current.IsPassword;
                where = Describe(element);
            }
            catch (Exception ex)
            {
                return Fail("uia-error", ex.GetType().Name, watch);
            }
            // Checked on every element before anything is read, so a password flag on an ancestor
            // also stops the walk with nothing read.
            if (isPassword)
            {
                // IsPassword comes from the control itself, so a password box is never read.
                return new FieldRead { Ok = false, Private = true, Where = where, Millis = watch.ElapsedMilliseconds };
            }
            // A non-empty document wins over a selection, so FromSelection is set only when the
            // document was empty or could not be read.
            string document = TryDocument(element);
            if (document.Length > 0)
            {
                return new FieldRead { Ok = true, Text = document, Where = where, Millis = watch.ElapsedMilliseconds };
            }
            string selection = TrySelection(element);
            if (selection.Length > 0)
            {
                return new FieldRead { Ok = true, Text = selection, FromSelection = true, Where = where, Millis = watch.ElapsedMilliseconds };
            }
            try
            {
                // If the parent lookup throws, the walk ends and the value fallback below is
                // tried.
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
            catch (Exception)
            {
                element = null;
            }
        }
        // The value comes from the focused element only. The first loop pass already found it was
        // not a password box.
        string value = TryValue(focused);
        if (value.Length > 0)
        {
            string where = string.Empty;
            // If the description fails, the text is still returned, with an empty Where.
            try { where = Describe(focused); } catch { }
            return new FieldRead { Ok = true, Text = value, Where = where, Millis = watch.ElapsedMilliseconds };
        }
        return Fail("no-pattern", string.Empty, watch);
    }

    private static string TryDocument(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out object? pattern))
            {
                return string.Empty;
            }
            if (pattern is not TextPattern text)
            {
                return string.Empty;
            }
            // Trimmed, so a whitespace-only document counts as empty and the walk moves on.
            return (text.DocumentRange.GetText(MaxReadChars) ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string TrySelection(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out object? pattern))
            {
                return string.Empty;
            }
            if (pattern is not TextPattern text)
            {
                return string.Empty;
            }
            // Only the first selected range is read. Any further ranges are ignored.
            TextPatternRange[] selection = text.GetSelection();
            if (selection.Length == 0)
            {
                return string.Empty;
            }
            return (selection[0].GetText(MaxReadChars) ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string TryValue(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out object? pattern))
            {
                return string.Empty;
            }
            if (pattern is not ValuePattern value)
            {
                return string.Empty;
            }
            return (value.Current.Value ?? string.Empty).Trim();
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    private static string Describe(AutomationElement element)
    {
        string control = element.Current.ControlType?.ProgrammaticName ?? "?";
        string cls = element.Current.ClassName ?? string.Empty;
        return cls.Length > 0 ? control + "/" + cls : control;
    }

    private static FieldRead Fail(string failure, string where, Stopwatch watch)
    {
        return new FieldRead { Ok = false, Failure = failure, Where = where, Millis = watch.ElapsedMilliseconds };
    }
}
