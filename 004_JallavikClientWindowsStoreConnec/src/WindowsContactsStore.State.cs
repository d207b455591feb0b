using System.Threading.Tasks;

namespace Jallavik.Client.WindowsStoreConnector
{
    public partial class WindowsContactsStore
    {
        /// <summary>
        /// Package family name of the People app, the only app that contacts are opened in.
        /// </summary>
        const string msPeoplePFN = "Microsoft.People_8wekyb3d8bbwe";

        Task _updateTask;

        /// <summary>
        /// Set by Init when a handler of ms-people belongs to the People app.
        /// </summary>
        internal bool AreContactsAvailable { get; private set; }

        /// <summary>
        /// Starts the first read of the store after Init, the way a change event starts a reload;
        /// later reads follow ContactChanged.
        /// </summary>
        internal Task LoadAsync()
        {
            ContactsStore_ContactChanged(_contactsStore, null);
            return _updateTask;
        }
    }
}
