/*
 * Two test classes each get their own AttendantFixture through IClassFixture, and with it their
 * own installed and running Attendant. AttendantTests reads a setting and the licensing mode
 * through proxies in a separate client AppDomain. WatchdogTests checks that the host is still
 * running after the watchdog's first check.
 */
namespace BradaTro.Tests.Attendant
{
	using System;
	using System.Net.Sockets;
	using System.Threading;
	using BradaTro.Licensing;
	using Xunit;

	public class AttendantTests : IClassFixture<AttendantFixture>
	{
		private readonly AttendantFixture attendant;

		public AttendantTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void ClientReadsASettingAndTheSoftwareModeThroughTheAttendant()
		{
			AppDomain domain;
			// The client's AppDomain is unloaded in the finally block, so a failed assertion does
			// not leave it loaded for the rest of the run.
			AttendantClient client = AttendantClient.Create(attendant, out domain);
			try
			{
				Assert.Equal(25, client.SmtpPort());
				// the licence stand-in refuses every key
				Assert.Equal(LicensingMode.Expired, client.SoftwareMode());
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}
	}

	public class WatchdogTests : IClassFixture<AttendantFixture>
	{
		private readonly AttendantFixture attendant;

		public WatchdogTests(AttendantFixture attendant)
		{
			this.attendant = attendant;
		}

		[Fact]
		public void HostOutlivesTheWatchdogsFirstCheck()
		{
			// the monitor checks the licence a minute after start and kills the host on any failure
			TimeSpan left = attendant.Started.AddSeconds(62) - DateTime.Now;
			// If more than 62 seconds have already passed, left is negative and the sleep is
			// skipped. For example, Started 10 s ago gives a sleep of about 52 s.
			if (left > TimeSpan.Zero)
				Thread.Sleep(left);
			Assert.False(attendant.Process.HasExited, attendant.Output);
			// The TcpClient constructor throws if nothing listens on the port, which fails the
			// test; the empty block only closes the connection.
			using (TcpClient probe = new TcpClient("127.0.0.1", attendant.Port)) {}
		}
	}
}
