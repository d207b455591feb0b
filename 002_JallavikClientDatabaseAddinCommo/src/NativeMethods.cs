/*
 * P/Invoke declarations: finding a running COM object, the foreground window and its process, and
 * the notification-area icon with the structure and constants its balloon needs.
 */
namespace Jallavik.Client.DatabaseAddinCommons
{
    using System;
    using System.Runtime.InteropServices;

    public static class NativeMethods
    {
        /// <summary>
        /// Finds a running COM object registered under its class id; a negative HRESULT when none.
        /// </summary>
        [DllImport("oleaut32.dll", PreserveSig = true)]
        public static extern int GetActiveObject(ref Guid rclsid, IntPtr pvReserved, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Returns the thread id and writes the owning process id into lpdwProcessId.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref uint lpdwProcessId);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool Shell_NotifyIcon(NotifyIconMessage dwMessage, ref NotifyIconData lpData);

        /// <summary>
        /// NIF_INFO marks szInfo, szInfoTitle and dwInfoFlags as valid for a balloon, and
        /// NIIF_ERROR gives it the error icon.
        /// </summary>
        public const int NIF_INFO = 0x10;
        public const int NIIF_ERROR = 0x3;

        public enum NotifyIconMessage
        {
            NIM_ADD = 0,
            NIM_MODIFY = 1,
            NIM_DELETE = 2,
        }

        /// <summary>
        /// The native NOTIFYICONDATA layout. The inline string sizes of 128, 256 and 64 characters
        /// must match it, and longer text is cut to fit. cbSize must hold this struct's marshalled
        /// size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct NotifyIconData
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uID;
            public int uFlags;
            public int uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public int dwState;
            public int dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            /// <summary>
            /// A single field serves as the balloon timeout or the version, depending on the
            /// message.
            /// </summary>
            public int uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public int dwInfoFlags;
        }
    }
}
