/*
 * Checks that ServerNodesUrl is read from the test-node flag at each access, switching between the
 * test and normal node lists.
 */
using global::Config;
using Xunit;

namespace Program.Tests.Config
{
    [Collection("CommonAppConfig")]
    public class CommonRequestUrlTests
    {
        [Fact]
        public void ServerNodesUrlFollowsIsShowTestNode()
        {
            try
            {
                CommonAppConfig.SetIsShowTestNode(true);
                Assert.EndsWith("/nodes_test.json", CommonRequestUrl.ServerNodesUrl);

                CommonAppConfig.SetIsShowTestNode(false);
                Assert.EndsWith("/nodes.json", CommonRequestUrl.ServerNodesUrl);
            }
            finally
            {
                // Reset to false even when an assertion fails, so other tests in the
                // CommonAppConfig collection see the normal node list.
                CommonAppConfig.SetIsShowTestNode(false);
            }
        }
    }
}
