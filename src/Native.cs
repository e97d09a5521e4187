/*
 * Declares the user32 calls used for checking, sizing and reparenting windows, and polls keyboard
 * and mouse buttons for input.
 */
using System.Runtime.InteropServices;
namespace Sparresan.ScreenSaver;
internal static class Native
{
    [DllImport("user32.dll")] internal static extern bool IsWindow(nint handle);
    [DllImport("user32.dll")] internal static extern bool GetClientRect(nint handle, out Rect rect);
    [DllImport("user32.dll")] internal static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] internal static extern nint SetWindowLongPtr(nint handle, int index, nint value);
    [DllImport("user32.dll")] internal static extern bool MoveWindow(nint handle, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll")] internal static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] internal static extern nint GetForegroundWindow();
    internal static bool AnyInput()
    {
        // Polls virtual-key codes 1 through 254, which include the mouse buttons. The high bit
        // 0x8000 means that key is down at the moment of the call.
        for (int key = 1; key < 255; key++) if ((GetAsyncKeyState(key) & 0x8000) is not 0) return true;
        return false;
    }
    /// <summary>
    /// The field order matches the Win32 RECT layout that GetClientRect fills.
    /// </summary>
    internal struct Rect { public int Left; public int Top; public int Right; public int Bottom; }
}
