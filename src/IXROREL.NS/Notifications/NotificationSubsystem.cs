/*
 * Keeps notifications and their attachments in one table keyed by integer instance ids, guarded by
 * a reader-writer lock. A caller creates a notification, adds attachments (which get ids from the
 * same counter), writes to them, resolves the templates and submits, then frees each id.
 * NotificationObject is the client handle: it takes the subsystem from the in-process
 * NotificationServices or from a new one, holds its id and frees that id on Dispose.
 */
using System;
using System.Collections;
using System.Threading;

namespace IXROREL.NS
{
	//
	// Notification subsystem: a table of templated notifications and their attachments,
	// on the pattern of MessagingSubsystem
	//
	public class NotificationSubsystem : MarshalByRefObject, IAttManage
	{
		protected NotificationServices _host;
		protected ReaderWriterLock _lock = new ReaderWriterLock();
		/// <summary>
		/// The last id handed out; the first id is 1.
		/// </summary>
		protected int _iInstanceID = 0;
		/// <summary>
		/// Each method casts the stored entry to the type it expects, so an attachment id passed to
		/// ResolveTemplates throws InvalidCastException. An unknown or freed id gives null, so the
		/// method call then throws NullReferenceException.
		/// </summary>
		private Hashtable _instances = new Hashtable();

		internal NotificationSubsystem( NotificationServices host )
		{
			_host = host;
		}

		public override object InitializeLifetimeService()
		{
			// A null lease means the remoted subsystem never expires while its host runs.
			return null;
		}

		//
		// add an entry under a new instance id
		//
		private int Add( object o )
		{
			try
			{
				_lock.AcquireWriterLock( -1 );
				// At Int32.MaxValue the counter starts again at 0, so the next id is 1; the
				// indexer set below replaces any entry already stored under that id.
				if( _iInstanceID >= Int32.MaxValue )
				{
					_iInstanceID = 0;
				}
				_instances[++_iInstanceID] = o;
				return( _iInstanceID );
			}
			finally
			{
				_lock.ReleaseWriterLock();
			}
		}

		private object Get( int iInstance )
		{
			try
			{
				_lock.AcquireReaderLock( -1 );
				// The read lock lets lookups run at the same time; a missing key gives null.
				return( _instances[iInstance] );
			}
			finally
			{
				_lock.ReleaseReaderLock();
			}
		}

		//
		// create a notification from the template the url names
		//
		public int CreateNotification( string sUrl )
		{
			return( Add( new Notification( sUrl, _host ) ) );
		}

		public void ResolveTemplates( int iInstance, Hashtable dicTagValues )
		{
			((Notification)Get( iInstance )).ResolveTemplates( dicTagValues );
		}

		public void Submit( int iInstance, MessageEnvelope env )
		{
			((Notification)Get( iInstance )).Submit( env );
		}

		public void FreeInstance( int iInstance )
		{
			try
			{
				_lock.AcquireWriterLock( -1 );
				// Removing a missing key does nothing. Attachments have ids of their own and are
				// not removed with their notification.
				_instances.Remove( iInstance );
			}
			finally
			{
				_lock.ReleaseWriterLock();
			}
		}

		//
		// attachments of a notification
		//
		public int AddAttachment( int iInstance, string sContentType, string sFileName )
		{
			// The attachment is built on the notification's m_Msg, and the new id returned is what
			// later Write, Flush and header calls take.
			return( Add( new Attachment( ((Notification)Get( iInstance )).m_Msg, sContentType, sFileName ) ) );
		}

		public void Write( int iInstance, string sData )
		{
			// A plain string write passes bLine as true.
			Write( iInstance, sData, true );
		}

		public void Write( int iInstance, string sData, bool bLine )
		{
			((Attachment)Get( iInstance )).Write( sData, bLine );
		}

		public void Write( int iInstance, byte[] byData )
		{
			((Attachment)Get( iInstance )).Write( byData );
		}

		public void Flush( int iInstance )
		{
			((Attachment)Get( iInstance )).Flush();
		}

		public string GetAttHeader( int iInstance, string sHeader )
		{
			return( ((Attachment)Get( iInstance ))[sHeader] );
		}

		public void SetAttHeader( int iInstance, string sHeader, string sValue )
		{
			((Attachment)Get( iInstance ))[sHeader] = sValue;
		}
	}

	//
	// Notification object: a templated message, the twin of MessageObject
	//
	public class NotificationObject : IDisposable
	{
		protected int _iInstance;
		private NotificationSubsystem _notSubsystem;

		public NotificationObject( string sUrl )
		{
			// Inside the Attendant the initialised instance; elsewhere a proxy to it.
			NotificationServices ns = NotificationServices._NS != null ? NotificationServices._NS : new NotificationServices();
			_notSubsystem = ns.GetNotifications();
			// Each NotificationObject creates its own notification as it is built.
			_iInstance = _notSubsystem.CreateNotification( sUrl );
		}

		public void ResolveTemplates( Hashtable dicTagValues )
		{
			_notSubsystem.ResolveTemplates( _iInstance, dicTagValues );
		}

		public AttachmentObject AddAttachment( string sContentType, string sFileName )
		{
			// The AttachmentObject gets the subsystem and this notification's id, and makes its
			// later calls through IAttManage.
			return new AttachmentObject( _notSubsystem, _iInstance, sContentType, sFileName );
		}

		public void Submit( MessageEnvelope env )
		{
			_notSubsystem.Submit( _iInstance, env );
		}

		public void Dispose()
		{
			// After this, calls on this object reach an id with no entry.
			_notSubsystem.FreeInstance( _iInstance );
		}
	}
}
