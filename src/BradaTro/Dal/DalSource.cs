namespace BradaTro.Dal
{
	using System;

	/// <summary>
	/// The source of a message (DalMessage.Source); nothing reads members of it.
	/// </summary>
	[Serializable]
	public class DalSource
	{
		public DalSource()
		{
		}
	}
}
