/*
 * Turns a string into a 64-bit token by computing a keyed MACTripleDES code over its UTF-16 bytes
 * and packing that code into an Int64. The key passed to the constructor is used for every token
 * this instance produces.
 */
using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using BradaTro.Ada.Elements;

namespace BradaTro.Ada.Security
{
    /// <summary>
    /// Generates hashes using the MAC 3DES algorithm.
    /// </summary>
    public class AdaHashProvider
    {
        /// <summary>
        /// Internal MAC provider.
        /// </summary>
        MACTripleDES mac3des;

        /// <summary>
        /// Initializes an instance of an Ada Hash Provider.
        /// </summary>
        /// <param name="key">Key to be used by the Hash Generator.</param>
        public AdaHashProvider(byte[] key)
        {
            mac3des = new MACTripleDES(key);
        }

        /// <summary>
        /// Creates a 64-bit hash for the specified input string, using the hash key.
        /// </summary>
        /// <param name="source">The string which hash you want to generate.</param>
        /// <returns>An AdaToken built from the 64-bit hash.</returns>
        public AdaToken GenerateToken( string source )
        {
            return (AdaToken)this.Generate8bHash(source);
        }

        /// <summary>
        /// Creates an 8-byte hash for the specified string.
        /// </summary>
        /// <param name="source">String which hash you want to generate.</param>
        /// <returns>An 8-byte hash of the specified string, packed into a 64-bit integer.</returns>
        private Int64 Generate8bHash( string source )
        {
            UnicodeEncoding uni = new UnicodeEncoding();
            // Uses little-endian UTF-16 without a byte order mark, so "AB" becomes four bytes; a
            // null source throws here.
            byte[] sourceBytes = uni.GetBytes(source);

            // MACTripleDES yields an 8-byte code, so the loop below runs eight times.
            byte[] hash = mac3des.ComputeHash(sourceBytes);
            Int64 hashcode = 0;
            for (int i = 0; i < hash.Length; i++)
            {
                // Packs the bytes little-endian without overlap, so hash[0] is the lowest byte: 01
                // 02 then zeros gives 0x0201 = 513. A high bit in hash[7] makes the result
                // negative.
                hashcode += ((Int64)hash[i]) << (i * 8);
            }
            return hashcode;
        }
    }
}
