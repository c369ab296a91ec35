using System;
using System.Diagnostics;

namespace Troubleshooter
{
    // The other half of the System Information page (SystemInformation.cs): the report and version look-ups.
    public partial class SystemInformation
    {
        /// <summary>
        /// The report assembled by the second Next; the report page shows and saves it.
        /// </summary>
        public string OutputInformation = "";

        /// <summary>
        /// The file version of the given file, or a note when it cannot be read.
        /// </summary>
        public string getVersionInformation(string path)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch (Exception)
            {
                return "No version information";
            }
        }
    }
}
