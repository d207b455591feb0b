/*
 * Holds UI strings as static properties with built-in defaults, which LoadTranslation can replace
 * with resource strings from an already running COM helper object. Callers get the result code: a
 * negative value means the defaults, or whatever was loaded before a failure, remain.
 */
using System;
using System.Runtime.InteropServices;

using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;

namespace Jallavik.Client.EWSConnector
{
	class Translations
	{
		internal static string IDS_WCS_DATABASENAME { get; private set; }
		internal static string IDS_CONTACTS { get; private set; }
		internal static string IDS_CATEGORY_CALENDAR { get; private set; }
		internal static string IDS_WCS_KONTAKTLISTE { get; private set; }
		internal static string IDS_WCS_KONTAKTLISTEN_FORMATSTRING { get; private set; }
		internal static string IDS_SERVER_URL { get; private set; }
		internal static string IDS_PATH { get; private set; }
		internal static string IDS_PROFILE { get; private set; }
		internal static string IDS_UNKNOWN { get; private set; }
		internal static string IDS_OUTLOOK_INTEROP_FAILURE { get; private set; }


		internal static string IDS_MY_MAILBOXES { get; private set; }
		internal static string IDS_SHARED_MAILBOXES { get; private set; }

		/// <summary>
		/// Defaults are set on first use of the class and kept whenever LoadTranslation fails.
		/// </summary>
		static Translations()
		{
			IDS_WCS_DATABASENAME = "Windows";
			IDS_CONTACTS = "Contacts";
			IDS_CATEGORY_CALENDAR = "Calendar";
			IDS_WCS_KONTAKTLISTE = "Contactlist";
			IDS_WCS_KONTAKTLISTEN_FORMATSTRING = "Contactlists:\n{0}";

			IDS_SERVER_URL = "Server URL";
			IDS_PATH = "Path";
			IDS_PROFILE = "Profile";
			IDS_UNKNOWN = "Unknown";
			IDS_OUTLOOK_INTEROP_FAILURE = "Auf Outlook konnte nicht zugegriffen werden, Aktion kann nicht ausgeführt werden.";
			IDS_MY_MAILBOXES = "Meine Postfächer";
			IDS_SHARED_MAILBOXES = "Freigegebene Postfächer";
		}

		internal static int LoadTranslation()
		{
			Guid COMPROCALL_CLASSID;
			object uiHelper = null;

			try
			{
				COMPROCALL_CLASSID = new Guid("7582084B-6445-4FC4-82BA-952A6036309A");

				// GetActiveObject looks up an instance already registered as running for the class
				// id rather than creating one; a negative HRESULT leaves the strings unchanged and
				// is returned as is.
				int hr = NativeMethods.GetActiveObject(ref COMPROCALL_CLASSID, new IntPtr(0), out uiHelper);

				if (hr >= 0)
				{
					IDS_WCS_DATABASENAME = ((IUIHelper)uiHelper).LoadResString(38000);
					IDS_CONTACTS = ((IUIHelper)uiHelper).LoadResString(2000);
					IDS_CATEGORY_CALENDAR = ((IUIHelper)uiHelper).LoadResString(1792);
					IDS_WCS_KONTAKTLISTE = ((IUIHelper)uiHelper).LoadResString(38001);
					IDS_WCS_KONTAKTLISTEN_FORMATSTRING = ((IUIHelper)uiHelper).LoadResString(38002);

					IDS_SERVER_URL = ((IUIHelper)uiHelper).LoadResString(38005);
					IDS_PATH = ((IUIHelper)uiHelper).LoadResString(1343);
					IDS_PROFILE = ((IUIHelper)uiHelper).LoadResString(38006);
					IDS_UNKNOWN = ((IUIHelper)uiHelper).LoadResString(1627);
					IDS_OUTLOOK_INTEROP_FAILURE = ((IUIHelper)uiHelper).LoadResString(39083);

					IDS_MY_MAILBOXES = ((IUIHelper)uiHelper).LoadResString(3618);
					IDS_SHARED_MAILBOXES = ((IUIHelper)uiHelper).LoadResString(3619);

					// Releases this process's reference to the helper once every string has been
					// read.
					Marshal.ReleaseComObject(uiHelper);
				}

				uiHelper = null;

				return hr;
			}
			catch (Exception)
			{
				// Any exception, for example from the IUIHelper cast or a resource load, returns
				// -1; strings already replaced stay replaced.
				return -1;
			}
		}
	}
}
