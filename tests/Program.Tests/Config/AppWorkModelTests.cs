using global::Config;
using global::Config.Models;
using Xunit;

namespace Program.Tests.Config
{
    public class AppWorkModelTests
    {
        /// <summary>
        /// The work-mode menu passes "Demo" (MainWindow.xaml), parsed as MainWindowViewModel.OnWorkModelAction does; quick
        /// config's demo import checks DemoDeviceWork and screen config's demo device ExperienceMode. (Both branches end in
        /// WPF result boxes, so only the mode they read is checked here.)
        /// </summary>
        [Fact]
        public void TheMenusDemoIsTheModeTheDemoBranchesCheck()
        {
            Assert.True(Enum.TryParse("Demo", out AppWorkModel mode));
            Assert.Equal((AppWorkModel.DemoDeviceWork, AppWorkModel.ExperienceMode, "演示模式"), (mode, mode, mode.GetAppWorkModelName()));
        }
    }
}
