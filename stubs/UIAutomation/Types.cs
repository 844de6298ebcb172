// Stand-in for Windows UI Automation under Mono/X11 (not Windows): the UIAutomationTypes
// identifiers. Only the members SottoVox's FieldReader reaches are declared, with the shapes of
// Microsoft's reference assembly (classes, not sealed; static readonly fields; ProgrammaticName a
// property on the base class), so a program compiled against the real assembly binds to these.
// Ids and programmatic names are the Windows ones.

namespace System.Windows.Automation
{
    /// <summary>Base of every UI Automation identifier: an id and its programmatic name.</summary>
    public class AutomationIdentifier
    {
        private readonly int _id;
        private readonly string _programmaticName;

        internal AutomationIdentifier(int id, string programmaticName)
        {
            _id = id;
            _programmaticName = programmaticName;
        }

        public int Id => _id;

        public string ProgrammaticName => _programmaticName;
    }

    /// <summary>Identifies a control pattern (TextPattern.Pattern, ValuePattern.Pattern).</summary>
    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    /// <summary>The kind of control an element is. Only the two kinds the X11 client reports.</summary>
    public class ControlType : AutomationIdentifier
    {
        /// <summary>Every X window that is not the root: X cannot say what a window is.</summary>
        public static readonly ControlType Edit = new ControlType(50004, "ControlType.Edit");

        /// <summary>The X root window (the desktop).</summary>
        public static readonly ControlType Pane = new ControlType(50033, "ControlType.Pane");

        private ControlType(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    /// <summary>Where UIAutomationClient's TextPattern.Pattern comes from, as on Windows.</summary>
    public static class TextPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10014, "TextPatternIdentifiers.Pattern");
    }

    /// <summary>Where UIAutomationClient's ValuePattern.Pattern comes from, as on Windows.</summary>
    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
    }
}
