using System;
using System.Runtime.InteropServices;

namespace Jallavik.Client.DatabaseAddinCommons
{
    public static class PcOEM
    {
        /// <summary>
        /// The W entry point returns a wide-character string pointer.
        /// </summary>
        [DllImport("pcoem3.dll", EntryPoint="OEMGetProCallStringW", CharSet=CharSet.Unicode)]
        static extern IntPtr OEMGetProCallString(int id);
        public static string GetProCallString(int id)
        {
            // PtrToStringAuto reads the pointer as UTF-16 on Windows, matching the W entry point's
            // Unicode text.
            return Marshal.PtrToStringAuto(OEMGetProCallString(id));
        }
    }

}

namespace Jallavik.Shared
{
    using Jallavik.Client.DatabaseAddinCommons;

    /// <summary>
    /// OEM strings of the client (pcoem3.dll), by number.
    /// </summary>
    public static class Pcoem
    {
        public static string OEMGetString(uint id)
        {
            return PcOEM.GetProCallString((int)id);
        }
    }
}
