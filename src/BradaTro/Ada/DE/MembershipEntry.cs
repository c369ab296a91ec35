/*
 * Pairs a boolean flag with the time it was recorded.
 */
using System;

namespace BradaTro.Ada.DE
{
	internal struct MembershipEntry
	{
		internal DateTime timeStamp;
		internal bool b;
	}

}
