namespace BradaTro.Web.Code
{
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>
	/// Lists SQL Server instances by asking the SQL Server Browser service of this machine
	/// (UDP 1434). Gives an empty list when none answers.
	/// </summary>
	public class SqlLocator
	{
		public static string[] GetServers()
		{
			ArrayList servers = new ArrayList();
			try
			{
				using (UdpClient udp = new UdpClient())
				{
					udp.Client.ReceiveTimeout = 1000;
					IPEndPoint browser = new IPEndPoint(IPAddress.Loopback, 1434);
					udp.Send(new byte[] { 0x03 }, 1, browser);
					byte[] answer = udp.Receive(ref browser);
					// 0x05, 2-byte length, then "ServerName;S;InstanceName;I;...;;" per instance
					string text = Encoding.ASCII.GetString(answer, 3, answer.Length - 3);
					foreach (string instance in text.Split(new string[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
					{
						string[] f = instance.Split(';');
						string server = null, name = null;
						for (int i = 0; i + 1 < f.Length; i += 2)
						{
							if (f[i] == "ServerName") server = f[i + 1];
							if (f[i] == "InstanceName") name = f[i + 1];
						}
						if (server != null)
							servers.Add(name == null || name == "MSSQLSERVER" ? server : server + "\\" + name);
					}
				}
			}
			catch (SocketException)
			{
			}
			return (string[])servers.ToArray(typeof(string));
		}
	}
}
