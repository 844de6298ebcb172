/*
 * Registers five global key chords against a hidden window and turns each WM_HOTKEY it receives
 * into a matching .NET event. The constructor parses each configured chord with ParseHotkey, which
 * falls back to a Ctrl+Alt default. It then registers each chord under a fixed id, and the same
 * ids route messages in WndProc and are released in Dispose. Only a recording or undo failure sets
 * RegistrationError; the other chords just log warnings. A teach chord already held elsewhere is
 * retried on other letters with the same modifiers, and TeachHotkeyInUse reports the chord that
 * ended up live, or empty if none did.
 */
using System.Runtime.InteropServices;

namespace SottoVox;

/// <summary>
/// A hidden window that registers global hotkeys with Win32 RegisterHotKey.
/// RegisterHotKey posts WM_HOTKEY straight into a window and needs no
/// keyboard hook.
/// Handles: RecordingHotkeyPressed = push-to-talk, UndoHotkeyPressed = voice undo.
/// </summary>
public sealed class HotKeyWindow : NativeWindow, IDisposable
{
    /// <summary>
    /// WM_HOTKEY arrives with the registered id in WParam. The MOD_ values are RegisterHotKey
    /// modifier flags that combine by OR, so Ctrl+Alt is 0x0003.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;
    private const uint MOD_SHIFT = 0x0004;
    private const uint MOD_WIN = 0x0008;
    private const uint VK_SPACE = 0x20;
    /// <summary>
    /// For letters and digits the virtual-key code equals the uppercase ASCII code, so 'U' is 0x55;
    /// ParseHotkey relies on the same fact.
    /// </summary>
    private const uint VK_U = 'U';
    private const uint VK_T = 'T';
    private const uint VK_L = 'L';
    private const uint VK_S = 'S';
    /// <summary>
    /// These ids must stay distinct, because each one keys a registration, a case in WndProc and an
    /// UnregisterHotKey call in Dispose.
    /// </summary>
    private const int HOTKEY_ID_RECORD = 1;
    private const int HOTKEY_ID_UNDO = 2;
    private const int HOTKEY_ID_NOTE = 3;
    private const int HOTKEY_ID_TEACH = 4;
    private const int HOTKEY_ID_SPEAK = 5;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    /// <summary>
    /// Raised from WndProc, so handlers run on the thread that pumps this window's messages.
    /// </summary>
    public event EventHandler? RecordingHotkeyPressed;
    public event EventHandler? UndoHotkeyPressed;
    public event EventHandler? NoteHotkeyPressed;
    public event EventHandler? TeachHotkeyPressed;
    public event EventHandler? SpeakHotkeyPressed;

    /// <summary>
    /// Set only when the recording or undo chord fails to register; otherwise it stays null.
    /// </summary>
    public string? RegistrationError { get; private set; }

