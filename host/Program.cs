/*
 * Runs one add-in from the command line: Main applies the leading "--" options, which write
 * registry settings or set the node file and result limit, then Start creates the add-in, calls
 * Init, restores saved search nodes and calls CompleteInit. Each following verb is looked up in
 * Verbs, handed its fixed number of following arguments and run; a verb that throws is printed and
 * the next verb still runs. At the end the nodes' XML goes back to the node file one line per
 * node, and Exit calls the add-in's Exit whether the run failed or not.
 */
namespace Jallavik.Host
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Threading;
	using ECtiClientDatabaseLib;
	using ECtiClientLib;
	using Microsoft.Win32;

	/// <summary>
	/// The example host: does the telephony client's part for one add-in and nothing more.
	/// Usage: Jallavik.Host.exe ADDIN [--set N=V] [--setdw N=V] [--hklm N=V] [--nodes FILE] [--max N] VERB [ARGS] ...
	/// </summary>
	public class Program
	{
		/// <summary>
		/// The registry options write their values under this key in HKEY_CURRENT_USER, or in
		/// HKEY_LOCAL_MACHINE for --hklm.
		/// </summary>
		public const string ClientKey = @"Software\JALLAVIK\UCServer4\Client";

		/// <summary>The add-in classes the host creates, by the name given on the command line.</summary>
		public static readonly Dictionary<string, string> Addins = new Dictionary<string, string>
		{
			["ews"] = "Jallavik.Client.EWSConnector.EWSConnector, Jallavik.Client.EWSConnector",
			["wcs"] = "Jallavik.Client.WindowsStoreConnector.WindowsStoreConnector, Jallavik.Client.WindowsStoreConnector",
			["google"] = "Jallavik.Client.GoogleConnector.GoogleConnector, Jallavik.Client.GoogleConnector",
		};

		/// <summary>Verbs: how many arguments each takes and the host call it makes.</summary>
		public static readonly Dictionary<string, Tuple<int, Action<Program, string[]>>> Verbs = new Dictionary<string, Tuple<int, Action<Program, string[]>>>
		{
			["list"] = Verb(0, (p, a) => p.Find(new FindOptions { LastName = "*" })),
			["name"] = Verb(1, (p, a) => p.Find(new FindOptions { LastName = a[0] })),
			["phone"] = Verb(1, (p, a) => p.Find(new FindOptions { PhoneNo = a[0] })),
			["detail"] = Verb(1, (p, a) => p.Find(Fill(new FindOptions(), a[0]))),
			["byid"] = Verb(2, (p, a) => Print("contact", p.GetContact(a[0], a[1]))),
			["open"] = Verb(2, (p, a) => ((ICOMDatabaseContactInspector)p.AddIn).OpenContact(p.GetContact(a[0], a[1]), new ItemEvents())),
			["create"] = Verb(3, (p, a) => ((ICOMDatabaseContactInspector)p.AddIn).CreateContact(Fill(new HostContact(), a[0]), a[1], a[2], new ItemEvents())),
			["appointments"] = Verb(2, (p, a) => p.WatchAppointments(int.Parse(a[0]), int.Parse(a[1]))),
			["rootfolders"] = Verb(0, (p, a) => PrintArray("root", ((ICOMDatabaseFolderNavigator)p.AddIn).GetRootFolders(), true)),
			["childfolders"] = Verb(2, (p, a) => PrintArray("child", ((ICOMDatabaseFolderNavigator)p.AddIn).GetChildFolders(a[0], a[1]), true)),
			["defaultfolder"] = Verb(1, (p, a) => { ((ICOMDatabaseFolderBase)p.AddIn).GetDefaultFolder(int.Parse(a[0]), out var id, out var store); Console.WriteLine("default folder: {0} {1}", id, store); }),
			["foldername"] = Verb(2, (p, a) => { ((ICOMDatabaseFolderBase)p.AddIn).GetFolderName(a[0], a[1], out var name, out var store); Console.WriteLine("folder name: {0}; store: {1}", name, store); }),
			["foldertype"] = Verb(2, (p, a) => { ((ICOMDatabaseFolderBase)p.AddIn).GetFolderType(a[0], a[1], out var type); Console.WriteLine("folder type: {0}", type); }),
			["choosefolder"] = Verb(1, (p, a) => { string id = "", store = ""; ((ICOMDatabaseFolderBase)p.AddIn).GetFolderChooser().OpenFolderChooser(int.Parse(a[0]), 0, ref id, ref store); Console.WriteLine("chosen: {0} {1}", id, store); }),
			["calendarfolder"] = Verb(0, (p, a) => ((ICOMDatabaseCalendarFolder)p.AddIn).OpenCalendarFolder()),
			["sysinfo"] = Verb(0, (p, a) => { ((ICOMAddInDatabase)p.AddIn).GetAddInSystemInformations(out var info); PrintArray("info", info, false); }),
			["icon"] = Verb(0, (p, a) => Console.WriteLine("icon: {0}", ((ICOMAddInDatabase)p.AddIn).GetIcon())),
			["nodes"] = Verb(0, (p, a) => p.Nodes.ForEach(n => Console.WriteLine("node: {0}; path: {1}; tooltip: {2}", n.GetName(), n.GetFolderPath(), n.GetToolTipText()))),
			["addnode"] = Verb(0, (p, a) => p.AddNode(((ICOMDatabaseContactSearch)p.AddIn).AddSearchNode(0))),
			["autonode"] = Verb(0, (p, a) => p.AddNode(((ICOMAddInDatabase)p.AddIn).AutoConfigureSearchNode())),
			["answer"] = Verb(2, GoogleVerbs.Answer),
			["initialize"] = Verb(0, GoogleVerbs.Initialize),
			["wait"] = Verb(1, (p, a) => Thread.Sleep(TimeSpan.FromSeconds(double.Parse(a[0])))),
		};

		/// <summary>
		/// Static initializers run in text order, so Verbs is built before these calls add the
		/// Exchange verbs; the bools exist only to make the calls run, and a later registration
		/// replaces an earlier verb of the same name.
		/// </summary>
		private static readonly bool _ewsVerbs = EwsVerbs.Register(Verbs);
		private static readonly bool _ewsOfficeVerbs = EwsOfficeVerbs.Register(Verbs);

		/// <summary>
		/// Set by Start and reset to null by Exit, so a second Exit does nothing.
		/// </summary>
		public object AddIn;
		public List<ICOMDatabaseSearchNode> Nodes = new List<ICOMDatabaseSearchNode>();
		/// <summary>
		/// Default 100, changed with --max; Find copies it into the options of every search.
		/// </summary>
		public int MaxNumEntries = 100;

		public static int Main(string[] args)
		{
			var program = new Program();
			try
			{
				var nodesFile = (string)null;
				// args[0] is the add-in name, so options start at index 1, and each option
				// consumes the next argument as its value, hence the step of two; "wcs --max 5
				// list" reads --max with 5 and leaves i at 3 on "list".
				int i = 1;
				for (; i < args.Length && args[i].StartsWith("--"); i += 2)
				{
					// Splits only at the first "=", so a value may contain "="; --nodes and --max
					// use the whole argument instead of kv.
					var kv = args[i + 1].Split(new[] { '=' }, 2);
					switch (args[i])
					{
						// --set stores a string value, while --setdw and --hklm store the number
						// parsed as an integer.
						case "--set": SetSetting(kv[0], kv[1]); break;
						case "--setdw": SetSetting(kv[0], int.Parse(kv[1])); break;
						case "--hklm": SetSetting(kv[0], int.Parse(kv[1]), Registry.LocalMachine); break;
						case "--nodes": nodesFile = args[i + 1]; break;
						case "--max": program.MaxNumEntries = int.Parse(args[i + 1]); break;
						default: throw new ArgumentException("unknown option " + args[i]);
					}
				}
				// No node file, or a named file that does not exist yet, starts with no nodes; a
				// named file is still written at the end.
				program.Start(args[0], nodesFile == null || !File.Exists(nodesFile) ? new string[0] : File.ReadAllLines(nodesFile));
				for (; i < args.Length; i++)
				{
					// An unknown verb throws outside the per-verb try, so it ends the run with
					// exit code 1 instead of moving to the next verb.
					var verb = Verbs[args[i]];
					// Takes the verb's fixed count of following arguments, fewer if the command
					// line runs out, in which case the action's indexing fails inside the try.
					var verbArgs = args.Skip(i + 1).Take(verb.Item1).ToArray();
					// Moves i onto the verb's last argument so the loop's increment lands on the
					// next verb; for "byid E S list", i goes from byid to S and then to list.
					i += verb.Item1;
					try
					{
						verb.Item2(program, verbArgs);
					}
					catch (Exception e)
					{
						// i now points at the verb's last argument, so stepping back by its count
						// gives the verb name.
						Console.WriteLine("{0} failed: {1}", args[i - verb.Item1], Message(e));
					}
				}
				// Reached only when every verb name was found; a run ended by the outer catch
				// leaves the node file as it was.
				if (nodesFile != null)
					File.WriteAllLines(nodesFile, program.NodesXml());
				return 0;
			}
			catch (Exception e)
			{
				Console.WriteLine("error: {0}", Message(e));
				return 1;
			}
			finally
			{
				// Runs after the return value is fixed, on success and on error alike.
				program.Exit();
			}
		}

		public static string Message(Exception e)
		{
			// Reflection calls such as PropertyInfo.SetValue in Fill wrap the real error in
			// TargetInvocationException, so one level is unwrapped to name it.
			e = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
			return string.Format("{0}: {1}", e.GetType().Name, e.Message);
		}

		public static void SetSetting(string name, object value, RegistryKey hive = null)
		{
			// CreateSubKey opens the key or creates it, and the using block closes it after the
			// single write.
			using (var key = (hive ?? Registry.CurrentUser).CreateSubKey(ClientKey))
				key.SetValue(name, value);
		}

		/// <summary>Creates the add-in by type, calls Init, restores the search nodes and calls CompleteInit.</summary>
		public void Start(string addin, IEnumerable<string> nodeXml)
		{
			// The name must be a key of Addins, and GetType throws when the type cannot be loaded
			// rather than returning null.
			AddIn = Activator.CreateInstance(Type.GetType(Addins[addin], true));
			var db = (ICOMAddInDatabase)AddIn;
			// Init comes before node restore because nodes work on state that Init sets up, such
			// as the Windows connector's Store.
			db.Init();
			Console.WriteLine("started: {0} ({1})", db.GetDatabaseName(), db.GetDatabaseID());
			// Blank lines are skipped; each other line is one node's XML as NodesXml wrote it.
			foreach (var xml in nodeXml.Where(x => x.Trim().Length > 0))
			{
				var node = db.CreateSearchNode();
				node.GetFromXML(xml);
				AddNode(node);
			}
			(AddIn as ICOMAddInDatabaseLateInit)?.CompleteInit();
		}

		public void AddNode(ICOMDatabaseSearchNode node)
		{
			// A null node is reported and left out of Nodes.
			if (node == null)
			{
				Console.WriteLine("node: none");
				return;
			}
			// The node is added before Initialize, so one that fails to initialize is still
			// searched and saved.
			Nodes.Add(node);
			try
			{
				node.Initialize();
				Console.WriteLine("node: {0}", node.GetName());
			}
			catch (Exception e)
			{
				Console.WriteLine("node {0} not initialized: {1}", node.GetName(), Message(e));
			}
		}

		public IEnumerable<string> NodesXml()
		{
			foreach (var node in Nodes)
			{
				node.SetToXML(out var xml);
				// Line breaks are removed so each node's XML takes one line of the node file,
				// matching how Start reads it back.
				yield return xml.Replace("\r", "").Replace("\n", "");
			}
		}

		public void Exit()
		{
			// Returns at once when no add-in was created or Exit already ran.
			if (AddIn == null)
				return;
			((ICOMAddInDatabase)AddIn).Exit();
			AddIn = null;
			Console.WriteLine("exited");
		}

		/// <summary>Runs the search on every node, as the host does for one find, and prints the result.</summary>
		public Contacts Find(FindOptions findOptions)
		{
			// Every node gets the same options and appends to the same result list, so the list
			// holds all nodes' hits in node order.
			findOptions.MaxNumEntries = MaxNumEntries;
			var result = new Contacts();
			foreach (var node in Nodes)
				node.FindContacts(findOptions, result, null);
			Console.WriteLine("found: {0}", result.Count);
			result.ForEach(c => Print("contact", c));
			return result;
		}

		public IECOMContact4 GetContact(string entryId, string storeId)
		{
			// A HostContact, so binary fields read through IECOMContact4 come back as streams.
			var contact = new HostContact();
			((ICOMDatabaseContactBase)AddIn).GetContactByEntryID(entryId, storeId, contact);
			return contact;
		}

		public AppointmentNotify WatchAppointments(int daysSpan, int seconds)
		{
			var notify = new AppointmentNotify();
			((ICOMDatabaseAppointmentBase)AddIn).AttachAppointmentNotify(notify, daysSpan, new Appointments());
			Thread.Sleep(TimeSpan.FromSeconds(seconds));
			((ICOMDatabaseAppointmentBase)AddIn).DetachAppointmentNotify(notify);
			Console.WriteLine("detached");
			return notify;
		}

		/// <summary>Sets the fields "Name=Value,Name=Value" on a contact or the find options; "photo" reads a picture file.</summary>
		public static T Fill<T>(T target, string fields)
		{
			// Entries without "=" are skipped; each is split at its first "=" only.
			foreach (var field in fields.Split(',').Where(f => f.Contains("=")))
			{
				var kv = field.Split(new[] { '=' }, 2);
				// "photo" reads the file's bytes into the contact's jpegPhoto binary field; any
				// other name sets a string property, so "LastName=Smith,photo=a.jpg" sets both.
				if (kv[0] == "photo")
					((IECOMContact4)target).SetBinaryFieldValue("jpegPhoto", File.ReadAllBytes(kv[1]));
				else
					target.GetType().GetProperty(kv[0]).SetValue(target, kv[1]);
			}
			return target;
		}

		public static void Print(string kind, IECOMContact4 contact)
		{
			// Lists every string property of IECOMContact4 with a non-empty value as Name=Value,
			// joined with "; ".
			var fields = typeof(IECOMContact4).GetProperties().Where(p => p.PropertyType == typeof(string))
				.Select(p => new { p.Name, Value = (string)p.GetValue(contact) }).Where(f => !string.IsNullOrEmpty(f.Value)).Select(f => f.Name + "=" + f.Value);
			// CustomBinaryFields is read as a 2D array whose second dimension counts the pictures.
			var pictures = contact.CustomBinaryFields as Array;
			Console.WriteLine("{0}: {1}{2}", kind, string.Join("; ", fields), pictures == null ? "" : "; pictures=" + pictures.GetLength(1));
		}

		/// <summary>Prints a 2D array of pairs, one pair a line: [n,2] when pairsInRows, else [2,n].</summary>
		public static void PrintArray(string kind, object array, bool pairsInRows)
		{
			var a = (Array)array;
			// A [3,2] array with pairsInRows prints a[i,0] | a[i,1] for three rows; a [2,3] array
			// without it prints a[0,i] | a[1,i], the layout sysinfo uses.
			for (int i = 0; i < (pairsInRows ? a.GetLength(0) : a.GetLength(1)); i++)
				Console.WriteLine("{0}: {1} | {2}", kind, pairsInRows ? a.GetValue(i, 0) : a.GetValue(0, i), pairsInRows ? a.GetValue(i, 1) : a.GetValue(1, i));
		}

		private static Tuple<int, Action<Program, string[]>> Verb(int argc, Action<Program, string[]> run) => Tuple.Create(argc, run);
	}
}
