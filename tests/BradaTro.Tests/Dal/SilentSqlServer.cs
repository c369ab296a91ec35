namespace BradaTro.Tests.Dal
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Threading;

	/// <summary>
	/// A port on 127.0.0.1 where no SQL Server answers: each connection is accepted and closed at once,
	/// so SqlClient fails at once instead of waiting out its connect timeout.
	/// </summary>
	public class SilentSqlServer : IDisposable
	{
		private TcpListener listener;
		public readonly int Port;

		public SilentSqlServer()
		{
			listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread accept = new Thread(delegate()
			{
				try
				{
					while (true)
						listener.AcceptSocket().Close();
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
				}
			});
			accept.IsBackground = true;
			accept.Start();
		}

		/// <summary>The builder configuration of a database on this port, as the web saves it.</summary>
		public string Config
		{
			get
			{
				return "<SqlDatabase xmlns=\"http://www.landetro.com/bradatro\"><Server>127.0.0.1," + Port +
					"</Server><DB>Archive</DB><Login>archiver</Login><Password>secret</Password><AuthenticationType>SqlServer</AuthenticationType></SqlDatabase>";
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
