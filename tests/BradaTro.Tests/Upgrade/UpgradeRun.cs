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
	/// with its .config. Writes each progress message and trace as a line of its own.
	/// </summary>
	public static class UpgradeRun
	{
		/// <summary>Args: server, user, password, MA2 database, MA3 database.</summary>
		public static void Main(string[] args)
		{
			Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
			Trace.AutoFlush = true;
			CDBUpgrade upgrade = new CDBUpgrade(args[0], args[1], args[2], args[3], args[4]);
			upgrade.AddOnProgress(delegate(object sender, CDBUpgradeEventArgs e)
			{
				if (e.Message != null)
					Console.WriteLine("Message: " + e.Message.Replace("\n", "\\n"));
			});
			Console.WriteLine("Verified: " + upgrade.Verify());
			Console.WriteLine("FilesFound: " + upgrade.FilesFound);
			upgrade.Migrate();
			// the Enveloper deletes its input once the envelope is saved (stopping earlier aborts it)
			string raw = System.Configuration.ConfigurationSettings.AppSettings["DSTargetDir"];
			for (int i = 0; i < 600 && Directory.GetFiles(raw, "*.raw").Length + Directory.GetFiles(raw, "*.queue").Length > 0; i++)
				Thread.Sleep(100);
			upgrade.Stop();
			upgrade.UnloadDomains();
			Console.WriteLine("Stopped");
		}

		/// <summary>
		/// Starts Main as a program of the installation's bin, with the given .config; gives its output.
		/// </summary>
		public static string Run(string bin, string config, params string[] args)
		{
			File.Copy(typeof(UpgradeRun).Assembly.Location, Path.Combine(bin, Path.GetFileName(typeof(UpgradeRun).Assembly.Location)), true);
			AssemblyName name = new AssemblyName("UpgradeRun" + Guid.NewGuid().ToString("N"));
			AssemblyBuilder assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, bin);
			TypeBuilder type = assembly.DefineDynamicModule(name.Name, name.Name + ".exe").DefineType("Program");
			MethodBuilder main = type.DefineMethod("Main", MethodAttributes.Static | MethodAttributes.Public, typeof(void), new[] { typeof(string[]) });
			ILGenerator il = main.GetILGenerator();
			il.Emit(OpCodes.Ldarg_0);
			il.Emit(OpCodes.Call, typeof(UpgradeRun).GetMethod("Main"));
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
				string error = null;
				Thread stderr = new Thread(delegate() { error = process.StandardError.ReadToEnd(); });
				stderr.Start();
				string output = process.StandardOutput.ReadToEnd();
				if (!process.WaitForExit(120000))
					process.Kill();
				stderr.Join();
				return output + error;
			}
		}
	}
}
