/*
 * A wizard page that, each time it is shown, puts the System Information page's report in a
 * read-only monospaced text box and writes it to SystemInformation.txt in the support folder. Only
 * Back and Finish are offered.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Wizard.UI;

namespace Troubleshooter
{
    /// <summary>
    /// Shows the report the System Information page assembled and saves it in the support folder.
    /// </summary>
    public class ReportPage : Wizard.UI.InternalWizardPage
    {
        private GlobalData LocalWizardGlobalData;
        private SystemInformation InformationPage;
        private TextBox txtReport = new TextBox();

        public ReportPage(GlobalData WizardGlobalData, SystemInformation InformationPage)
        {
            LocalWizardGlobalData = WizardGlobalData;
            this.InformationPage = InformationPage;
            // The banner's logo and title come from the resources named "Logo Graphic" and "Report
            // Title".
            wizardBanner1.LogoGraphic = (Image)LocalWizardGlobalData.MyManager.GetObject("Logo Graphic");
            wizardBanner1.Title = LocalWizardGlobalData.MyManager.GetString("Report Title");

            txtReport.Name = "txtReport";
            txtReport.Multiline = true;
            txtReport.ReadOnly = true;
            txtReport.ScrollBars = ScrollBars.Both;
            // With wrapping off and both scroll bars, each report line stays on one line.
            txtReport.WordWrap = false;
            txtReport.Font = new Font(FontFamily.GenericMonospace, 8);
            txtReport.SetBounds(24, 72, 448, 232);
            Controls.Add(txtReport);
            // SetActive fires on every visit, so the report is read again each time the page is
            // shown.
            SetActive += new CancelEventHandler(ReportPage_SetActive);
        }

        /// <summary>
        /// The file the report is saved to.
        /// </summary>
        public string ReportFile
        {
            get { return Path.Combine(LocalWizardGlobalData.SupportFolderPath, "SystemInformation.txt"); }
        }

        private void ReportPage_SetActive(object sender, CancelEventArgs e)
        {
            SetWizardButtons(WizardButtons.Back | WizardButtons.Finish);
            // The "Report Subtitle" resource is a format string whose {0} receives the full report
            // path.
            wizardBanner1.Subtitle = String.Format(LocalWizardGlobalData.MyManager.GetString("Report Subtitle"), ReportFile);
            txtReport.Text = InformationPage.OutputInformation;
            // Overwrites any earlier report; an I/O error here is not caught.
            File.WriteAllText(ReportFile, InformationPage.OutputInformation);
        }
    }
}
