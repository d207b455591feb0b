// Stand-in for the vCard reading and writing of the Windows contact store (Windows.ApplicationModel.Contacts): vCard 2.1/3.0 text to contacts and back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Windows.ApplicationModel.Contacts
{
	internal static class VCard
	{
		// TYPE values written for each phone kind; reading goes the other way (see PhoneKind).
		private static readonly Dictionary<ContactPhoneKind, string> PhoneTypes = new Dictionary<ContactPhoneKind, string>
		{
			{ ContactPhoneKind.Home, "HOME,VOICE" }, { ContactPhoneKind.Mobile, "CELL" }, { ContactPhoneKind.Work, "WORK,VOICE" },
			{ ContactPhoneKind.Other, "VOICE" }, { ContactPhoneKind.Pager, "PAGER" }, { ContactPhoneKind.BusinessFax, "WORK,FAX" },
			{ ContactPhoneKind.HomeFax, "HOME,FAX" }, { ContactPhoneKind.Company, "X-COMPANY" }, { ContactPhoneKind.Assistant, "X-ASSISTANT" },
			{ ContactPhoneKind.Radio, "X-RADIO" },
		};

		/// <summary>
		/// Every BEGIN:VCARD..END:VCARD block of a file is one contact of the list named listId.
		/// Its Id is its UID, else "listId.n" for the n-th card of the file.
		/// </summary>
		internal static IEnumerable<Contact> Read(string listId, string text)
		{
			// Unfolding: a line starting with a space or tab continues the previous line.
			var lines = Regex.Split(text, "\r?\n").Aggregate(new List<string>(), (l, line) =>
			{
				if (l.Count > 0 && line.Length > 0 && (line[0] == ' ' || line[0] == '\t')) l[l.Count - 1] += line.Substring(1);
				else l.Add(line);
				return l;
			});
			Contact c = null;
			int n = 0;
			foreach (var line in lines)
			{
				int colon = line.IndexOf(':');
				if (colon < 0) continue;
				var head = line.Substring(0, colon).ToUpperInvariant().Split(';');
				var name = head[0].Substring(head[0].IndexOf('.') + 1);
				// TYPE=A,B (3.0) and bare parameters (2.1) both count as types.
				var types = new HashSet<string>(head.Skip(1).Select(p => p.StartsWith("TYPE=") ? p.Substring(5) : p).SelectMany(p => p.Split(',')));
				// vCard 2.1 values marked ENCODING=QUOTED-PRINTABLE or with a CHARSET are taken as
				// plain text here. They are not decoded, and their soft line breaks are not
				// joined.
				var value = line.Substring(colon + 1);
				var parts = Split(value);
				if (name == "BEGIN" && value.Trim().ToUpperInvariant() == "VCARD")
					c = new Contact { ContactListId = listId, Id = listId + "." + ++n };
				else if (c == null)
					continue;
				else if (name == "END")
				{
					yield return c;
					c = null;
				}
				else if (name == "UID") c.Id = parts[0];
				else if (name == "FN") c.DisplayNameOverride = parts[0];
				else if (name == "N")
				{
					c.LastName = parts[0];
					c.FirstName = parts.ElementAtOrDefault(1);
				}
				else if (name == "TEL") c.Phones.Add(new ContactPhone { Number = parts[0], Kind = PhoneKind(types) });
				else if (name == "EMAIL") c.Emails.Add(new ContactEmail { Address = parts[0], Kind = types.Contains("WORK") ? ContactEmailKind.Work : types.Contains("HOME") ? ContactEmailKind.Personal : ContactEmailKind.Other });
				else if (name == "ADR")
					c.Addresses.Add(new ContactAddress
					{
						StreetAddress = parts.ElementAtOrDefault(2), Locality = parts.ElementAtOrDefault(3), Region = parts.ElementAtOrDefault(4),
						PostalCode = parts.ElementAtOrDefault(5), Country = parts.ElementAtOrDefault(6),
						Kind = types.Contains("WORK") ? ContactAddressKind.Work : types.Contains("HOME") ? ContactAddressKind.Home : ContactAddressKind.Other,
					});
				else if (name == "ORG")
				{
					Job(c).CompanyName = parts[0];
					Job(c).Department = parts.ElementAtOrDefault(1);
				}
				else if (name == "TITLE") Job(c).Title = parts[0];
				else if (name == "NOTE") c.Notes = parts[0];
				else if (name == "URL" && Uri.IsWellFormedUriString(parts[0], UriKind.Absolute)) c.Websites.Add(new ContactWebsite { Uri = new Uri(parts[0]) });
			}
		}

		private static ContactJobInfo Job(Contact c)
		{
			if (c.JobInfo.Count == 0)
				c.JobInfo.Add(new ContactJobInfo());
			return c.JobInfo[0];
		}

		private static ContactPhoneKind PhoneKind(HashSet<string> types)
		{
			if (types.Contains("FAX")) return types.Contains("HOME") ? ContactPhoneKind.HomeFax : ContactPhoneKind.BusinessFax;
			if (types.Contains("CELL")) return ContactPhoneKind.Mobile;
			if (types.Contains("PAGER")) return ContactPhoneKind.Pager;
			if (types.Contains("X-COMPANY")) return ContactPhoneKind.Company;
			if (types.Contains("X-ASSISTANT")) return ContactPhoneKind.Assistant;
			if (types.Contains("X-RADIO")) return ContactPhoneKind.Radio;
			if (types.Contains("WORK")) return ContactPhoneKind.Work;
			return types.Contains("HOME") ? ContactPhoneKind.Home : ContactPhoneKind.Other;
		}

		/// <summary>
		/// Splits a value at unescaped ';' and undoes the escapes \n \, \; \\ in each part.
		/// </summary>
		private static string[] Split(string value)
		{
			var parts = new List<string>();
			var sb = new StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '\\' && i + 1 < value.Length)
					sb.Append(char.ToLowerInvariant(value[++i]) == 'n' ? '\n' : value[i]);
				else if (value[i] == ';')
				{
					parts.Add(sb.ToString());
					sb.Clear();
				}
				else
					sb.Append(value[i]);
			}
			parts.Add(sb.ToString());
			return parts.ToArray();
		}

		private static string Escape(string s)
		{
			return (s ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");
		}

		internal static string Write(Contact c)
		{
			var sb = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
			sb.Append("N:" + Escape(c.LastName) + ";" + Escape(c.FirstName) + ";;;\r\n");
			sb.Append("FN:" + Escape(c.DisplayName) + "\r\n");
			foreach (var p in c.Phones)
				sb.Append("TEL;TYPE=" + PhoneTypes[p.Kind] + ":" + Escape(p.Number) + "\r\n");
			foreach (var e in c.Emails)
				sb.Append("EMAIL;TYPE=INTERNET" + (e.Kind == ContactEmailKind.Work ? ",WORK" : e.Kind == ContactEmailKind.Personal ? ",HOME" : "") + ":" + Escape(e.Address) + "\r\n");
			foreach (var a in c.Addresses)
				sb.Append("ADR" + (a.Kind == ContactAddressKind.Work ? ";TYPE=WORK" : a.Kind == ContactAddressKind.Home ? ";TYPE=HOME" : "") + ":;;" + string.Join(";", new[] { a.StreetAddress, a.Locality, a.Region, a.PostalCode, a.Country }.Select(Escape)) + "\r\n");
			foreach (var j in c.JobInfo)
			{
				sb.Append("ORG:" + Escape(j.CompanyName) + ";" + Escape(j.Department) + "\r\n");
				if (!string.IsNullOrEmpty(j.Title))
					sb.Append("TITLE:" + Escape(j.Title) + "\r\n");
			}
			foreach (var w in c.Websites)
				sb.Append("URL:" + w.Uri.AbsoluteUri + "\r\n");
			if (!string.IsNullOrEmpty(c.Notes))
				sb.Append("NOTE:" + Escape(c.Notes) + "\r\n");
			return sb.Append("END:VCARD\r\n").ToString();
		}
	}
}
