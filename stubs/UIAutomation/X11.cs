// Stand-in for Windows UI Automation under Mono/X11 (not Windows): the libX11 calls behind it.
// One private connection to the X server ($DISPLAY), opened on first use and kept, used under one
// lock. While a call runs, an X error handler is put in place that swallows errors on this
// connection (a window that vanished mid-call) and passes any other connection's errors to the
// handler that was there before; afterwards that handler is restored.

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace System.Windows.Automation
{
    internal static class X11
    {
        private const string Lib = "libX11.so.6";

        private const int SelectionNotify = 31;
        private const int PropertyNotify = 28;
        private const int PropertyNewValue = 0;
        private const long PropertyChangeMask = 1L << 22;
        private static readonly IntPtr XaPrimary = (IntPtr)1;
        private static readonly IntPtr XaString = (IntPtr)31;

        /// <summary>How long the PRIMARY owner gets to answer, in total.</summary>
        private const int SelectionTimeoutMs = 500;

        /// <summary>Most bytes of one property read at once (16 MB).</summary>
        private static readonly IntPtr MaxLongs = (IntPtr)(4 * 1024 * 1024);

        private static readonly object Gate = new object();
        private static IntPtr _display;
        private static IntPtr _root;
        private static IntPtr _requestor;
        private static IntPtr _utf8String;
        private static IntPtr _incr;
        private static IntPtr _property;
        private static bool _errored;
        private static IntPtr _previousHandler;
        private static readonly ErrorHandler Handler = OnError;
        private static readonly IntPtr HandlerPointer = Marshal.GetFunctionPointerForDelegate(Handler);

        /// <summary>The focus window; for PointerRoot focus, the top-level window under the pointer
        /// (or the root). Zero when no window has the focus.</summary>
        internal static IntPtr FocusWindow()
        {
            return Guarded(() =>
            {
                XGetInputFocus(_display, out IntPtr focus, out _);
                if (focus == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }
                if (focus == (IntPtr)1)
                {
                    bool on = XQueryPointer(_display, _root, out _, out IntPtr child, out _, out _, out _, out _, out _);
                    return on && child != IntPtr.Zero ? child : _root;
                }
                return focus;
            }, IntPtr.Zero);
        }

        internal static bool IsRoot(IntPtr window)
        {
            lock (Gate)
            {
                Open();
                return window == _root;
            }
        }

        /// <summary>The parent window; zero at the root or when the window is gone.</summary>
        internal static IntPtr ParentWindow(IntPtr window)
        {
            return Guarded(() =>
            {
                if (window == _root)
                {
                    return IntPtr.Zero;
                }
                if (XQueryTree(_display, window, out _, out IntPtr parent, out IntPtr children, out _) == 0)
                {
                    return IntPtr.Zero;
                }
                if (children != IntPtr.Zero)
                {
                    XFree(children);
                }
                return parent;
            }, IntPtr.Zero);
        }

        /// <summary>The res_class part of WM_CLASS, or empty.</summary>
        internal static string WindowClass(IntPtr window)
        {
            return Guarded(() =>
            {
                var hint = new XClassHint();
                if (XGetClassHint(_display, window, ref hint) == 0)
                {
                    return string.Empty;
                }
                string cls = hint.res_class == IntPtr.Zero ? string.Empty : Utf8(hint.res_class);
                if (hint.res_name != IntPtr.Zero)
                {
                    XFree(hint.res_name);
                }
                if (hint.res_class != IntPtr.Zero)
                {
                    XFree(hint.res_class);
                }
                return cls;
            }, string.Empty);
        }

        /// <summary>The PRIMARY selection as text (UTF8_STRING, else STRING), or empty when there
        /// is none or its owner does not answer within <see cref="SelectionTimeoutMs"/>.</summary>
        internal static string ReadPrimary()
        {
            return Guarded(() =>
            {
                if (XGetSelectionOwner(_display, XaPrimary) == IntPtr.Zero)
                {
                    return string.Empty;
                }
                Stopwatch clock = Stopwatch.StartNew();
                IntPtr ev = Marshal.AllocHGlobal(256);
                try
                {
                    foreach (IntPtr target in new[] { _utf8String, XaString })
                    {
                        while (XPending(_display) > 0)
                        {
                            XNextEvent(_display, ev);
                        }
                        XDeleteProperty(_display, _requestor, _property);
                        XConvertSelection(_display, XaPrimary, target, _property, _requestor, IntPtr.Zero);
                        if (!WaitFor(SelectionNotify, ev, clock))
                        {
                            return string.Empty;
                        }
                        // XSelectionEvent: type, serial, send_event, display, requestor, selection,
                        // target, property - each in a long-sized slot.
                        if (Marshal.ReadIntPtr(ev, 7 * IntPtr.Size) == IntPtr.Zero)
                        {
                            continue; // owner refused this target
                        }
                        byte[]? bytes = ReadProperty(out IntPtr type);
                        if (bytes is null)
                        {
                            return string.Empty;
                        }
                        if (type == _incr)
                        {
                            bytes = ReadIncremental(ev, clock);
                            if (bytes is null)
                            {
                                return string.Empty;
                            }
                        }
                        return target == XaString ? Latin1(bytes) : Encoding.UTF8.GetString(bytes);
                    }
                    return string.Empty;
                }
                finally
                {
                    Marshal.FreeHGlobal(ev);
                }
            }, string.Empty);
        }

        /// <summary>INCR transfer: the owner writes chunks, each read (and so deleted) in turn,
        /// until an empty one.</summary>
        private static byte[]? ReadIncremental(IntPtr ev, Stopwatch clock)
        {
            var all = new MemoryStream();
            while (true)
            {
                if (!WaitFor(PropertyNotify, ev, clock))
                {
                    return null;
                }
                // XPropertyEvent: type, serial, send_event, display, window, atom, time, state.
                if (Marshal.ReadIntPtr(ev, 5 * IntPtr.Size) != _property
                    || Marshal.ReadInt32(ev, 7 * IntPtr.Size) != PropertyNewValue)
                {
                    continue;
                }
                byte[]? chunk = ReadProperty(out _);
                if (chunk is null)
                {
                    return null;
                }
                if (chunk.Length == 0)
                {
                    return all.ToArray();
                }
                all.Write(chunk, 0, chunk.Length);
            }
        }

        /// <summary>Reads and deletes the transfer property (8-bit data only).</summary>
        private static byte[]? ReadProperty(out IntPtr type)
        {
            if (XGetWindowProperty(_display, _requestor, _property, IntPtr.Zero, MaxLongs, true, IntPtr.Zero,
                    out type, out int format, out IntPtr items, out _, out IntPtr data) != 0)
            {
                return null;
            }
            try
            {
                if (type == _incr)
                {
                    return new byte[0];
                }
                if (format != 8 || data == IntPtr.Zero)
                {
                    return type == IntPtr.Zero ? new byte[0] : null;
                }
                var bytes = new byte[(long)items];
                Marshal.Copy(data, bytes, 0, bytes.Length);
                return bytes;
            }
            finally
            {
                if (data != IntPtr.Zero)
                {
                    XFree(data);
                }
            }
        }

        /// <summary>Polls for an event of this type on the requestor window until the selection
        /// deadline.</summary>
        private static bool WaitFor(int type, IntPtr ev, Stopwatch clock)
        {
            XFlush(_display);
            while (true)
            {
                XPending(_display);
                if (XCheckTypedWindowEvent(_display, _requestor, type, ev))
                {
                    return true;
                }
                if (clock.ElapsedMilliseconds >= SelectionTimeoutMs)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
        }

        private static T Guarded<T>(Func<T> call, T failed)
        {
            lock (Gate)
            {
                Open();
                _errored = false;
                _previousHandler = XSetErrorHandler(HandlerPointer);
                try
                {
                    T result = call();
                    XSync(_display, false);
                    // An X error during the call, such as a window that vanished, gives the
                    // fallback value (zero or empty) instead of an exception, whereas Windows UI
                    // Automation throws ElementNotAvailableException for an element that is gone.
                    return _errored ? failed : result;
                }
                finally
                {
                    XSetErrorHandler(_previousHandler);
                }
            }
        }

        private static int OnError(IntPtr display, IntPtr errorEvent)
        {
            if (display == _display)
            {
                _errored = true;
                return 0;
            }
            IntPtr previous = _previousHandler;
            return previous == IntPtr.Zero || previous == HandlerPointer
                ? 0
                : Marshal.GetDelegateForFunctionPointer<ErrorHandler>(previous)(display, errorEvent);
        }

        /// <summary>Opens the connection and makes the 1x1 unmapped window that receives the
        /// selection. Caller holds the lock.</summary>
        private static void Open()
        {
            if (_display != IntPtr.Zero)
            {
                return;
            }
            IntPtr display = XOpenDisplay(null);
            if (display == IntPtr.Zero)
            {
                // Without a reachable X server, every element and pattern call here fails with
                // InvalidOperationException. Windows UI Automation needs no display connection.
                throw new InvalidOperationException("Cannot open X display '" + Environment.GetEnvironmentVariable("DISPLAY") + "'.");
            }
            _root = XDefaultRootWindow(display);
            _requestor = XCreateSimpleWindow(display, _root, -10, -10, 1, 1, 0, IntPtr.Zero, IntPtr.Zero);
            XSelectInput(display, _requestor, (IntPtr)PropertyChangeMask);
            _utf8String = XInternAtom(display, "UTF8_STRING", false);
            _incr = XInternAtom(display, "INCR", false);
            _property = XInternAtom(display, "SOTTOVOX_UIA_SELECTION", false);
            XSync(display, false);
            _display = display;
        }

        private static string Utf8(IntPtr text)
        {
            int length = 0;
            while (Marshal.ReadByte(text, length) != 0)
            {
                length++;
            }
            var bytes = new byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        private static string Latin1(byte[] bytes)
        {
            var chars = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
            {
                chars[i] = (char)bytes[i];
            }
            return new string(chars);
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ErrorHandler(IntPtr display, IntPtr errorEvent);

        [StructLayout(LayoutKind.Sequential)]
        private struct XClassHint
        {
            public IntPtr res_name;
            public IntPtr res_class;
        }

        [DllImport(Lib)] private static extern IntPtr XOpenDisplay(string? name);
        [DllImport(Lib)] private static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(Lib)] private static extern IntPtr XSetErrorHandler(IntPtr handler);
        [DllImport(Lib)] private static extern int XSync(IntPtr display, bool discard);
        [DllImport(Lib)] private static extern int XFlush(IntPtr display);
        [DllImport(Lib)] private static extern int XFree(IntPtr data);
        [DllImport(Lib)] private static extern int XPending(IntPtr display);
        [DllImport(Lib)] private static extern int XNextEvent(IntPtr display, IntPtr ev);
        [DllImport(Lib)] private static extern bool XCheckTypedWindowEvent(IntPtr display, IntPtr window, int type, IntPtr ev);
        [DllImport(Lib)] private static extern int XGetInputFocus(IntPtr display, out IntPtr focus, out int revertTo);
        [DllImport(Lib)]
        private static extern bool XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child,
            out int rootX, out int rootY, out int winX, out int winY, out uint mask);
        [DllImport(Lib)]
        private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent,
            out IntPtr children, out uint count);
        [DllImport(Lib)] private static extern int XGetClassHint(IntPtr display, IntPtr window, ref XClassHint hint);
        [DllImport(Lib)] private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
        [DllImport(Lib)]
        private static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width,
            uint height, uint borderWidth, IntPtr border, IntPtr background);
        [DllImport(Lib)] private static extern int XSelectInput(IntPtr display, IntPtr window, IntPtr mask);
        [DllImport(Lib)] private static extern IntPtr XGetSelectionOwner(IntPtr display, IntPtr selection);
        [DllImport(Lib)]
        private static extern int XConvertSelection(IntPtr display, IntPtr selection, IntPtr target, IntPtr property,
            IntPtr requestor, IntPtr time);
        [DllImport(Lib)] private static extern int XDeleteProperty(IntPtr display, IntPtr window, IntPtr property);
        [DllImport(Lib)]
        private static extern int XGetWindowProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr offset,
            IntPtr length, bool delete, IntPtr requestedType, out IntPtr actualType, out int actualFormat,
            out IntPtr items, out IntPtr bytesAfter, out IntPtr data);
    }
}
