/*
 * Declares the Windows constants and the P/Invoke entry points for kernel32, user32, shell32,
 * advapi32, hhctrl.ocx and userenv. Functions marked CharSet.Ansi marshal strings as ANSI, and the
 * runtime binds them to the A-suffixed export.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Go2PDFCommon
{
    /// <summary>
    /// Windows API declarations used by modGeneral.
    /// </summary>
    internal static class Win32
    {
        /// <summary>
        /// Buffers sized with this hold a path of up to 259 characters plus the terminating null.
        /// </summary>
        public const int MAX_PATH = 260;
        /// <summary>
        /// ShellExecute reports an error as a return value of 32 or less; 31 means no program is
        /// associated with the file type.
        /// </summary>
        public const int SE_ERR_NOASSOC = 31;
        public const int MF_REMOVE = 0x1000;
        /// <summary>
        /// With this flag, RemoveMenu reads uPosition as a zero-based item position rather than as
        /// a command id.
        /// </summary>
        public const int MF_BYPOSITION = 0x400;
        /// <summary>
        /// A negative index makes GetWindowLong and SetWindowLong read or write the extended window
        /// style instead of a memory offset.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// This extended style makes a top-level window show on the taskbar.
        /// </summary>
        public const int WS_EX_APPWINDOW = 0x40000;

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern uint GetTempPath(int nBufferLength, StringBuilder lpBuffer);

        [DllImport("kernel32", CharSet = CharSet.Ansi)]
        public static extern int GetSystemDirectory(StringBuilder lpBuffer, int uSize);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr hModule);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll")]
        public static extern bool RemoveMenu(IntPtr hMenu, int uPosition, int uFlags);

        [DllImport("user32.dll")]
        public static extern bool DrawMenuBar(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool LockWindowUpdate(IntPtr hWndLock);

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, long dwNewLong);

        [DllImport("shell32.dll", CharSet = CharSet.Ansi)]
        public static extern int ShellExecute(IntPtr hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool GetUserName(StringBuilder lpBuffer, int nSize);

        [DllImport("hhctrl.ocx", CharSet = CharSet.Ansi)]
        public static extern IntPtr HtmlHelp(IntPtr hwndCaller, string pszFile, int uCommand, int dwData);

        /// <summary>
        /// On input, lpcchSize gives the buffer size in characters; on output it holds the size
        /// that is needed.
        /// </summary>
        [DllImport("userenv.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool GetUserProfileDirectory(IntPtr hToken, StringBuilder lpProfileDir, ref int lpcchSize);
    }
}
