/*
 * Gathers Windows message and command constants and P/Invoke declarations for user32, kernel32 and
 * gdi32 functions that other code calls directly.
 */
using System;
using System.Runtime.InteropServices;

namespace IxriVia.Win32
{
    public static class Win32API
    {
        #region Constants
        public const int WM_NCCALCSIZE = 0x0083;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_USER = 0x0400;

        /// <summary>
        /// These are wParam values for WM_SYSCOMMAND, for example when that message is sent through
        /// PostMessage.
        /// </summary>
        public const int SC_MINIMIZE = 0xF020;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_RESTORE = 0xF120;
        public const int SC_NEXTWINDOW = 0xF040;
        public const int SC_PREVWINDOW = 0xF050;

        /// <summary>
        /// 0x0400 + 221 = 0x04DD; 0x04DE for the set message.
        /// </summary>
        public const int EM_GETSCROLLPOS = (WM_USER + 221);
        public const int EM_SETSCROLLPOS = (WM_USER + 222);
        /// <summary>
        /// This is the wBar argument of ShowScrollBar and selects both the horizontal and vertical
        /// bars.
        /// </summary>
        public const int SB_BOTH = 3;

        /// <summary>
        /// These are dwFormatFlags bits for FormatMessage and are combined with OR. With
        /// ALLOCATE_BUFFER, the system allocates the text buffer and returns it through MsgBuffer,
        /// and the caller must release it with LocalFree.
        /// </summary>
        public const UInt32 FORMAT_MESSAGE_FROM_HMODULE = 0x00000800;
        public const UInt32 FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100;
        public const UInt32 FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200;
        public const UInt32 FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000;

        /// <summary>
        /// This is the mode argument for SetICMMode.
        /// </summary>
        public const int ICM_ON = 2;

        #endregion Constants

		#region User
        [DllImport("user32", EntryPoint = "PostMessage")]
        public static extern int PostMessage(IntPtr hWnd, int wMsg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "ShowScrollBar")]
        public static extern int ShowScrollBar(IntPtr hWnd, int wBar, int bShow);
		#endregion User

		#region Kernel
        /// <summary>
        /// LoadLibrary returns IntPtr.Zero on failure. SetLastError lets Marshal.GetLastWin32Error
        /// report the reason.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LoadLibraryW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string LibFileName);
        /// <summary>
        /// Releases a handle obtained from LoadLibrary. Each successful load needs one matching
        /// free.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// No CharSet is given, so ProcName is marshalled as ANSI, which matches the only form of
        /// name that GetProcAddress accepts.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string ProcName);
        /// <summary>
        /// FormatMessage returns the number of characters written, and 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FormatMessageW")]
        public static extern int FormatMessage(UInt32 dwFormatFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out IntPtr MsgBuffer, int nSize, IntPtr Arguments);
        #endregion Kernel

		#region GDI
        /// <summary>
        /// Switches image colour management of the device context; returns the previous mode, 0 on
        /// failure.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "SetICMMode")]
        public static extern int SetICMMode(IntPtr hdc, int mode);
		#endregion GDI
    }
}
