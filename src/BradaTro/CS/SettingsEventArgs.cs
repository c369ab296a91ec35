/*
 * Event data naming which CSType section changed, set once in the constructor and read-only after
 * that.
 */
namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class SettingsEventArgs : EventArgs
	{
		private CSType sectionChanged; 
		
		public SettingsEventArgs(CSType section)
		{
			sectionChanged = section; 
		}
		
		public CSType SectionChanged
		{
			get{ return sectionChanged; }
		}
	}
}
