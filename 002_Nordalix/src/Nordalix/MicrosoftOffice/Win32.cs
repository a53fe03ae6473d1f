/*
 * Declares user32 imports for showing a message box and for finding which process owns a window.
 * The constants supply the box flags and the values it returns.
 */
using System;
using System.Runtime.InteropServices;

namespace Nordalix.MicrosoftOffice
{
    static class Win32
    {
        public const int MB_YESNO = 4;
        public const int MB_QUESTIONICON = 32;
        public const int MB_SETFOREGROUND = 65536;
        public const int MB_TOPMOST = 262144;

        public const int IDYES = 6;
        public const int IDNO = 7;

        /// <summary>
        /// Pass OR-ed flags, for example MB_YESNO | MB_QUESTIONICON = 36. The box returns IDYES or
        /// IDNO.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int MessageBox(int hWnd, String text, String caption, uint type);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern System.UInt32 GetWindowThreadProcessId(System.IntPtr hWnd, out uint lpdwProcessId);
    }
}
