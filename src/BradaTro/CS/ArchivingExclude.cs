/*
 * Holds an exclusion mode, written as an XML attribute, and a list of exclude entries, each
 * written as an "Entry" element.
 */
namespace BradaTro.CS
{
	using System;
	using System.Xml.Serialization;
	
	[Serializable()]
	public class ArchivingExclude
    {
        private ExcludeMode   excludeMode;
        private ExcludeEntries entries;
		
		public ArchivingExclude()
		{
			entries = new ExcludeEntries();
		}
		
		[XmlAttribute()]
		public ExcludeMode Mode
		{
			set{ excludeMode = value; }
			get{ return excludeMode; }
		}
		
		[XmlArrayItem("Entry")]
		public ExcludeEntries Entries
		{
			// There is no setter, so the list made in the constructor is the only one, and entries
			// are added to it in place.
			get{ return entries; }
		}
	}
}
