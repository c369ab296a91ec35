using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BradaTro.Ada.Security;
using BradaTro.Ada.Services;
using BradaTro.CS;
using Xunit;

namespace BradaTro.Tests.Ada
{
	public class AdaTests : IClassFixture<AdaFixture>
	{
		private AdaFixture f;

		public AdaTests(AdaFixture fixture)
		{
			f = fixture;
		}

		private static string[] Guids(AdaIdentity[] ids)
		{
			return ids.Select(i => i.Guid).OrderBy(g => g).ToArray();
		}

		private static string[] Sorted(params string[] s)
		{
			return s.OrderBy(x => x).ToArray();
		}

		// Job 1: a web user signs in over remoting; the server builds the principal from the directory.
		[Fact]
		public void KnownUserSignsInWithTokenRolesAndSubordinates()
		{
			AdaPrincipal alice = f.Web.As(@"LAB\alice", () => new AdaAuthentication().Authenticate());
			AdaIdentity id = (AdaIdentity)alice.Identity;
			Assert.Equal(@"LAB\alice", id.Name);
			Assert.Equal("Alice Archer", id.DisplayName);
			Assert.Equal(AdaFixture.Alice, id.Guid);
			Assert.Equal("Alice.Archer@lab.local", id.PrimaryEmail);
			Assert.Equal(f.Web.Run(g => new AdaAuthentication().HashString(g), AdaFixture.Alice), id.Token);
			Assert.True(alice.IsInRole("User"));
			Assert.True(alice.IsInRole("FullAccess"));
			// Administrator comes only from a Windows account in BUILTIN\Administrators
			Assert.False(alice.IsInRole("Administrator") || alice.IsInRole("System") || alice.IsInRole("Guest"));
			// Sales and Staff (which nests Sales): each member once, herself and users without mail left out
			Assert.Equal(Sorted(AdaFixture.Bob, AdaFixture.Carol, AdaFixture.Admin), Guids(alice.GetSubordinates()));
			Assert.Equal(f.Web.Run(g => new AdaAuthentication().HashString(g), AdaFixture.Bob),
				alice.GetSubordinates().Single(s => s.Guid == AdaFixture.Bob).Token);

			AdaPrincipal bob = f.Web.As(@"lab\BOB", () => new AdaAuthentication().Authenticate());
			Assert.Equal(AdaFixture.Bob, ((AdaIdentity)bob.Identity).Guid);
			Assert.True(bob.IsInRole("User"));
			Assert.False(bob.IsInRole("FullAccess"));
			Assert.Empty(bob.GetSubordinates());
		}

		[Fact]
		public void UnknownUserIsGuest()
		{
			AdaPrincipal guest = f.Web.As(@"LAB\mallory", () => new AdaAuthentication().Authenticate());
			Assert.Equal(@"ADA\Guest", guest.Identity.Name);
			Assert.True(guest.IsInRole("Guest"));
			Assert.False(guest.IsInRole("User"));
		}

		// Job 4: a plug-in in the Attendant's process calls with the server's key and runs as System;
		// the same call from a client without internal calls is an ordinary (here unknown) user.
		[Fact]
		public void PluginMakesInternalCallsAsSystem()
		{
			AdaPrincipal plugin = f.Plugin.As<AdaPrincipal>(null, () => new AdaAuthentication().Authenticate());
			Assert.Equal(@"ADA\System", plugin.Identity.Name);
			Assert.True(plugin.IsInRole("System"));
			Assert.Equal(@"ADA\System", f.Plugin.As(@"LAB\alice", () => new AdaAuthentication().Authenticate()).Identity.Name);

			Assert.True(f.Web.As<AdaPrincipal>(null, () => new AdaAuthentication().Authenticate()).IsInRole("Guest"));
			Assert.True(f.Web.As(@"LAB\archiver", () => new AdaAuthentication().Authenticate()).IsInRole("System"));
		}

