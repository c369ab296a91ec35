namespace BradaTro.Enveloping
{
	/// <summary>
	/// Name and decoded size of one attachment.
	/// </summary>
	[System.Serializable]
	public class EmailAttachment
	{
		private string name;
		private int size;

		public string Name
		{
			get {return name;}
			set {name=value;}
		}

		public int Size
		{
			get {return size;}
			set {size=value;}
		}
	}
}
