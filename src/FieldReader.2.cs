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

/// <summary>Reads the text of the focused control.</summary>
public static class FieldReader
{
    public const int MaxReadChars = 200_000;

    public static FieldRead ReadFocused()
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        AutomationElement focused;
        try
        {
            focused = AutomationElement.FocusedElement;
        }
        catch (Exception ex)
        {
            return Fail("uia-error", ex.GetType().Name, watch);
        }
        if (focused is null)
        {
            return Fail("no-focus", string.Empty, watch);
        }

        AutomationElement? element = focused;
        for (int depth = 0; depth < 5 && element is not null; depth++)
        {
            bool password;
            string where;
            try
            {
                password = element.Current.IsPassword;
                where = Describe(element);
            }
            catch (Exception ex)
            {
                return Fail("uia-error", ex.GetType().Name, watch);
            }
            if (password)
            {
                return new FieldRead { Ok = false, Private = true, Where = where, Millis = watch.ElapsedMilliseconds };
            }

            string full = TryDocument(element);
            if (full.Length > 0)
            {
                return new FieldRead { Ok = true, Text = full, Where = where, Millis = watch.ElapsedMilliseconds };
            }

            string selection = TrySelection(element);
            if (selection.Length > 0)
            {
                return new FieldRead
                {
                    Ok = true,
                    Text = selection,
                    FromSelection = true,
                    Where = where,
                    Millis = watch.ElapsedMilliseconds
                };
            }

            try
            {
                element = TreeWalker.ControlViewWalker.GetParent(element);
            }
            catch (Exception)
            {
                element = null;
            }
        }

        string value = TryValue(focused);
        if (value.Length > 0)
        {
            string where = string.Empty;
            try
            {
                where = Describe(focused);
            }
            catch
            {
            }
            return new FieldRead { Ok = true, Text = value, Where = where, Millis = watch.ElapsedMilliseconds };
        }
        return Fail("no-pattern", string.Empty, watch);
    }

    private static string TryDocument(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out object patternObject))
            {
                return string.Empty;
            }
            if (patternObject is not TextPattern text)
            {
                return string.Empty;
            }
            string full = text.DocumentRange.GetText(MaxReadChars) ?? string.Empty;
            return full.Trim();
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
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out object patternObject))
            {
                return string.Empty;
            }
            if (patternObject is not TextPattern text)
            {
                return string.Empty;
            }
            TextPatternRange[] ranges = text.GetSelection();
            if (ranges.Length == 0)
            {
                return string.Empty;
            }
            string chunk = ranges[0].GetText(MaxReadChars) ?? string.Empty;
            return chunk.Trim();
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
            if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out object patternObject))
            {
                return string.Empty;
            }
            if (patternObject is not ValuePattern value)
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
        string type = element.Current.ControlType?.ProgrammaticName ?? "?";
        string cls = element.Current.ClassName ?? string.Empty;
        return cls.Length > 0 ? $"{type}/{cls}" : type;
    }

    private static FieldRead Fail(string failure, string where, System.Diagnostics.Stopwatch watch) => new()
    {
        Ok = false,
        Failure = failure,
        Where = where,
        Millis = watch.ElapsedMilliseconds
    };
}
