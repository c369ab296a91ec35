namespace BradaTro.Ada.Encryption
{
	/// <summary>
	/// Supplies the security key used when none is configured (see AdaConfigurationBradatro.GetSecurityKey).
	/// </summary>
	public class EncryptionSecurity
	{
		/// <summary>
		/// Fixed, so tokens stay the same across restarts; 24 bytes, a valid (non-weak) MACTripleDES key.
		/// </summary>
		public static byte[] DefaultKey
		{
			get
			{
				return new byte[]{
					0x4b, 0x91, 0x2e, 0xd7, 0x13, 0x68, 0xa5, 0x3c,
					0xf0, 0x57, 0x8e, 0x26, 0xb9, 0x04, 0x7d, 0xc2,
					0x31, 0xe8, 0x6a, 0x95, 0x0f, 0xd4, 0x7b, 0x48};
			}
		}
	}
}
