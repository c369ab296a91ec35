namespace BradaTro.Utilities
{
	using System.Data;

	/// <summary>
	/// Gives a binary column in slices: GetReaderData returns a reader whose first row holds, at
	/// DataIndex, the bytes [offset, offset + size) of a value of Length bytes.
	/// </summary>
	public interface IDataReaderProvider
	{
		int Length { get; }

		int DataIndex { get; }

		void Open();

		void Close();

		IDataReader GetReaderData(int offset, int size);
	}
}
