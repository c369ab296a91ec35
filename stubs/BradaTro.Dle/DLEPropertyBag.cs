// Stand-in for the DLE archive engine's property bag (native COM interop, namespace BradaTro.Dle), which
// cannot be had here. LogSubmit (018) fills it and hands it to DLELogClass.Log.
namespace BradaTro.Dle
{
	using System;
	using System.Collections;

	public interface IDLEPropertyBag
	{
		void Write(string name, ref object value);
	}

	/// <summary>
	/// Named values in the order they were first written; a second write replaces the value.
	/// </summary>
	public class DLEPropertyBagClass : IDLEPropertyBag
	{
		internal ArrayList names = new ArrayList();
		internal Hashtable values = new Hashtable();

		public void Write(string name, ref object value)
		{
			if (!values.ContainsKey(name)) names.Add(name);
			values[name] = value;
		}
	}
}
