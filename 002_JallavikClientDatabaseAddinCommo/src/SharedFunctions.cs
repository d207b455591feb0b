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
    }
}
