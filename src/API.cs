using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;

namespace OpaqueTaskbar
{
    /// <summary>
    /// The Windows calls that find the Taskbars and set their DWM rendering policy
    /// </summary>
    public static class API
    {
        private const int DWMWA_NCRENDERING_POLICY = 2;
        private const int DWMNCRP_DISABLED = 1;
        private const int DWMNCRP_ENABLED = 2;

        /// <summary>
        /// A Win32 rectangle, as GetWindowRect fills it
        /// </summary>
        public struct RECT
        {
            public int left, top, right, bottom;
        }

        /// <summary>
        /// The registered ID of the TaskbarCreated message
        /// </summary>
        public static int WM_TaskbarCreated;

        /// <summary>
        /// Handles of the Taskbars found by FindTaskbars
        /// </summary>
        private static List<IntPtr> Taskbars = new List<IntPtr>();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        /// <summary>
        /// Finds the main Taskbar and the one on each other monitor, replacing the earlier list
        /// </summary>
        public static void FindTaskbars()
        {
            Taskbars = new List<IntPtr>();
            foreach (string cls in new string[] { "Shell_TrayWnd", "Shell_SecondaryTrayWnd" })
            {
                for (IntPtr hwnd = FindWindowEx(IntPtr.Zero, IntPtr.Zero, cls, null); hwnd != IntPtr.Zero; hwnd = FindWindowEx(IntPtr.Zero, hwnd, cls, null))
                    Taskbars.Add(hwnd);
            }
        }

        /// <summary>
        /// The current rectangles of the Taskbars
        /// </summary>
        public static List<RECT> GetTaskbarLocations()
        {
            List<RECT> locations = new List<RECT>();
            foreach (IntPtr hwnd in Taskbars)
            {
                RECT rect;
                GetWindowRect(hwnd, out rect);
                locations.Add(rect);
            }
            return locations;
        }

        /// <summary>
        /// True when a rectangle in old is no longer among the current Taskbar rectangles
        /// </summary>
        public static bool IsTaskBarsLocationChanged(List<RECT> old)
        {
            List<RECT> current = GetTaskbarLocations();
            return old.Exists(rect => !current.Contains(rect));
        }

        /// <summary>
        /// Makes the Taskbars opaque
        /// </summary>
        public static void DisableTaskbarTransparency()
        {
            SetRenderingPolicy(DWMNCRP_DISABLED);
        }

        /// <summary>
        /// Gives the Taskbars their transparency back
        /// </summary>
        public static void EnableTaskbarTransparency()
        {
            SetRenderingPolicy(DWMNCRP_ENABLED);
        }

        private static void SetRenderingPolicy(int policy)
        {
            foreach (IntPtr hwnd in Taskbars)
                DwmSetWindowAttribute(hwnd, DWMWA_NCRENDERING_POLICY, ref policy, sizeof(int));
        }
    }
}
