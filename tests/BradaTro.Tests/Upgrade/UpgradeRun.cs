namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Threading;
	using BradaTroUpgrade.Classes;

	/// <summary>
	/// The upgrade run that the wizard's verify page (VerifyDBUpgrade) and migrate page (MigrateDB)
	/// start, stopped as the wizard's close stops it, in a process of its own: CEnveloping's domain
	/// takes the process's application base, so the process must start from the installation's bin,
	/// with its .config. Writes each progress message and trace as a line of its own. Run starts it,
	/// or another entry of the tests that needs the same (the wizard's walk), as such a program.
	/// </summary>
	public static class UpgradeRun
	{
		/// <summary>
		/// Args: server, user, password, MA2 database, MA3 database. Verifies, migrates and waits until
		/// the upgrade says it finished (every e-mail uploaded or failed: it then stops its workers and
		/// unloads its Enveloper itself); if it does not within 90 s, stops it as the wizard's close does.
		/// </summary>
		public static void Main(string[] args)
		{
			Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
			Trace.AutoFlush = true;
			CDBUpgrade upgrade = new CDBUpgrade(args[0], args[1], args[2], args[3], args[4]);
			ManualResetEvent finished = new ManualResetEvent(false);
			upgrade.AddOnProgress(delegate(object sender, CDBUpgradeEventArgs e)
			{
				if (e.Message != null)
					Console.WriteLine("Message: " + e.Message.Replace("\n", "\\n"));
				if (e.State == CGlobals.StateEnumeration.Finish)
					finished.Set();
			});
			Console.WriteLine("Verified: " + upgrade.Verify());
			Console.WriteLine("FilesFound: " + upgrade.FilesFound);
			upgrade.Migrate();
			bool done = finished.WaitOne(90000);
			Console.WriteLine("Finished: " + done);
			if (!done)
			{
				upgrade.Stop();
				upgrade.UnloadDomains();
			}
			Console.WriteLine("Stopped");
		}

		/// <summary>
		/// Starts Main as a program of the installation's bin, with the given .config; gives its output.
		/// </summary>
		public static string Run(string bin, string config, params string[] args)
		{
			return Run(typeof(UpgradeRun).GetMethod("Main"), bin, config, args);
		}

		/// <summary>
		/// Starts a static method of the tests taking string[] as the Main of a program of the
		/// installation's bin, with the given .config; gives its output (killed after two minutes).
		/// </summary>
		public static string Run(MethodInfo entry, string bin, string config, params string[] args)
		{
			File.Copy(typeof(UpgradeRun).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(UpgradeRun).Assembly.Location)), true);
			AssemblyName name = new AssemblyName(entry.DeclaringType.Name + Guid.NewGuid().ToString("N"));
			AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, bin);
			TypeBuilder type = assembly.DefineDynamicModule(name.Name, name.Name + ".exe").DefineType("Program");
			MethodBuilder main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), new[] { typeof(string[]) });
			ILGenerator il = main.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Call, entry);
			il.Emit(OpCodes.Ret);
			type.CreateType();
			assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
			assembly.Save(name.Name + ".exe");
			File.WriteAllText(Path.Combine(bin, name.Name + ".exe.config"), config);

			ProcessStartInfo start = new ProcessStartInfo("mono", name.Name + ".exe \"" + string.Join("\" \"", args) + "\"");
			start.WorkingDirectory = bin;
			start.UseShellExecute = false;
			start.RedirectStandardOutput = start.RedirectStandardError = true;
			using (Process process = Process.Start(start))
			{
				string output = null, error = null;
				Thread stdout = new Thread(delegate() { output = process.StandardOutput.ReadToEnd(); });
				Thread stderr = new Thread(delegate() { error = process.StandardError.ReadToEnd(); });
				stdout.Start();
				stderr.Start();
				if (!process.WaitForExit(120000))
					process.Kill();
				stdout.Join();
				stderr.Join();
				return output + error;
			}
		}
	}
}
