using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BranoTro.Common.Win32
{
    /// <summary>
    /// A top-level window found by WindowList.
    /// </summary>
    public class WindowInformation
    {
        public IntPtr Handle { get; set; }
        public string ClassName { get; set; }
        public string Caption { get; set; }
    }

    /// <summary>
    /// Finds and closes top-level windows through user32. Windows only: on other systems nothing
    /// is found and nothing is closed.
    /// </summary>
    public static class WindowList
    {
        private const uint WM_CLOSE = 0x0010;

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// The first top-level window of the given class whose caption contains captionPart, or
        /// null when there is none.
        /// </summary>
        public static WindowInformation FindTopWindowByCaptionContainString(string className, string captionPart)
        {
            if (!IsWindows)
                return null;

            var windows = new List<WindowInformation>();
            EnumWindows((hWnd, lParam) =>
            {
                var cls = new StringBuilder(256);
                GetClassName(hWnd, cls, cls.Capacity);
                if (cls.ToString() == className)
                {
                    var text = new StringBuilder(512);
                    GetWindowText(hWnd, text, text.Capacity);
                    if (text.ToString().Contains(captionPart))
                    {
                        windows.Add(new WindowInformation { Handle = hWnd, ClassName = cls.ToString(), Caption = text.ToString() });
                        return false;
                    }
                }
                return true;
            }, IntPtr.Zero);
            return windows.Count > 0 ? windows[0] : null;
        }

        /// <summary>
        /// Asks the window to close (WM_CLOSE).
        /// </summary>
        public static void CloseWindow(WindowInformation window)
        {
            if (window == null || window.Handle == IntPtr.Zero || !IsWindows)
                return;
            PostMessage(window.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
