// Stand-in for the Wizard.UI library: the banner across the top of an inner wizard page.
namespace Wizard.UI
{
	using System.Drawing;
	using System.Windows.Forms;

	public class WizardBanner : UserControl
	{
		private Label title = new Label();
		private Label subtitle = new Label();
		private PictureBox logo = new PictureBox();

		public WizardBanner()
		{
			BackColor = Color.White;
			Height = 64;
			title.Font = new Font(Font, FontStyle.Bold);
			title.SetBounds(16, 8, 400, 20);
			subtitle.SetBounds(32, 30, 384, 30);
			logo.SetBounds(436, 8, 48, 48);
			logo.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			logo.SizeMode = PictureBoxSizeMode.StretchImage;
			Controls.AddRange(new Control[] { title, subtitle, logo });
		}

		public Image LogoGraphic
		{
			get { return logo.Image; }
			set { logo.Image = value; }
		}

		public string Title
		{
			get { return title.Text; }
			set { title.Text = value; }
		}

		public string Subtitle
		{
			get { return subtitle.Text; }
			set { subtitle.Text = value; }
		}
	}
}
