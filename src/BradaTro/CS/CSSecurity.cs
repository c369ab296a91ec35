namespace BradaTro.CS
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using System.Xml.Serialization;

	[Serializable()]
	public class CSSecurity
	{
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
		/// The key in use; never null (EncryptionSecurity's default key unless a custom one is set and chosen).
		/// </summary>
		[XmlIgnore()]
		public byte[] SecurityKey
		{
			get
			{
				if (keyType == EncryptionKeyType.Custom && customKey != null)
					return (byte[])customKey.Clone();
				return BradaTro.Ada.Encryption.EncryptionSecurity.DefaultKey;
			}
		}

		/// <summary>
		/// Derives the custom key from a password; the same password always gives the same key.
		/// </summary>
		public void SetPDKey(string password)
		{
			byte[] salt = Encoding.UTF8.GetBytes("BradaTro.CS.CSSecurity");
			customKey = new Rfc2898DeriveBytes(password, salt, 1000).GetBytes(BradaTro.Ada.Encryption.EncryptionSecurity.DefaultKey.Length);
		}
	}
}
