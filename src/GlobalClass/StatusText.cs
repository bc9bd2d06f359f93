/*
 * Writes text into the status bar of the current process's main window through Win32. FindWindowEx
 * looks for a direct child of class msctls_statusbar32, and SetWindowText replaces its text.
 * Outside Windows NT, or when no such child is found, nothing happens. ResetStatusText writes an
 * empty string, and SetStatusTextGUI resolves a text key first.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace CalvoMex.GlobalClass
{
    /// <summary>
    /// Text in Revit's status bar.
    /// </summary>
    public static class StatusText
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SetWindowText(IntPtr hWnd, string text);

        public static void SetStatusText(string text)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            IntPtr statusBar = FindWindowEx(Process.GetCurrentProcess().MainWindowHandle, IntPtr.Zero, "msctls_statusbar32", "");
            if (statusBar != IntPtr.Zero) SetWindowText(statusBar, text);
        }

        public static void SetStatusTextGUI(string guiKey)
        {
            SetStatusText(GUIStrings.GetGUIString(guiKey));
        }

        public static void ResetStatusText()
        {
            SetStatusText("");
        }
    }
}
