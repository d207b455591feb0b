/*
 * Loads Exchange tasks tagged with the PC category into a COM task table and forwards later task
 * changes to it. SubscriptionList is static state shared with other watchers; Init puts OnNewItems
 * into its TaskNotification and CleanUp clears it. Events become added, modified and removed calls
 * on the COM notify interface, while DeleteTask and UpdateTask write changes back through
 * EWSService.Execute. Every established default-mailbox connection reloads the whole table.
 */
using System;
using System.Collections.Generic;

using Microsoft.Exchange.WebServices.Data;

using ECtiClientDatabaseLib;
using ECtiClientLib;
using Jallavik.Client.DatabaseAddinCommons;
using Jallavik.Client.EWSXMLParser;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using Microsoft.Identity.Client;


namespace Jallavik.Client.EWSConnector
{
	/// <summary>
	/// Static state: three subscription descriptions and one event callback per kind, assigned and
	/// cleared from outside.
	/// </summary>
	internal static class SubscriptionList
	{
		public static event Action SubscriptionReconnectSucceeded;

		public static void FireSubscriptionReconnectSucceeded()
		{
			if (SubscriptionReconnectSucceeded != null)
			{
				SubscriptionReconnectSucceeded();
			}
		}

		/// <summary>
		/// New array in fixed order email, appointment, task; unassigned fields appear as null.
		/// </summary>
		public static IEnumerable<SubscriptionDescription> GetAll()
		{
			return new SubscriptionDescription[] { EmailSubscription, AppointmentSubscription, TaskSubscription };
		}

		public static Action<IEnumerable<MyNotificationEvent>> EmailNotification;
		public static Action<IEnumerable<MyNotificationEvent>> TaskNotification;
		public static Action<IEnumerable<MyNotificationEvent>> AppointmentNotification;

		public static SubscriptionDescription EmailSubscription;
		public static SubscriptionDescription AppointmentSubscription;
		public static SubscriptionDescription TaskSubscription;
	}

	class TaskFolderWatcher
	{
		private static NLog.Logger _log = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Matches any subject with a [ followed later by a digit and then a ]; it is greedy, so
		/// "Call [0170] today" and "[a] 5 [b]" match, while "[abc]" does not.
		/// </summary>
		public static Regex PhoneNumberSearchPattern = new Regex(@"\[.*\d.*\]");
		private ICOMDatabaseTaskNotify _taskNotify = null;

		public TaskFolderWatcher(ICOMDatabaseTaskNotify pTaskNotify)
		{
			this._taskNotify = pTaskNotify;

			EWSService.DefaultMailboxConnectionEstablished += EWSService_ConnectionEstablished;
		}

		private void EWSService_ConnectionEstablished(object sender, EventArgs e)
		{
			this.ReloadAllData();
		}

