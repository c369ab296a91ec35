/*
 * Signs the envelope's source file with a keyed SHA-1 HMAC, using the configured security key, and
 * attaches the result as SourceSignature. The hash is taken over the decoded content when
 * Source.Encoded is set. A small text block recording the algorithm, key length, machine and local
 * time goes with it. Only the three-argument Process does any work; the ILogFilter overload
 * throws. A missing source or any signing error returns true without assigning a signature, so
 * signing never blocks archiving.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using BradaTro.Enveloping;
using BradaTro.CS;
using BradaTro.Utilities;

namespace BradaTro.Logging
{
public class SignatureFilter : ILogFilterSecurity, ILogFilter
{
	const string _cat = "LogFilters";
	string algotightmName = "HMACSHA1";

	public SignatureFilter()
	{
		// nothing to do
	}

	#region ILogFilterSecurity Members

	public bool Process(Envelope envelope, CSArchiving configArchiving, CSSecurity configSecurity)
	{
		Trace.WriteLine("SignatureFilter - process", _cat);
		// The checks short-circuit, so File.Exists only runs on a non-null path. An empty path
		// fails File.Exists, so a source cleared by SourceFilter is skipped.
		if (envelope.Source == null || envelope.Source.File == null || File.Exists(envelope.Source.File) == false)
		{
			Trace.WriteLine("Signing - source was not found", _cat);
			return true;
		}

		string sourcePath = envelope.Source.File;
		byte[] keyData = configSecurity.SecurityKey;

		KeyedHashAlgorithm signer = KeyedHashAlgorithm.Create(algotightmName);
		signer.Key = keyData;

		FileStream inStream=null;
		ENStream streamEncoded=null;

		byte[] hash=null;

		try
		{
			Trace.WriteLine("Opening source", _cat);
			inStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 2048);
			// the source layer may be decoded
			streamEncoded = new ENStream(inStream, envelope.Source.Encoded);
			
			Trace.WriteLine("Signing", _cat);
			hash = signer.ComputeHash(streamEncoded);

			Trace.WriteLine("Done. Hash size: " + hash.Length, _cat);
			// KEYSIZE is the key length in bytes. DATE uses local time formatted by the current
			// culture.
			string certData =
			  string.Format(
				"SIMPLE SIGNATURE\r\nALGORITHM: {0}\r\nKEYSIZE: {1}\r\nMACHINE: {2}\r\nDATE: {3}\r\n", 
				algotightmName, keyData.Length, Environment.MachineName, DateTime.Now);

			EmailSignature sourceCert = new EmailSignature();
			// The text is stored using the platform's default encoding, so the certificate bytes
			// can differ between machines.
			sourceCert.Certificate = Encoding.Default.GetBytes(certData);
			sourceCert.Signature = hash;

			// register the signature
			envelope.SourceSignature = sourceCert;
		}
		catch (Exception e)
		{
			Trace.WriteLine("Warning: signing failed: " + e.Message, _cat);
		}
		finally
		{
			// The ENStream wrapper is closed before the FileStream it reads from.
			if (streamEncoded != null) { streamEncoded.Close(); streamEncoded=null; }
			if (inStream != null) { inStream.Close(); inStream=null; }
		}

		return true;
	}

	bool ILogFilter.Process(Envelope envelope, CSArchiving configuration)
	{
		throw new NotImplementedException ("That's a security-only filter");
	}

	public void Terminate()
	{
		// nothing to do
	}

	#endregion

	#region ILogFilter Members

	public bool Init(string baseDir)
	{
		return true;
	}

	#endregion
}

}
