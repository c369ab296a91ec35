using System;
using System.IO;
using System.Resources;

namespace Troubleshooter
{
    /// <summary>
    /// Shared by the wizard pages: the resources, and the folders the collectors read and write.
    /// </summary>
    public class GlobalData
    {
        public ResourceManager MyManager = new ResourceManager("Troubleshooter.Strings", typeof(GlobalData).Assembly);
        // The troubleshooter runs from the installation's bin folder; the suite folder is the installation.
        public string ProductPath = Path.GetDirectoryName(typeof(GlobalData).Assembly.Location);
        public string SuitePath;
        public string SupportFolderPath = Path.Combine(Path.GetTempPath(), "TroubleshooterSupport");

        public GlobalData()
        {
            SuitePath = Path.GetDirectoryName(ProductPath);
        }
    }
}
