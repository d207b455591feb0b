/*
 * Exercises the add-in contact cache with three fixed contacts: multifield, detail and phone
 * searches that fill a Contacts container, the search-kind checks of FindOptions, and writing the
 * cache to a file and loading it back. Each test builds its own cache. The file tests write by
 * calling Close, then read the file back through a new instance whose Load must succeed before its
 * contents are checked.
 */
namespace Jallavik.Tests
{
	using System.IO;
	using System.Linq;
	using System.Text.RegularExpressions;
	using Jallavik.Client.DatabaseAddinCommons;
	using Jallavik.Host;
	using Xunit;

	public class CommonsTests
	{
		private static AddinContactsCache Cache(string file = null)
		{
			var cache = new AddinContactsCache(file, null);
			// Anna is the only contact with a business address, and her business phone is the
			// number the phone theory matches against; her mail is in EMail2, yet the detail
			// search's EMail term still finds it.
			cache.Add(new COMContact { FirstName = "Anna", LastName = "Berg", DisplayName = "Anna Berg", Company = "Nordlicht GmbH", Department = "Einkauf", EMail2 = "anna@nordlicht.example", BusinessAddressStreet = "Hafenstraße 12", BusinessAddressPostalCode = "20457", BusinessAddressCity = "Hamburg", PhoneBusiness = "+49 (40) 1234-567" });
			cache.Add(new COMContact { FirstName = "Bernd", LastName = "Müller", DisplayName = "Bernd Müller", Company = "Südwind AG", PhoneMobile = "0170 9876543", PrivateAddressStreet = "Hafenweg 3", PrivateAddressCity = "Kiel" });
			// Carla shares Anna's company, and her last name starts with Berg, so prefix searches
			// return two contacts.
			cache.Add(new COMContact { FirstName = "Carla", LastName = "Bergmann", DisplayName = "Carla Bergmann", Company = "Nordlicht GmbH" });
			return cache;
		}

		private static string[] Names(Contacts found) => found.Select(c => c.LastName).ToArray();

		[Fact]
		public void MultifieldSearchMatchesEveryTermAgainstNameAndCompanyFieldsWithWildcards()
		{
			var cache = Cache();
			var found = new Contacts();
			cache.DoMultifieldSearch(new FindOptions { LastName = "berg*" }, found);
			Assert.Equal(new[] { "Berg", "Bergmann" }, Names(found));

			found = new Contacts();
			// Space-separated terms must each match: 'Nordlicht*' fits both company entries, and
			// 'Carla' fits only Bergmann.
			cache.DoMultifieldSearch(new FindOptions { LastName = "Nordlicht* Carla" }, found);
			Assert.Equal(new[] { "Bergmann" }, Names(found));

			found = new Contacts();
			// Hamburg is only in a business city, which this search does not consult, so the
			// second term fails.
			cache.DoMultifieldSearch(new FindOptions { LastName = "Berg Hamburg" }, found);
			Assert.Empty(found);
		}

		[Fact]
		public void SearchesStopAtMaxNumEntriesCountingWhatTheContainerHeld()
		{
			var cache = Cache();
			var found = new Contacts();
			cache.DoMultifieldSearch(new FindOptions { LastName = "*", MaxNumEntries = 2 }, found);
			Assert.Equal(2, found.Count);
			// found already holds two contacts, so no Nordlicht match is added.
			cache.DoDetailSearch(new FindOptions { Company = "Nordlicht GmbH", MaxNumEntries = 2 }, found);
			Assert.Equal(2, found.Count);
		}

		[Fact]
		public void DetailSearchNeedsEveryGivenFieldIncludingStreetNumberAndZipOrCity()
		{
			var cache = Cache();
			var found = new Contacts();
			// '20457 Hamburg' must fit both postal code and city, and the street term includes the
			// house number.
			cache.DoDetailSearch(new FindOptions { Company = "nordlicht*", EMail = "anna@*", StreetAddress = "Hafenstraße 12", ZIPCodeOrCity = "20457 Hamburg" }, found);
			Assert.Equal(new[] { "Berg" }, Names(found));

			found = new Contacts();
			// Bernd has only a private address, which the detail search consults as well.
			cache.DoDetailSearch(new FindOptions { StreetAddress = "Hafen* 3", ZIPCodeOrCity = "Kiel" }, found);
			Assert.Equal(new[] { "Müller" }, Names(found));

			found = new Contacts();
			cache.DoDetailSearch(new FindOptions { Company = "Nordlicht GmbH", Department = "Vertrieb" }, found);
			Assert.Empty(found);
		}

