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

		// Clients as the callers write them: the new proxy is kept in a local before the call
		// (Mono 6.8 runs a call chained onto "new X()" on the proxy object itself).
		private static AdaPrincipal Authenticate() { AdaAuthentication a = new AdaAuthentication(); return a.Authenticate(); }
		// A plug-in marks its proxy for internal calls, as LogScheduler and the other plug-ins do.
		private static AdaPrincipal AuthenticateInternal()
		{
			AdaAuthentication a = new AdaAuthentication();
			IXROREL.Remoting.ChannelSinkProperties.Get(a)["internal_calls"] = true;
			return a.Authenticate();
		}
		private static AdaToken HashString(string s) { AdaAuthentication a = new AdaAuthentication(); return a.HashString(s); }
		private static AdaToken FullAccessToken() { AdaAuthentication a = new AdaAuthentication(); return a.FullAccessToken; }
		private static AdaIdentity[] GetAccounts() { AdaInformation i = new AdaInformation(); return i.GetAccounts(); }
		private static AdaGroup[] GetGroups() { AdaInformation i = new AdaInformation(); return i.GetGroups(); }
		private static AdaIdentity GetUserByID(string id) { AdaInformation i = new AdaInformation(); return i.GetUserByID(id); }
		private static AdaIdentity[] GetUsersByIDs(string[] ids) { AdaInformation i = new AdaInformation(); return i.GetUsersByIDs(ids); }
		private static ArrayList[] GetUsersByEmails(string[] e) { AdaInformation i = new AdaInformation(); return i.GetUsersByEmails(e); }
		private static AdaIdentity[] GetUsersByEmail(string e) { AdaInformation i = new AdaInformation(); return i.GetUsersByEmail(e); }
		private static string[] GetEmailsByUser(AdaIdentity u) { AdaInformation i = new AdaInformation(); return i.GetEmailsByUser(u); }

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
			AdaPrincipal alice = f.Web.As(@"LAB\alice", Authenticate);
			AdaIdentity id = (AdaIdentity)alice.Identity;
			Assert.Equal(@"LAB\alice", id.Name);
			Assert.Equal("Alice Archer", id.DisplayName);
			Assert.Equal(AdaFixture.Alice, id.Guid);
			Assert.Equal("Alice.Archer@lab.local", id.PrimaryEmail);
			Assert.Equal(f.Web.Run(HashString, AdaFixture.Alice), id.Token);
			Assert.True(alice.IsInRole("User"));
			Assert.True(alice.IsInRole("FullAccess"));
			Assert.False(alice.IsInRole("Administrator") || alice.IsInRole("System") || alice.IsInRole("Guest"));
			// Sales and Staff (which nests Sales): each member once, herself and users without mail left out
			Assert.Equal(Sorted(AdaFixture.Bob, AdaFixture.Carol, AdaFixture.Admin), Guids(alice.GetSubordinates()));
			Assert.Equal(f.Web.Run(HashString, AdaFixture.Bob),
				alice.GetSubordinates().Single(s => s.Guid == AdaFixture.Bob).Token);

			AdaPrincipal bob = f.Web.As(@"lab\BOB", Authenticate);
			Assert.Equal(AdaFixture.Bob, ((AdaIdentity)bob.Identity).Guid);
			Assert.True(bob.IsInRole("User"));
			Assert.False(bob.IsInRole("FullAccess"));
			Assert.Empty(bob.GetSubordinates());

			// Administrator: a Windows account in BUILTIN\Administrators (on Mono: the Unix group root)
			AdaPrincipal admin = f.Web.AsWindowsUser(@"LAB\administrator", "root", Authenticate);
			Assert.Equal(AdaFixture.Admin, ((AdaIdentity)admin.Identity).Guid);
			Assert.True(admin.IsInRole("Administrator") && admin.IsInRole("User"));
			Assert.False(f.Web.AsWindowsUser(@"LAB\alice", "nobody", Authenticate).IsInRole("Administrator"));
		}

		[Fact]
		public void UnknownUserIsGuest()
		{
			AdaPrincipal guest = f.Web.As(@"LAB\mallory", Authenticate);
			Assert.Equal(@"ADA\Guest", guest.Identity.Name);
			Assert.True(guest.IsInRole("Guest"));
			Assert.False(guest.IsInRole("User"));
		}

		// Job 4: a plug-in in the Attendant's process calls with the server's key and runs as System;
		// the same call from a client without internal calls is an ordinary (here unknown) user.
		[Fact]
		public void PluginMakesInternalCallsAsSystem()
		{
			AdaPrincipal plugin = f.Plugin.As<AdaPrincipal>(null, AuthenticateInternal);
			Assert.Equal(@"ADA\System", plugin.Identity.Name);
			Assert.True(plugin.IsInRole("System"));
			Assert.Equal(@"ADA\System", f.Plugin.As(@"LAB\alice", AuthenticateInternal).Identity.Name);

			Assert.True(f.Web.As<AdaPrincipal>(null, Authenticate).IsInRole("Guest"));
			Assert.True(f.Web.As(@"LAB\archiver", Authenticate).IsInRole("System"));
		}

		// Job 3: tokens are MAC-3DES of the UTF-16 string under the security key, packed little-endian.
		[Fact]
		public void HashStringAndFullAccessTokenAreStableForTheKey()
		{
			MACTripleDES mac = new MACTripleDES(new CSSecurity().SecurityKey);
			long expected = BitConverter.ToInt64(mac.ComputeHash(Encoding.Unicode.GetBytes(AdaFixture.Carol)), 0);
			long fullAccess = BitConverter.ToInt64(mac.ComputeHash(Encoding.Unicode.GetBytes("FULLACCESS")), 0);

			Assert.Equal(expected, (long)f.Plugin.Run(HashString, AdaFixture.Carol));
			Assert.Equal(expected, (long)f.Web.Run(HashString, AdaFixture.Carol));
			Assert.Equal(fullAccess, (long)f.Plugin.Run(FullAccessToken));
			Assert.NotEqual(expected, (long)f.Plugin.Run(HashString, AdaFixture.Bob));
		}

		// Job 2: the directory questions of the web pages.
		[Fact]
		public void InformationListsAccountsGroupsAndUsersById()
		{
			Assert.Equal(Sorted(AdaFixture.Alice, AdaFixture.Bob, AdaFixture.Carol, AdaFixture.Admin),
				Guids(f.Web.Run(GetAccounts)));
			AdaGroup[] groups = f.Web.Run(GetGroups);
			Assert.Equal(Sorted(AdaFixture.Auditors, AdaFixture.Sales, AdaFixture.Staff), groups.Select(g => g.Guid).OrderBy(g => g).ToArray());
			Assert.Equal(@"LAB\Sales", groups.Single(g => g.Guid == AdaFixture.Sales).Name);

			for(int i = 0; i < 2; i++)	// the second time from the cache
			{
				AdaIdentity carol = f.Web.Run(GetUserByID, AdaFixture.Carol);
				Assert.Equal(@"LAB\carol", carol.Name);
				Assert.Equal("Carol Clark", carol.DisplayName);
				Assert.Equal("Carol@lab.local", carol.PrimaryEmail);
			}
			Assert.ThrowsAny<Exception>(() => f.Web.Run(GetUserByID, "0000"));
			Assert.Equal(Sorted(AdaFixture.Bob, AdaFixture.Alice),
				Guids(f.Web.Run(GetUsersByIDs, new string[]{AdaFixture.Bob, "0000", AdaFixture.Alice})));
		}

		// Job 2: the e-mail questions of the Enveloper and the web's e-mail list.
		[Fact]
		public void InformationResolvesEmails()
		{
			// mail and proxies, each once whatever its case (later lookups also link the addresses they resolved)
			AdaIdentity carol = f.Web.Run(GetUserByID, AdaFixture.Carol);
			string[] emails = f.Web.Run(GetEmailsByUser, carol);
			Assert.Equal(Sorted("carol@lab.local", "c.clark@lab.local"), emails.Select(e => e.ToLower()).OrderBy(e => e).ToArray());

			for(int i = 0; i < 2; i++)	// the second time from the cache
			{
				ArrayList[] slots = f.Plugin.Run(GetUsersByEmails,
					new string[]{"C.Clark@lab.local", "nobody@lab.local", "sales@lab.local", "alice@LAB.local"});
				Assert.Equal(4, slots.Length);
				Assert.Equal(new string[]{AdaFixture.Carol}, Guids((AdaIdentity[])slots[0].ToArray(typeof(AdaIdentity))));
				Assert.Null(slots[1]);
				Assert.Equal(Sorted(AdaFixture.Alice, AdaFixture.Bob, AdaFixture.Carol), Guids((AdaIdentity[])slots[2].ToArray(typeof(AdaIdentity))));
				Assert.Equal(new string[]{AdaFixture.Alice}, Guids((AdaIdentity[])slots[3].ToArray(typeof(AdaIdentity))));
				Assert.Equal(new string[]{AdaFixture.Bob}, Guids(f.Plugin.Run(GetUsersByEmail, "bob@lab.local")));
			}
		}
	}
}
