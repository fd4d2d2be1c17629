using Xunit;

namespace Program.Tests.Config
{
    public class SmokeTests
    {
        [Fact]
        public void Builds() => Assert.True(true);
    }
}
