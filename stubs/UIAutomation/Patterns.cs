// Stand-in for Windows UI Automation under Mono/X11 (not Windows): BasePattern, TextPattern,
// TextPatternRange and ValuePattern from UIAutomationClient. Another X client's document cannot be
// read, so the document range is always empty; the selection is the X PRIMARY selection (what the
// user last selected). Only the members SottoVox's FieldReader reaches are declared, with the
// shapes of Microsoft's reference assembly.

using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    public class BasePattern
    {
        internal BasePattern()
        {
        }
    }

    public class TextPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = TextPatternIdentifiers.Pattern;

        internal TextPattern()
        {
        }

        /// <summary>Always an empty range: X gives no way to read another client's text.</summary>
        public TextPatternRange DocumentRange => new TextPatternRange(string.Empty);

        /// <summary>One range holding the X PRIMARY selection, or none when nothing is selected
        /// (or the owner does not answer within half a second).</summary>
        public TextPatternRange[] GetSelection()
        {
            string text = X11.ReadPrimary();
            return text.Length == 0 ? new TextPatternRange[0] : new[] { new TextPatternRange(text) };
        }
    }

    public class ValuePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;

        private readonly AutomationElement _el;

        internal ValuePattern(AutomationElement el)
        {
            _el = el;
        }

        /// <summary>Declared for binding only: no element offers ValuePattern under X.</summary>
        public ValuePatternInformation Current => new ValuePatternInformation(_el);

        public struct ValuePatternInformation
        {
            private readonly AutomationElement _el;

            internal ValuePatternInformation(AutomationElement el)
            {
                _el = el;
            }

            public string Value => string.Empty;
        }
    }
}

namespace System.Windows.Automation.Text
{
    /// <summary>A fixed piece of text, captured when the range was made.</summary>
    public class TextPatternRange
    {
        private readonly string _text;

        internal TextPatternRange(string text)
        {
            _text = text;
        }

        /// <summary>The text, cut to maxLength characters; -1 means all of it, as on Windows.</summary>
        public string GetText(int maxLength)
        {
            if (maxLength < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxLength));
            }
            if (maxLength == -1 || _text.Length <= maxLength)
            {
                return _text;
            }
            // Not cut between the two halves of a surrogate pair.
            int length = maxLength > 0 && char.IsHighSurrogate(_text[maxLength - 1]) ? maxLength - 1 : maxLength;
            return _text.Substring(0, length);
        }
    }
}
