// Stand-in for LANDETRO.Licensing.CheckLicense, the vendor's native licence checker, which cannot be had
// here. It refuses every key: no key, product, path or date makes a licence valid, so the product runs
// as an expired installation.
namespace LANDETRO.Licensing
{
	using System;

	/// <summary>
	/// The licence state of one key for one product; a refused key has no evaluation, users or grace days
	/// left.
	/// </summary>
	public class CheckLicense : IDisposable
	{
		private uint productId;
		private string key;
		private string productPath;

		public CheckLicense(uint productId, string key, string productPath)
		{
			this.productId = productId;
			this.key = key;
			this.productPath = productPath;
		}

		public bool IsLicKeyValid { get { return false; } }
		public bool IsEvaluation { get { return false; } }
		public bool IsEvalExpired { get { return !IsLicKeyValid; } }
		public bool IsFreeVersionExpired { get { return !IsLicKeyValid; } }
		public bool IsGracePeriodExpired { get { return !IsLicKeyValid; } }
		public bool IsAboveUserLimit { get { return false; } }
		public bool IsUnlimited { get { return false; } }
		public int EvaluationPeriod { get { return 0; } }
		public int LicensedUsers { get { return 0; } }
		public int GracePeriodDays { get { return 0; } }

		/// <summary>
		/// True when the evaluation has run out (daysLeft is then 0).
		/// </summary>
		public bool EvalExpiredNotification(out int daysLeft)
		{
			daysLeft = 0;
			return IsEvalExpired;
		}

		public bool EvalGPExpiredNotification(out int daysLeft)
		{
			daysLeft = 0;
			return IsGracePeriodExpired;
		}

		/// <summary>
		/// True while a licence is above its user limit; a refused key has no limit to be above.
		/// </summary>
		public bool AboveUserLimitGPNotification(out int daysLeft)
		{
			daysLeft = 0;
			return IsAboveUserLimit;
		}

		public void Dispose() {}
	}
}
