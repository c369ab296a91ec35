/*
 * Starts the SqlServer.exe build output under mono on a free local port over a data folder, and
 * gives tests connection configurations and a way to insert whole messages. The constructor copies
 * the data folder when none is given, launches the process, collects its output on background
 * reader threads and blocks until it prints "listening". Write opens one transaction and chains
 * the message, address, owner, attachment, body and source procedures on it, with Upload and Call
 * building the commands. Dispose sends a newline to stop the process, kills it after ten seconds,
 * then removes a copied folder.
 */
namespace BradaTro.Tests.Dal
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.IO;
	using System.Text;
	using System.Threading;

	/// <summary>
	/// The SQL Server stand-in (SqlServer.exe of the build) started as the README says, on a free port
	/// of 127.0.0.1, over an installation's sqldata folder or a copy of the shipped one (logins sa,
	/// archiver and browser; the database Archive); stopped with Enter.
	/// </summary>
	public class SqlStandIn : IDisposable
	{
		/// <summary>
		/// Chosen when the object is built, before the process starts; Config and Write both read
		/// it.
		/// </summary>
		public readonly int Port = TestHost.FreePort();
		public readonly string DataDir;
		private readonly Process process;
		/// <summary>
		/// True only when the constructor made its own copy, so Dispose deletes data it created and
		/// leaves a caller's folder in place.
		/// </summary>
		private readonly bool copied;
		/// <summary>
		/// Filled from the process's stdout and stderr reader threads, so every access locks it.
		/// </summary>
		private readonly StringBuilder output = new StringBuilder();

		public SqlStandIn() : this(null)
		{
		}

		public SqlStandIn(string dataDir)
		{
			if (dataDir == null)
			{
				// A fresh GUID in the folder name keeps parallel instances from sharing or
				// overwriting one copy.
				dataDir = Path.Combine(Path.GetTempPath(), "sqldata-" + Guid.NewGuid().ToString("N"));
				Copy(Path.Combine(TestHost.Repo, "sqldata"), dataDir);
				copied = true;
			}
			DataDir = dataDir;
			string bin = Path.GetDirectoryName(new Uri(typeof(SqlStandIn).Assembly.CodeBase).LocalPath);
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(bin, "SqlServer.exe") + " " + Port + " " + DataDir);
			start.UseShellExecute = false;
			start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
			process = Process.Start(start);
			// Kills a still-running process if the domain unloads or the process exits without
			// Dispose, so no server outlives the test run.
			EventHandler end = delegate { if (!process.HasExited) process.Kill(); };
			AppDomain.CurrentDomain.DomainUnload += end;
			AppDomain.CurrentDomain.ProcessExit += end;
			process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { lock (output) output.AppendLine(e.Data); };
			// Asynchronous reads keep both redirected pipes drained; without them the child could
			// block on a full pipe before it prints "listening".
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
			// Polls every 100 ms for up to 300 rounds, about 30 seconds, and stops early if the
			// process has already exited.
			for (int i = 0; i < 300 && !Output.Contains("listening") && !process.HasExited; i++)
				Thread.Sleep(100);
			// Also reached after an early exit or a timeout; the exception carries all captured
			// output for diagnosis.
			if (!Output.Contains("listening"))
				throw new Exception("The SQL Server stand-in did not start:\n" + Output);
		}

		/// <summary>
		/// Recursive copy of files and subfolders; File.Copy without overwrite throws if a target
		/// file already exists.
		/// </summary>
		private static void Copy(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
			foreach (string dir in Directory.GetDirectories(from))
				Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		public string Output
		{
			get { lock (output) return output.ToString(); }
		}

		/// <summary>The builder configuration of the database for a login, as the web saves it.</summary>
		public string Config(string login, string password)
		{
			return "<SqlDatabase xmlns=\"http://www.landetro.com/bradatro\"><Server>127.0.0.1," + Port + "</Server><DB>Archive</DB><Login>" +
				login + "</Login><Password>" + password + "</Password><AuthenticationType>SqlServer</AuthenticationType></SqlDatabase>";
		}

		/// <summary>The archiving login's configuration (the Attendant's plug-ins use it).</summary>
		public string ArchiveConfig
		{
			get { return Config("archiver", "archiver"); }
		}

		/// <summary>The browsing login's configuration (the web uses it).</summary>
		public string BrowseConfig
		{
			get { return Config("browser", "browser"); }
		}

		/// <summary>
		/// Writes one message into the database Archive through the write procedures, as the upgrade
		/// tool's upload does: addresses (email, type, name), owners (directory id, hash, primary),
		/// attachments (file name, size), the body and the MIME source with its signature (EmailSignature
		/// XML, or null). Returns the new message id.
		/// </summary>
		public int Write(string threadIndex, int threadId, string topic, string subject, DateTime date, object[][] addresses, object[][] owners, object[][] attachments, string body, bool html, string source, string signature = null)
		{
			// Joins with single spaces the emails of addresses whose type (a[1]) is nonzero: types
			// 1, 0, 2 for x, y, z give "x z".
			StringBuilder recipients = new StringBuilder();
			foreach (object[] a in addresses)
				if (Convert.ToInt32(a[1]) != 0)
					recipients.Append(recipients.Length == 0 ? "" : " ").Append(a[0]);
			using (SqlConnection connection = new SqlConnection("server=\"127.0.0.1," + Port + "\";database=\"Archive\";uid=\"archiver\";pwd=\"archiver\";"))
			{
				connection.Open();
				// Every insert runs in this transaction; if any step throws, Commit is never
				// reached and disposing the connection discards the partial message.
				SqlTransaction transaction = connection.BeginTransaction();
				SqlCommand message = Call(connection, transaction, "AddEmailMessage", "@thread_id", threadId, "@thread_index", threadIndex, "@date", date,
					"@priority", 1, "@size", source.Length, "@full_subject", subject, "@attach_count", attachments.Length, "@encrypted", false,
					"@signed", false, "@recipients", recipients.ToString(), "@archdate", date.AddMinutes(5), "@message_id", "<" + Guid.NewGuid() + "@lab.local>", "@clean_subject", topic);
				// Output parameter that the procedure fills with the new message id, read after
				// execution.
				message.Parameters.Add("@id", SqlDbType.Int).Direction = ParameterDirection.Output;
				message.ExecuteNonQuery();
				int id = (int)message.Parameters["@id"].Value;
				foreach (object[] a in addresses)
					Call(connection, transaction, "AddEmailAddress", "@id", id, "@email", a[0], "@type", Convert.ToByte(a[1]), "@name", a[2]).ExecuteNonQuery();
				foreach (object[] o in owners)
					Call(connection, transaction, "AddEmailOwner", "@id", id, "@name", o[0], "@hash", o[1].ToString(), "@primary", o[2]).ExecuteNonQuery();
				// Attachment ids are the array positions, starting at 0.
				for (int i = 0; i < attachments.Length; i++)
					Call(connection, transaction, "AddEmailAttachment", "@id", id, "@attid", i, "@filename", attachments[i][0], "@attsize", attachments[i][1]).ExecuteNonQuery();
				Upload(Call(connection, transaction, "AddEmailBody", "@id", id, "@texttype", html ? ".htm" : ".txt", "@charset", "utf-8"), "UploadEmailBody", body);
				// DBNull.Value sends SQL NULL when no signature is given.
				Upload(Call(connection, transaction, "AddEmailSource", "@id", id, "@compressed", false, "@signature", (object)signature ?? DBNull.Value), "UploadEmailSource", source);
				transaction.Commit();
				return id;
			}
		}

		/// <summary>
		/// The add procedure returns a 16-byte binary pointer that the upload procedure takes to
		/// write the data; the whole text goes as UTF-8 bytes in a single first chunk.
		/// </summary>
		private static void Upload(SqlCommand add, string upload, string data)
		{
			add.Parameters.Add("@pointer", SqlDbType.Binary, 16).Direction = ParameterDirection.Output;
			add.ExecuteNonQuery();
			SqlCommand command = Call(add.Connection, add.Transaction, upload, "@pointer", add.Parameters["@pointer"].Value, "@isfirstchunk", true);
			command.Parameters.Add("@data", SqlDbType.Image).Value = Encoding.UTF8.GetBytes(data);
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Parameters alternate name and value; each name must be a string, and an odd count throws
		/// when the missing value is indexed.
		/// </summary>
		private static SqlCommand Call(SqlConnection connection, SqlTransaction transaction, string procedure, params object[] parameters)
		{
			SqlCommand command = new SqlCommand(procedure, connection, transaction);
			command.CommandType = CommandType.StoredProcedure;
			for (int i = 0; i < parameters.Length; i += 2)
				command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			return command;
		}

		/// <summary>
		/// A newline on standard input is the server's stop signal; the process is stopped before
		/// its copied data folder is deleted.
		/// </summary>
		public void Dispose()
		{
			if (!process.HasExited)
			{
				process.StandardInput.WriteLine();
				if (!process.WaitForExit(10000))
					process.Kill();
			}
			if (copied)
				Directory.Delete(DataDir, true);
		}
	}
}
