/*
 * When source archiving is disabled, sets Source.File to the empty string, which later filters
 * treat as no source. It always returns true, so it never stops archiving.
 */
using System.Diagnostics;
using BradaTro.Enveloping;
using BradaTro.CS;

namespace BradaTro.Logging
{
public class SourceFilter : ILogFilter
{
	const string _cat = "LogFilters";

	public SourceFilter()
	{
		// nothing to do
	}

	#region ILogFilter Members

	public bool Init(string baseDir)
	{
		return true;
	}

	public bool Process(Envelope envelope, CSArchiving configuration)
	{
		Trace.WriteLine("SourceFilter - process", _cat);

		if (configuration.ArchiveSource == false)
		{
			Trace.WriteLine("Source filter - source archiving is disabled", _cat);
			envelope.Source.File = "";
		}

		return true;
	}

	public void Terminate()
	{
		// nothing to do
	}

	#endregion
}

}
