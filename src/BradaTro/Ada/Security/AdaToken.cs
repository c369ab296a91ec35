/*
 * Wraps a long so that tokens compare and hash by value. The explicit casts are the only
 * conversions to and from long.
 */
using System;

namespace BradaTro.Ada.Security
{
	/// <summary>
	/// 64-bit hash of a directory ID; the archive filters every query by these values.
	/// </summary>
	[Serializable]
	public struct AdaToken
	{
		private long value;

		private AdaToken(long value)
		{
			this.value = value;
		}

		public static explicit operator AdaToken(long value)
		{
			return new AdaToken(value);
		}

		public static explicit operator long(AdaToken token)
		{
			return token.value;
		}

		public static bool operator ==(AdaToken a, AdaToken b)
		{
			return a.value == b.value;
		}

		public static bool operator !=(AdaToken a, AdaToken b)
		{
			return a.value != b.value;
		}

		public override bool Equals(object obj)
		{
			// Matches only another boxed AdaToken, so a boxed long of equal value is not equal.
			return obj is AdaToken && ((AdaToken)obj).value == value;
		}

		public override int GetHashCode()
		{
			// Hashes the same as the wrapped long, so equal tokens always share a hash.
			return value.GetHashCode();
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}
}
