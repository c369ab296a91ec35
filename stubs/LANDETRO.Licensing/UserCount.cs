// Stand-in for LANDETRO.Licensing.UserCount, the vendor's native user counter, which cannot be had here.
// It only records the counts it is given, per product and path, and never throws: the Attendant's
// watchdog ends the host on any exception from it.
namespace LANDETRO.Licensing
{
	using System;
	using System.Collections;

	public class UserCount : IDisposable
	{
		private static Hashtable counts = new Hashtable();
		private string id;

		public UserCount(uint productId, string productPath)
		{
			id = productId + "|" + productPath;
		}

		/// <summary>
		/// Records dwUsers as counted now and hands back the previous count in dwPrevious.
		/// </summary>
		public void SetParams(uint dwUsers, ref uint dwPrevious)
		{
			try
			{
				lock (counts)
				{
					int[] last = (int[])counts[id];
					dwPrevious = last == null ? 0 : (uint)last[1];
					counts[id] = new int[] { (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds, (int)dwUsers };
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Seconds since 1970 (UTC) of the last count; 0 when never counted.
		/// </summary>
		public int LastCountedTime { get { return Last(0); } }

		public int LastCountedUsers { get { return Last(1); } }

		private int Last(int i)
		{
			lock (counts)
			{
				int[] last = (int[])counts[id];
				return last == null ? 0 : last[i];
			}
		}

		public void Dispose() {}
	}
}
