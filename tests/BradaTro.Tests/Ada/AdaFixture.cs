using System;
using System.IO;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Threading;
using BradaTro.Ada.Security;
using BradaTro.Ada.Services;
using BradaTro.CS;

namespace BradaTro.Tests.Ada
{
	/// <summary>
	/// Wires the Ada layer as the Attendant does, each side in its own AppDomain with its own .config:
	/// an "Attendant" domain publishing AdaAuthentication and AdaInformation on a 127.0.0.1 TCP channel
	/// with the Ada and security server sinks, a "plug-in" client domain whose AdaClientSinkProvider
	/// makes internal calls, and a "web" client domain that does not.
	/// </summary>
	public class AdaFixture : IDisposable
	{
		public const string Alice = "a11ce0000000000000000000000000a1";
		public const string Bob = "b0b00000000000000000000000000b0b";
		public const string Carol = "ca201000000000000000000000000ca2";
		public const string Admin = "ad31000000000000000000000000ad31";
		public const string Dave = "da7e000000000000000000000000da7e";
		public const string Auditors = "9a0d1000000000000000000000009a0d";
		public const string Sales = "5a1e5000000000000000000000005a1e";
		public const string Staff = "57aff00000000000000000000000057a";

		private const string Directory =
@"<directory>
	<user id='" + Alice + @"' name='LAB\alice' displayName='Alice Archer' mail='Alice.Archer@lab.local'><proxy>alice@lab.local</proxy></user>
	<user id='" + Bob + @"' name='LAB\bob' displayName='Bob Baker' mail='bob@lab.local'/>
	<user id='" + Carol + @"' name='LAB\carol' displayName='Carol Clark' mail='Carol@lab.local'><proxy>carol@lab.local</proxy><proxy>c.clark@lab.local</proxy></user>
	<user id='" + Admin + @"' name='LAB\administrator' displayName='Administrator' mail='administrator@lab.local'/>
	<user id='" + Dave + @"' name='LAB\dave' displayName='Dave Dunn'/>
	<group id='" + Auditors + @"' name='LAB\Auditors' displayName='Auditors'><member ref='" + Alice + @"'/></group>
	<group id='" + Sales + @"' name='LAB\Sales' displayName='Sales' mail='sales@lab.local'><member ref='" + Alice + @"'/><member ref='" + Bob + @"'/><member ref='" + Carol + @"'/></group>
	<group id='" + Staff + @"' name='LAB\Staff' displayName='Staff'><member ref='" + Admin + @"'/><member ref='" + Sales + @"'/><member ref='" + Dave + @"'/></group>
</directory>";

		private const string ClientConfig =
@"<configuration>
	<system.runtime.remoting>
		<application>
			<client>
				<wellknown type='BradaTro.Ada.Security.AdaAuthentication, BradaTro' url='tcp://127.0.0.1:{0}/AdaAuthentication.rem'/>
				<wellknown type='BradaTro.Ada.Services.AdaInformation, BradaTro' url='tcp://127.0.0.1:{0}/AdaInformation.rem'/>
			</client>
			<channels>
				<channel ref='tcp'>
					<clientProviders>
						<formatter ref='binary'/>
						<provider type='BradaTro.Ada.Security.AdaClientSinkProvider, BradaTro'/>
						<provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityClientChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security'/>
					</clientProviders>
				</channel>
			</channels>
		</application>
	</system.runtime.remoting>
</configuration>";

		private string dir;
		public readonly Side Plugin;
		public readonly Side Web;

		public AdaFixture()
		{
			dir = Path.Combine(Path.GetTempPath(), "ada-" + Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "Directory.xml"), Directory);
			int port = TestHost.FreePort();

			Side host;
			NewDomain("Attendant", TestHost.ServerConfig(dir, AppDomain.CurrentDomain.BaseDirectory, port, "\n\t\t<add key='InternalIdentity' value='LAB\\archiver'/>"), out host);
			host.StartAttendant(dir);
			NewDomain("Plugin", string.Format(ClientConfig, port), out Plugin);
			NewDomain("Web", string.Format(ClientConfig, port), out Web);
		}

		private AppDomain NewDomain(string name, string config, out Side side)
		{
			AppDomain domain = TestHost.NewDomain(dir, name, config);
			side = (Side)domain.CreateInstanceAndUnwrap(typeof(Side).Assembly.FullName, typeof(Side).FullName);
			side.Configure();
			return domain;
		}

		public void Dispose()
		{
			try
			{
				System.IO.Directory.Delete(dir, true);
			}
			catch(IOException)
			{
			}
		}

		/// <summary>
		/// Runs inside one of the domains.
		/// </summary>
		public class Side : DomainSide
		{
			/// <summary>
			/// What the Attendant does for the Ada components, after the security settings are saved.
			/// </summary>
			public void StartAttendant(string configDir)
			{
				CSSecurity security = CSCoordinator.CreateInstance().Security;
				security.FullAccessGroup = Auditors;
				ManagedGroup sales = new ManagedGroup();
				sales.Group = Sales;
				sales.Manager = Alice;
				ManagedGroup staff = new ManagedGroup();
				staff.Group = Staff;
				staff.Manager = Alice;
				security.AccessGroups = new ManagedGroup[]{sales, staff};
				CSCoordinator.CreateInstance().Security = security;

				AdaAuthentication authentication = new AdaAuthentication();
				authentication.Init(configDir);
				RemotingServices.Marshal(authentication, "AdaAuthentication.rem");
				AdaInformation information = new AdaInformation();
				information.Init(configDir);
				RemotingServices.Marshal(information, "AdaInformation.rem");
			}

			/// <summary>
			/// Runs f as the given signed-in user (null: nobody signed in on the thread).
			/// </summary>
			public T As<T>(string user, Func<T> f)
			{
				return As(user == null ? new GenericPrincipal(new GenericIdentity(""), null) : new GenericPrincipal(new GenericIdentity(user, "Basic"), null), f);
			}

			/// <summary>
			/// Runs f as a Windows user signed in to the web, which maps it to a local account.
			/// </summary>
			public T AsWindowsUser<T>(string user, string localAccount, Func<T> f)
			{
				return As(new WindowsPrincipal(new SignedIn(user, new WindowsIdentity(localAccount).Token)), f);
			}

			private T As<T>(IPrincipal principal, Func<T> f)
			{
				IPrincipal saved = Thread.CurrentPrincipal;
				Thread.CurrentPrincipal = principal;
				try
				{
					return f();
				}
				finally
				{
					Thread.CurrentPrincipal = saved;
				}
			}

			public T Run<T>(Func<T> f)
			{
				return f();
			}

			public T Run<A, T>(Func<A, T> f, A arg)
			{
				return f(arg);
			}
		}

		/// <summary>
		/// As the web's sign-in gives it: the account name over the local account's token.
		/// </summary>
		private class SignedIn : WindowsIdentity
		{
			private string name;

			public SignedIn(string name, IntPtr token) : base(token, "Basic", WindowsAccountType.Normal, true)
			{
				this.name = name;
			}

			public override string Name
			{
				get { return name; }
			}
		}
	}
}
