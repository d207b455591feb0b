namespace Jallavik.Client.DatabaseAddinCommons
{
    using System.Drawing;
    using System.IO;

    public static class SharedFunctions
    {
        /// <summary>
        /// Turns an embedded .ico stream into the icon object handed to the host.
        /// </summary>
        public static object LoadIconsFromStream(Stream iconStream)
        {
            return new Icon(iconStream);
        }

        /// <summary>
        /// The whole content of a COM stream, read from its current position.
        /// </summary>
        public static byte[] ReadIStream(System.Runtime.InteropServices.ComTypes.IStream stream)
        {
            stream.Stat(out var stat, 1);
            var buffer = new byte[stat.cbSize];
            stream.Read(buffer, buffer.Length, System.IntPtr.Zero);
            return buffer;
        }
    }
}
