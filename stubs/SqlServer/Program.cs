// Stand-in for SQL Server (a host that these machines lack): the program's start.
namespace SqlServer
{
	using System;
	using System.Globalization;
	using System.Threading;
	using Mono.Unix;
	using Mono.Unix.Native;

	public static class Program
	{
		/// <summary>mono SqlServer.exe PORT DATADIR: serves 127.0.0.1:PORT until Enter, SIGTERM or SIGINT.</summary>
		public static int Main(string[] args)
		{
			int port;
			if (args.Length != 2 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port > 65535)
			{
				Console.Error.WriteLine("usage: mono SqlServer.exe PORT DATADIR");
				return 2;
			}
			TdsListener listener = new TdsListener(new Engine(args[1]), port);
			listener.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + listener.Port);

			// Enter stops it; with no console input (stdin closed) only a signal does.
			ManualResetEvent stop = new ManualResetEvent(false);
			Thread input = new Thread(delegate() { if (Console.ReadLine() != null) stop.Set(); });
			input.IsBackground = true;
			input.Start();
			Thread signals = new Thread(delegate()
			{
				UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
				stop.Set();
			});
			signals.IsBackground = true;
			signals.Start();
			stop.WaitOne();

			listener.Stop();
			return 0;
		}
	}
}
