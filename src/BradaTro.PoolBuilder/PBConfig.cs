using System;
using System.Runtime.Remoting;

namespace BradaTro.PoolBuilder
{
	/// <summary>
	/// This is just the test client.
	/// </summary>
	class PBConfig
	{
		/// <summary>
		/// The entry point has an empty body, so running this executable does nothing.
		/// </summary>
		[MTAThread]
		static void Main(string[] args)
		{
		}
	}

}
