using BLL.Program;
using Brireria.Base.Utils.Helper;
using Brireria.Bll.ProgramScheduleCommon;
using Brireria.Core.Program.Models.JsonModel.USBProgram;
using Config;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>
    /// U-disk play of the program right-clicked in the program list, through the calls under its windows (the list's
    /// view model loads WPF types): the program looked up by the clicked uuid, exported to play on the list's device
    /// (logged in to the stand-in), and the disk's command file set to play it with that device's password.
    /// </summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class UDiskPlayExportTests : IDisposable
    {
        private const string Sn = "SN-019-UDISK";

        private readonly DeviceDb _db = new();
        private readonly DeviceStandin _device = new(Sn);

        public void Dispose()
        {
            _device.Dispose();
            _db.Dispose();
        }

        [Fact]
        public void TheClickedProgramIsExportedToPlayFromTheDiskWithTheDevicesPassword()
        {
            var device = _device.LoggedIn(Sn);
            foreach (var (uuid, name) in new[] { ("p-shop", "Shop"), ("p-menu", "Menu") })
            {
                var picture = Png(Path.Combine(CommonFolderHelper.TempFolder, name + ".png"), 8, 8);
                var scene = Scene("page1", 5000, Container(Layout("0", "0", "1920", "1080"), Picture(picture, FileManager.GetMD5WithFilePath(picture) + ".png")));
                File.WriteAllText(CommonFolderHelper.GetThumbnailPath($"{scene.Uuid}.jpg", uuid), "thumb-" + name);
                Assert.True(PlayListService.Instance.AddPlayList(PlayList(uuid, name, scene)));
            }
            var disk = Directory.CreateDirectory(Path.Combine(CommonFolderHelper.TempFolder, "udisk")).FullName;

            var clicked = PlayListService.Instance.GetPlayListDataByUuid("p-menu");
            Assert.True(PlayListExportBLL.ExportPlayList(clicked, device, disk, true, null, CancellationToken.None, false, null));
            Assert.True(PlayListExportBLL.SetUDiskPlayCommandFile(Path.Combine(ImportExportShared.GetExportPath(disk), "command.json"), true, false, device.Password));

            var command = FileManager.ObjectFromFileByBase64<USBProgramJsonModel>(Path.Combine(disk, "nova", "command.json"));
            var entry = Assert.Single(command.ProgramInfos);
            Assert.Equal(("Menu", true, true), (entry.Name, entry.IsPlay, entry.IsImport));
            Assert.Equal(_device.Password, command.AuthenticUserInfos.Single().PassWord);
            Assert.True(File.Exists(Path.Combine(disk, "nova", "program", "Menu", "playlist0.json")));
        }
    }
}
