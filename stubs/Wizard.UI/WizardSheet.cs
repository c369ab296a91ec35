// Stand-in for the Wizard.UI library: the form that hosts the pages and the Back/Next/Finish/Cancel buttons.
namespace Wizard.UI
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Windows.Forms;

	public class WizardSheet : Form
	{
		public Button NextButton = new Button();
		private Button backButton = new Button();
		private Button finishButton = new Button();
		private Button cancelButton = new Button();
		public List<WizardPage> Pages = new List<WizardPage>();
		private Panel pagePanel = new Panel();
		private int current = -1;

		public WizardSheet()
		{
			ClientSize = new Size(497, 360);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			pagePanel.SetBounds(0, 0, 497, 313);
			Controls.Add(pagePanel);
			AddButton(backButton, "< &Back", 180, delegate { ShowPage(current - 1); });
			AddButton(NextButton, "&Next >", 260, delegate { if (Pages[current].OnWizardNext()) ShowPage(current + 1); });
			AddButton(finishButton, "&Finish", 340, delegate { Close(); });
			// Back and Finish skip the page here; the library raises the page's back and finish
			// events first.
			AddButton(cancelButton, "Cancel", 420, delegate { if (Pages[current].OnQueryCancel()) Close(); });
		}

		private void AddButton(Button button, string text, int left, EventHandler click)
		{
			button.Text = text;
			button.SetBounds(left, 325, 72, 24);
			button.Click += click;
			Controls.Add(button);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			ShowPage(0);
		}

		private void ShowPage(int index)
		{
			if (index < 0 || index >= Pages.Count)
				return;
			if (current >= 0)
				pagePanel.Controls.Remove(Pages[current]);
			current = index;
			Pages[current].Dock = DockStyle.Fill;
			pagePanel.Controls.Add(Pages[current]);
			Pages[current].OnSetActive();
		}

		internal void SetWizardButtons(WizardButtons buttons)
		{
			backButton.Enabled = (buttons & WizardButtons.Back) != 0 && current > 0;
			NextButton.Enabled = (buttons & WizardButtons.Next) != 0;
			finishButton.Enabled = (buttons & WizardButtons.Finish) != 0;
			cancelButton.Enabled = (buttons & WizardButtons.Cancel) != 0;
		}
	}
}
