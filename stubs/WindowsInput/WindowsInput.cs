// Stand-in for the Windows keyboard and clipboard, which these machines lack. Off Windows the
// Infrastructure project compiles this file in place of Services/WindowsInput.cs; it prints
// what the focused window would receive: each text typed, each text pasted and each key pressed.
namespace MedOCRBackend.Infrastructure.Services;

internal static class WindowsInput
{
    private static readonly Dictionary<ushort, string> KeyNames = new()
    {
        [0x0D] = "Enter", [0x09] = "Tab", [0x11] = "Ctrl", [0x56] = "V"
    };

    private static string _clipboard = string.Empty;

    public static bool TypeText(string text)
    {
        Console.WriteLine($"[input stand-in] typed: {text}");
        return true;
    }

    public static bool PressKeys(params ushort[] virtualKeys)
    {
        var chord = string.Join("+", virtualKeys.Select(vk => KeyNames.GetValueOrDefault(vk, $"0x{vk:X2}")));
        Console.WriteLine($"[input stand-in] pressed: {chord}");
        if (chord == "Ctrl+V") Console.WriteLine($"[input stand-in] pasted: {_clipboard}");
        return true;
    }

    public static bool SetClipboardText(string text)
    {
        _clipboard = text;
        return true;
    }
}