		private bool IsProCallTask(Task inTask)
		{
			if (inTask.Categories.Contains(Statics.PCCategory))
			{
				return true;
			}

			if (PhoneNumberSearchPattern.IsMatch(inTask.Subject))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Works in two passes: first it collects ids of created, new-mail and modified items to
		/// bind them in one request, then it handles each event in order. An exception is logged by
		/// message only and drops the remaining events.
		/// </summary>
		internal void OnNewItems(IEnumerable<MyNotificationEvent> items)
		{
			try
			{
				_log.Info("Task change found, events: " + items.OfType<MyItemEvent>().Count());

				if (_taskNotify == null)
				{
					_log.Warn("TaskNotify == null");
					return;
				}

				List<ItemId> itemIDs = new List<ItemId>();

				foreach (MyItemEvent item in items.OfType<MyItemEvent>())
				{
					if (item.EventType == EventType.NewMail || item.EventType == EventType.Created || item.EventType == EventType.Modified)
					{
						itemIDs.Add(item.ItemId);
					}
				}

				ServiceResponseCollection<GetItemResponse> responses = null;

				// With no ids no request is sent; responses stays null and the lookups below yield
				// null.
				if (itemIDs.Count > 0)
				{
					responses = EWSService.Execute(() =>
					{
						return EWSService.DefaultExchangeService.BindToItems(itemIDs, PropertyDefinitions.TaskPropertySet);
					});
				}

				foreach (MyItemEvent item in items.OfType<MyItemEvent>())
				{
					// A move counts as removal; both the current and old ids are reported, so the
					// entry goes whichever id the table holds.
					if (item.EventType == EventType.Deleted || item.EventType == EventType.Moved)
					{
						if (item.ItemId != null)
						{
							_taskNotify.OnTaskItemRemoved(item.ItemId.UniqueId.ToString());
						}

						if (item.OldItemId != null)
						{
							_taskNotify.OnTaskItemRemoved(item.OldItemId.UniqueId.ToString());
						}
					}
					else if (item.EventType == EventType.Modified)
					{
						// Null if the bind for this id failed; the rest of the batch is still
						// processed.
						Task ewsTask = responses?.FirstOrDefault((x) => x.Result == ServiceResult.Success && x.Item.Id.UniqueId == item.ItemId.UniqueId)?.Item as Task;

						if (ewsTask != null)
						{
							_taskNotify.OnTaskItemModified(EWSConverter.EWSTaskToCOMTask(ewsTask));
						}
					}
					else if (item.EventType == EventType.NewMail || item.EventType == EventType.Created)
					{
						// Same lookup as for Modified; an id whose bind failed is skipped.
						Task ewsTask = responses?.FirstOrDefault((x) => x.Result == ServiceResult.Success && x.Item.Id.UniqueId == item.ItemId.UniqueId)?.Item as Task;

						if (ewsTask != null)
						{
							_taskNotify.OnTaskItemAdded(EWSConverter.EWSTaskToCOMTask(ewsTask));
						}
					}
					else
					{
						_log.Warn("Unknown event: {0}", item.EventType.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				_log.Error(ex.Message);
			}
		}

		/// <summary>
		/// Soft-deletes on the server if the task binds, then reports removal to the table even if
		/// the bind yielded null.
		/// </summary>
		public void DeleteTask(IECOMTask task)
		{
			Task ewsTask = EWSService.Execute(() => Microsoft.Exchange.WebServices.Data.Task.Bind(EWSService.DefaultExchangeService, task.TaskID));

			if (ewsTask != null)
			{
				EWSService.Execute(() => ewsTask.Delete(DeleteMode.SoftDelete));
			}

			_taskNotify.OnTaskItemRemoved(task.TaskID);
		}

		/// <summary>
		/// Pages through the Tasks folder for items tagged with the PC category, fetching ids first
		/// and then loading task properties for the page in one call. Results are appended to
		/// tasks, which is not cleared.
		/// </summary>
		public void ReloadTaskTable(IECOMTasks tasks)
		{
			ItemView view = new ItemView(Settings.EWSPageSize);
			view.PropertySet = new PropertySet(BasePropertySet.IdOnly);

			SearchFilter.IsEqualTo filter = new SearchFilter.IsEqualTo(ItemSchema.Categories, Statics.PCCategory);

			FindItemsResults<Item> results = null;

			do
			{
				results = EWSService.Execute(() => EWSService.DefaultExchangeService.FindItems(WellKnownFolderName.Tasks, filter, view));

				if (results != null && results.Count() > 0)
				{
					EWSService.Execute(() => EWSService.DefaultExchangeService.LoadPropertiesForItems(results.Items, PropertyDefinitions.TaskPropertySet));
				}

				_log.Info("There are {0} items in total. Processing {1} items starting at offset {2}.", results?.TotalCount, results?.Count(), view.Offset);

				if (results == null || results.Count() == 0)
				{
					break;
				}

				int count = 0;

				foreach (Item item in results.Items.Where(x => x is Task))
				{
					tasks.Add(EWSConverter.EWSTaskToCOMTask((Task)item));
					count++;
				}

				_log.Info("Added {0} tasks", count);

				// Takes the next offset from the server, else the old offset plus the page size,
				// e.g. 0 becomes 50 with a page size of 50.
				view.Offset = results.NextPageOffset ?? view.Offset + Settings.EWSPageSize;
			} while (results.MoreAvailable);
		}

		/// <summary>
		/// lFlags bits choose which groups are copied: reminder, state, contact; other fields keep
		/// server values, and the save overwrites conflicting server changes.
		/// </summary>
		public void UpdateTask(IECOMTask task, int lFlags)
		{
			Task ewsTask = EWSService.Execute(() => Microsoft.Exchange.WebServices.Data.Task.Bind(EWSService.DefaultExchangeService, task.TaskID));

			if (ewsTask == null)
			{
				_log.Error("Error updating task: task == null");
				return;
			}

			if (((eTaskSaveFlags)lFlags).HasFlag(eTaskSaveFlags.eTaskSaveFlagReminder))
			{
				if (task.ReminderActive == 1)
				{
					ewsTask.IsReminderSet = true;
					ewsTask.ReminderDueBy = task.ReminderTime.ToUniversalTime();
				}
				else
				{
					ewsTask.IsReminderSet = false;
				}
			}

			if (((eTaskSaveFlags)lFlags).HasFlag(eTaskSaveFlags.eTaskSaveFlagState))
			{
				ewsTask.Status = EWSConverter.PCTaskStateToEWSTaskState(task.State);

				// Only a state converting to Completed sets completion date, 100 percent and the
				// extended flag and marks the item complete through Outlook interop; any other
				// state clears them.
				if (ewsTask.Status == TaskStatus.Completed)
				{
					ewsTask.CompleteDate = DateTime.Today;
					ewsTask.PercentComplete = 100;
					ewsTask.SetExtendedProperty(PropertyDefinitions.TaskComplete, true);

					string entryID = EWSConverter.EWSIDToEntryID(ewsTask.Id.UniqueId);
					EWSConnector.theConnector.GetOfficeController().MarkCompleteWithOutlookInterop(entryID);
				}
				else
				{
					ewsTask.CompleteDate = null;
					ewsTask.PercentComplete = 0;
					ewsTask.SetExtendedProperty(PropertyDefinitions.TaskComplete, false);
				}
			}
			
			if (((eTaskSaveFlags)lFlags).HasFlag(eTaskSaveFlags.eTaskSaveFlagContact))
			{
				// Subject and phone number are copied even without a contact; the three entry ids
				// are written only when all are non-empty, else earlier values stay.
				var contact = task.DatabaseContact as IECOMContact4;

				ewsTask.Subject = task.Subject;
				ewsTask.SetExtendedProperty(PropertyDefinitions.EPCPhoneNumber, task.CallPhoneNumber);

				if (contact != null)
				{
					ewsTask.SetExtendedProperty(PropertyDefinitions.EPCContactName, contact.DisplayName);

					if (!string.IsNullOrEmpty(contact.EntryID) && !string.IsNullOrEmpty(contact.EntryIDStore) && !string.IsNullOrEmpty(contact.EntryIDDB))
					{
						ewsTask.SetExtendedProperty(PropertyDefinitions.EPCContactEntryID, contact.EntryID);
						ewsTask.SetExtendedProperty(PropertyDefinitions.EPCContactStoreEntryID, contact.EntryIDStore);
						ewsTask.SetExtendedProperty(PropertyDefinitions.EPCContactDBEntryID, contact.EntryIDDB);
					}
				}
			}

			EWSService.Execute(() => ewsTask.Update(ConflictResolutionMode.AlwaysOverwrite));
		}

		/// <summary>
		/// Registers OnNewItems as the task callback, then fills pTasks.
		/// </summary>
		public void Init(IECOMTasks pTasks)
		{
			SubscriptionList.TaskNotification = OnNewItems;

			ReloadTaskTable(pTasks);
		}

		/// <summary>
		/// Afterwards OnNewItems only logs a warning and returns.
		/// </summary>
		public void CleanUp()
		{
			this._taskNotify = null;

			SubscriptionList.TaskNotification = null;

			EWSService.DefaultMailboxConnectionEstablished -= EWSService_ConnectionEstablished;
		}

		/// <summary>
		/// A fresh list is needed because ReloadTaskTable only appends.
		/// </summary>
		public void ReloadAllData()
		{
			IECOMTasks tasks = new COMTasksList();
			ReloadTaskTable(tasks);
			_taskNotify.OnTasksReload(tasks);
		}
	}
}
