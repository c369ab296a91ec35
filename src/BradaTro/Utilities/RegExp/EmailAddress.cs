namespace BradaTro.Utilities.RegExp
{
	using System;
	using System.Text.RegularExpressions;

	/// <summary>
	/// The first e-mail address a regular expression finds in a text, split into local part and
	/// domain. IsValid is false when the text holds none.
	/// </summary>
	public class EmailAddress
	{
		private static readonly Regex pattern = new Regex(
			@"(?<local>[\w!#$%&'*+/=?^`{|}~-]+(\.[\w!#$%&'*+/=?^`{|}~-]+)*)@(?<domain>[\w-]+(\.[\w-]+)+)",
			RegexOptions.Compiled);

		private bool isValid;
		private string localPart = "";
		private string domain = "";

		public EmailAddress(string text)
		{
			Match m = pattern.Match(text == null ? "" : text);
			isValid = m.Success;
			if (isValid)
			{
				localPart = m.Groups["local"].Value;
				domain = m.Groups["domain"].Value;
			}
		}

		public bool IsValid { get { return isValid; } }
		public string LocalPart { get { return localPart; } }
		public string Domain { get { return domain; } }
	}
}