    public HotKeyWindow(Config config)
    {
        // The handle must exist before any RegisterHotKey call, since Windows posts WM_HOTKEY to
        // it. No visible style is given, so the window stays hidden.
        CreateHandle(new CreateParams { Caption = string.Empty });

        // An empty or unusable spec falls back to Ctrl+Alt plus the key shown here, so a blank
        // RecordingHotkey yields Ctrl+Alt+Space.
        ParseHotkey(config.RecordingHotkey, MOD_CONTROL | MOD_ALT, VK_SPACE, out uint recMod, out uint recVk);
        ParseHotkey(config.UndoHotkey, MOD_CONTROL | MOD_ALT, VK_U, out uint undoMod, out uint undoVk);
        ParseHotkey(config.NoteHotkey, MOD_CONTROL | MOD_ALT, VK_T, out uint noteMod, out uint noteVk);
        ParseHotkey(config.TeachLastCorrectionHotkey, MOD_CONTROL | MOD_ALT, VK_L, out uint teachMod, out uint teachVk);
        ParseHotkey(config.SpeakHotkey, MOD_CONTROL | MOD_ALT, VK_S, out uint speakMod, out uint speakVk);

        // Each result is kept separately, so one chord failing does not stop the others from
        // binding.
        bool recordOk = RegisterHotKey(Handle, HOTKEY_ID_RECORD, recMod, recVk);
        bool undoOk = RegisterHotKey(Handle, HOTKEY_ID_UNDO, undoMod, undoVk);
        bool noteOk = RegisterHotKey(Handle, HOTKEY_ID_NOTE, noteMod, noteVk);
        bool speakOk = RegisterHotKey(Handle, HOTKEY_ID_SPEAK, speakMod, speakVk);
        bool teachOk = RegisterHotKey(Handle, HOTKEY_ID_TEACH, teachMod, teachVk);

        // The configured teach hotkey can be taken by another app. Fall back
        // to a nearby free chord and SAY which one is live rather than
        // silently leaving nothing bound.
        uint liveTeachMod = teachMod;
        uint liveTeachVk = teachVk;
        // Only the key changes in the retry and the parsed teach modifiers stay. If Ctrl+Alt+L is
        // taken, it tries Ctrl+Alt+K, then Ctrl+Alt+J, and so on until one registers.
        if (!teachOk)
        {
            const string candidates = "KJHGYPNMBRF";
            foreach (char letter in candidates)
            {
                uint vk = char.ToUpperInvariant(letter);
                // The configured key has already failed, so it is not tried again.
                if (vk == teachVk) continue;
                // This skips T and U, which are VK_T and VK_U.
                if (vk is >= VK_T and <= VK_U) continue;   // taken for notes/undo
                if (RegisterHotKey(Handle, HOTKEY_ID_TEACH, teachMod, vk))
                {
                    liveTeachVk = vk;
                    teachOk = true;
                    break;
                }
            }
        }
        // Empty when neither the configured chord nor any candidate could be bound.
        TeachHotkeyInUse = teachOk ? Describe(liveTeachMod, liveTeachVk) : string.Empty;

        // Recording and undo failures are treated as errors, while the other three chords only
        // produce warnings below.
        if (!recordOk || !undoOk)
        {
            // Name the hotkey that said no.
            RegistrationError = !recordOk
                ? "hotkey busy: " + config.RecordingHotkey + " (is another dictation app running?)"
                : "hotkey busy: " + config.UndoHotkey;
            Log.Error(RegistrationError);
        }
        else
        {
            // This summary is written only when both core chords registered; the warnings below
            // are logged in either case.
            Log.Info($"Registered hotkeys: Record=({config.RecordingHotkey}), Undo=({config.UndoHotkey}), " +
                     $"Note=({config.NoteHotkey}){(noteOk ? "" : " - FAILED, use the tray item")}, " +
                     $"Teach=({TeachHotkeyInUse}){(teachOk ? "" : " - FAILED, use the tray item")}, " +
                     $"Speak=({config.SpeakHotkey}){(speakOk ? "" : " - FAILED")}");
        }

        if (!speakOk)
        {
            Log.Warn("Speak hotkey unavailable: " + config.SpeakHotkey +
                     " (another app owns it?). Change SpeakHotkey in config.json to move it.");
        }

        // A clash that resolved to a neighbouring chord is reported, so the
        // user knows which chord is live.
        if (teachOk && (liveTeachVk != teachVk || liveTeachMod != teachMod))
        {
            Log.Warn($"Teach hotkey {config.TeachLastCorrectionHotkey} is taken by another app; " +
                     $"using {TeachHotkeyInUse} instead. Change TeachLastCorrectionHotkey in config.json " +
                     $"to choose another.");
        }

        if (!noteOk)
        {
            Log.Warn("Note hotkey unavailable: " + config.NoteHotkey +
                     " (another app owns it?). Translation still works from the tray item; " +
                     "change NoteHotkey in config.json to move it.");
        }

        if (!teachOk)
        {
            Log.Warn("Teach hotkey unavailable: " + config.TeachLastCorrectionHotkey +
                     " and the fallback chords (Ctrl+Alt+K/J/H/...) are all taken. " +
                     "Teaching still works from the tray item \"Teach the last correction\".");
        }
    }

    /// <summary>What actually got registered for teach, e.g. "Ctrl+Alt+K".</summary>
    public string TeachHotkeyInUse { get; private set; } = string.Empty;

