namespace Jallavik.Host
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using ECtiClientDatabaseLib;
	using ECtiClientLib;
	using EOConnector;
	using Jallavik.Settings.EWSConnector;

	/// <summary>
	/// The host's Exchange account settings dialog: its calls on the account controller, one verb each.
	/// </summary>
	public static class EwsVerbs
	{
		/// <summary>What the dialog shows the credential prompt and a failed sign-in.</summary>
		public static readonly string[] OemStrings = { "Exchange sign-in", "Enter user name and password for the mailbox.", "User name or password wrong." };

		private static readonly IEWSAccountController _controller = new EWSAccountControllerImpl();
		private static readonly List<string> _ids = new List<string>();

		public static bool Register(Dictionary<string, Tuple<int, Action<Program, string[]>>> verbs)
		{
			verbs["testaccount"] = Tuple.Create<int, Action<Program, string[]>>(3, (p, a) => TestAccount(a[0], a[1], (ENUM_TESTACCOUNTFLAGS)int.Parse(a[2])));
			verbs["getaccounts"] = Tuple.Create<int, Action<Program, string[]>>(1, (p, a) => GetAccounts(int.Parse(a[0])));
			verbs["saveaccounts"] = Tuple.Create<int, Action<Program, string[]>>(1, (p, a) => SaveAccounts(a[0].Split(',').Select(int.Parse).ToArray()));
			verbs["tasks"] = Tuple.Create<int, Action<Program, string[]>>(0, (p, a) => AttachTasks(p));
			verbs["updatetask"] = Tuple.Create<int, Action<Program, string[]>>(3, (p, a) => UpdateTask(p, a[0], int.Parse(a[1]), a[2]));
			verbs["deletetask"] = Tuple.Create<int, Action<Program, string[]>>(1, (p, a) => ((ICOMDatabaseTaskBase)p.AddIn).DeleteTask(Tasks.Find(t => t.TaskID == a[0])));
			verbs["interopallowed"] = Tuple.Create<int, Action<Program, string[]>>(0, (p, a) => Console.WriteLine("outlook interop allowed: {0}", _controller.IsOutlookInteropAllowed()));
			return true;
		}

		/// <summary>The host's task list, filled when the task sink is attached.</summary>
		public static readonly HostTasks Tasks = new HostTasks();

		/// <summary>Attaches the task sink (it stays attached until Exit) and prints the tasks loaded.</summary>
		public static TaskNotify AttachTasks(Program p)
		{
			var notify = new TaskNotify();
			Tasks.Clear();
			((ICOMDatabaseTaskBase)p.AddIn).AttachTaskNotify(notify, Tasks);
			Console.WriteLine("tasks: {0}", Tasks.Count);
			Tasks.ForEach(t => TaskNotify.Print("task", t));
			return notify;
		}

		/// <summary>Changes fields of a loaded task ("Name=Value,...": State, ReminderActive, ReminderTime, Subject, CallPhoneNumber, DisplayName) and writes the flag groups back.</summary>
		public static void UpdateTask(Program p, string taskId, int flags, string fields)
		{
			var task = Tasks.Find(t => t.TaskID == taskId);
			foreach (var kv in fields.Split(',').Where(f => f.Contains("=")).Select(f => f.Split(new[] { '=' }, 2)))
			{
				if (kv[0] == "DisplayName")
					((IECOMContact4)task.DatabaseContact).DisplayName = kv[1];
				else
				{
					var property = typeof(IECOMTask).GetProperty(kv[0]);
					property.SetValue(task, Convert.ChangeType(kv[1], property.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
				}
			}
			((ICOMDatabaseTaskBase)p.AddIn).UpdateTask(task, flags);
			Console.WriteLine("task updated: {0}", taskId);
		}

		/// <summary>URL "-" means none (autodiscover).</summary>
		public static string TestAccount(string email, string url, ENUM_TESTACCOUNTFLAGS flags)
		{
			string id = null;
			url = url == "-" ? null : url;
			_controller.TestAccount(email, 0, flags, OemStrings, ref url, ref id);
			_ids.Add(id);
			Console.WriteLine("account tested: {0} {1} id={2}", email, url, id);
			return id;
		}

		public static void GetAccounts(int useInterop)
		{
			_controller.GetAccounts(out var ids, out var accounts, out var urls, out var flags, useInterop);
			_ids.Clear();
			_ids.AddRange(ids);
			for (int i = 0; i < ids.Length; i++)
				Console.WriteLine("account: {0} {1} flags={2} id={3}", accounts[i], urls[i], flags[i], ids[i]);
		}

		/// <summary>Saves the accounts listed or tested so far in this session, in that order, with the given flags.</summary>
		public static void SaveAccounts(int[] flags)
		{
			var ids = _ids.Take(flags.Length).ToArray();
			_controller.SaveAccounts(ids, flags);
			Console.WriteLine("accounts saved: {0}", ids.Length);
		}
	}

	public class HostTasks : List<IECOMTask>, IECOMTasks
	{
		public void Add(object pTask) => base.Add((IECOMTask)pTask);
	}

	/// <summary>Prints every task change the add-in reports and keeps the host's task list in step.</summary>
	public class TaskNotify : ICOMDatabaseTaskNotify
	{
		public void OnTaskItemAdded(object pTask) { EwsVerbs.Tasks.Add(pTask); Print("task added", (IECOMTask)pTask); }

		public void OnTaskItemModified(object pTask)
		{
			var task = (IECOMTask)pTask;
			EwsVerbs.Tasks.RemoveAll(t => t.TaskID == task.TaskID);
			EwsVerbs.Tasks.Add(task);
			Print("task modified", task);
		}

		public void OnTaskItemRemoved(string bstrTaskID) { EwsVerbs.Tasks.RemoveAll(t => t.TaskID == bstrTaskID); Console.WriteLine("task removed: {0}", bstrTaskID); }

		public void OnTasksReload(IECOMTasks pTasks)
		{
			var tasks = ((IEnumerable<IECOMTask>)pTasks).ToList();
			EwsVerbs.Tasks.Clear();
			EwsVerbs.Tasks.AddRange(tasks);
			Console.WriteLine("tasks reloaded: {0}", tasks.Count);
		}

		public static void Print(string kind, IECOMTask t)
		{
			var contact = t.DatabaseContact as IECOMContact4;
			Console.WriteLine("{0}: {1}; {2}; state={3}; reminder={4} {5:u}; number={6}; contact={7}", kind, t.TaskID, t.Subject, t.State, t.ReminderActive, t.ReminderTime, t.CallPhoneNumber, contact?.DisplayName);
		}
	}
}
