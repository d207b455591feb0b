using System;
using System.Collections.Generic;
using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.EWSXMLParser;
using Microsoft.Exchange.WebServices.Data;

namespace Jallavik.Client.EWSConnector
{
    /// <summary>
    /// The host's task list over the default mailbox's Tasks folder, and the change subscriptions
    /// (inbox, calendar, tasks) that keep tasks and appointments current.
    /// </summary>
    public sealed partial class EWSConnector : ICOMDatabaseTaskBase
    {
        private TaskFolderWatcher _taskFolderWatcher;
        private IEWSSubscription _subscription;

        #region ICOMDatabaseTaskBase Member

        /// <summary>
        /// Fills pTasks with the tasks of the client's category; later changes reach pTaskNotify.
        /// </summary>
        void ICOMDatabaseTaskBase.AttachTaskNotify(ICOMDatabaseTaskNotify pTaskNotify, object pTasks)
        {
            _taskFolderWatcher?.CleanUp();
            _taskFolderWatcher = new TaskFolderWatcher(pTaskNotify);
            _taskFolderWatcher.Init((IECOMTasks)pTasks);
        }

        void ICOMDatabaseTaskBase.DetachTaskNotify(ICOMDatabaseTaskNotify pTaskNotify)
        {
            _taskFolderWatcher?.CleanUp();
            _taskFolderWatcher = null;
        }

        void ICOMDatabaseTaskBase.UpdateTask(object pTask, int lFlags)
        {
            _taskFolderWatcher.UpdateTask((IECOMTask)pTask, lFlags);
        }

        void ICOMDatabaseTaskBase.DeleteTask(object pTask)
        {
            _taskFolderWatcher.DeleteTask((IECOMTask)pTask);
        }

        #endregion

        #region Subscriptions

        /// <summary>
        /// Subscribes to the default mailbox's inbox, calendar and tasks over a streaming connection.
        /// Inbox events go to SubscriptionList.EmailNotification, which no host interface receives.
        /// </summary>
        private void Subscribe()
        {
            if (EWSService.DefaultMailbox == null)
                return;
            SubscriptionList.EmailSubscription = Describe(WellKnownFolderName.Inbox, x => SubscriptionList.EmailNotification?.Invoke(x), EventType.NewMail, EventType.Modified, EventType.Deleted, EventType.Moved);
            SubscriptionList.AppointmentSubscription = Describe(WellKnownFolderName.Calendar, x => SubscriptionList.AppointmentNotification?.Invoke(x), EventType.Created, EventType.Modified, EventType.Deleted, EventType.Moved);
            SubscriptionList.TaskSubscription = Describe(WellKnownFolderName.Tasks, x => SubscriptionList.TaskNotification?.Invoke(x), EventType.Created, EventType.Modified, EventType.Deleted, EventType.Moved);
            _subscription = new EWSStreamingSubscription();
            _subscription.Subscribe();
            SubscriptionList.SubscriptionReconnectSucceeded += OnSubscriptionReconnected;
            EWSService.DefaultMailboxConnectionEstablished += OnConnectionEstablished;
        }

        private static SubscriptionDescription Describe(WellKnownFolderName folder, Action<IEnumerable<MyNotificationEvent>> handler, params EventType[] eventTypes)
        {
            return new SubscriptionDescription { folderIds = new[] { new FolderId(folder) }, eventTypes = eventTypes, eventHandler = handler };
        }

        /// <summary>
        /// Events may have been missed while the subscription was away: tasks and appointments are
        /// sent again whole.
        /// </summary>
        private void OnSubscriptionReconnected()
        {
            _taskFolderWatcher?.ReloadAllData();
            ReloadAppointments();
        }

        private void OnConnectionEstablished(object sender, EventArgs e)
        {
            _subscription?.UnSubscribe();
            _subscription?.Subscribe();
        }

        private void UnSubscribe()
        {
            SubscriptionList.SubscriptionReconnectSucceeded -= OnSubscriptionReconnected;
            EWSService.DefaultMailboxConnectionEstablished -= OnConnectionEstablished;
            _subscription?.UnSubscribe();
            _subscription = null;
            _taskFolderWatcher?.CleanUp();
            _taskFolderWatcher = null;
        }

        #endregion
    }
}
