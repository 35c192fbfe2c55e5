using System.Runtime.InteropServices;
using Torlevio.Core;

namespace Torlevio.Windows;

// The global low-level keyboard hook: every fresh key press ends a hotkey recording, toggles sounds or is a typed key.
sealed class KeyboardHook : IDisposable
{
    /// <summary>
    /// Low-level keyboard hook id and key-down messages. WM_SYSKEYDOWN arrives for presses while
    /// Alt is held.
    /// </summary>
    const int WhKeyboardLl = 13, WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
    const int Ctrl = 1, Shift = 2, Alt = 4, Windows = 8;

    readonly KeyboardState state = new();
    readonly HookProc callback;
    /// <summary>
    /// This stays 0 when installing the hook failed.
    /// </summary>
    readonly nint hook;

    public event Action<int>? KeyTyped;
    public event Action? HotkeyPressed;
    public event Action<int, int>? HotkeyRecorded;
    public int? HotkeyScan { get; set; }
    public int HotkeyModifiers { get; set; }
    public bool IsRecording { get; private set; }

    public KeyboardHook(int? hotkeyScan, int hotkeyModifiers)
    {
        (HotkeyScan, HotkeyModifiers) = (hotkeyScan, hotkeyModifiers);
        // The delegate is kept in a field so it is not garbage collected while Windows still calls
        // it.
        callback = OnKeyboardEvent;
        // Thread id 0 makes the hook global. The installing thread must pump messages for the
        // callback to run.
        hook = SetWindowsHookEx(WhKeyboardLl, callback, GetModuleHandle(null), 0);
    }

    public void RecordNextHotkey() => IsRecording = true;
    public void CancelRecording() => IsRecording = false;
    public void ResetKeys() => state.Reset();

    nint OnKeyboardEvent(int code, nint message, nint data)
    {
        // A negative code must be passed on without processing.
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<KeyboardEvent>(data);
            // Bit 0 of the flags marks an extended key, which separates right-hand and navigation
            // keys from their counterparts.
            var scan = KeyMapping.Map(key.VirtualKey, key.ScanCode, (key.Flags & 1) != 0);
            var modifier = key.VirtualKey switch
            {
                0x11 or 0xA2 or 0xA3 => Ctrl,
                0x10 or 0xA0 or 0xA1 => Shift,
                0x12 or 0xA4 or 0xA5 => Alt,
                0x5B or 0x5C => Windows,
                _ => 0
            };
            if (state.Apply(scan, modifier, message is WmKeyDown or WmSysKeyDown)) Pressed(scan, modifier);
        }
        // Every event is passed on, so typing is never swallowed by this hook.
        return CallNextHookEx(hook, code, message, data);
    }

    /// <summary>
    /// Recording ends on the first non-modifier key and takes the modifiers held at that moment. A
    /// hotkey match is not also reported as typing.
    /// </summary>
    void Pressed(int scan, int modifier)
    {
        if (IsRecording && modifier == 0)
        {
            IsRecording = false;
            HotkeyRecorded?.Invoke(scan, state.Modifiers);
        }
        else if (!IsRecording && scan == HotkeyScan && state.Modifiers == HotkeyModifiers) HotkeyPressed?.Invoke();
        else KeyTyped?.Invoke(scan);
    }

    /// <summary>
    /// For example, modifiers 3 with scan 0x1E give "Ctrl + Shift + A". 0x57 is F11, because 0x57 -
    /// 0x4C = 11.
    /// </summary>
    public static string HotkeyLabel(int scan, int modifiers)
    {
        var parts = new List<string>();
        if ((modifiers & Ctrl) != 0) parts.Add("Ctrl");
        if ((modifiers & Shift) != 0) parts.Add("Shift");
        if ((modifiers & Alt) != 0) parts.Add("Alt");
        if ((modifiers & Windows) != 0) parts.Add("Win");
        parts.Add(scan switch
        {
            >= 0x02 and <= 0x0B => "1234567890"[scan - 0x02].ToString(),
            >= 0x10 and <= 0x19 => "QWERTYUIOP"[scan - 0x10].ToString(),
            >= 0x1E and <= 0x26 => "ASDFGHJKL"[scan - 0x1E].ToString(),
            >= 0x2C and <= 0x32 => "ZXCVBNM"[scan - 0x2C].ToString(),
            >= 0x3B and <= 0x44 => $"F{scan - 0x3A}",
            0x57 or 0x58 => $"F{scan - 0x4C}",
            0x01 => "Esc",
            0x0E => "Backspace",
            0x0F => "Tab",
            0x1C => "Enter",
            0x39 => "Space",
            0xE048 => "Up",
            0xE050 => "Down",
            0xE04B => "Left",
            0xE04D => "Right",
            _ => $"Key {scan}"
        });
        return string.Join(" + ", parts);
    }

    public void Dispose()
    {
        // Unhook is skipped when the hook was never installed.
        if (hook != 0) UnhookWindowsHookEx(hook);
    }

    delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    readonly record struct KeyboardEvent(uint VirtualKey, uint ScanCode, uint Flags, uint Time, nint ExtraInfo);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int hookId, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? moduleName);
}
