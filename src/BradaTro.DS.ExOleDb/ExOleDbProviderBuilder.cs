/*
 * Builds ExOleDbProvider instances and their tests from an XML config string. Init must run first:
 * it creates the AdaExchange used for URL lookup and reads the batch limit. Each CreateProvider or
 * CreateTest call then parses the config into an ExOleDbLocation and asks the exchange for the
 * mailbox's file and http store URLs. Parse and lookup failures surface as DSException with
 * WrongConfig.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Xml;
using System.Xml.Serialization;
using BradaTro.Ada.Services;
using BradaTro.Exceptions;

namespace BradaTro.DS
{
	public class ExOleDbProviderBuilder : IProviderBuilder
	{
        private const string _cat = "ExOleDbBuilder";

        private string configDir;
        private AdaExchange exchange;
        /// <summary>
        /// Defaults to int.MaxValue, so without the ExOleDbBatchSize setting a pass is effectively
        /// unlimited.
        /// </summary>
        private int maxBatchSize = int.MaxValue;

		public ExOleDbProviderBuilder()
		{
		}

        #region IProviderBuilder Members

        public bool Init(string configDir)
        {
            Trace.WriteLine("Initializing", _cat);
            this.configDir = configDir;

            //load the AdaExchange
            Trace.WriteLine("Loading AdaExchange", _cat);
            exchange = AdaExchange.CreateInstance();

            // Only a proxy has channel sink properties; null means the exchange object is local.
            IDictionary props = IXROREL.Remoting.ChannelSinkProperties.Get(exchange);
            if(props != null)
            {
                props["internal_calls"] = true;
            }
            else
            {
                Trace.WriteLine("This instance is running under Remoting", _cat);
            }

            //read config file
            string batchConfig = ConfigurationSettings.AppSettings["ExOleDbBatchSize"];
            if(batchConfig != null)
            {
                // A non-numeric value makes Convert.ToInt32 throw out of Init; a value of zero or
                // less makes every provider pass stop before its first message.
                maxBatchSize = Convert.ToInt32(batchConfig);
            }
            Trace.WriteLine("Batch size = " + maxBatchSize, _cat);

            // Init never returns false; failures surface only as exceptions.
            return true;
        }

        public IProviderTest CreateTest(string configString)
        {
            Trace.WriteLine("Creating test from: " + configString, _cat);
            ExOleDbLocation location = ParseLocation(configString);

            Trace.WriteLine("Discovering mailbox url from: " + location.Mailbox, _cat);
            // Both URLs are resolved up front, so a failed lookup of either one fails creation,
            // even though the provider uses the http URL only as a fallback.
            string mailboxfile = DiscoverStoreUrl(location, UrlType.File);
            string mailboxhttp = DiscoverStoreUrl(location, UrlType.Http);
           
            Trace.WriteLine("Creating test...", _cat);
            return new ExOleDbProviderTest(mailboxfile, mailboxhttp);
        }

        public IProvider CreateProvider(string configString)
        {
            Trace.WriteLine("Creating provider from: " + configString, _cat);
            ExOleDbLocation location = ParseLocation(configString);

            Trace.WriteLine("Discovering mailbox url from: " + location.Mailbox, _cat);
            string mailboxfile = DiscoverStoreUrl(location, UrlType.File);
            string mailboxhttp = DiscoverStoreUrl(location, UrlType.Http);

            Trace.WriteLine("Creating provider...", _cat);
            // Every provider gets the maxBatchSize that Init read for this builder.
            return new ExOleDbProvider(mailboxfile, mailboxhttp, maxBatchSize);
        }

        #endregion

        /// <summary>
        /// Expects the root element and namespace declared on ExOleDbLocation, with a Mailbox
        /// child. DTDs are rejected and no resolver is used. XmlSerializer reports malformed or
        /// mismatched input as InvalidOperationException, so both exception types map to
        /// WrongConfig.
        /// </summary>
        private ExOleDbLocation ParseLocation(string configString)
        {
            //deserialize config string
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(ExOleDbLocation));
                StringReader sr = new StringReader(configString);
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Prohibit;
                settings.XmlResolver = null;

                return (ExOleDbLocation) ser.Deserialize(XmlReader.Create(sr, settings));
            }
            catch(System.Xml.XmlException e)
            {
                Trace.WriteLine("Error: Cannot parse config string", _cat);
                throw new DSException(DSError.WrongConfig, e);
            }
            catch(InvalidOperationException e)
            {
                Trace.WriteLine("Error: Cannot parse config string", _cat);
                throw new DSException(DSError.WrongConfig, e);
            }
        }

        /// <summary>
        /// Any exception from the lookup becomes WrongConfig, including the NullReferenceException
        /// raised when Init has not yet set exchange.
        /// </summary>
        private string DiscoverStoreUrl(ExOleDbLocation location, UrlType type)
        {
            //use exchange to discover store url
            try
            {
                string mailboxUrl = exchange.GetStoreUrl(location.Mailbox, type);
                Trace.WriteLine("Store URL: " + mailboxUrl, _cat);
                return mailboxUrl;
            }
            catch(Exception e)
            {
                Trace.WriteLine("Error: Cannot discover url - " + e, _cat);
                throw new DSException(DSError.WrongConfig, e);
            }
        }
	}
}
