// Stand-in for IIS integrated Windows sign-in, which does not exist off Windows. This HTTP module
// signs a browser in with HTTP Basic against the Windows accounts listed in App_Data/accounts.txt,
// one per line: "DOMAIN\name<TAB>password<TAB>local account". Context.User becomes a
// WindowsPrincipal over a WindowsIdentity that carries the account name and the token of the
// local (Unix) account. Mono treats members of the Unix group root as BUILTIN\Administrators.
// A request without valid credentials gets the 401 challenge, as IIS sends it with anonymous
// access off. Every other 401 from the site gets the challenge header too, so the browser asks
// again. Impersonate() does not switch the process's account: it keeps the identity in the thread's
// named data slot "WebSignIn.Impersonated" until the request ends, and the remoting security
// stand-in sends it as the caller, as Windows sends the impersonated user.
namespace WebSignIn
{
	using System;
	using System.IO;
	using System.Security.Principal;
	using System.Text;
	using System.Threading;
	using System.Web;

	public class SignInModule : IHttpModule
	{
		private const string accountsFile = "App_Data/accounts.txt";

		public void Init(HttpApplication app)
		{
			app.AuthenticateRequest += new EventHandler(OnAuthenticateRequest);
			app.PreSendRequestHeaders += new EventHandler(OnPreSendRequestHeaders);
			app.BeginRequest += new EventHandler(EndImpersonation);
			app.EndRequest += new EventHandler(EndImpersonation);
		}

		private void EndImpersonation(object sender, EventArgs e)
		{
			Thread.SetData(Thread.GetNamedDataSlot(SignedInIdentity.ImpersonationSlot), null);
		}

		public void Dispose()
		{
		}

		private void OnAuthenticateRequest(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			WindowsIdentity user = SignIn(app.Request);
			if (user == null)
			{
				app.Response.StatusCode = 401;
				app.Response.Write("401: sign in with a Windows account");
				app.CompleteRequest();
				return;
			}
			app.Context.User = new WindowsPrincipal(user);
			Thread.CurrentPrincipal = app.Context.User;
		}

		private void OnPreSendRequestHeaders(object sender, EventArgs e)
		{
			HttpApplication app = (HttpApplication)sender;
			if (app.Response.StatusCode == 401)
				app.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"" + app.Request.ApplicationPath + "\"");
		}

		/// <summary>
		/// The account the Basic credentials name, if its password matches; else null.
		/// </summary>
		private static WindowsIdentity SignIn(HttpRequest request)
		{
			string header = request.Headers["Authorization"];
			if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				return null;
			string credentials;
			try
			{
				credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
			}
			catch (FormatException)
			{
				return null;
			}
			int colon = credentials.IndexOf(':');
			if (colon < 0)
				return null;
			string name = credentials.Substring(0, colon);
			string password = credentials.Substring(colon + 1);

			foreach (string line in File.ReadAllLines(Path.Combine(request.PhysicalApplicationPath, accountsFile)))
			{
				string[] f = line.Split('\t');
				if (f.Length == 3 && !line.StartsWith("#") && string.Compare(f[0], name, true) == 0 && f[1] == password)
					return new SignedInIdentity(f[0], new WindowsIdentity(f[2]).Token);
			}
			return null;
		}
	}

	/// <summary>
	/// A signed-in Windows account: its name, with the token of the local account it maps to.
	/// </summary>
	public class SignedInIdentity : WindowsIdentity
	{
		internal const string ImpersonationSlot = "WebSignIn.Impersonated";
		private string name;

		public SignedInIdentity(string name, IntPtr token) : base(token, "Basic", WindowsAccountType.Normal, true)
		{
			this.name = name;
		}

		public override string Name
		{
			get { return name; }
		}

		/// <summary>
		/// The web process keeps running as its own account. The user reaches the Attendant as
		/// this identity, kept in the thread's slot for the rest of the request, which the remoting
		/// security stand-in sends along.
		/// </summary>
		public override WindowsImpersonationContext Impersonate()
		{
			Thread.SetData(Thread.GetNamedDataSlot(ImpersonationSlot), this);
			return WindowsIdentity.GetCurrent().Impersonate();
		}
	}
}
