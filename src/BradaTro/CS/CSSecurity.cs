namespace BradaTro.CS
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml.Serialization;

	[Serializable()]
	public class CSSecurity
	{
		// Key used while KeyType is Default. 24 bytes, the size MACTripleDES (AdaHashProvider) takes.
		private static readonly byte[] defaultKey = {
			0x5B, 0x1E, 0xC4, 0x72, 0x9A, 0x3D, 0xE8, 0x06, 0x41, 0xB7, 0x2C, 0xF9,
			0x83, 0x6A, 0x15, 0xD0, 0x4E, 0xA2, 0x97, 0x38, 0xCB, 0x61, 0x0F, 0xE5 };

		private ManagedGroup[] accessGroups = new ManagedGroup[0];
		private string fullAccessGroup;
		private EncryptionKeyType keyType;
		private byte[] customKey;

		public ManagedGroup[] AccessGroups
		{
			set{ accessGroups = value; }
			get{ return accessGroups; }
		}

		public string FullAccessGroup
		{
			set{ fullAccessGroup = value; }
			get{ return fullAccessGroup; }
		}

		public EncryptionKeyType KeyType
		{
			set{ keyType = value; }
			get{ return keyType; }
		}

		/// <summary>
		/// The key derived by SetPDKey; kept so the section persists it.
		/// </summary>
		public byte[] CustomKey
		{
			set{ customKey = value; }
			get{ return customKey; }
		}

		/// <summary>
		/// The key in use; never null (the built-in key unless a custom one is set and chosen).
		/// </summary>
		[XmlIgnore()]
		public byte[] SecurityKey
		{
			get
			{
				if (keyType == EncryptionKeyType.Custom && customKey != null)
					return (byte[])customKey.Clone();
				return (byte[])defaultKey.Clone();
			}
		}

		/// <summary>
		/// Derives the custom key from a password; the same password always gives the same key.
		/// </summary>
		public void SetPDKey(string password)
		{
			byte[] salt = Encoding.UTF8.GetBytes("BradaTro.CS.CSSecurity");
			customKey = new Rfc2898DeriveBytes(password, salt, 1000).GetBytes(defaultKey.Length);
		}
	}
}
