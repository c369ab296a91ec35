namespace IXROREL.NS
{
	/// <summary>
	/// What an AttachmentObject asks of the subsystem that holds its message: attachments are
	/// numbered instances in that subsystem's table.
	/// </summary>
	public interface IAttManage
	{
		int AddAttachment( int iInstance, string sContentType, string sFileName );
		void Write( int iInstance, string sData );
		void Write( int iInstance, string sData, bool bLine );
		void Write( int iInstance, byte[] byData );
		void Flush( int iInstance );
		string GetAttHeader( int iInstance, string sHeader );
		void SetAttHeader( int iInstance, string sHeader, string sValue );
		void FreeInstance( int iInstance );
	}
}
