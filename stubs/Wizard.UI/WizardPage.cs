// Stand-in for the Wizard.UI library: a small wizard (sheet, pages, banner), written from the callers in 029.
namespace Wizard.UI
{
	using System;
	using System.ComponentModel;
	using System.Windows.Forms;

	/// <summary>
	/// The sheet buttons a page can enable.
	/// </summary>
	[Flags]
	public enum WizardButtons
	{
		None = 0,
		Back = 1,
		Next = 2,
		Finish = 4,
		Cancel = 8
	}

	/// <summary>
	/// Raised when the user leaves a page; Cancel keeps the page.
	/// </summary>
	public class WizardPageEventArgs : CancelEventArgs
	{
	}

	public delegate void WizardPageEventHandler(object sender, WizardPageEventArgs e);

	/// <summary>
	/// One page of a WizardSheet.
	/// </summary>
	public class WizardPage : UserControl
	{
		public event CancelEventHandler SetActive;
		public event CancelEventHandler QueryCancel;
		public event WizardPageEventHandler WizardNext;

		protected void SetWizardButtons(WizardButtons buttons)
		{
			((WizardSheet)ParentForm).SetWizardButtons(buttons);
		}

		internal bool Raise(CancelEventHandler handler)
		{
			CancelEventArgs e = new CancelEventArgs();
			if (handler != null)
				handler(this, e);
			return !e.Cancel;
		}

		internal void OnSetActive()
		{
			Raise(SetActive);
		}

		internal bool OnQueryCancel()
		{
			return Raise(QueryCancel);
		}

		internal bool OnWizardNext()
		{
			WizardPageEventArgs e = new WizardPageEventArgs();
			if (WizardNext != null)
				WizardNext(this, e);
			return !e.Cancel;
		}
	}

	/// <summary>
	/// A page with the banner (logo, title, subtitle) across its top.
	/// </summary>
	public class InternalWizardPage : WizardPage
	{
		protected WizardBanner wizardBanner1;

		public InternalWizardPage()
		{
			wizardBanner1 = new WizardBanner();
			wizardBanner1.Dock = DockStyle.Top;
			Controls.Add(wizardBanner1);
		}
	}
}
