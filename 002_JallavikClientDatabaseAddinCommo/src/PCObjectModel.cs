namespace Jallavik.Client.DatabaseAddinCommons
{
    using Microsoft.Win32;

    /// <summary>
    /// The client's object model as the add-ins see it: the client's settings in the registry
    /// under its base key, in the current user's or the machine's hive.
    /// </summary>
    public static class PCObjectModel
    {
        public const string ClientRegistryKey = @"Software\JALLAVIK\UCServer4\Client";

        public enum RegistryHive
        {
            CurrentUser = 0,
            LocalMachine = 1,
        }

        /// <summary>
        /// Null when the key or the value is missing.
        /// </summary>
        public static string GetRegistryString(string valueName)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ClientRegistryKey))
            {
                return key?.GetValue(valueName) as string;
            }
        }

        /// <summary>
        /// Reads a DWORD from the given hive; with searchOtherHive a value missing there is looked
        /// up in the other hive before defaultValue is returned.
        /// </summary>
        public static int GetRegistryDWORD(string valueName, int defaultValue, bool searchOtherHive, RegistryHive hive, int reserved)
        {
            var hives = searchOtherHive ? new[] { hive, (RegistryHive)(1 - (int)hive) } : new[] { hive };
            foreach (var h in hives)
            {
                using (var key = (h == RegistryHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(ClientRegistryKey))
                {
                    var value = key?.GetValue(valueName);
                    if (value != null)
                        return (int)value;
                }
            }
            return defaultValue;
        }
    }
}
