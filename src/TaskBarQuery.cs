/*
 * Asks the Windows shell for the taskbar's screen bounds by filling an APPBARDATA structure and
 * sending it with SHAppBarMessage. Only the rc field of the filled structure is handed back.
 */
using System;
using System.Runtime.InteropServices;

namespace BraraTra
{
    class TaskBarQuery
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public uint uCallbackMessage;
            public uint uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        private const uint ABM_GETTASKBARPOS = 0x00000005;

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(uint dwMessage, ref APPBARDATA pData);

        /// <summary>
        /// The taskbar rectangle. Without shell32 the rectangle is empty, which leaves the caller's
        /// window where it is.
        /// </summary>
        public static RECT FetchTaskBarProperties()
        {
            APPBARDATA data = new APPBARDATA();
            // SHAppBarMessage reads cbSize to learn which structure layout it was given.
            // Marshal.SizeOf gives the unmanaged size, including padding around the IntPtr fields
            // on 64-bit.
            data.cbSize = Marshal.SizeOf(typeof(APPBARDATA));

            try
            {
                SHAppBarMessage(ABM_GETTASKBARPOS, ref data);
            }
            catch (Exception)
            {
                // A default RECT has all four edges at 0.
                return new RECT();
            }

            return data.rc;
        }
    }
}
