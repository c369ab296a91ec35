namespace BradaTro.Tests.DS
{
	using System;
	using System.Runtime.Remoting;
	using BradaTro.DS;
	using BradaTro.Tests.Attendant;

	/// <summary>
	/// The web's data-source test (DsHelper) in an AppDomain of its own, with the web's remoting
	/// client config: `new DSTests()` is a proxy to the one the Attendant publishes.
	/// </summary>
	public class DSClient : DomainSide
	{
		public static DSClient Create(AttendantFixture attendant, out AppDomain domain)
		{
			return attendant.CreateClient<DSClient>("web", out domain, typeof(DSTests));
		}

		public bool IsRemote()
		{
			return RemotingServices.IsTransparentProxy(new DSTests());
		}

		public void Test(string type, string configString)
		{
			new DSTests().CreateTest(type, configString).Test();
		}
	}
}
