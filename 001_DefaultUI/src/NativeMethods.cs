using System;
using System.Runtime.InteropServices;

namespace renvevio.shaim.DefaultUI
{
    // This class contains the native entry points and required structures.
    internal class NativeMethods
    {
        /// <summary>
        /// Sequential layout keeps the fields in the order the native FLASHWINFO expects, so the
        /// struct can be passed by ref to FlashWindowEx.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct FLASHWINFO
        {
            public UInt32 cbSize;
            public IntPtr hwnd;
            public UInt32 dwFlags;
            public UInt32 uCount;
            public UInt32 dwTimeout;
        }

        //Stop flashing. The system restores the window to its original state.
        private const UInt32 FLASHW_STOP = 0;
        //Flash the window caption.
        private const UInt32 FLASHW_CAPTION = 1;
        //Flash the taskbar button.
        private const UInt32 FLASHW_TRAY = 2;
        //Flash both the window caption and taskbar button.
        //This is equivalent to setting the FLASHW_CAPTION | FLASHW_TRAY flags.
        private const UInt32 FLASHW_ALL = 3;
        //Flash continuously, until the FLASHW_STOP flag is set.
        private const UInt32 FLASHW_TIMER = 4;
        //Flash continuously until the window comes to the foreground.
        private const UInt32 FLASHW_TIMERNOFG = 12;

        [DllImport("user32.dll")]
        private static extern short FlashWindowEx(ref FLASHWINFO pwfi);

        //Flash the spec'ed window (Form) until it comes to the foreground
        public static Boolean StartFlash(IntPtr hwnd)
        {
            FLASHWINFO fInfo = new FLASHWINFO();

            // Win32 reads cbSize to check which structure version it was given, so it must equal
            // the marshalled size.
            fInfo.cbSize = Convert.ToUInt32(Marshal.SizeOf(fInfo));
            fInfo.hwnd = hwnd;
            // Combined flags are 3 | 12 = 15: flash caption and taskbar button until the window
            // comes to the foreground.
            fInfo.dwFlags = FLASHW_ALL | FLASHW_TIMERNOFG;
            fInfo.uCount = UInt32.MaxValue;
            // A zero timeout makes the system use the cursor blink rate.
            fInfo.dwTimeout = 0;

            return (FlashWindowEx(ref fInfo) == 0);
        }

        //Stop the window (form) from flashing.
        public static Boolean StopFlash(IntPtr hwnd)
        {
            FLASHWINFO fInfo = new FLASHWINFO();

            fInfo.cbSize = Convert.ToUInt32(Marshal.SizeOf(fInfo));
            fInfo.hwnd = hwnd;
            fInfo.dwFlags = FLASHW_STOP;
            fInfo.uCount = UInt32.MaxValue;
            fInfo.dwTimeout = 0;

            return (FlashWindowEx(ref fInfo) == 0);
        }
    }
}
