using MedOCRBackend.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;

namespace MedOCRBackend.Infrastructure.Services;

/// <summary>
/// Types or pastes text into the focused window of the pharmacy's Windows PC, then presses Enter
/// and/or Tab when asked. Every method returns false when a system call fails.
/// </summary>
public class WindowsInputService : IWindowsInputService
{
    private const ushort KeyEnter = 0x0D;
    private const ushort KeyTab = 0x09;
    private const ushort KeyControl = 0x11;
    private const ushort KeyV = 0x56;

    private readonly ILogger<WindowsInputService> _logger;

    public WindowsInputService(ILogger<WindowsInputService> logger)
    {
        _logger = logger;
    }

    public bool WriteText(string text, bool pressEnter = false, bool pressTab = false) =>
        Input(() => WindowsInput.TypeText(text), pressEnter, pressTab);

    public bool PasteText(string text, bool pressEnter = false, bool pressTab = false) =>
        Input(() => WindowsInput.SetClipboardText(text) && WindowsInput.PressKeys(KeyControl, KeyV), pressEnter, pressTab);

    public bool AutoInput(string text, string? mode = null, bool pressEnter = false, bool pressTab = false)
    {
        switch (mode?.Trim().ToLowerInvariant())
        {
            case "paste":
                return PasteText(text, pressEnter, pressTab);
            case "type":
            case "write":
                return WriteText(text, pressEnter, pressTab);
            default:
                // "smart", "auto" or no mode: text longer than 30 characters or outside ASCII is
                // pasted, since typing it key by key is slow or garbled by some programs; the
                // rest is typed.
                return text.Length > 30 || text.Any(c => c > 127)
                    ? PasteText(text, pressEnter, pressTab)
                    : WriteText(text, pressEnter, pressTab);
        }
    }

    private bool Input(Func<bool> send, bool pressEnter, bool pressTab)
    {
        try
        {
            return send()
                && (!pressEnter || WindowsInput.PressKeys(KeyEnter))
                && (!pressTab || WindowsInput.PressKeys(KeyTab));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Windows input failed: {Message}", ex.Message);
            return false;
        }
    }
}
