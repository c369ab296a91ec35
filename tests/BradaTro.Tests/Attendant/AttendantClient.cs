namespace BradaTro.Tests.Attendant
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Runtime.Remoting;
	using BradaTro.CS;
	using BradaTro.Licensing;
	using IXROREL.NS;

	/// <summary>
	/// A client of the Attendant in an AppDomain of its own, configured like the product's clients:
	/// well-known proxies for the published components over a tcp channel with the Ada client sinks.
	/// </summary>
	public class AttendantClient : MarshalByRefObject
	{
		private const string Config = @"<configuration><system.runtime.remoting><application>
  <client url='tcp://127.0.0.1:{0}'>
    <wellknown type='BradaTro.CS.CSCoordinator, BradaTro' url='tcp://127.0.0.1:{0}/CSCoordinator.rem' />
    <wellknown type='BradaTro.Licensing.RCInformation, BradaTro' url='tcp://127.0.0.1:{0}/RCInformation.rem' />
    <wellknown type='IXROREL.NS.NotificationServices, IXROREL.NS' url='tcp://127.0.0.1:{0}/NotificationServices.rem' />
  </client>
  <channels><channel ref='tcp'><clientProviders>
    <formatter ref='binary' />
    <provider type='BradaTro.Ada.Security.AdaClientSinkProvider, BradaTro' />
    <provider type='Microsoft.Samples.Runtime.Remoting.Security.SecurityClientChannelSinkProvider, Microsoft.Samples.Runtime.Remoting.Security' />
  </clientProviders></channel></channels>
</application></system.runtime.remoting></configuration>";

		public static AttendantClient Create(AttendantFixture attendant, out AppDomain domain)
		{
			string config = Path.Combine(attendant.Dir, "client" + Guid.NewGuid().ToString("N") + ".config");
			File.WriteAllText(config, string.Format(Config, attendant.Port));
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(new Uri(typeof(AttendantClient).Assembly.CodeBase).LocalPath);
			setup.ConfigurationFile = config;
			domain = AppDomain.CreateDomain("client", null, setup);
			AttendantClient client = (AttendantClient)domain.CreateInstanceAndUnwrap(typeof(AttendantClient).Assembly.FullName, typeof(AttendantClient).FullName);
			client.Configure(config);
			return client;
		}

		public void Configure(string config)
		{
			RemotingConfiguration.Configure(config, false);
		}

		public int SmtpPort()
		{
			return CSCoordinator.CreateInstance().Other.SmtpPort;
		}

		public LicensingMode SoftwareMode()
		{
			return RCInformation.CreateInstance().SoftwareMode;
		}

		/// <summary>
		/// As the web's forward page does: a template with placeholders and a message attached.
		/// </summary>
		public void Forward(string url, Hashtable templates, string attachment, MessageEnvelope envelope)
		{
			using (NotificationObject no = new NotificationObject(url))
			{
				using (AttachmentObject ao = no.AddAttachment("message/rfc822", "forwarded.eml"))
				{
					ao.Write(System.Text.Encoding.ASCII.GetBytes(attachment));
					ao.Flush();
					no.ResolveTemplates(templates);
					no.Submit(envelope);
				}
			}
		}

		public void SendRaw(string raw, MessageEnvelope envelope)
		{
			using (MessageObject mo = new MessageObject())
			{
				mo.Write(raw, false);
				mo.Flush();
				mo.Submit(envelope);
			}
		}
	}
}
