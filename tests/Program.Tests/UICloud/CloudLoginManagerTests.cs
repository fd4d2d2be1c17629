/*
 * Exercises the singleton CloudLoginManager against a CloudSession. It covers account login on the
 * node the manager lists, key-and-token login, refresh of the user info, and the watermark
 * settings, which are written to and read from the cloud and copied into CommonAppConfig. The
 * manager and CommonAppConfig are shared by the whole process, so each class here belongs to a
 * test collection. AiWatermarkSettingsTests saves the two config values in its field initializers
 * and restores them in Dispose.
 */
using Brireria.UI.Cloud.AIAgent.ViewModels;
using Brireria.UI.Cloud.Login;
using CloudPlatform.Standin;
using Config;
using Program.Tests.Bll.Cloud;
using Program.Tests.Core.Watermark;
using Xunit;

namespace Program.Tests.UICloud
{
    /// <summary>
    /// Logging out clears the token through the UI dispatcher (012's LogoutAsync), which loads WPF
    /// and cannot run here; signing in, refreshing and the watermark run against the stand-in.
    /// </summary>
    [Collection("CommonAppConfig")]
    public class CloudLoginManagerTests
    {
        [Fact]
        public async Task SignsInByAccountOnTheChosenNode_RefusesAWrongPassword_RefreshesTheUser()
        {
            using var session = new CloudSession();
            var manager = CloudLoginManager.Instance;
            // The session's cloud offers exactly one server node, and that node's Key becomes the
            // user's NodeName when login succeeds.
            var node = Assert.Single(await manager.GetServerNodesAsync());

            // A wrong password fails and leaves the manager signed out.
            var refused = await manager.LoginByAccountAsync(node, CloudSession.User, "wrong");
            Assert.False(refused.IsSuccess);
            Assert.False(manager.IsLoggedIn());

            Assert.True((await manager.LoginByAccountAsync(node, CloudSession.User, CloudSession.Password)).IsSuccess);
            Assert.True(manager.IsLoggedIn());
            // The current user gets the name Tester, the node's key and the access token that the
            // cloud currently holds.
            Assert.Equal(("Tester", node.Key, session.Cloud.AccessToken), (manager.GetCurrentUser().Name, manager.GetCurrentUser().NodeName, manager.GetCurrentUser().UserToken.AccessToken));

            // Replacing the account changes what the cloud returns for the user, and the refresh
            // must pick up the new Name.
            session.Cloud.Account = new CloudAccount { Username = CloudSession.User, Password = CloudSession.Password, UserId = "77", Name = "Renamed" };
            await manager.RefreshTokenAndUserInfoIfNeededAsync();
            Assert.Equal("Renamed", manager.GetCurrentUser().Name);
        }

        [Fact]
        public async Task KeyAndTokenLoginNeedsAToken()
        {
            using var session = new CloudSession();

            // An empty token is refused, and IsLoggedIn stays false.
            Assert.False(await CloudLoginManager.Instance.LoginByKeyAndTokenAsync(session.Cloud.NodeKey, ""));
            Assert.False(CloudLoginManager.Instance.IsLoggedIn());
            // Not signed in: nothing to refresh, and no request reaches the cloud.
            await CloudLoginManager.Instance.RefreshTokenAndUserInfoIfNeededAsync();
            // Checks by request path that neither a refresh request nor a token request was sent.
            Assert.DoesNotContain(session.Cloud.Requests, r => r.Path.Contains("authorize/refresh") || r.Path.Contains("account/token"));
        }
    }

    [Collection(AiWatermarkSwitchCollection.Name)]
    public class AiWatermarkSettingsTests : IDisposable
    {
        /// <summary>
        /// Captured when the instance is built, so Dispose can restore the global watermark
        /// settings that the tests overwrite.
        /// </summary>
        private readonly bool _enabled = CommonAppConfig.AiWatermarkEnabled;
        private readonly int _position = CommonAppConfig.AiWatermarkPosition;

        public void Dispose()
        {
            CommonAppConfig.AiWatermarkEnabled = _enabled;
            CommonAppConfig.AiWatermarkPosition = _position;
        }

        [Fact]
        public async Task SavingTheSwitchTurnsTheCloudWatermarkOffAndTheDialogReadsItBackInverted()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            // The cloud starts with the watermark on, so saving false is a visible change.
            session.Cloud.WatermarkEnable = true;
            var manager = CloudLoginManager.Instance;
            var changes = 0;
            Action changed = () => changes++;
            // Counts OnWatermarkConfigChanged raises, and the handler is removed in finally so the
            // singleton keeps no reference to this test.
            manager.OnWatermarkConfigChanged += changed;
            try
            {
                // What the dialog's save does: the cloud flag is the opposite of the removal switch.
                Assert.True(await manager.SetWatermarkEnabledAsync(false, 2));
                // Reading back fills CachedWatermarkConfig and copies the same values into
                // CommonAppConfig.
                await manager.RefreshWatermarkConfigAsync();
                Assert.Equal((false, 2), (manager.CachedWatermarkConfig.IsWatermarkEnabled, manager.CachedWatermarkConfig.WatermarkPosition));
                Assert.Equal((false, 2), (CommonAppConfig.AiWatermarkEnabled, CommonAppConfig.AiWatermarkPosition));
                Assert.Equal((false, 2), (session.Cloud.WatermarkEnable, session.Cloud.WatermarkPosition));
                // Saving and then refreshing together raise the change event exactly once.
                Assert.Equal(1, changes);

                var dialog = new AiWatermarkSettingsViewModel();
                var loaded = new TaskCompletionSource();
                // The dialog loads asynchronously, and a change to WatermarkPosition marks the
                // load as done.
                dialog.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(dialog.WatermarkPosition)) loaded.TrySetResult(); };
                dialog.OnLoaded();
                await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
                // The dialog shows the inverse of the cloud flag: with the watermark off, removal
                // reads as on.
                Assert.Equal((true, 2), (dialog.IsRemoveWatermarkEnabled, dialog.WatermarkPosition));
            }
            finally
            {
                manager.OnWatermarkConfigChanged -= changed;
            }
        }

        [Fact]
        public async Task SignedOutTheCachedConfigIsClearedAndTheWatermarkShows()
        {
            using var session = new CloudSession();
            await session.SignInAsync();
            // Only the position is set here, and the enable flag read back below is false.
            session.Cloud.WatermarkPosition = 3;
            await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
            Assert.NotNull(CloudLoginManager.Instance.CachedWatermarkConfig);
            Assert.False(CommonAppConfig.AiWatermarkEnabled);

            // The user as a logout leaves it: no valid token.
            CommonAppConfig.UpdateCurrentUserInfo(new global::Config.Models.CloudUserInfo(), false);
            // Counts the requests made so far, to show that the signed-out refresh sends none.
            var requests = session.Cloud.Requests.Count;
            await CloudLoginManager.Instance.RefreshWatermarkConfigAsync();
            Assert.Null(CloudLoginManager.Instance.CachedWatermarkConfig);
            // Without a valid token the cache is cleared and CommonAppConfig falls back to showing
            // the watermark, while the last position, 3, is kept.
            Assert.Equal((true, 3), (CommonAppConfig.AiWatermarkEnabled, CommonAppConfig.AiWatermarkPosition));
            Assert.Equal(requests, session.Cloud.Requests.Count);
        }
    }
}
