/*
 * Builds IMAP providers and connection tests from an XML configuration string that deserializes
 * into ImapLocation. CreateTest and CreateProvider both parse the string with ParseLocation, then
 * read the timeout from the ImapTimeout app setting, which stays at 60 seconds when missing or
 * empty. CreateProvider also reads ImapBatchSize, defaulting to int.MaxValue. A non-numeric
 * setting makes int.Parse throw out of the create call.
 */
using BradaTro.Exceptions;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BradaTro.DS
{
	/// <summary>
	/// Summary description for ImapProviderBuilder.
	/// </summary>
	public class ImapProviderBuilder : IProviderBuilder
	{
		private const string _cat = "ImapProviderBuilder";

		public ImapProviderBuilder()
		{
		}


		/// <summary>
		/// Parses with DTDs prohibited and no resolver, so a document with a DTD fails with
		/// XmlException. XmlSerializer wraps content errors in InvalidOperationException, and both
		/// become a DSException with DS_CONSTRUCTOR_FAILED_FOR_CONFIGSTRING.
		/// </summary>
		private ImapLocation ParseLocation(string sLocation)
		{
			try
			{
				XmlSerializer xs = new XmlSerializer(typeof(ImapLocation));
				
				StringReader sr = new StringReader(sLocation);
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.DtdProcessing = DtdProcessing.Prohibit;
				settings.XmlResolver = null;
				XmlReader reader = XmlReader.Create(sr, settings);
				return (ImapLocation)xs.Deserialize(reader);
			}
			catch (XmlException e)
			{
				Trace.WriteLine(string.Format("ERROR: Cannot parse config string[{0}]", e.Message), ImapProviderBuilder._cat);
				throw new DSException(DSError.DS_CONSTRUCTOR_FAILED_FOR_CONFIGSTRING, e);
			}
			catch (InvalidOperationException e)
			{
				Trace.WriteLine(string.Format("ERROR: Cannot parse config string[{0}]", e.Message), ImapProviderBuilder._cat);
				throw new DSException(DSError.DS_CONSTRUCTOR_FAILED_FOR_CONFIGSTRING, e);
			}
		}

		#region IProviderBuilder Members

		/// <summary>
		/// Needs no setup: configDir is ignored and the call always returns true.
		/// </summary>
		public bool Init(string configDir)
		{
			Trace.WriteLine("Init: >>", ImapProviderBuilder._cat);

			Trace.WriteLine("Init: <<", ImapProviderBuilder._cat);
			return true;
		}

		public IProviderTest CreateTest(string configString)
		{
			Trace.WriteLine("CreateTest: >>", ImapProviderBuilder._cat);

			ImapLocation location = ParseLocation(configString);

			string ssTimeout = System.Configuration.ConfigurationSettings.AppSettings["ImapTimeout"];
			int iTimeout = 60;			//in seconds
			if (ssTimeout != null && ssTimeout.Length > 0)
			{
				// A value that is not an integer throws FormatException here, before any test
				// object is made.
				iTimeout = int.Parse(ssTimeout);
			}

			ImapProviderTest pt = new ImapProviderTest(location, iTimeout);

			Trace.WriteLine("CreateTest: <<", ImapProviderBuilder._cat);
			return pt;
		}

		public IProvider CreateProvider(string configString)
		{
			Trace.WriteLine("CreateProvider: >>", ImapProviderBuilder._cat);

			ImapLocation location = ParseLocation(configString);

			int iTimeout = 60;			//in seconds
			string ss = System.Configuration.ConfigurationSettings.AppSettings["ImapTimeout"];
			if (ss != null && ss.Length > 0)
			{
				iTimeout = int.Parse(ss);
			}

			// int.MaxValue leaves the cap in ImapProvider.Process equal to the mailbox's message
			// count.
			int iBatchSize = int.MaxValue;
			ss = System.Configuration.ConfigurationSettings.AppSettings["ImapBatchSize"];
			if (ss != null && ss.Length > 0)
			{
				iBatchSize = int.Parse(ss);
			}
			ImapProvider provider = new ImapProvider(location, iBatchSize, iTimeout);

			Trace.WriteLine("CreateProvider: <<", ImapProviderBuilder._cat);
			return provider;
		}

		#endregion

	}
}
