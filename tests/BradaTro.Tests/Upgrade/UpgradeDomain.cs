namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Threading;
	using System.Windows.Forms;
	using BradaTroUpgrade.Classes;
	using BradaTroUpgrade.Forms;

	/// <summary>
	/// The upgrade tool in an AppDomain of its own with the given .config (as BradaTroUpgrade.exe
	/// runs with BradaTroUpgrade.exe.config): its wizard driven through the controls, and the
	/// upgrade run that the wizard's verify and migrate pages start.
	/// </summary>
	public class UpgradeDomain : MarshalByRefObject
	{
		private FrmMain form;
		private CDBUpgrade upgrade;
		private List<string> messages = new List<string>();
		private List<string> traces = new List<string>();

		public static UpgradeDomain Create(string configFile, out AppDomain domain)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = configFile;
			domain = AppDomain.CreateDomain("upgrade", null, setup);
			return (UpgradeDomain)domain.CreateInstanceAndUnwrap(typeof(UpgradeDomain).Assembly.FullName, typeof(UpgradeDomain).FullName);
		}

		#region The wizard
		public void Open()
		{
			form = new FrmMain();
			form.Show();
			Pump();
		}

		public void Close()
		{
			form.Close();
			Pump();
		}

		/// <summary>A property of a control, by the names the designer gives them (e.g. "m_label1", "Font.Bold").</summary>
		public object Get(string control, string property)
		{
			object value = form.Controls.Find(control, true)[0];
			foreach (string name in property.Split('.'))
				value = value.GetType().GetProperty(name).GetValue(value, null);
			return value;
		}

		public void Set(string control, string property, object value)
		{
			object target = form.Controls.Find(control, true)[0];
			target.GetType().GetProperty(property).SetValue(target, value, null);
			Pump();
		}

		public string Page
		{
			get { return ((TabControl)form.Controls.Find("m_tabControl", true)[0]).SelectedTab.Name; }
		}

		public void Click(string button)
		{
			((Button)form.Controls.Find(button, true)[0]).PerformClick();
			Pump();
		}

		/// <summary>
		/// Clicks the button and closes the first message box it brings up; gives the box's title
		/// and text, or null when none came up.
		/// </summary>
		public string ClickAndReadMessageBox(string button)
		{
			string text = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form box in Application.OpenForms)
				{
					if (box != form && text == null)
					{
						// Mono's message box paints its text itself, from this field
						FieldInfo message = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
						text = box.Text + ": " + (message == null ? "" : message.GetValue(box));
						box.Close();
						break;
					}
				}
			};
			timer.Start();
			Click(button);
			timer.Dispose();
			return text;
		}

		private static void Pump()
		{
			for (int i = 0; i < 10; i++)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}
		#endregion

		#region The upgrade run
		/// <summary>
		/// As the verify page does: the upgrade (Enveloper, upload, download) and its verification;
		/// gives the verification's result and collects its messages.
		/// </summary>
		public bool Verify(string server, string user, string password, string ma2db, string ma3db)
		{
			Trace.Listeners.Add(new Collector(traces));
			upgrade = new CDBUpgrade(server, user, password, ma2db, ma3db);
			upgrade.AddOnProgress(delegate(object sender, CDBUpgradeEventArgs e)
			{
				lock (messages)
					messages.Add(e.Message);
			});
			return upgrade.Verify();
		}

		public long FilesFound
		{
			get { return upgrade.FilesFound; }
		}

		public void Migrate()
		{
			upgrade.Migrate();
		}

		/// <summary>As the wizard does on close.</summary>
		public void Stop()
		{
			upgrade.Stop();
			upgrade.UnloadDomains();
		}

		public string[] Messages
		{
			get { lock (messages) return messages.ToArray(); }
		}

		public string[] Traces
		{
			get { lock (traces) return traces.ToArray(); }
		}

		private class Collector : TraceListener
		{
			private List<string> lines;

			public Collector(List<string> lines)
			{
				this.lines = lines;
			}

			public override void Write(string message)
			{
				WriteLine(message);
			}

			public override void WriteLine(string message)
			{
				lock (lines)
					lines.Add(message);
			}
		}
		#endregion

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
