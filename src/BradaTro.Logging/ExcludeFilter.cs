/*
 * Decides archiving from a list of exclude entries. Account entries match an owner's Guid exactly,
 * and other entries treat Data as a wildcard pattern tested against every header address. The
 * search stops at the first hit. In ExcludeIf mode a hit clears Archive; in any other enabled mode
 * Archive survives only on a hit, so the list works as an include list. With no entries, ExcludeIf
 * keeps the message and the other mode drops it.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using BradaTro.Enveloping;
using BradaTro.CS;

namespace BradaTro.Logging
{
public class ExcludeFilter : ILogFilter
{
	const string _cat = "LogFilters";

	public ExcludeFilter()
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
		Trace.WriteLine("ExcludeFilter - process", _cat);

		// exclude is disabled
		if (configuration.Exclude.Mode == ExcludeMode.Disabled)
		{
			Trace.WriteLine("Exclusion is disabled", _cat);
			return true;
		}

		bool found = false;

		foreach (ExcludeEntry entry in configuration.Exclude.Entries)
		{
			// exclude by user guid
			if(entry.Type == ExcludeEntryType.Account)
			{
				if (FindUser(envelope, entry.Data) == true)
				{
					found = true;
					break;
				}
			}
			else
			{
				if (FindEmail(envelope, entry.Data) == true)
				{
					found = true;
					break;
				}
			}
		}

		// no user found, archive it
		if(configuration.Exclude.Mode == ExcludeMode.ExcludeIf)		
		{
			envelope.Archive = envelope.Archive && (!found);
		}
		// user found, archive it
		else
		{
			envelope.Archive = envelope.Archive && (found);
		}

		Trace.WriteLine("ExcludeFilter - result - Archive: " + envelope.Archive, _cat);

		return envelope.Archive;
	}

	public void Terminate()
	{
		// nothing to do
	}

	#endregion

	private bool FindUser(Envelope envelope, string guid)
	{
		foreach (EmailUser user in envelope.Owners)
		{
			// Plain string equality, so the Guid text must match exactly, including case.
			if (user.Guid == guid)
			{
				Trace.WriteLine("User found: " + guid, _cat);
				return true;
			}
		}
		return false;
	}

	private bool FindEmail(Envelope envelope, string pattern)
	{
		foreach (EmailAddress address in envelope.Header.Addresses)
		{
			StringBuilder sb = new StringBuilder();
			foreach(char c in pattern)
			{
				switch(c)
				{
					case '*':
						sb.Append(".*");
						break;
					case '?':
						sb.Append(".");
						break;
					case '$':
					case '(':
					case ')':
					case '+':
					case '.':
					case '[':
					case '\\':
					case '^':
					case '{':
					case '|':
						sb.AppendFormat("\\{0}", c);
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			Match m = Regex.Match(address.Email, sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Compiled);
			// The regex is not anchored, so a hit counts only when the first match spans the whole
			// address. For example, a?c tested against xabc first matches abc, which is 3
			// characters against 4, so it fails.
			if (m.Length == address.Email.Length)
			{
				Trace.WriteLine("Email found: " + address.Email + " in pattern: " + pattern, _cat);
				return true;
			}
		}
		return false;
	}

}


}
