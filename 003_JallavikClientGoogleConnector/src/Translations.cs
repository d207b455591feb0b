/*
 * Holds the connector's user-visible strings. The static constructor fills English defaults, so
 * the strings are usable even if LoadTranslation is never called or fails. LoadTranslation looks
 * up a running UI helper object by a fixed class id and replaces each string with a resource text
 * from it, then releases the object. It returns an HRESULT: the lookup's own result, or the code
 * of any exception thrown along the way.
 */
namespace Jallavik.Client.GoogleConnector
{
    using System.Runtime.InteropServices;
    using ECtiClientLib;
    using Jallavik.Client.DatabaseAddinCommons;
    using Jallavik.Shared;

    internal class Translations
    {
        /// <summary>
        /// Runs before any string is first read, so no property is ever null, and the English text
        /// stays in place whenever the lookup fails.
        /// </summary>
        static Translations()
        {
            IDS_GOOGLEADDIN_AUTHMSGBOX = "ProCall will now launch your default browser. To allow ProCall to access your Google account you need to log in and authorize the access.";
            ID_CANCEL = "Cancel";
            IDS_CONTACTGROUPS = "Contact groups:";
            IDS_GOOGLE_E_DECLINED = "User refused to authorize GoogleConnector.";
            IDS_GOOGLE_E_DISABLED = "Disabled by your system administrator.";
            IDS_GOOGLE_E_UNKNOWN = "Waiting for authorization.";
            IDS_GOOGLE_CALENDARPICKER_TITLE = "Select your calendars";
            IDS_GOOGLE_CALENDARPICKER_TEXT = "Select which calendars should be imported and used:";
            IDS_CONTACTS = "Contacts";
            IDS_CATEGORY_CALENDAR = "Calendar";
            IDS_UNKNOWN = "Unknown";
        }

        /// <summary>
        /// Private setters: only the static constructor and LoadTranslation assign these.
        /// </summary>
        internal static string IDS_GOOGLEADDIN_AUTHMSGBOX { get; private set; }
        internal static string ID_CANCEL { get; private set; }
        internal static string IDS_CONTACTGROUPS { get; private set; }
        internal static string IDS_GOOGLE_E_DECLINED { get; private set; }
        internal static string IDS_GOOGLE_E_UNKNOWN { get; private set; }
        internal static string IDS_GOOGLE_E_DISABLED { get; private set; }
        internal static string IDS_GOOGLE_CALENDARPICKER_TITLE { get; private set; }
        internal static string IDS_GOOGLE_CALENDARPICKER_TEXT { get; private set; }
        internal static string IDS_CONTACTS { get; private set; }
        internal static string IDS_CATEGORY_CALENDAR { get; private set; }
        internal static string IDS_UNKNOWN { get; private set; }
        internal static int LoadTranslation()
        {
            try
            {
                System.Guid id = new System.Guid("7582084B-6445-4FC4-82BA-952A6036309A");
                object uiobj;

                // A non-negative HRESULT means the helper object was found; otherwise every
                // default stays and that HRESULT is returned.
                int hr = NativeMethods.GetActiveObject(ref id, new System.IntPtr(0), out uiobj);
                if (hr >= 0)
                {
                    // Strings are replaced one by one, so if a call throws partway, the earlier
                    // strings are translated and the later ones keep their English defaults.
                    IDS_GOOGLEADDIN_AUTHMSGBOX = ((IUIHelper) uiobj).LoadResString(38100);
                    IDS_CONTACTGROUPS = ((IUIHelper) uiobj).LoadResString(38101);
                    ID_CANCEL = ((IUIHelper) uiobj).LoadResString(1129);
                    IDS_GOOGLE_E_DECLINED = ((IUIHelper) uiobj).LoadResString(38102);
                    IDS_GOOGLE_E_UNKNOWN  = ((IUIHelper) uiobj).LoadResString(38103);
                    IDS_GOOGLE_E_DISABLED = ((IUIHelper) uiobj).LoadResString(38104);
                    IDS_GOOGLE_CALENDARPICKER_TITLE = ((IUIHelper) uiobj).LoadResString(38105);
                    IDS_GOOGLE_CALENDARPICKER_TEXT  = ((IUIHelper) uiobj).LoadResString(38106);
                    IDS_CONTACTS = ((IUIHelper) uiobj).LoadResString(2000);
                    IDS_CATEGORY_CALENDAR = ((IUIHelper) uiobj).LoadResString(1792);
                    IDS_UNKNOWN = ((IUIHelper) uiobj).LoadResString(1627);
                    // Releases the runtime wrapper once all strings are read, so the helper object
                    // is not held after loading.
                    if (Marshal.IsComObject(uiobj)) Marshal.ReleaseComObject(uiobj);
                }
                uiobj = null;
                return hr;
            }
            catch (System.Exception ex)
            {
                // Converts the exception into an HRESULT, so callers check a single integer result
                // on both paths.
                return Marshal.GetHRForException(ex);
            }
        }
    }
}
