using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Security.Principal;
using System.Runtime.InteropServices;

using Microsoft.Samples.Runtime.Remoting.Security;

namespace BradaTro.Ada.Security
{
	public class AdaSinkKey
	{
		public AdaSinkKey()
		{
		}	
	}

	public partial class AdaClientSink : BaseChannelSinkWithProperties, IClientChannelSink
	{   
		private IClientChannelSink nextSink;
		private IntPtr sharedLocation = IntPtr.Zero;
		private bool internalCalls = false;

		public AdaClientSink(IClientChannelSink next)
		{
			nextSink = next;    
		}    

		public void AsyncProcessRequest(
			IClientChannelSinkStack sinkStack, 
			IMessage msg, 
			ITransportHeaders headers, 
			Stream stream)
		{
			if(internalCalls)
			{
				// Retrieve shared key
				string key = GetSharedKey(msg); 
				if(key == null)
				{
					// key is not found
					// request key
					headers["X-Request-Key"] = "yes"; 
					sinkStack.Push(this, true);
					nextSink.AsyncProcessRequest(sinkStack, msg, headers, stream); 
				}
				else
				{
					// set calculated key
					headers["X-Key"] = key; 
					// send the client request through the client channel
					IClientChannelSink subsequentSink = nextSink.NextChannelSink;
					sinkStack.Push(this, false); 
					// try to send the request through subsequent sink
					// key is optimistic
					
					try
					{
						subsequentSink.AsyncProcessRequest(sinkStack, msg, headers, stream);
					}
					catch(RemotingException ex)
					{
						// if the previous optimistic key was wrong resend request with key request
						if(ex.Message == "VERIFY_FAIL")
						{
							// retry with key request and without the stale key
							sinkStack.Push(this, true);
							nextSink.AsyncProcessRequest(sinkStack, msg, KeyRequestHeaders(headers), stream); 
						}
						else
						{
							throw;
						}
					}
				}
            }			
            else
            {
                sinkStack.Push(this, false);
                nextSink.AsyncProcessRequest(sinkStack, msg, headers, stream);
            }
        }
        public void AsyncProcessResponse(
            IClientResponseChannelSinkStack sinkStack,
            object state,
            ITransportHeaders headers, 
            Stream stream)
        {        
			// retrieve key from headers
			if((bool)state && headers["X-Response-Key"] != null)
			{
				SaveSharedKey(headers["X-Response-Key"].ToString()); 
			}
			sinkStack.AsyncProcessResponse(headers, stream);
        }
        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return nextSink.GetRequestStream(msg, headers);
        }
        public void ProcessMessage(
            IMessage msg,
            ITransportHeaders requestHeaders, 
            Stream requestStream, 
            out ITransportHeaders responseHeaders,
            out Stream responseStream)
        {
			if(internalCalls)
			{
				// Retrieve shared key
				string key = GetSharedKey(msg); 
				
				if(key == null)
				{
					// key is not found
					// request key
					requestHeaders["X-Request-Key"] = "yes"; 
					nextSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
					// retrieve key from responseHeaders
					if(responseHeaders["X-Response-Key"] != null)
					{ 
						SaveSharedKey(responseHeaders["X-Response-Key"].ToString()); 
					}
				}
				else
				{
					// set calculated key
					requestHeaders["X-Key"] = key;
					// send the client request through the client channel
					try
					{
						IClientChannelSink subsequentSink = nextSink.NextChannelSink;
						// key is optimistic
						subsequentSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
					}
					catch(RemotingException ex)
					{
						if(ex.Message == "VERIFY_FAIL")
						{
							// retry with key request and without the stale key
							nextSink.ProcessMessage(msg, KeyRequestHeaders(requestHeaders), requestStream, out responseHeaders, out responseStream);
							// retrieve key from responseHeaders
							if(responseHeaders["X-Response-Key"] != null)
							{ 
								SaveSharedKey(responseHeaders["X-Response-Key"].ToString()); 
							}
						}
						else
						{
							throw;
						}
					}

				}
			}
			else
			{
				nextSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
			}
        } 

		public IClientChannelSink NextChannelSink
        {
            get 
            {
                return nextSink;
            }
        }
		
		/// <summary>
		/// A copy of the headers that asks for the key and leaves out X-Key; the channel cannot
		/// send a header whose value is null, and the server checks any X-Key it gets.
		/// </summary>
		private static ITransportHeaders KeyRequestHeaders(ITransportHeaders headers)
		{
			TransportHeaders result = new TransportHeaders();
			foreach(DictionaryEntry header in headers)
			{
				if(!"X-Key".Equals(header.Key))
					result[header.Key] = header.Value;
			}
			result["X-Request-Key"] = "yes";
			return result;
		}

