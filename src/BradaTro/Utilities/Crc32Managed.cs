namespace BradaTro.Utilities
{
	using System.Security.Cryptography;

	/// <summary>
	/// CRC-32 (IEEE 802.3, as in zip) as a 4-byte hash, least significant byte first.
	/// </summary>
	public class Crc32Managed : HashAlgorithm
	{
		private static readonly uint[] table = CreateTable();
		private uint crc;

		public Crc32Managed()
		{
			HashSizeValue = 32;
			Initialize();
		}

		public override void Initialize()
		{
			crc = 0xFFFFFFFF;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			for (int i = ibStart; i < ibStart + cbSize; i++)
				crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
		}

		protected override byte[] HashFinal()
		{
			uint value = crc ^ 0xFFFFFFFF;
			return new byte[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) };
		}

		private static uint[] CreateTable()
		{
			uint[] t = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}
	}
}
