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
    }
}
