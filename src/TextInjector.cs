using System.Runtime.InteropServices;

namespace SottoVox;

/// <summary>
/// Types text into the focused window with user32 SendInput, one KEYEVENTF_UNICODE key press per
/// UTF-16 unit, so no keyboard layout is involved; voice undo sends the window its Ctrl+Z. This is
/// the "inprocess" InjectMode.
/// </summary>
public static class TextInjector
{
    private const uint INPUT_KEYBOARD = 1;
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint KEYEVENTF_UNICODE = 0x0004;
    private const ushort VK_SHIFT = 0x10;
    private const ushort VK_CONTROL = 0x11;
    private const ushort VK_MENU = 0x12;
    private const ushort VK_Z = 0x5A;

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT with its union sized for MOUSEINPUT, the largest member, as user32 expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KEYBDINPUT ki;
        [FieldOffset(8)] private MouseSpace _mouse;

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseSpace
        {
            public int dx;
            public int dy;
            public uint mouseData;
            public uint dwFlags;
            public uint time;
            public nint dwExtraInfo;
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint cInputs, INPUT[] pInputs, int cbSize);

    /// <summary>Types the text into whatever window has focus now.</summary>
    public static void Type(string text) => Send(UnicodeInputs(text));

    /// <summary>Sends Ctrl+Z to the focused window, first letting go of the Shift and Alt that the
    /// undo hotkey itself may still hold down, so the window does not see Ctrl+Shift+Z.</summary>
    public static void Undo() => Send(UndoInputs());

    internal static INPUT[] UnicodeInputs(string text)
    {
        var inputs = new INPUT[text.Length * 2];
        for (int i = 0; i < text.Length; i++)
        {
            inputs[i * 2] = Key(0, text[i], KEYEVENTF_UNICODE);
            inputs[i * 2 + 1] = Key(0, text[i], KEYEVENTF_UNICODE | KEYEVENTF_KEYUP);
        }
        return inputs;
    }

    internal static INPUT[] UndoInputs() =>
    [
        Key(VK_SHIFT, 0, KEYEVENTF_KEYUP),
        Key(VK_MENU, 0, KEYEVENTF_KEYUP),
        Key(VK_CONTROL, 0, 0),
        Key(VK_Z, 0, 0),
        Key(VK_Z, 0, KEYEVENTF_KEYUP),
        Key(VK_CONTROL, 0, KEYEVENTF_KEYUP),
    ];

    private static INPUT Key(ushort vk, ushort scan, uint flags) =>
        new() { type = INPUT_KEYBOARD, ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } };

    private static void Send(INPUT[] inputs)
    {
        if (inputs.Length == 0)
        {
            return;
        }
        uint sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent != inputs.Length)
        {
            Log.Warn($"SendInput typed {sent} of {inputs.Length} key events (error {Marshal.GetLastWin32Error()}).");
        }
    }
}
