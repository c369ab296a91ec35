/*
 * Defines the pool builder's error codes and an exception that carries each one as a localized
 * message key and a numeric event ID. Every constructor builds the key as the prefix, a dot and
 * the error text, so PoolError.InitFailed yields ERROR.Pool.InitFailed with event ID 6602.
 * Constructors taking a free string put that string in the key but always report Unknown's 6600.
 */
using System;
using System.Runtime.Serialization;

using LANDETRO.Common;

namespace BradaTro.Exceptions
{
	/// <summary>
	/// Empty is 0 and the real codes sit in a block from 6600 up; each constructor stores the
	/// numeric value in iEventID.
	/// </summary>
	public enum PoolError
	{
		Empty = 0,
		Unknown = 6600,
		SettingsLoadFailed = 6601,
		InitFailed = 6602,
		PoolFailed = 6603
	}

	[Serializable]
	public class PoolExceptions : LocalizedException
	{
		protected string PoolLocalizedPrefix	{ get{ return "ERROR.Pool";} }

		// Unknown exception
		public PoolExceptions()
			: base( PoolError.Unknown.ToString() )
		{
			strLocalizedID = String.Concat( PoolLocalizedPrefix, '.', PoolError.Unknown.ToString() );
			iEventID = (int) PoolError.Unknown;
		}

		// General
		public PoolExceptions( PoolError error )
			: base( error.ToString() )
		{
			strLocalizedID = String.Concat( PoolLocalizedPrefix, '.', error.ToString() );
			iEventID = (int) error;
		}

		// General
		public PoolExceptions( PoolError error, Exception inner )
			: base( error.ToString(), inner )
		{
			strLocalizedID = String.Concat( PoolLocalizedPrefix, '.', error.ToString() );
			iEventID = (int) error;
		}

		// General custom
		public PoolExceptions( string error )
			: base( error.ToString() )
		{
			strLocalizedID = String.Concat( PoolLocalizedPrefix, '.', error );
			iEventID = (int) PoolError.Unknown;
		}

		// General custom
		public PoolExceptions( string error, Exception inner )
			: base( error.ToString(), inner )
		{
			strLocalizedID = String.Concat( PoolLocalizedPrefix, '.', error );
			iEventID = (int) PoolError.Unknown;
		}

		/// <summary>
		/// This constructor is needed for serialization. 
		/// </summary>
		protected PoolExceptions(
			SerializationInfo info,
			StreamingContext context ) : base( info, context )
		{
		}
	}

}