		/// <summary>
		/// The tests expect '+49 (40) 1234-567', '0049401234567' and the national '040 1234567' to
		/// match one another, while an extra digit, or a number without the area code, matches
		/// nothing.
		/// </summary>
		[Theory]
		[InlineData("+49 40 1234567", "Berg")]
		[InlineData("0049401234567", "Berg")]
		[InlineData("040 1234567", "Berg")]
		[InlineData("+49 170 9876543", "Müller")]
		[InlineData("0401234567 8", null)]
		[InlineData("1234567", null)]
		public void PhoneSearchComparesNormalisedNumbersNationalAgainstInternational(string number, string expected)
		{
			var found = new Contacts();
			Cache().DoPhoneSearch(new FindOptions { PhoneNo = number }, found);
			Assert.Equal(expected == null ? new string[0] : new[] { expected }, Names(found));
		}

		[Fact]
		public void HostFindOptionsTellTheSearchKindAsTheNodesReadIt()
		{
			var empty = new FindOptions();
			// These checks return 1 or 0; an empty FindOptions and a lone '*' both count as
			// multifield searches.
			Assert.Equal(1, empty.IsEmpty());
			Assert.Equal(1, empty.IsLastNameMultifiedSearch());
			var star = new FindOptions { LastName = "*" };
			Assert.Equal(0, star.IsEmpty());
			Assert.Equal(1, star.IsLastNameMultifiedSearch());
			var phone = new FindOptions { PhoneNo = "040 1234567" };
			Assert.Equal(1, phone.IsPhoneNumberSearch());
			Assert.Equal(0, phone.IsLastNameMultifiedSearch());
			var detail = new FindOptions { LastName = "Berg", FirstName = "Anna" };
			Assert.Equal(0, detail.IsLastNameMultifiedSearch());
			Assert.Equal(0, detail.IsPhoneNumberSearch());
			Assert.Equal(1, new FindOptions { DatabaseName = "Google;Exchange Web Services" }.IsDatabaseIncluded("Google", 1));
			Assert.Equal(0, new FindOptions { DatabaseName = "Exchange Web Services" }.IsDatabaseIncluded("Google", 0));
		}

		[Fact]
		public void CacheFileRoundTripsAndAnotherVersionIsRejected()
		{
			var file = Path.GetTempFileName();
			var cache = Cache(file);
			cache.SetAdditionalData("syncState", "abc");
			cache.Close();

			var loaded = new AddinContactsCache(file, null);
			Assert.True(loaded.Load());
			Assert.Equal(new[] { "Berg", "Müller", "Bergmann" }, loaded.Select(c => c.LastName));
			Assert.Equal("abc", loaded.GetAdditionalData<string>("syncState"));
			loaded.Close();

			// Once the version text 1.2 is changed to 1.1, Load returns false and leaves the cache
			// empty.
			File.WriteAllText(file, File.ReadAllText(file).Replace(">1.2<", ">1.1<"));
			var old = new AddinContactsCache(file, null);
			Assert.False(old.Load());
			Assert.Empty(old);
			File.Delete(file);
		}

		[Fact]
		public void ClearAfterLoadingAFileWithoutAdditionalDataEmptiesAndSavesTheCache()
		{
			var file = Path.GetTempFileName();
			Cache(file).Close();
			// Removing the self-closing AdditionalData element checks that such a file still
			// loads, and that Clear followed by Close saves an empty cache.
			File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "<AdditionalData[^>]*/>", ""));

			var loaded = new AddinContactsCache(file, null);
			Assert.True(loaded.Load());
			loaded.Clear();
			loaded.Close();
			Assert.Empty(loaded);

			var reloaded = new AddinContactsCache(file, null);
			Assert.True(reloaded.Load());
			Assert.Empty(reloaded);
			reloaded.Close();
			File.Delete(file);
		}
	}
}
