// Stand-in for the Windows SDK contracts' Windows.System launcher: the People app handles ms-people: when the contact folder (WINDOWS_CONTACTS_DIR) exists, and each URI launched is printed as "launcher: <uri>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Contacts;
using Windows.Foundation;

namespace Windows.ApplicationModel
{
	public sealed class AppInfo
	{
		public string PackageFamilyName { get; internal set; }
	}
}

namespace Windows.System
{
	public enum LaunchQuerySupportType
	{
		Uri = 0,
		UriForResults = 1,
	}

	public enum LaunchQuerySupportStatus
	{
		Available = 0,
		AppNotInstalled = 1,
		AppUnavailable = 2,
		NotSupported = 3,
		Unknown = 4,
	}

	public sealed class LauncherOptions
	{
		public string TargetApplicationPackageFamilyName { get; set; }
	}

	public static class Launcher
	{
		private const string PeopleApp = "Microsoft.People_8wekyb3d8bbwe";

		private static List<AppInfo> Handlers(string scheme)
		{
			var handlers = new List<AppInfo>();
			if (scheme == "ms-people" && Directory.Exists(ContactManager.Folder))
				handlers.Add(new AppInfo { PackageFamilyName = PeopleApp });
			return handlers;
		}

		public static IAsyncOperation<IReadOnlyList<AppInfo>> FindUriSchemeHandlersAsync(string scheme)
		{
			return AsyncOperation<IReadOnlyList<AppInfo>>.Run(() => Handlers(scheme));
		}

		/// <summary>
		/// Launches only when a handler of the scheme exists and, if the options name a target
		/// package family, that handler belongs to it.
		/// </summary>
		public static IAsyncOperation<bool> LaunchUriAsync(Uri uri, LauncherOptions options)
		{
			return AsyncOperation<bool>.Run(() =>
			{
				var target = options?.TargetApplicationPackageFamilyName;
				if (!Handlers(uri.Scheme).Any(h => string.IsNullOrEmpty(target) || h.PackageFamilyName == target))
					return false;
				Console.WriteLine("launcher: " + uri.AbsoluteUri);
				return true;
			});
		}

		public static IAsyncOperation<LaunchQuerySupportStatus> QueryUriSupportAsync(Uri uri, LaunchQuerySupportType launchQuerySupportType)
		{
			return AsyncOperation<LaunchQuerySupportStatus>.Run(() => Handlers(uri.Scheme).Count > 0 ? LaunchQuerySupportStatus.Available : LaunchQuerySupportStatus.AppNotInstalled);
		}
	}
}
