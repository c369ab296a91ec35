namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class CSDbPool
	{
		private PoolDatabase[] databases = new PoolDatabase[0];
		// "true"/"false", read through Convert.ToBoolean
		private string enabled = "false";
		// "yyyy-MM-dd HH:mm", or null while no swap is planned
		private string nextSwapDate;
		// StartTime "00:01" means no schedule has been set
		private PoolSchedule schedule = new PoolSchedule("00:01", null, 0);

		public PoolDatabase[] Databases
		{
			set{ databases = value; }
			get{ return databases; }
		}

		public string Enabled
		{
			set{ enabled = value; }
			get{ return enabled; }
		}

		public string NextSwapDate
		{
			set{ nextSwapDate = value; }
			get{ return nextSwapDate; }
		}

		public PoolSchedule Schedule
		{
			set{ schedule = value; }
			get{ return schedule; }
		}
	}
}
