/*
 * Builds a throwaway installation under a temp root, runs the troubleshooter sheet over it and
 * checks the result. The installation's bin holds the shipped troublecfg.xml, redirected to a
 * registry key of this test's own, and settings and product hold the files it copies. The test
 * checks the collector list, the report the collectors gather and the files copied into the
 * support folder. The three fields give each test instance unique names, and Dispose undoes the
 * test's side effects in order: the current directory, the registry key, then the temp tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Troubleshooter;
using Xunit;
using InformationPage = global::Troubleshooter.SystemInformation;

namespace BradaTro.Tests.Troubleshooter
{
	/// <summary>
	/// The troubleshooter wizard as Main wires it, run on the shipped troublecfg.xml.
	/// Needs MONO_IOMAP=all (as .ci/run sets): the collectors join paths with backslashes.
	/// </summary>
	public class TroubleshooterTests : IDisposable
	{
		private string root = Path.Combine(Path.GetTempPath(), "tstests-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// A fresh subkey under HKLM for each instance, so the redirected config reads only the
		/// value this test sets; the false passed to DeleteSubKeyTree lets Dispose run even if the
		/// key was never made.
		/// </summary>
		private string usekey = @"SOFTWARE\BradaTroTests-Troubleshooter-" + Guid.NewGuid().ToString("N");
		/// <summary>
		/// Captured at construction, because the test moves the current directory into bin and
		/// Dispose must put it back before root is deleted.
		/// </summary>
		private string oldDirectory = Directory.GetCurrentDirectory();

		public void Dispose()
		{
			Directory.SetCurrentDirectory(oldDirectory);
			Registry.LocalMachine.DeleteSubKeyTree(usekey, false);
			Directory.Delete(root, true);
		}

		[Fact]
		public void WizardListsRunsAndReportsTheCollectorsAndCopiesTheFiles()
		{
			// An installation: bin holds the shipped troublecfg.xml (read from the current
			// directory, pointed at a registry key of its own) and the files it copies.
			string bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
			string support = Directory.CreateDirectory(Path.Combine(root, "support")).FullName;
			Directory.CreateDirectory(Path.Combine(root, "settings"));
			Directory.CreateDirectory(Path.Combine(root, "product"));
			string shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "troublecfg.xml"));
			// Swapping the product's registry path for usekey points the registry collector at the
			// Attendant subkey made below, whose Param1 the report must show.
			File.WriteAllText(Path.Combine(bin, "troublecfg.xml"), shipped.Replace(@"SOFTWARE\LANDETRO\MailArchiver", usekey));
			File.WriteAllText(Path.Combine(bin, "Attendant.exe.config"), "<configuration />");
			File.WriteAllText(Path.Combine(root, "settings", "ESettings.xml"), "<ESettings />");
			File.WriteAllText(Path.Combine(root, "product", "registrykey.ini"), "[registrykey]");
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(usekey + @"\Attendant"))
				key.SetValue("Param1", 7);
			// The config is read from the current directory, so this must precede building the
			// sheet.
			Directory.SetCurrentDirectory(bin);

			// Must run before the sheet makes its first control.
			TestDisplay.Ensure();
			GlobalData data = new GlobalData();
			data.ProductPath = bin;
			data.SuitePath = root;
			data.SupportFolderPath = support;
			using (TroubleshooterSheet sheet = new TroubleshooterSheet(data))
			{
				sheet.Show();
				InformationPage page = (InformationPage)sheet.Pages[0];
				CheckedListBox list = (CheckedListBox)page.Controls["DataCollectionList"];
				Assert.Equal(new[] { "Environment variables", "Network information", "Product files copied to the support folder", "Registry settings", "Product file listing" },
					list.Items.Cast<string>().ToArray());

				// The first Next gathers on a worker thread, which then clicks Next again.
				sheet.NextButton.PerformClick();
				// The worker thread's second Next only takes effect once UI events are pumped, so
				// the loop calls DoEvents until page 2 is parented or 60 s pass.
				DateTime deadline = DateTime.Now.AddSeconds(60);
				while (sheet.Pages[1].Parent == null && DateTime.Now < deadline)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Assert.NotNull(sheet.Pages[1].Parent);
				// Every collector in the list of five stays checked after the run.
				Assert.Equal(5, list.CheckedItems.Count);

				string report = page.OutputInformation;
				// Field widths 26 and 32 follow the report's layout for environment variables and
				// registry values.
				Assert.Contains(String.Format("[{0,-26}] :: [{1}]", "HOME", Environment.GetEnvironmentVariable("HOME")), report);
				Assert.Contains("Network Information", report);
				Assert.Contains(Environment.MachineName, report);
				Assert.Contains(Path.Combine(bin, "Attendant.exe.config") + " copied.", report);
				Assert.Contains(String.Format("{0,-32} :: {1}", "Param1", 7), report);
				Assert.Contains("\tAttendant.exe.config", report);
				Assert.DoesNotContain("command line failed", report.ToLower());
				Assert.DoesNotContain("Failed to", report);
				Assert.Contains("User Provided Information", report);
				Assert.Equal("<configuration />", File.ReadAllText(Path.Combine(support, "bin", "Attendant.exe.config")));
				Assert.Equal("<ESettings />", File.ReadAllText(Path.Combine(support, "settings", "ESettings.xml")));
				Assert.Equal("[registrykey]", File.ReadAllText(Path.Combine(support, "product", "registrykey.ini")));
				// The report saved in the support folder matches OutputInformation exactly.
				Assert.Equal(report, File.ReadAllText(Path.Combine(support, "SystemInformation.txt")));
			}
		}
	}
}