		private string GetSharedKey(IMessage msg)
		{
			string result = null;
			if(sharedLocation == IntPtr.Zero)
			{
				// not initialized first call
				// builds the request to retrieve the shared key
				TransportHeaders th = new TransportHeaders();
				Stream inStream = new MemoryStream();
				th["X-Request-Key-Only"] = "yes";
				try
				{
					ITransportHeaders responseHeaders;
					Stream outStream;
					nextSink.NextChannelSink.ProcessMessage(msg, th, inStream, out responseHeaders, out outStream);
					// retrieve response key
					if(responseHeaders["X-Response-Key"] != null)
					{ 
						SaveSharedKey(responseHeaders["X-Response-Key"].ToString()); 
					}
				}
				catch(RemotingException) {}
			}
			if(sharedLocation != IntPtr.Zero)
			{
				// try to retrieve key
				try
				{
					result = Marshal.PtrToStringAnsi(sharedLocation); 
				} 
				catch 
				{
				}
			}

			return result;
		}

		#region Properties specifying for chain
		/// <summary>
		/// Implements BaseChannelSinkWithProperties
		/// Values used to setup sink which use ObjRef
		/// </summary>
		public override object this[object key]
		{
			get
			{
				// key planned to be used with ObjRef
				if(key == typeof(AdaSinkKey))
					return this; 
				if(key.ToString() == "internal_calls")
					return internalCalls;
				return null;
			}
			set
			{
				internalCalls = (bool)value;
			}
		}
		public override ICollection Keys
		{
			get
			{
				// keys used with ObjRef
				ArrayList keys = new ArrayList(1); 
				keys.Add(typeof(AdaSinkKey)); 
				keys.Add("internal_calls");
				return keys;
			}
		}
		public bool InternalCalls
		{
			get
			{
				return internalCalls;
			}
			set
			{
				internalCalls = value;
			}
		}
		#endregion // Properties
	} // class AdaClientSink : BaseChannelSinkWithProperties, IClientChannelSink, IChannelSinkBase

	// windows authentication handler
	public class AdaHandler: IWindowsAuthentication
	{
		public AdaHandler()
		{
		}

		public void OnAuthenticate(IIdentity identity, out IPrincipal user)
		{  
			// generate principal here
			AdaAuthentication aa = AdaAuthentication.CreateInstance();
			aa.OnAuthenticate(identity, out user);
		}
	}

	public class AdaServerSink : BaseChannelSinkWithProperties, IServerChannelSink, IDisposable
	{
		private IServerChannelSink nextSink;
		private string sharedKey;
		private IntPtr keyHandle; 
		private bool disposed = true;
		public AdaServerSink(IServerChannelSink next, byte[] sharedKey)
		{
			nextSink = next;
			this.sharedKey = Convert.ToBase64String(sharedKey);
			// faster marshalling to ASNI
			keyHandle = Marshal.StringToCoTaskMemAnsi(this.sharedKey); 
			disposed = false;
		}
		
		~AdaServerSink()
		{
            Dispose();
		}

		public void Dispose()
		{
			if(!disposed)
			{
				// clear class members
				if(keyHandle != IntPtr.Zero)
				{
					Marshal.FreeCoTaskMem(keyHandle);
                    keyHandle = IntPtr.Zero;
                }
                disposed = true;
				GC.SuppressFinalize(this);
			}
		}
		
		public IServerChannelSink NextChannelSink 
        {
            get 
            { 
                return nextSink; 
            }
		}

		public Stream GetResponseStream(
			IServerResponseChannelSinkStack sinkStack, 
			object state, 
			IMessage msg, 
			ITransportHeaders headers)
		{
			return null;
		} 

		public ServerProcessing ProcessMessage(
			IServerChannelSinkStack sinkStack,
			IMessage requestMsg, 
			ITransportHeaders requestHeaders,
			Stream requestStream,
			out IMessage responseMsg, 
			out ITransportHeaders responseHeaders,
			out Stream responseStream) 
		{ 
			// check if should respond whith key
			bool respondWithKey = false;
			bool onlyKey = false;
			if(requestHeaders["X-Request-Key"] != null && requestHeaders["X-Request-Key"].ToString() == "yes")
			{ 
				respondWithKey = true;
			}
			if(requestHeaders["X-Request-Key-Only"] != null && requestHeaders["X-Request-Key-Only"].ToString() == "yes")
			{ 
				respondWithKey = true;
				onlyKey = true;
			}
			// mark stack with request key requirement
			sinkStack.Push(this, respondWithKey);
			// check for key only request
			ServerProcessing result;
			if(onlyKey == false)
			{
				if(requestHeaders["X-Key"] != null)
				{
					// is there the appropriate key?
					string incomingKey;
					// validate incoming key
					try
					{
						incomingKey = requestHeaders["X-Key"].ToString();
					} catch
					{
						throw new RemotingException("VERIFY_FAIL");
					}
					if(incomingKey != sharedKey)
					{
						throw new RemotingException("VERIFY_FAIL"); 
					}

					// set system principal for thread execution; the worker thread's own
					// principal comes back once the call is done
					IPrincipal systemPrincipal = AdaAuthentication.GetSystemPrincipal();
					IPrincipal threadPrincipal = Thread.CurrentPrincipal;
					Thread.CurrentPrincipal = systemPrincipal; 
					
					// pass to next sinks
					IServerChannelSink myNextSink = nextSink.NextChannelSink; 
					try
					{
						result = myNextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
					}
					finally
					{
						Thread.CurrentPrincipal = threadPrincipal;
					}
			
				}
				else
				{
					result = nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
				}
			}
			else
			{
				responseMsg = null;
				responseHeaders = new TransportHeaders();
				responseStream = new MemoryStream();
				result = ServerProcessing.Complete;
			}
				
			// set key
			if(respondWithKey)
			{
				responseHeaders["X-Response-Key"] = keyHandle.ToString() + "@" + System.Diagnostics.Process.GetCurrentProcess().Id; 
			}
			
			return result;
        }
        public void AsyncProcessResponse(
            IServerResponseChannelSinkStack sinkStack,
            object state,
            IMessage msg,
            ITransportHeaders headers,
            Stream stream)
        {
			// do your own stuff 
			if((bool)state)
			{
				headers["X-Response-Key"] = keyHandle.ToString() + "@" + System.Diagnostics.Process.GetCurrentProcess().Id; 
			}
			// send back more stuff 
            sinkStack.AsyncProcessResponse(msg, headers, stream);
        }
	}

	#region Providers
	public class AdaClientSinkProvider: IClientChannelSinkProvider
    {
		private IClientChannelSinkProvider nextProvider;
						
		public AdaClientSinkProvider(IDictionary properties, ICollection providerData)
		{ 
		}
		
		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {    
			IClientChannelSink nextSink = nextProvider.CreateSink(channel, url, remoteChannelData); 
			return new AdaClientSink(nextSink);
		} 
		
		public IClientChannelSinkProvider Next
        {
            get 
            {
                return nextProvider;
            }
            set
            {
				if(value is SecurityClientChannelSinkProvider)
				{
					nextProvider = value;
				}
				else	
				{
					throw new RemotingException("Next sink provider is not SecurityClientChannelSinkProvider");
				}
            }
        }
    }
	public class AdaServerSinkProvider: IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider nextProvider;
		private string algorithmName;
		private byte[] sharedKey;
		private int keySize;

		public AdaServerSinkProvider(IDictionary properties, ICollection providerData)
		{
			algorithmName = (string)properties["algorithm"]; 
			string tempKeySize = (string)properties["keySize"];
			if(algorithmName == null || tempKeySize == null)
			{
				throw new RemotingException("Algorithm and key size should be specified in configuration of AdaServerSinkProvider");  
			}
			keySize = int.Parse(tempKeySize);

			// generate the secret key
			System.Security.Cryptography.SymmetricAlgorithm alg = System.Security.Cryptography.SymmetricAlgorithm.Create(algorithmName);
			alg.KeySize = keySize;
			
			// generate a symmetric Key
			alg.GenerateKey();
			// store key
			sharedKey = alg.Key;
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			IServerChannelSink nextSink = nextProvider.CreateSink(channel);
			return new AdaServerSink(nextSink, sharedKey);
        }
		public IServerChannelSinkProvider Next 
        {
            get 
            { 
                return nextProvider; 
            }
            set 
            { 
				if(value is SecurityServerChannelSinkProvider)
				{
					nextProvider = value;
				}
				else	
				{
					throw new RemotingException("Next sink provider is not SecurityServerChannelSinkProvider");
				}
            }
		}

		public void GetChannelData(IChannelDataStore channelData)
		{ 
		} 
	}     
	#endregion // Providers 
}
