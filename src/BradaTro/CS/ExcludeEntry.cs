/*
 * Pairs an ExcludeEntryType with a data string, both plain settable properties that keep their
 * defaults until set.
 */
namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class ExcludeEntry
	{
		private ExcludeEntryType type;
		private string data;
		
		public ExcludeEntryType Type
		{
			set{ type = value; }
			get{ return type; }
		}
		
		public string Data
		{
			set{ data = value; }
			get{ return data; }
		}
	}
}
