// Stand-in for Google's GData extension elements (Google.GData.Extensions): the contact parts read and written by the converters.
namespace Google.GData.Extensions
{
	using System.Collections.ObjectModel;
	using Newtonsoft.Json;

	public class ExtensionCollection<T> : Collection<T>
	{
	}

	public class Name
	{
		public string GivenName { get; set; }
		public string FamilyName { get; set; }
		public string FullName { get; set; }
	}

	public class EMail
	{
		[JsonConstructor]
		internal EMail() { }

		public EMail(string emailAddress, string relationship)
		{
			Address = emailAddress;
			Rel = relationship;
		}

		public string Address { get; set; }
		public string Rel { get; set; }
		public bool Primary { get; set; }
	}

	public class IMAddress : EMail
	{
		[JsonConstructor]
		internal IMAddress() { }

		public IMAddress(string address) : base(address, null) { }
	}

	public class Organization
	{
		public bool Primary { get; set; }
		public string Rel { get; set; }
		public string Department { get; set; }
		public string Name { get; set; }
		public string Title { get; set; }
	}

	public class PhoneNumber
	{
		public string Rel { get; set; }
		public string Value { get; set; }
		public bool Primary { get; set; }
	}

	public class StructuredPostalAddress
	{
		public string Rel { get; set; }
		public string City { get; set; }
		public string Country { get; set; }
		public string Postcode { get; set; }
		public string Region { get; set; }
		public string Street { get; set; }
	}
}
