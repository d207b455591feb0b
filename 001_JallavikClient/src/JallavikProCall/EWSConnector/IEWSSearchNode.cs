using Microsoft.Exchange.WebServices.Data;

namespace JallavikProCall.EWSConnector
{
    /// <summary>
    /// Configuration surface of an Exchange search node, used by its property pages, the folder
    /// chooser and auto-configuration.
    /// </summary>
    public interface IEWSSearchNode
    {
        void AutoConfigure(string mailbox);
        void SetConfig(string storeID, FolderId folderID, string path, bool includeSubfolders);
        string GetStoreID();
        string FieldNames { get; set; }
        bool IncludeSubfolders { get; set; }
        string EmailAddress { get; }
        string ServerUrl { get; }
        string Path { get; }
    }

    /// <summary>
    /// Account flag bits beyond those the account dialog passes (1 default, 2 Outlook, 4 Office 365):
    /// User marks an account the user entered, which is stored already and needs no saving.
    /// </summary>
    public enum AccountFlags
    {
        User = 8,
    }

    /// <summary>
    /// The integer booleans of the host interfaces.
    /// </summary>
    public enum BOOL
    {
        False = 0,
        True = 1,
    }
}
