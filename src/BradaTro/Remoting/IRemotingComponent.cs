namespace IXROREL.Remoting
{
	/// <summary>
	/// A component that the Attendant creates once, initialises with its settings folder and publishes
	/// over remoting.
	/// </summary>
	public interface IRemotingComponent
	{
		bool Init(string configDir);
		void UnInit();
	}
}
