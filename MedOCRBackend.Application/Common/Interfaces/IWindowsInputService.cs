/*
 * Sends text as Windows keyboard input by typing, pasting or a named mode, with optional Enter or
 * Tab, and returns whether it worked.
 */
namespace MedOCRBackend.Application.Common.Interfaces;

public interface IWindowsInputService
{
    bool WriteText(string text, bool pressEnter = false, bool pressTab = false);
    bool PasteText(string text, bool pressEnter = false, bool pressTab = false);
    bool AutoInput(string text, string? mode = null, bool pressEnter = false, bool pressTab = false);
}
