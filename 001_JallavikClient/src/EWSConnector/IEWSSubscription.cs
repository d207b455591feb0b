using System;
using System.Collections.Generic;
using Jallavik.Client.EWSXMLParser;
using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// One way of receiving change notifications for the folders of SubscriptionList.
    /// </summary>
    internal interface IEWSSubscription
    {
        bool Subscribe();
        void UnSubscribe();
    }

    /// <summary>
    /// Folders and event types of one subscription, and the handler its notification batches go to.
    /// </summary>
    internal class SubscriptionDescription
    {
        public IEnumerable<FolderId> folderIds;
        public EventType[] eventTypes;
        public Action<IEnumerable<MyNotificationEvent>> eventHandler;
    }
}
