/*
 * Holds the licensing section: the license key, empty by default, and the times the evaluation and
 * evaluation-expired notices were sent.
 */
namespace BradaTro.CS
{
	using System;

	[Serializable()]
	public class CSLicensing
	{
		private string key = "";
		// new DateTime(0) means the notice was not sent
		private DateTime evalSent = new DateTime(0);
		private DateTime evalExpiredSent = new DateTime(0);

		public string Key
		{
			set{ key = value; }
			get{ return key; }
		}

		public DateTime EvalSent
		{
			set{ evalSent = value; }
			get{ return evalSent; }
		}

		public DateTime EvalExpiredSent
		{
			set{ evalExpiredSent = value; }
			get{ return evalExpiredSent; }
		}
	}
}
