/*
 * Exercises DeviceProgramService over a DeviceStandin: the program list with its query string and
 * thumbnail links, deleting a solution, and the list as DeviceProgramManager hands it out. Map
 * fixes the list answer, so all three thumbnail rules can be read off one reply.
 */
using BLL.Program;
using Brireria.Bll.Program;
using brireria.Core.Device.Model.Publish;
using brireria.Core.Device.Model.Protocol;
using Brireria.Core.Device.Program.Model;
using Device.Standin;
using Program.Tests.Device;
using Xunit;
using static Program.Tests.Device.StandinDevice;

namespace Program.Tests.Bll.Device
{
    public class DeviceProgramServiceTests : IDisposable
    {
        private readonly DeviceStandin _device = new("SN-PROG");

        public void Dispose() => _device.Dispose();

        [Fact]
        public async Task TheProgramListGetsFullThumbnailLinksAndDeletionNamesThePrograms()
        {
            var model = _device.Model("SN-PROG");
            // The three thumbnails are a device path, an absolute URL and none. The first is
            // expected prefixed with model.BaseUrl, the second unchanged and the third null.
            _device.Map("GET", "/terminal/core/v1/program/list", _ => DeviceResponse.Raw(200,
                "{\"programInfos\":[{\"id\":\"1\",\"name\":\"A\",\"thumbnailUrl\":\"/sdcard/thumb/a.png\"},{\"id\":\"2\",\"name\":\"B\",\"thumbnailUrl\":\"https://cdn/b.png\"},{\"id\":\"3\",\"name\":\"C\"}]}"));
            var service = DeviceProgramService.Instance;
            service.SetDeviceModel(model);

            // The dictionary becomes the request's query string, ?page=1.
            var list = await Call<DevicePlayListData>(cb => service.GetDeviceProgramList(cb, new Dictionary<string, string> { ["page"] = "1" }));
            Assert.Equal(new[] { model.BaseUrl + "/sdcard/thumb/a.png", "https://cdn/b.png", null },
                list.Data.programInfos.Select(x => x.thumbnailUrl).ToArray());
            Assert.Equal("?page=1", _device.RequestsTo("/terminal/core/v1/program/list").Single().Query);

            // Delete sends each solution's identifier in the body's solutions array.
            var deleted = await Call<object>(cb => service.Delete(new SolutionListData { Solutions = { new SolutionData { identifier = "id-1", name = "A" } } }, cb));
            Assert.True(deleted.IsSuccess);
            Assert.Equal("id-1", (string)_device.RequestsTo("/terminal/core/v1/program/delete").Single().Json()["solutions"][0]["identifier"]);

            // the manager caches the list per device
            var cached = await Call<DevicePlayListData>(cb => DeviceProgramManager.Instance.GetDeviceProgramList(cb, model));
            Assert.Equal(3, cached.Data.programInfos.Count);
        }
    }
}
