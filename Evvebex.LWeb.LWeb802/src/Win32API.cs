/*
 * Declares the user32 functions the program calls for last-input time, registered window messages
 * and posting.
 */
using System;
using System.Runtime.InteropServices;

namespace Evvebex.LWeb.Shared.Appl
{
    public static class Win32API
    {
        /// <summary>
        /// cbSize must be set to the struct's size before GetLastInputInfo; dwTime receives the
        /// tick count of the last input.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO
        {
            public UInt32 cbSize;
            public UInt32 dwTime;
        }

        [DllImport("user32.dll")]
        public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string lpString);

        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
    }
}
