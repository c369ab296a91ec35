// Stand-in for Microsoft.Samples.Runtime.Remoting.Security, the Windows SSPI remoting sample that
// authenticates each remoting call (not available off Windows). Here the client sink carries the
// caller's user name (and, for a Windows identity, the local account it stands for) in headers and
// the server sink hands that identity to the configured IWindowsAuthentication, whose principal the
// call then runs under. It trusts the headers, so the server channel must only listen on 127.0.0.1.
// The caller is the Windows identity the thread impersonates (which the web's sign-in stand-in keeps
// in the named data slot "WebSignIn.Impersonated"), else the thread's signed-in user, else the
// process's account.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Principal;
using System.Threading;

namespace Microsoft.Samples.Runtime.Remoting.Security
{
	public interface IWindowsAuthentication
	{
		void OnAuthenticate(IIdentity identity, out IPrincipal user);
	}

	public class SecurityClientChannelSinkProvider : IClientChannelSinkProvider
	{
		private IClientChannelSinkProvider next;

		public SecurityClientChannelSinkProvider(IDictionary properties, ICollection providerData)
		{
		}

		public IClientChannelSinkProvider Next
		{
			get { return next; }
			set { next = value; }
		}

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			return new SecurityClientChannelSink(next.CreateSink(channel, url, remoteChannelData));
		}
	}

	public class SecurityServerChannelSinkProvider : IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider next;
		private IWindowsAuthentication handler;

		/// <summary>
		/// Provider attribute authenticationHandler: assembly-qualified name of the IWindowsAuthentication.
		/// </summary>
		public SecurityServerChannelSinkProvider(IDictionary properties, ICollection providerData)
		{
			string handlerType = (string)properties["authenticationHandler"];
			if(handlerType == null)
			{
				throw new RemotingException("authenticationHandler should be specified in configuration of SecurityServerChannelSinkProvider");
			}
			handler = (IWindowsAuthentication)Activator.CreateInstance(Type.GetType(handlerType, true));
		}

		public IServerChannelSinkProvider Next
		{
			get { return next; }
			set { next = value; }
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			return new SecurityServerChannelSink(next.CreateSink(channel), handler);
		}

		public void GetChannelData(IChannelDataStore channelData)
		{
		}
	}

	internal class SecurityClientChannelSink : IClientChannelSink
	{
		internal const string UserHeader = "X-Caller-Name";
		internal const string AccountHeader = "X-Caller-Account";
		private IClientChannelSink next;
		private Hashtable properties = new Hashtable();

		internal SecurityClientChannelSink(IClientChannelSink next)
		{
			this.next = next;
		}

		/// <summary>
		/// The identity the thread impersonates, else its signed-in user, else the account the
		/// process runs under.
		/// </summary>
		private static void SetCaller(ITransportHeaders headers)
		{
			IIdentity identity = Thread.GetData(Thread.GetNamedDataSlot("WebSignIn.Impersonated")) as IIdentity ?? Thread.CurrentPrincipal.Identity;
			if(!identity.IsAuthenticated || identity.Name.Length == 0)
			{
				identity = WindowsIdentity.GetCurrent();
			}
			headers[UserHeader] = identity.Name;
			WindowsIdentity windows = identity as WindowsIdentity;
			if(windows != null)
			{
				headers[AccountHeader] = new WindowsIdentity(windows.Token).Name;
			}
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			SetCaller(requestHeaders);
			next.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			SetCaller(headers);
			next.AsyncProcessRequest(sinkStack, msg, headers, stream);
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(headers, stream);
		}

		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return next.GetRequestStream(msg, headers);
		}

		public IClientChannelSink NextChannelSink
		{
			get { return next; }
		}

		public IDictionary Properties
		{
			get { return properties; }
		}
	}

	internal class SecurityServerChannelSink : IServerChannelSink
	{
		private IServerChannelSink next;
		private IWindowsAuthentication handler;
		private Hashtable properties = new Hashtable();

		internal SecurityServerChannelSink(IServerChannelSink next, IWindowsAuthentication handler)
		{
			this.next = next;
			this.handler = handler;
		}

		public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			string name = requestHeaders[SecurityClientChannelSink.UserHeader] as string;
			if(name == null)
			{
				throw new RemotingException("The caller is not authenticated");
			}
			// a Windows caller is the local account (its groups decide its Windows roles) under its own name
			string account = requestHeaders[SecurityClientChannelSink.AccountHeader] as string;
			IIdentity identity = account == null ? (IIdentity)new GenericIdentity(name, "Remoting") : new CallerIdentity(name, new WindowsIdentity(account).Token);
			IPrincipal user;
			handler.OnAuthenticate(identity, out user);
			IPrincipal saved = Thread.CurrentPrincipal;
			Thread.CurrentPrincipal = user;
			try
			{
				return next.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
			}
			finally
			{
				Thread.CurrentPrincipal = saved;
			}
		}

		public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
		{
			sinkStack.AsyncProcessResponse(msg, headers, stream);
		}

		public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
		{
			return null;
		}

		public IServerChannelSink NextChannelSink
		{
			get { return next; }
		}

		public IDictionary Properties
		{
			get { return properties; }
		}
	}

	internal class CallerIdentity : WindowsIdentity
	{
		private string name;

		internal CallerIdentity(string name, IntPtr token) : base(token, "Remoting", WindowsAccountType.Normal, true)
		{
			this.name = name;
		}

		public override string Name
		{
			get { return name; }
		}
	}
}
