/*
 * Host-side COM objects that the host hands to add-ins: search criteria, containers the add-ins
 * fill, a notification sink that prints, and a contact whose binary fields come back as streams.
 * FindOptions decides the kind of search from which fields are non-blank, counting LastName,
 * PhoneNo and the detail fields, custom fields from SetFieldValue among them. Contacts and
 * Appointments receive the add-in's objects through Add(object) and cast them into the typed list.
 * ComStream is a read-only IStream over bytes held in memory, used for pictures and mail
 * attachments.
 */
namespace Jallavik.Host
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Runtime.InteropServices.ComTypes;
	using System.Text.RegularExpressions;
	using ECtiClientDatabaseLib;
	using ECtiClientLib;
	using Jallavik.Client.DatabaseAddinCommons;

	/// <summary>
	/// The host's search criteria with the host's rules: one search box (LastName) is a multifield
	/// search, a lone phone number a phone search, anything else a detail search.
	/// </summary>
	public class FindOptions : IFindOptions4
	{
		/// <summary>
		/// Custom key/value fields; their values count as detail fields in the search-type checks,
		/// IsEmpty and the find hash.
		/// </summary>
		private readonly Dictionary<string, string> _fields = new Dictionary<string, string>();

		public string Company { get; set; }
		public string CustomerID { get; set; }
		public object CustomFields { get; set; }
		public string DatabaseName { get; set; }
		public string Department { get; set; }
		public int DisplayNameFormat { get; set; }
		public string EMail { get; set; }
		public string FirstName { get; set; }
		public int Flags { get; set; }
		public string LastName { get; set; }
		/// <summary>
		/// Program.Find overwrites this with the host's limit before every search.
		/// </summary>
		public int MaxNumEntries { get; set; } = 100;
		public string PhoneNo { get; set; }
		public string StreetAddress { get; set; }
		public string UserName { get; set; }
		public string ZIPCodeOrCity { get; set; }

		/// <summary>
		/// Built anew on each access, so it always reflects the current property and custom-field
		/// values.
		/// </summary>
		private IEnumerable<string> DetailFields => new[] { FirstName, Company, Department, EMail, StreetAddress, ZIPCodeOrCity, CustomerID, UserName }.Concat(_fields.Values);

		public void Clear()
		{
			// Resets the string criteria and custom fields; DisplayNameFormat, Flags,
			// MaxNumEntries and CustomFields keep their values.
			Company = CustomerID = DatabaseName = Department = EMail = FirstName = LastName = PhoneNo = StreetAddress = UserName = ZIPCodeOrCity = null;
			_fields.Clear();
		}

		public void GetAreaCodeAndCity(out string pbstrAreaCode, out string pbstrCity)
		{
			// Leading digits form the area code and the trimmed rest the city; "  80331 Munich "
			// gives "80331" and "Munich", text without leading digits gives "" and the whole text,
			// and null is read as "".
			var m = Regex.Match(ZIPCodeOrCity ?? "", @"^\s*(\d+)?\s*(.*?)\s*$");
			pbstrAreaCode = m.Groups[1].Value;
			pbstrCity = m.Groups[2].Value;
		}

		public string GetFieldValue(string bstrKey) => _fields.TryGetValue(bstrKey, out var v) ? v : "";

		/// <summary>
		/// Joins last name, phone and every detail field with "|" (null joins as empty) and formats
		/// the string's hash as eight hex digits, so equal criteria give equal hashes within one
		/// run.
		/// </summary>
		public string GetFindHash() => string.Join("|", new[] { LastName, PhoneNo }.Concat(DetailFields)).GetHashCode().ToString("X8");

		public void GetStreetNameAndHouseNumber(out string pbstrStreetName, out string pbstrHouseNumber)
		{
			// The house number is trailing digits with an optional letter; "Main Street 12b" gives
			// "Main Street" and "12b", and text without a trailing number is all street name.
			var m = Regex.Match(StreetAddress ?? "", @"^\s*(.*?)\s*(\d+\s*[a-zA-Z]?)?\s*$");
			pbstrStreetName = m.Groups[1].Value;
			pbstrHouseNumber = m.Groups[2].Value;
		}

		/// <summary>
		/// No database names means every database; otherwise the ';'-separated list must name it,
		/// whole when lExactMatch is set, else as a part of a listed name.
		/// </summary>
		public int IsDatabaseIncluded(string bstrDatabaseName, int lExactMatch)
		{
			// Null or empty DatabaseName includes every database.
			if (string.IsNullOrEmpty(DatabaseName))
				return 1;
			// Each listed name is trimmed and compared ignoring case; without exact match either
			// name containing the other is enough, so "Win" matches "Windows" and "Windows
			// Contacts" matches "Windows".
			return DatabaseName.Split(';').Any(n => lExactMatch != 0 ? string.Equals(n.Trim(), bstrDatabaseName, StringComparison.OrdinalIgnoreCase)
				: n.Trim().IndexOf(bstrDatabaseName, StringComparison.OrdinalIgnoreCase) >= 0 || bstrDatabaseName.IndexOf(n.Trim(), StringComparison.OrdinalIgnoreCase) >= 0) ? 1 : 0;
		}

		/// <summary>
		/// Returns 1 only when last name, phone and every detail field are null or whitespace.
		/// </summary>
		public int IsEmpty() => string.IsNullOrWhiteSpace(LastName) && string.IsNullOrWhiteSpace(PhoneNo) && DetailFields.All(string.IsNullOrWhiteSpace) ? 1 : 0;

		/// <summary>
		/// LastName is not checked, so blank criteria also count as a multifield search.
		/// </summary>
		public int IsLastNameMultifiedSearch() => string.IsNullOrWhiteSpace(PhoneNo) && DetailFields.All(string.IsNullOrWhiteSpace) ? 1 : 0;

		/// <summary>
		/// Returns 1 when the phone is the only non-blank criterion.
		/// </summary>
		public int IsPhoneNumberSearch() => !string.IsNullOrWhiteSpace(PhoneNo) && string.IsNullOrWhiteSpace(LastName) && DetailFields.All(string.IsNullOrWhiteSpace) ? 1 : 0;

		/// <summary>
		/// Setting a key again replaces its earlier value.
		/// </summary>
		public void SetFieldValue(string bstrKey, string bstrValue) => _fields[bstrKey] = bstrValue;
	}

	/// <summary>The host's contact container that a search fills.</summary>
	public class Contacts : List<IECOMContact4>, IECOMContacts4
	{
		/// <summary>
		/// Add-ins pass contacts as object; anything that is not an IECOMContact4 throws
		/// InvalidCastException here.
		/// </summary>
		public void Add(object pContact) => base.Add((IECOMContact4)pContact);
	}

	/// <summary>The host's appointment container handed to AttachAppointmentNotify.</summary>
	public class Appointments : List<IECOMAppointment>, IECOMAppointments
	{
		public void Add(object pAppointment) => base.Add((IECOMAppointment)pAppointment);
	}

	/// <summary>Prints every appointment list the add-in reports.</summary>
	public class AppointmentNotify : ICOMDatabaseAppointmentNotify
	{
		/// <summary>
		/// Counts reload callbacks so the caller can read them after detaching.
		/// </summary>
		public int Reloads;

		public void OnAppointmentsReload(object pAppointments)
		{
			Reloads++;
			var list = ((IEnumerable<IECOMAppointment>)pAppointments).ToList();
			Console.WriteLine("appointments: {0}", list.Count);
			foreach (var a in list)
				Console.WriteLine("appointment: {0:u} - {1:u} {2}; {3}; {4}", a.Start, a.End, a.Subject, a.Location, a.OwnerName);
		}
	}

	public class ItemEvents : ICOMDatabaseItemEvents
	{
	}

	/// <summary>
	/// The host's contact object: like the add-ins' COMContact, but a picture comes back as a COM
	/// stream, as the host hands it over.
	/// </summary>
	public class HostContact : COMContact, IECOMContact4
	{
		/// <summary>
		/// As an explicit interface member, only calls through IECOMContact4 get the stream; a null
		/// field value becomes an empty stream because ComStream reads null as no bytes.
		/// </summary>
		object IECOMContact4.GetBinaryFieldValue(string bstrKey) => new ComStream((byte[])GetBinaryFieldValue(bstrKey));
	}

	public class ComStream : IStream
	{
		private readonly MemoryStream _data;

		public ComStream(byte[] data)
		{
			// Null data gives an empty stream, so a Read returns zero bytes.
			_data = new MemoryStream(data ?? new byte[0]);
		}

		public void Read(byte[] pv, int cb, IntPtr pcbRead)
		{
			// Reads up to cb bytes from the current position, fewer at the end; the count is
			// written only when the caller passed a pointer for it.
			var n = _data.Read(pv, 0, cb);
			if (pcbRead != IntPtr.Zero)
				Marshal.WriteInt32(pcbRead, n);
		}

		public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
		{
			// Only the size and type are filled; the other STATSTG fields keep their defaults.
			pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = _data.Length, type = 2 };
		}

		public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
		{
			// The COM seek origin is cast straight to SeekOrigin, whose values 0, 1 and 2 match
			// the COM origins begin, current and end.
			var pos = _data.Seek(dlibMove, (SeekOrigin)dwOrigin);
			if (plibNewPosition != IntPtr.Zero)
				Marshal.WriteInt64(plibNewPosition, pos);
		}

		/// <summary>
		/// Writing, resizing, copying, locking and cloning throw NotSupportedException, while
		/// Commit and Revert do nothing, keeping the stream read-only.
		/// </summary>
		public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new NotSupportedException();
		public void SetSize(long libNewSize) => throw new NotSupportedException();
		public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new NotSupportedException();
		public void Commit(int grfCommitFlags) { }
		public void Revert() { }
		public void LockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
		public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new NotSupportedException();
		public void Clone(out IStream ppstm) => throw new NotSupportedException();
	}
}
