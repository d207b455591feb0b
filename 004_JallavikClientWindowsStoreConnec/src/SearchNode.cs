/*
 * Answers the host's contact searches from the connector's shared AddinContactsCache. FindContacts
 * first checks that this database is included in the find. It then locks the cache and chooses one
 * of four paths: listing all entries, a multifield search, a detail search or a phone search. The
 * node stores no settings of its own. Its name and folder path are the translated database name,
 * and its XML is an empty element, which GetFromXML ignores.
 */
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using NLog;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Jallavik.Client.WindowsStoreConnector
{
    /// <summary>
    /// The search node over the add-in's Windows contact store; all nodes share that one store.
    /// </summary>
    internal class SearchNode : ICOMDatabaseSearchNode
    {
        private WindowsStoreConnector _owningConnector;
        private static Logger _log = LogManager.GetCurrentClassLogger();

        public SearchNode(WindowsStoreConnector owningConnector)
        {
            _owningConnector = owningConnector;
        }

        public ICOMDatabaseSearchNode Clone()
        {
            // The copy is shallow, so the clone shares the connector and therefore the same store.
            return (SearchNode)MemberwiseClone();
        }

        public void FindContacts(
            [MarshalAs(UnmanagedType.IUnknown)] [In] object pFindOptions,
            [MarshalAs(UnmanagedType.IUnknown)] [In] object pContacts,
            [MarshalAs(UnmanagedType.IUnknown)] [In] [Out] object pFindResponse)
        {
            try
            {
                AddinContactsCache cache = _owningConnector.Store;
                IFindOptions4 pOps = (IFindOptions4)pFindOptions;
                IECOMContacts4 pContainer = (IECOMContacts4)pContacts;

                // Returning here still runs the finally block, which releases the COM arguments.
                if (pOps.IsDatabaseIncluded(Translations.IDS_WCS_DATABASENAME, 0) != 1)
                {
                    return;
                }

                // The store's reload replaces its contents under the same lock.
                using (new MeasureExecutionTime($"Search for lastname:{pOps.LastName}, tel:{pOps.PhoneNo}"))
                lock (cache)
                {
                    // No criteria or a lone "*" lists the store up to MaxNumEntries.
                    if ((pOps.IsLastNameMultifiedSearch() == 1) && ((pOps.IsEmpty() == 1) || (pOps.LastName == "*")))
                    {
                        foreach (COMContact c in cache)
                        {
                            // The limit is checked before each add, so the container never grows
                            // past MaxNumEntries. A limit of 0 adds nothing.
                            if (pContainer.Count >= pOps.MaxNumEntries)
                                return;

                            pContainer.Add(c);
                        }
                        return;
                    }

                    // Phone search runs only when IsPhoneNumberSearch returns exactly 1. Any other
                    // value leads to the detail search.
                    if (pOps.IsLastNameMultifiedSearch() == 1)
                    {
                        cache.DoMultifieldSearch(pOps, pContainer);
                    }
                    else if (pOps.IsPhoneNumberSearch() != 1)
                    {
                        cache.DoDetailSearch(pOps, pContainer);
                    }
                    else
                    {
                        cache.DoPhoneSearch(pOps, pContainer);
                    }
                }
            }
            finally
            {
                // This runs on every exit, including the early returns and exceptions, and
                // releases the find options and the container.
                if (Marshal.IsComObject(pFindOptions))
                    Marshal.ReleaseComObject(pFindOptions);
                if (Marshal.IsComObject(pContacts))
                    Marshal.ReleaseComObject(pContacts);
            }
        }

        public string GetFolderPath()
        {
            return Translations.IDS_WCS_DATABASENAME;
        }

        public void GetFromXML(string bstrXMLNode)
        {
        }

        public string GetName()
        {
            return Translations.IDS_WCS_DATABASENAME;
        }

        public object GetPropertyPages(int lFlags)
        {
            // An empty string array means the node offers no property pages.
            return Array.CreateInstance(typeof(string), 0);
        }

        /// <summary>
        /// Names the store's contact lists, one a line.
        /// </summary>
        public string GetToolTipText()
        {
            // Each contact list's display name goes on its own line inside the translated format
            // string.
            return string.Format(Translations.IDS_WCS_KONTAKTLISTEN_FORMATSTRING, string.Join("\n", _owningConnector.Store.GetContactLists().Select(l => l.DisplayName)));
        }

        public string GetXMLNodeName()
        {
            return "WCSSEARCHNODE";
        }

        public void Initialize()
        {
        }

        /// <summary>
        /// Any two nodes of this add-in are equal: they search the same store.
        /// </summary>
        public void IsNodeEqual(ICOMDatabaseSearchNode pSearchNode)
        {
            if (pSearchNode is SearchNode)
                return;
            // -1 is a failure HRESULT, so this always throws; that is how the method signals that
            // the node is not equal.
            Marshal.ThrowExceptionForHR(-1);
        }

        public int IsPhoneBook()
        {
            return 0;
        }

        public int IsRemovable()
        {
            return 1;
        }

        public void SetToXML(out string pbstrXMLNode)
        {
            // This gives "<WCSSEARCHNODE />", which carries no settings.
            pbstrXMLNode = new XElement(GetXMLNodeName()).ToString();
        }
    }
}
