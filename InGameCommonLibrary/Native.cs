using System;
using System.Runtime.InteropServices;

namespace InGameCommonLibrary
{
    /// <summary>
    /// The user32 calls that bring a window back to the front.
    /// </summary>
    public static class Native
    {
        [DllImport("user32.dll")]
        public static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
