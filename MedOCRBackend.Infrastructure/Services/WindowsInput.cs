using System.Runtime.InteropServices;

namespace MedOCRBackend.Infrastructure.Services;

/// <summary>
/// The Windows keyboard and clipboard calls behind WindowsInputService: SendInput for key events
/// and the Win32 clipboard for CF_UNICODETEXT. Each method returns false when a call fails.
/// </summary>
internal static class WindowsInput
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;
    private const uint ClipboardUnicodeText = 13;
    private const uint GlobalMoveable = 0x0002;

    /// <summary>Sends each character as a Unicode key press and release.</summary>
    public static bool TypeText(string text)
    {
        var inputs = new List<Input>();
        foreach (var ch in text)
        {
            inputs.Add(Key(0, ch, KeyEventUnicode));
            inputs.Add(Key(0, ch, KeyEventUnicode | KeyEventKeyUp));
        }
        return Send(inputs);
    }

    /// <summary>Presses the virtual keys in order and releases them in reverse, e.g. Ctrl then V.</summary>
    public static bool PressKeys(params ushort[] virtualKeys)
    {
        var inputs = virtualKeys.Select(vk => Key(vk, '\0', 0)).ToList();
        inputs.AddRange(virtualKeys.Reverse().Select(vk => Key(vk, '\0', KeyEventKeyUp)));
        return Send(inputs);
    }

    public static bool SetClipboardText(string text)
    {
        if (!OpenClipboard(IntPtr.Zero)) return false;
        try
        {
            EmptyClipboard();
            var bytes = (text.Length + 1) * 2;
            var handle = GlobalAlloc(GlobalMoveable, (UIntPtr)bytes);
            if (handle == IntPtr.Zero) return false;
            var target = GlobalLock(handle);
            if (target == IntPtr.Zero)
            {
                GlobalFree(handle);
                return false;
            }
            Marshal.Copy((text + '\0').ToCharArray(), 0, target, text.Length + 1);
            GlobalUnlock(handle);
            if (SetClipboardData(ClipboardUnicodeText, handle) != IntPtr.Zero) return true;
            GlobalFree(handle);
            return false;
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool Send(List<Input> inputs) =>
        inputs.Count == 0 || SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>()) == inputs.Count;

    private static Input Key(ushort virtualKey, char unicode, uint flags) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = virtualKey, ScanCode = unicode, Flags = flags } }
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    // The mouse member is the largest, so it gives INPUT the size that SendInput checks.
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint format, IntPtr memory);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr memory);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr memory);
}
