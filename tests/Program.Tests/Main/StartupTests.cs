using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Main.Generated;
using Brireria.UI.ModelMapping.Mapping;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Config;
using Main;
using Main.Startup;
using Xunit;

namespace Program.Tests.Main
{
    /// <summary>
    /// The start's logic that has no WPF type on its path: the startup upgrade mode, the version
    /// code read from AboutConfig.ini, the viplex:// link. The window, the pages, the dispatcher
    /// adapter, the freeze monitor and the render-failure restart are WPF-only.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void ModelMapping_RegistersTheAdapters_SoTheScreenAboutCardMapsTheSdkConfig()
        {
            var registry = new ModelAdapterRegistry();
            ModelMappingGenerated.Register(registry);

            Assert.Equal(new TbPublicSdkAboutModel("10.0.0.5", "8080", true, true),
                registry.Convert<TbPublicSdkAboutModel>(new TbPublicSdkConfig("10.0.0.5", 8080, 3000, false)));
        }

        [Fact]
        public void UpgradeMode_ShowsPromptOnlyForLegacyMigration_AndNotifiesOnlyOnChange()
        {
            var raised = 0;
            void OnChanged() => raised++;
            StartupUpgradeCoordinator.ModeChanged += OnChanged;
            try
            {
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.LegacyDbMigration);
                Assert.True(StartupUpgradeCoordinator.ShowPromptText);
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.LegacyDbMigration);
                Assert.Equal(1, raised);

                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                Assert.False(StartupUpgradeCoordinator.ShowPromptText);
                Assert.Equal((string.Empty, string.Empty), StartupUpgradeCoordinator.GetPromptTexts());

                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.None);
                Assert.Equal(3, raised);
                Assert.False(StartupUpgradeCoordinator.ShowPromptText);
            }
            finally
            {
                StartupUpgradeCoordinator.ModeChanged -= OnChanged;
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.None);
            }
        }

        [Theory]
        [InlineData("123456789CTM42", 123456789L, 42L)]
        [InlineData("4000000101", 4000000101L, 0L)]
        // Fewer than 9 leading digits is only logged; the digits still count.
        [InlineData("1234AB", 1234L, 0L)]
        // A leading non-digit leaves the version code as it was.
        [InlineData("V123456789", 7L, 0L)]
        // A non-digit after the CTM number leaves the CTM code as it was.
        [InlineData("123456789CTM4x", 123456789L, 0L)]
        // A missing code reads as 0.
        [InlineData(null, 0L, 0L)]
        public void VersionCode_TakesLeadingDigits_AndTheNumberAfterCtm(string code, long expectedVersion, long expectedCtm)
        {
            var softVersion = new SoftVersion { VersionCode = code, VersionCodeInt = 7, CTMCodeInt = 0 };

            VersionCodeParser.Parse(softVersion);

            Assert.Equal(expectedVersion, softVersion.VersionCodeInt);
            Assert.Equal(expectedCtm, softVersion.CTMCodeInt);
        }

        [Fact]
        public void StartupLink_GivesLowerCaseActionAndDecodedQuery()
        {
            Assert.True(StartupUrlParser.TryParse("viplex://LOGIN/?token=a%2Bb&key=node-1", out var action, out var query));
            Assert.Equal("login", action);
            Assert.Equal("a+b", query["token"]);
            Assert.Equal("node-1", query["key"]);

            Assert.True(StartupUrlParser.TryParse("viplex://open", out action, out query));
            Assert.Equal("open", action);
            Assert.Null(query["token"]);

            Assert.False(StartupUrlParser.TryParse("not a link", out action, out query));
            Assert.Null(action);
        }
    }
}
