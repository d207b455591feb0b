// Stand-in for the host client's EOConnector type library (account settings dialog): interfaces and enums as its interop assembly declares them, nothing that runs.
namespace EOConnector
{
	using System;

	[Flags]
	public enum ENUM_TESTACCOUNTFLAGS
	{
		eNone = 0,
		eOffice365 = 1,
		eForceEnterPassword = 2,
	}

	public interface IEWSAccountController
	{
		void TestAccount(string bstrEmail, int hwnd, ENUM_TESTACCOUNTFLAGS flags, string[] bstrArrayOemStrings, ref string pbstrUrl, ref string pbstrID);
		void GetAccounts(out string[] bstrArrayIDs, out string[] bstrArrayAccounts, out string[] bstrArrayUrls, out int[] lArrayAccountFlags, int lUseInterop);
		void SaveAccounts(string[] bstrArrayIDs, int[] lArrayAccountFlags);
		int IsOutlookInteropAllowed();
	}

	public interface IEOSearchNode
	{
	}
}
