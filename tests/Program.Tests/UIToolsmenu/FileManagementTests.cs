using Brireria.Bll.Device;
using Brireria.UI.Toolsmenu.Models.DebugToolsSubItem;
using Brireria.UI.Toolsmenu.ViewModel.DebugToolsSubItem;
using Xunit;

namespace Program.Tests.UIToolsmenu
{
    /// <summary>
    /// The device file manager's selection rules. Browsing, upload, download and delete go over the device's FTP,
    /// which has no stand-in (012's DeviceFileService tests cover the FTP side), and their progress and results
    /// show through WPF windows.
    /// </summary>
    public class FileManagementTests
    {
        [Fact]
        public void SelectAllIsTriStateAndDownloadNeedsASelection()
        {
            var viewModel = new FileManagementViewModel(new DeviceFileService());
            Assert.False(viewModel.SelectChanged());

            viewModel.FileList.Add(new FileInfoItem("a.log", "/a.log", "", true, 1));
            viewModel.FileList.Add(new FileInfoItem("logs", "/logs/", "", false));
            viewModel.SelectAll();
            Assert.Equal((true, true), (viewModel.SelectChanged(), viewModel.IsDownloadEnable));

            viewModel.FileList[1].IsChecked = false;
            Assert.Equal((null, true), (viewModel.SelectChanged(), viewModel.IsDownloadEnable));

            viewModel.SelectAll(false);
            Assert.Equal((false, false), (viewModel.SelectChanged(), viewModel.IsDownloadEnable));
        }
    }
}
