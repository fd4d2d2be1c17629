/*
 * Covers two startup pieces: the generated registration of model adapters, and the static
 * StartupUpgradeCoordinator with its mode, prompt flag and ModeChanged event. Because the
 * coordinator's mode and event are static, the second test unsubscribes and resets the mode to
 * None in finally, so later tests start from the same state.
 */
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.Main.Generated;
using Brireria.UI.ModelMapping.Mapping;
using Brireria.UI.MonitorControl.ViewModel.UserControlViewMode;
using Main.Startup;
using Xunit;

namespace Program.Tests.Main
{
    /// <summary>
    /// The start's logic that has no WPF type on its path: the model mapping and the startup
    /// upgrade mode. The window, the pages, the dispatcher adapter, the freeze monitor and the
    /// render-failure restart are WPF-only.
    /// </summary>
    public class StartupTests
    {
        [Fact]
        public void ModelMapping_RegistersTheAdapters_SoTheScreenAboutCardMapsTheSdkConfig()
        {
            var registry = new ModelAdapterRegistry();
            // The generated code fills the registry, and no adapter is registered by hand here.
            ModelMappingGenerated.Register(registry);

            // The SDK config's port 8080 comes out as the string "8080" in the about model. Record
            // equality checks the whole mapped model at once, including both true flags.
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
                // Setting the same mode twice raises ModeChanged only once, so the counter is 1.
                Assert.Equal(1, raised);

                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.PlaylistColumnBackfill);
                Assert.False(StartupUpgradeCoordinator.ShowPromptText);
                // For the backfill mode both prompt texts are empty strings.
                Assert.Equal((string.Empty, string.Empty), StartupUpgradeCoordinator.GetPromptTexts());

                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.None);
                // Three distinct changes (legacy migration, then backfill, then None) give 3
                // events; the repeated legacy call added none.
                Assert.Equal(3, raised);
                Assert.False(StartupUpgradeCoordinator.ShowPromptText);
            }
            finally
            {
                StartupUpgradeCoordinator.ModeChanged -= OnChanged;
                // Puts the static mode back to None even if an assert failed.
                StartupUpgradeCoordinator.SetMode(StartupUpgradeMode.None);
            }
        }
    }
}
