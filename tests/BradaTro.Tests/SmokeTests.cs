using Xunit;

namespace BradaTro.Tests
{
	public class SmokeTests
	{
		[Fact]
		public void RunsUnderTheTestHost()
		{
			Assert.True(typeof(SmokeTests).Assembly.GetName().Name == "BradaTro.Tests");
		}
	}
}
