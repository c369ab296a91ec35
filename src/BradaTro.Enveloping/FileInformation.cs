namespace BradaTro.Enveloping
{
	/// <summary>
	/// A queued item: its file and whether it was imported (.txt) rather than fetched (.raw).
	/// </summary>
	public struct FileInformation
	{
		public string sFilename;
		public bool bImported;
	}
}
