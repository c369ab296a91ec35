namespace BradaTro.Tests.Attendant
{
	using System;
	using System.Collections;
	using BradaTro.CS;
	using BradaTro.Licensing;
	using IXROREL.NS;

	/// <summary>
	/// A client of the Attendant in an AppDomain of its own, configured like the product's clients:
	/// well-known proxies for the published components over a tcp channel with the Ada client sinks.
	/// </summary>
	public class AttendantClient : DomainSide
	{
		public static AttendantClient Create(AttendantFixture attendant, out AppDomain domain)
		{
			return attendant.CreateClient<AttendantClient>("client", out domain, typeof(CSCoordinator), typeof(RCInformation), typeof(NotificationServices));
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