    /// <summary>
    /// Builds a readable chord name in a fixed Ctrl, Alt, Shift, Win order, whatever order the
    /// config used. Modifiers 0x0003 with vk 0x4B give "Ctrl+Alt+K", and vk 0x7B gives "F12"
    /// because F1 starts at 0x70.
    /// </summary>
    private static string Describe(uint modifiers, uint vk)
    {
        var parts = new List<string>();
        if ((modifiers & MOD_CONTROL) != 0) parts.Add("Ctrl");
        if ((modifiers & MOD_ALT) != 0) parts.Add("Alt");
        if ((modifiers & MOD_SHIFT) != 0) parts.Add("Shift");
        if ((modifiers & MOD_WIN) != 0) parts.Add("Win");
        string key = vk switch
        {
            VK_SPACE => "Space",
            >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1),
            _ => ((char)vk).ToString()
        };
        parts.Add(key);
        return string.Join("+", parts);
    }

    protected override void WndProc(ref Message m)
    {
        // Each case returns for its own id, and any other message or id falls through to the
        // default handling.
        if (m.Msg == WM_HOTKEY)
        {
            int hotkeyId = m.WParam.ToInt32();
            switch (hotkeyId)
            {
                case HOTKEY_ID_RECORD:
                    RecordingHotkeyPressed?.Invoke(this, EventArgs.Empty);
                    return;
                case HOTKEY_ID_UNDO:
                    UndoHotkeyPressed?.Invoke(this, EventArgs.Empty);
                    return;
                case HOTKEY_ID_NOTE:
                    NoteHotkeyPressed?.Invoke(this, EventArgs.Empty);
                    return;
                case HOTKEY_ID_TEACH:
                    TeachHotkeyPressed?.Invoke(this, EventArgs.Empty);
                    return;
                case HOTKEY_ID_SPEAK:
                    SpeakHotkeyPressed?.Invoke(this, EventArgs.Empty);
                    return;
            }
        }

        base.WndProc(ref m);
    }

    /// <summary>
    /// Splits the spec on '+', trims each piece and matches words case-insensitively. Unknown
    /// pieces are ignored and a later key replaces an earlier one, so "ctrl + alt + q" gives
    /// Ctrl+Alt+Q.
    /// </summary>
    private static void ParseHotkey(
        string spec,
        uint defaultMod,
        uint defaultVk,
        out uint modifiers,
        out uint vk)
    {
        // Fail safe: every error path lands on a known-good hotkey pair.
        modifiers = 0;
        vk = 0;
        bool modifierLess = false;

        if (!string.IsNullOrWhiteSpace(spec))
        {
            foreach (string raw in spec.Split('+', StringSplitOptions.RemoveEmptyEntries).Select(part => part.Trim()))
            {
                if (raw.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                    raw.Equals("Control", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= MOD_CONTROL;
                }
                else if (raw.Equals("Alt", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= MOD_ALT;
                }
                else if (raw.Equals("Shift", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= MOD_SHIFT;
                }
                else if (raw.Equals("Win", StringComparison.OrdinalIgnoreCase))
                {
                    modifiers |= MOD_WIN;
                }
                else if (raw.Equals("Space", StringComparison.OrdinalIgnoreCase))
                {
                    vk = VK_SPACE;
                }
                else if (raw.Length == 1 && char.IsLetterOrDigit(raw[0]))
                {
                    vk = char.ToUpperInvariant(raw[0]);
                }
                else if (raw.Length >= 2 && raw[0] is 'F' or 'f'
                         && int.TryParse(raw.AsSpan(1), out int f)
                         && f is >= 1 and <= 24)
                {
                    // F1..F24. A function key can bind WITHOUT ctrl/alt/win,
                    // so an F-key sets modifierLess and skips the fallback
                    // below. A LETTER still cannot bind bare: it would fire
                    // on every keypress of an ordinary sentence.
                    vk = (uint)(0x70 + f - 1);
                    // This lets a bare function key past the default check below, so "F9" binds
                    // 0x78 with no modifiers.
                    modifierLess = true;
                }
            }
        }

        // The whole spec is replaced by the default pair when it names no key, or a key with no
        // modifier that is not a function key. So "Alt" alone and "Q" alone both become the
        // default.
        if (vk == 0 || (modifiers == 0 && !modifierLess))
        {
            modifiers = defaultMod;
            vk = defaultVk;
        }
    }

    /// <summary>
    /// Releases all five ids before destroying the window. The Handle check makes a second call do
    /// nothing, because DestroyHandle clears the handle.
    /// </summary>
    public void Dispose()
    {
        if (Handle != nint.Zero)
        {
            // Return values are ignored, so an id that never registered does not stop the rest
            // from being released.
            UnregisterHotKey(Handle, HOTKEY_ID_RECORD);
            UnregisterHotKey(Handle, HOTKEY_ID_UNDO);
            UnregisterHotKey(Handle, HOTKEY_ID_NOTE);
            UnregisterHotKey(Handle, HOTKEY_ID_TEACH);
            UnregisterHotKey(Handle, HOTKEY_ID_SPEAK);
            DestroyHandle();
        }
    }
}
