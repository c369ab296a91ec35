/*
 * Holds a schedule's start time, start date and month, each written as an XML element of the same
 * name, with the time and date kept as unparsed strings.
 */
namespace BradaTro.CS
{
	using System;
	using System.Xml.Serialization;

	[Serializable()]
	public class PoolSchedule
	{
		private string startTime;
		private string startDate;
		private int month;

		/// <summary>
		/// XmlSerializer needs this constructor, and it leaves the strings null and the month zero.
		/// </summary>
		public PoolSchedule()
        {
		}

		public PoolSchedule(
			string StartTime, 
			string StartDate, 
			int Month)
        {	
			startTime = StartTime;
			startDate = StartDate;
			month = Month;
        }

		[XmlElement("StartTime")]
		public string StartTime
		{
			set{ startTime = value; }
			get{ return startTime; }
		}
		
		[XmlElement("StartDate")]
		public string StartDate
		{
			set{ startDate = value; }
			get{ return startDate; }
		}
		
		[XmlElement("Month")]
		public int Month
		{
			set{ month = value; }
			get{ return month; }
		}
	}
}
