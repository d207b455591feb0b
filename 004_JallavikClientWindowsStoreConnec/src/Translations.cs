using System;
using System.Runtime.InteropServices;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;

namespace Jallavik.Client.WindowsStoreConnector
{
    /// <summary>
    /// The Windows contact store's strings. The English defaults stay in use when the client's UI
    /// object is not running.
    /// </summary>
    internal class Translations
    {
        static Translations()
        {
            IDS_WCS_DATABASENAME = "Windows";
            IDS_WCS_KONTAKTLISTEN_FORMATSTRING = "Contactlists:\n{0}";
        }

        internal static string IDS_WCS_DATABASENAME { get; private set; }
        internal static string IDS_WCS_KONTAKTLISTEN_FORMATSTRING { get; private set; }

        /// <summary>
        /// Returns the HRESULT of looking up the client's UI object, or the HRESULT of the
        /// exception that stopped the loading.
        /// </summary>
        internal static int LoadTranslation()
        {
            try
            {
                Guid id = new Guid("7582084B-6445-4FC4-82BA-952A6036309A");
                object uiobj;
                int hr = NativeMethods.GetActiveObject(ref id, IntPtr.Zero, out uiobj);
                if (hr >= 0)
                {
                    IDS_WCS_DATABASENAME = ((IUIHelper)uiobj).LoadResString(38000);
                    IDS_WCS_KONTAKTLISTEN_FORMATSTRING = ((IUIHelper)uiobj).LoadResString(38002);
                    if (Marshal.IsComObject(uiobj))
                        Marshal.ReleaseComObject(uiobj);
                }
                return hr;
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }
        }
    }
}
