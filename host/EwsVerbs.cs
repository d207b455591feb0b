namespace Jallavik.Host
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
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
			verbs["interopallowed"] = Tuple.Create<int, Action<Program, string[]>>(0, (p, a) => Console.WriteLine("outlook interop allowed: {0}", _controller.IsOutlookInteropAllowed()));
			return true;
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
}
