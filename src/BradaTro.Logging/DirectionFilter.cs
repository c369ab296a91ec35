/*
 * Lowers envelope.Archive according to the message direction and the matching archiving switch,
 * and returns the resulting flag. It can only turn archiving off, never on, and an unlisted
 * direction leaves the flag unchanged.
 */
using System.Diagnostics;
using BradaTro.Enveloping;
using BradaTro.CS;

namespace BradaTro.Logging
{
public class DirectionFilter : ILogFilter
{
	const string _cat = "LogFilters";

	public DirectionFilter()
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
		Trace.WriteLine("DirectionFilter - process", _cat);
		Trace.WriteLine("Direction: " + envelope.Header.Direction, _cat);

		switch (envelope.Header.Direction)
		{
			case EmailDirection.ExternalIn:
				envelope.Archive = envelope.Archive && configuration.ArchiveIncoming;
				break;
			case EmailDirection.ExternalOut:
				envelope.Archive = envelope.Archive && configuration.ArchiveOutgoing;
				break;
			case EmailDirection.Internal:
				envelope.Archive = envelope.Archive && configuration.ArchiveInternal;
				break;
			// A message going both ways is kept if either internal or outgoing archiving is on.
			// The incoming switch is not consulted.
			case EmailDirection.Both:
				envelope.Archive = envelope.Archive && (configuration.ArchiveInternal || configuration.ArchiveOutgoing);
				break;
			default:
				// unknown - the email will be archived
				break;
		}
		Trace.WriteLine("DirectionFilter - result - Archive: " + envelope.Archive, _cat);

		return envelope.Archive;
	}

	public void Terminate()
	{
		// nothing to do
	}

	#endregion
}

}
