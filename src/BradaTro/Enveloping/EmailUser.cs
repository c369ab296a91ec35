/*
 * Serializable holder for a user's Guid string and an IsPrimary flag, which stay null and false
 * until they are set.
 */
namespace BradaTro.Enveloping
{
	/// <summary>
	/// Summary description for EmailUser.
	/// </summary>
	[System.Serializable]
	public class EmailUser
	{
		#region Variables
		private	string	guid;
		private bool isprimary;
		#endregion

		#region Contructors
		public EmailUser()
		{
			
		}
		#endregion

		#region Public properties
		public string Guid
		{
			get {return guid;}
			set {guid=value;}
		}

		public bool IsPrimary
		{
			get {return isprimary;}
			set {isprimary=value;}
		}
		#endregion
	}
}