		// Job 3: tokens are MAC-3DES of the UTF-16 string under the security key, packed little-endian.
		[Fact]
		public void HashStringAndFullAccessTokenAreStableForTheKey()
		{
			MACTripleDES mac = new MACTripleDES(new CSSecurity().SecurityKey);
			long expected = BitConverter.ToInt64(mac.ComputeHash(Encoding.Unicode.GetBytes(AdaFixture.Carol)), 0);
			long fullAccess = BitConverter.ToInt64(mac.ComputeHash(Encoding.Unicode.GetBytes("FULLACCESS")), 0);

			Assert.Equal(expected, (long)f.Plugin.Run(g => new AdaAuthentication().HashString(g), AdaFixture.Carol));
			Assert.Equal(expected, (long)f.Web.Run(g => new AdaAuthentication().HashString(g), AdaFixture.Carol));
			Assert.Equal(fullAccess, (long)f.Plugin.Run(() => new AdaAuthentication().FullAccessToken));
			Assert.NotEqual(expected, (long)f.Plugin.Run(g => new AdaAuthentication().HashString(g), AdaFixture.Bob));
		}

		// Job 2: the directory questions of the web pages.
		[Fact]
		public void InformationListsAccountsGroupsAndUsersById()
		{
			Assert.Equal(Sorted(AdaFixture.Alice, AdaFixture.Bob, AdaFixture.Carol, AdaFixture.Admin),
				Guids(f.Web.Run(() => new AdaInformation().GetAccounts())));
			AdaGroup[] groups = f.Web.Run(() => new AdaInformation().GetGroups());
			Assert.Equal(Sorted(AdaFixture.Auditors, AdaFixture.Sales, AdaFixture.Staff), groups.Select(g => g.Guid).OrderBy(g => g).ToArray());
			Assert.Equal(@"LAB\Sales", groups.Single(g => g.Guid == AdaFixture.Sales).Name);

			for(int i = 0; i < 2; i++)	// the second time from the cache
			{
				AdaIdentity carol = f.Web.Run(g => new AdaInformation().GetUserByID(g), AdaFixture.Carol);
				Assert.Equal(@"LAB\carol", carol.Name);
				Assert.Equal("Carol Clark", carol.DisplayName);
				Assert.Equal("Carol@lab.local", carol.PrimaryEmail);
			}
			Assert.ThrowsAny<Exception>(() => f.Web.Run(g => new AdaInformation().GetUserByID(g), "0000"));
			Assert.Equal(Sorted(AdaFixture.Bob, AdaFixture.Alice),
				Guids(f.Web.Run(g => new AdaInformation().GetUsersByIDs(g), new string[]{AdaFixture.Bob, "0000", AdaFixture.Alice})));
		}

		// Job 2: the e-mail questions of the Enveloper and the web's e-mail list.
		[Fact]
		public void InformationResolvesEmails()
		{
			for(int i = 0; i < 2; i++)	// the second time from the cache
			{
				ArrayList[] slots = f.Plugin.Run(e => new AdaInformation().GetUsersByEmails(e),
					new string[]{"C.Clark@lab.local", "nobody@lab.local", "sales@lab.local", "alice@LAB.local"});
				Assert.Equal(4, slots.Length);
				Assert.Equal(new string[]{AdaFixture.Carol}, Guids((AdaIdentity[])slots[0].ToArray(typeof(AdaIdentity))));
				Assert.Null(slots[1]);
				Assert.Equal(Sorted(AdaFixture.Alice, AdaFixture.Bob, AdaFixture.Carol), Guids((AdaIdentity[])slots[2].ToArray(typeof(AdaIdentity))));
				Assert.Equal(new string[]{AdaFixture.Alice}, Guids((AdaIdentity[])slots[3].ToArray(typeof(AdaIdentity))));
				Assert.Equal(new string[]{AdaFixture.Bob}, Guids(f.Plugin.Run(e => new AdaInformation().GetUsersByEmail(e), "bob@lab.local")));
			}

			AdaIdentity carol = f.Web.Run(g => new AdaInformation().GetUserByID(g), AdaFixture.Carol);
			string[] emails = f.Web.Run(c => new AdaInformation().GetEmailsByUser(c), carol);
			Assert.Equal(Sorted("carol@lab.local", "c.clark@lab.local"), emails.Select(e => e.ToLower()).OrderBy(e => e).ToArray());
		}
	}
}
