namespace Jallavik.Client.DatabaseAddinCommons
{
    /// <summary>
    /// Folder kinds as the host's folder calls number them (lFolderType).
    /// </summary>
    public static class ContactFactoryWrapper
    {
        public enum ControlFlags
        {
            TypeContact = 1,
            TypeMail = 2,
            TypeAppoinment = 3,
        }
    }
}
