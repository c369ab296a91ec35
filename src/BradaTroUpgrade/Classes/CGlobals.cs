/*
 * Holds values shared across the upgrade: a progress state enum, the status texts it shows, trace
 * helpers and an error box. Some texts are composite format strings whose {0} takes a count. The
 * trace helpers put the caller's location in front of the message and write it to the Trace
 * listeners under a category, which defaults to "Upgrade".
 */
namespace BradaTroUpgrade.Classes
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// Progress states, trace helpers, the error box and the texts the upgrade shows.
	/// </summary>
	public static class CGlobals
	{
		public enum StateEnumeration { None, Download, Upload, Finish }

		public const string DB_VERIFY_INIT = "Verifying the upgrade...";
		public const string DB_VERIFY_FILES = "Looking for e-mail files left by a previous upgrade...";
		public const string DB_VERIFY_FILES_PRESENT = "E-mail files left by a previous upgrade were found.";
		/// <summary>
		/// Pass this through string.Format with the e-mail count, e.g. 12 gives "12 e-mails to
		/// upgrade.".
		/// </summary>
		public const string DB_VERIFY_EMAIL_COUNT = "{0} e-mails to upgrade.";
		public const string DB_VERIFY_TABLES = "Checking the MailArchiver 3 database tables...";
		public const string DB_VERIFY_TABLES_UPGRADE = "The MailArchiver 3 database tables were upgraded.";
		public const string DB_VERIFY_TABLES_UPGRADE_FAIL = "The MailArchiver 3 database tables could not be upgraded.";
		public const string VERIFY_END = "Verification succeeded.";
		public const string VERIFY_ERROR = "Verification failed.";
		public const string STATISTICS_NA = "N/A";
		public const string DB_MIGRATE_FINISH_ERROR = "{0} e-mails could not be upgraded.";
		public const string WAIT_TOCLOSE = "Please wait while the upgrade stops...";

		/// <summary>
		/// The category that the two-argument overloads use.
		/// </summary>
		private const string CATEGORY = "Upgrade";

		public static void Trace(string where, string message)
		{
			Trace(where, message, CATEGORY);
		}

		public static void Trace(string where, string message, string category)
		{
			// Trace.WriteLine with a category puts the category first, so Trace("Verify", "done")
			// comes out as "Upgrade: Verify: done".
			System.Diagnostics.Trace.WriteLine(where + ": " + message, category);
		}

		public static void TraceError(string where, string message)
		{
			TraceError(where, message, CATEGORY);
		}

		public static void TraceError(string where, string message, string category)
		{
			// The same layout as Trace, with "ERROR " in front of the location.
			System.Diagnostics.Trace.WriteLine("ERROR " + where + ": " + message, category);
		}

		public static void ErrorMessage(IWin32Window owner, string message)
		{
			// A modal OK box with the error icon and a fixed title, parented to owner.
			MessageBox.Show(owner, message, "LANDETRO MailArchiver Upgrade", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}
	}
}
