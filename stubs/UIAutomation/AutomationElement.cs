// Stand-in for Windows UI Automation under Mono/X11 (not Windows): AutomationElement and
// TreeWalker from UIAutomationClient. An element is an X window: the focused element is the X
// input-focus window, its parent the X parent window. Only the members SottoVox's FieldReader
// reaches are declared, with the shapes of Microsoft's reference assembly so a program compiled
// against the real assembly binds to these.

namespace System.Windows.Automation
{
    /// <summary>One X window seen as a UI Automation element.</summary>
    public sealed class AutomationElement
    {
        internal readonly IntPtr Window;

        private AutomationElement(IntPtr window)
        {
            Window = window;
        }

        internal static AutomationElement? FromWindow(IntPtr window)
        {
            return window == IntPtr.Zero ? null : new AutomationElement(window);
        }

        /// <summary>The X input-focus window, or null when nothing has the focus. Throws
        /// InvalidOperationException when no X display can be opened.</summary>
        public static AutomationElement? FocusedElement => FromWindow(X11.FocusWindow());

        /// <summary>Properties read from the X server when asked.</summary>
        public AutomationElementInformation Current => new AutomationElementInformation(this);

        /// <summary>Every window offers TextPattern (the PRIMARY selection); none offers
        /// ValuePattern, since another client's text cannot be read through X.</summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object? patternObject)
        {
            if (pattern == TextPattern.Pattern)
            {
                patternObject = new TextPattern();
                return true;
            }
            patternObject = null;
            return false;
        }

        public override bool Equals(object? obj) => obj is AutomationElement other && other.Window == Window;

        public override int GetHashCode() => Window.GetHashCode();

        public static bool operator ==(AutomationElement? left, AutomationElement? right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(AutomationElement? left, AutomationElement? right) => !(left == right);

        /// <summary>As on Windows, a struct that reads each property when it is asked for.</summary>
        public struct AutomationElementInformation
        {
            private readonly AutomationElement _el;

            internal AutomationElementInformation(AutomationElement el)
            {
                _el = el;
            }

            /// <summary>Pane for the root window, Edit for any other: X does not say what a window
            /// holds.</summary>
            public ControlType ControlType => X11.IsRoot(_el.Window) ? ControlType.Pane : ControlType.Edit;

            /// <summary>Always false: X carries no password flag. (GTK and Qt password entries do
            /// not put their text in PRIMARY, which is all this stand-in reads.)</summary>
            public bool IsPassword => false;

            /// <summary>The class part of the window's WM_CLASS, or empty when it has none.</summary>
            public string ClassName => X11.WindowClass(_el.Window);
        }
    }

    /// <summary>Walks the X window tree.</summary>
    public sealed class TreeWalker
    {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();

        private TreeWalker()
        {
        }

        /// <summary>The X parent window's element, or null for the root window (or a window that
        /// has gone).</summary>
        public AutomationElement? GetParent(AutomationElement element)
        {
            if (element is null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            return AutomationElement.FromWindow(X11.ParentWindow(element.Window));
        }
    }
}
