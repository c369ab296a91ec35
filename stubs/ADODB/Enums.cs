// Stands in for the enumerations of Microsoft ActiveX Data Objects (ADODB, a COM library); the
// values are those the callers pass on.
namespace ADODB
{
	public enum CursorTypeEnum
	{
		adOpenForwardOnly = 0,
		adOpenDynamic = 2,
		adOpenStatic = 3
	}

	public enum LockTypeEnum
	{
		adLockUnspecified = -1,
		adLockPessimistic = 2,
		adLockOptimistic = 3,
		adLockBatchOptimistic = 4
	}

	public enum CommandTypeEnum
	{
		adCmdText = 1
	}

	public enum ObjectStateEnum
	{
		adStateClosed = 0,
		adStateOpen = 1
	}

	public enum AffectEnum
	{
		adAffectCurrent = 1
	}

	public enum CursorLocationEnum
	{
		adUseServer = 2
	}

	public enum ExecuteOptionEnum
	{
		adAsyncFetch = 32
	}

	public enum ConnectModeEnum
	{
		adModeRead = 1
	}

	public enum RecordCreateOptionsEnum
	{
		adFailIfNotExists = -1
	}

	public enum RecordOpenOptionsEnum
	{
		adOpenRecordUnspecified = -1
	}

	public enum StreamTypeEnum
	{
		adTypeBinary = 1,
		adTypeText = 2
	}

	public enum StreamWriteEnum
	{
		adWriteChar = 0,
		adWriteLine = 1
	}

	public enum SaveOptionsEnum
	{
		adSaveCreateNotExist = 1,
		adSaveCreateOverWrite = 2
	}
}
