namespace BradaTro.Tests.Attendant
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// An installation laid out by tools/install.sh in a temp folder (on a free port) and the
	/// Attendant started in it as the README says; stopped with Enter. Fixtures that change the
	/// installation first lay it out with the protected constructor and then call Start.
	/// </summary>
	public class AttendantFixture : IDisposable
	{
		private const string ClientConfig = @"<configuration><system.runtime.remoting><application>
  <client url='tcp://127.0.0.1:{0}'>{1}
  </client>
  <channels><channel ref='tcp'><clientProviders>
    <formatter ref='binary' />
    <provider type='BradaTro.Ada.Security.AdaClientSinkProvider, BradaTro' />
    <provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityClientChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security' />
  </clientProviders></channel></channels>
</application></system.runtime.remoting></configuration>";

		public readonly string Dir;
		public readonly int Port;
		/// <summary>When the Attendant said it was running (its watchdog had started).</summary>
		public DateTime Started { get; private set; }
		public Process Process { get; private set; }
		private readonly StringBuilder output = new StringBuilder();

		public AttendantFixture() : this("attendant-")
		{
			Start();
		}

		protected AttendantFixture(string prefix)
		{
			Dir = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
			Port = TestHost.FreePort();
			Process install = Process.Start(new ProcessStartInfo("/bin/sh", Path.Combine(TestHost.Repo, "tools/install.sh") + " " + Dir + " " + Port) { UseShellExecute = false });
			install.WaitForExit();
			if (install.ExitCode != 0)
				throw new Exception("install.sh failed");
		}

		/// <summary>
		/// Starts the Attendant and waits (generously, for a small machine) until it says it is running.
		/// </summary>
		protected void Start()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono", "IXROREL.Svc.exe");
			start.WorkingDirectory = Path.Combine(Dir, "bin");
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, "registry");
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			Process = Process.Start(start);
			// not left running when the test host ends without disposing fixtures
			EventHandler end = delegate { if (!Process.HasExited) Process.Kill(); };
			AppDomain.CurrentDomain.DomainUnload += end;
			AppDomain.CurrentDomain.ProcessExit += end;
			Process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			Process.BeginOutputReadLine();
			Process.BeginErrorReadLine();
			if (!WaitFor("Attendant running", 120))
			{
				// a fixture whose constructor fails is not disposed
				Dispose();
				throw new Exception("The Attendant did not start:\n" + Output);
			}
			Started = DateTime.Now;
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		public string PickupDir
		{
			get { return Path.Combine(Dir, "product/Pickup"); }
		}

		/// <summary>
		/// Waits until the Attendant's output contains the text.
		/// </summary>
		public bool WaitFor(string text, int seconds)
		{
			for (int i = 0; i < seconds * 10 && !Output.Contains(text) && !Process.HasExited; i++)
				Thread.Sleep(100);
			return Output.Contains(text);
		}

		/// <summary>
		/// A T in an AppDomain of its own configured like the product's clients: well-known proxies
		/// for the given components (published as TypeName.rem) over a tcp channel with the Ada client sinks.
		/// </summary>
		public T CreateClient<T>(string name, out AppDomain domain, params Type[] components) where T : DomainSide
		{
			StringBuilder wellknown = new StringBuilder();
			foreach (Type type in components)
				wellknown.AppendFormat("\n    <wellknown type='{0}, {1}' url='tcp://127.0.0.1:{2}/{3}.rem' />", type.FullName, type.Assembly.GetName().Name, Port, type.Name);
			domain = TestHost.NewDomain(Dir, name, string.Format(ClientConfig, Port, wellknown));
			T client = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
			client.Configure();
			return client;
		}

		public virtual void Dispose()
		{
			if (Process != null && !Process.HasExited)
			{
				Process.StandardInput.WriteLine();
				if (!Process.WaitForExit(20000))
					Process.Kill();
			}
			Directory.Delete(Dir, true);
		}
	}
}
