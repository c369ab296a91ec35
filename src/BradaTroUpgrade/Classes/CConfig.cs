using System;
using System.Xml;
using System.Xml.Serialization;
using System.Configuration;
using System.IO;

namespace BradaTroUpgrade.Classes
{
    /// <summary>
    /// Class for the reading a writing of the upgrade settings.
    /// </summary>
    public class CConfig
    {
        /// <summary>
        /// The current upgrade settings.
        /// </summary>
        public BradaTroUpgradeSettings Settings {get{return m_settings;}}
        
        private BradaTroUpgradeSettings m_settings = null;

        /// <summary>
        /// The folder in which the settings reside.
        /// </summary>
        private string m_dataFolder = ".";

        /// <summary>
        /// Creates a default CConfig object.
        /// </summary>
        public CConfig()
        {
            // The folder comes from the "SettingsDir" app setting. If that key is absent, the
            // "." default is kept.
            string settingsDir = ConfigurationSettings.AppSettings.Get("SettingsDir");
            if (settingsDir != null)
            {
                m_dataFolder = settingsDir;
            }
            Read();
        }

        /// <summary>
        /// Reads in the current database settings.
        /// </summary>
        public void Read()
        {
            // A default settings object is created first, so Settings is never null after Read,
            // even when the file is missing or malformed.
            m_settings = new BradaTroUpgradeSettings();
            XmlSerializer serializer = new XmlSerializer(m_settings.GetType());
            StreamReader reader = null;
            try
            {
                reader = new StreamReader(System.IO.Path.Combine(m_dataFolder, "USettings.xml"));
                XmlTextReader xmlReader = new XmlTextReader(reader);
                // Clearing the resolver stops the reader from fetching external DTDs or entities
                // named in the settings file.
                xmlReader.XmlResolver = null;
                // Any failure here is swallowed below, and the defaults from the line above remain
                // in effect.
                m_settings = (BradaTroUpgradeSettings)serializer.Deserialize(xmlReader);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Writes out the current database settings.
        /// </summary>
        public void Write()
        {
            // Unlike Read, Write lets I/O and serialization exceptions reach the caller. The
            // finally block still closes the file.
            if (m_settings != null)
            {
                StreamWriter writer = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(m_settings.GetType());
                    writer = new StreamWriter(System.IO.Path.Combine(m_dataFolder, "USettings.xml"));
                    serializer.Serialize(writer, m_settings);
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Close();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Helper class for the serialization of the upgrade settings.
    /// </summary>
    [XmlRoot("BradaTroUpgradeSettings")]
    public class BradaTroUpgradeSettings
    {
        /// <summary>
        /// The MA2 server.
        /// </summary>
        [XmlElement("MA2_SQL_Server")]
        public string ma2server = "(local)";
        /// <summary>
        /// The MA2 database user.
        /// </summary>
        [XmlElement("MA2_SQL_UserID")]
        public string ma2user = "";
        /// <summary>
        /// Whether to use NT or DB credentails.
        /// </summary>
        [XmlElement("MA2_SQLCredentials")]
        public bool ma2sqlCredentials = false;
        /// <summary>
        /// The MA2 database.
        /// </summary>
        [XmlElement("MA2DB")]
        public string ma2db = "";
        /// <summary>
        /// The MA3 database.
        /// </summary>
        [XmlElement("MA3DB")]
        public string ma3db = "";
        /// <summary>
        /// Upgrade the database.
        /// </summary>
        [XmlElement("DBUpgrade")]
        public bool dbUpgrade = false;
        /// <summary>
        /// Whether multiple databases are used.
        /// </summary>
        [XmlElement("Multiple_DBs")]
        public bool multipleDBs = false;
    }
}
