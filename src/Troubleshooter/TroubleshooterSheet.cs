using Wizard.UI;

namespace Troubleshooter
{
    /// <summary>
    /// The troubleshooter wizard: the System Information page, then the report it made.
    /// </summary>
    public class TroubleshooterSheet : WizardSheet
    {
        public TroubleshooterSheet(GlobalData WizardGlobalData)
        {
            Text = WizardGlobalData.MyManager.GetString("Wizard Heading");
            SystemInformation InformationPage = new SystemInformation(ref WizardGlobalData);
            Pages.Add(InformationPage);
            Pages.Add(new ReportPage(WizardGlobalData, InformationPage));
        }
    }
}
