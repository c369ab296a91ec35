using System;

namespace BradaTro.DS
{
	/// <summary>
	/// A data source that moves its messages into streams given by an IStreamProvider
	/// (ExOleDbProvider, ImapProvider).
	/// </summary>
	public interface IProvider
	{
		void Process(IStreamProvider streamProvider);
		void Terminate();
		event InternalExceptionEventHandler InternalException;
	}

	/// <summary>
	/// Created by DSFactory for one Location.Type; turns a location's config XML into a test or
	/// a provider.
	/// </summary>
	public interface IProviderBuilder
	{
		bool Init(string configDir);
		IProviderTest CreateTest(string configString);
		IProvider CreateProvider(string configString);
	}

	/// <summary>
	/// Checks a location; throws DSException when it cannot be used.
	/// </summary>
	public interface IProviderTest
	{
		void Test();
	}

	/// <summary>
	/// Target of a provider: a new stream per message, committed once the message is complete
	/// or rolled back.
	/// </summary>
	public interface IStreamProvider
	{
		System.IO.Stream GetNewStream();
		void CommitStream(System.IO.Stream stream);
		void RollbackStream(System.IO.Stream stream);
	}

	public delegate void InternalExceptionEventHandler(object sender, InternalExceptionEventArgs e);

	/// <summary>
	/// An error a provider reports without ending Process.
	/// </summary>
	public class InternalExceptionEventArgs : EventArgs
	{
		private Exception exception;

		public InternalExceptionEventArgs(Exception exception)
		{
			this.exception = exception;
		}

		public Exception Exception
		{
			get { return exception; }
		}
	}
}
