/*
 * Creates the shared wizard data, makes sure the support folder exists, then runs the
 * troubleshooter wizard.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Troubleshooter
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            GlobalData WizardGlobalData = new GlobalData();
            // The report page writes into this folder; the call does nothing if the folder already
            // exists.
            Directory.CreateDirectory(WizardGlobalData.SupportFolderPath);
            Application.Run(new TroubleshooterSheet(WizardGlobalData));
        }
    }
}
