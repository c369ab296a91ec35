namespace BradaTroUpgrade.Components
{
	using System.Windows.Forms;

	public enum ServerType
	{
		SQLServer
	}

	/// <summary>
	/// A combo box for a server name. The network's SQL servers cannot be browsed here, so the
	/// box offers its items and takes the name the user types.
	/// </summary>
	public class ServerComboBox : ComboBox
	{
		public bool AutoRefresh { get; set; }
		/// <summary>The domain to look in; null for the machine's own.</summary>
		public string DomainName { get; set; }
		public ServerType ServerType { get; set; }
	}
}
