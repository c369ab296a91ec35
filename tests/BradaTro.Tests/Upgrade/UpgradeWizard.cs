namespace BradaTro.Tests.Upgrade
{
	using System;
	using System.Reflection;
	using System.Threading;
	using System.Windows.Forms;
	using BradaTroUpgrade.Forms;

	/// <summary>
	/// The upgrade wizard in an AppDomain of its own with the given .config (as BradaTroUpgrade.exe
	/// runs with BradaTroUpgrade.exe.config), or made in a program of the installation's bin,
	/// driven through its controls.
	/// </summary>
	public class UpgradeWizard : MarshalByRefObject
	{
		private FrmMain form;

		public static UpgradeWizard Create(string configFile, out AppDomain domain)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
			setup.ConfigurationFile = configFile;
			domain = AppDomain.CreateDomain("upgrade", null, setup);
			return (UpgradeWizard)domain.CreateInstanceAndUnwrap(typeof(UpgradeWizard).Assembly.FullName, typeof(UpgradeWizard).FullName);
		}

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

		/// <summary>Opens a combo box's list as a click on its arrow does (the DropDown event), without showing it.</summary>
		public void DropDown(string combo)
		{
			object target = form.Controls.Find(combo, true)[0];
			typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { EventArgs.Empty });
			Pump();
		}

		public string[] Items(string combo)
		{
			ComboBox box = (ComboBox)form.Controls.Find(combo, true)[0];
			string[] items = new string[box.Items.Count];
			for (int i = 0; i < items.Length; i++)
				items[i] = box.Items[i].ToString();
			return items;
		}

		/// <summary>Runs the form's events until the property has the value (work of the wizard's own threads); false after the seconds.</summary>
		public bool WaitFor(string control, string property, object value, int seconds)
		{
			for (int i = 0; i < seconds * 10 && !value.Equals(Get(control, property)); i++)
				Pump();
			return value.Equals(Get(control, property));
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
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
