/*
 * Checks the static conversions between device models. A search reply becomes a DeviceModel, a
 * DeviceModel goes to its database entity and back, the JT encryption config goes to and from an
 * extension row, and a service-node JSON reply becomes address lists. Each test builds its input
 * by hand and compares fields, so no database or network is involved.
 */
using brireria.Core.Device.Model.Device;
using brireria.Core.Device.Util;
using Brireria.Core.Device.Control.JTTraffic.Crypto;
using Brireria.Core.Device.Control.TimeManager.Model;
using Xunit;

namespace Program.Tests.Device
{
    public class ModelConversionTests
    {
        [Fact]
        public void ASearchResultBecomesACommonDeviceAtTheAnsweringAddress()
        {
            var found = new SearchResultDeviceModel
            {
                sn = "SN-S", productName = "no such product", width = 1280, height = 720, maxWidth = 0,
                terminalEntrancePortHttps = 16603, ipBeans = new() { new IpBean { ip = "10.1.1.1", type = DeviceConnectType.有线 } }
            };

            // The second argument, the address that answered the search, becomes the device's
            // IpAddress.
            var device = DeviceModelConvert.DeviceModelBySearch(found, "10.1.1.1");

            Assert.Equal(("SN-S", "10.1.1.1", 1280, 720, DeviceType.CommonDevice), (device.Sn, device.IpAddress, device.DisplayWidth, device.DisplayHeight, device.DeviceType));
            // no catalogue entry: the default maximum width
            Assert.Equal(4096, device.MaxWidth);
            // The 有线 connect type is reported as Ethernet.
            Assert.Equal(DeviceConnectType.Ethernet, device.IpBeans.Single().type);
            // Image URLs are built from http, the device address and its HTTPS entrance port
            // 16603, followed by the given path.
            Assert.Equal("http://10.1.1.1:16603/sdcard/a.png", device.GetImageUrl("/sdcard/a.png"));
            // A nonzero maxWidth in the reply overrides the default.
            found.maxWidth = 3840;
            Assert.Equal(3840, DeviceModelConvert.DeviceModelBySearch(found, "10.1.1.1").MaxWidth);
        }

        [Fact]
        public void StoredScreenSizeMapsToWidthAndHeightBothWays()
        {
            var device = new DeviceModel { Sn = "SN-C", ScreenWidth = 1920, ScreenHeight = 1080, DisplayWidth = 1280, DisplayHeight = 720, Token = "t" };

            // ScreenWidth and ScreenHeight are stored as the entity's Width and Height, next to
            // the separate display size.
            var entity = DeviceModelConvert.DeviceModelToDB(device);
            Assert.Equal((1920, 1080, 1280, 720), (entity.Width, entity.Height, entity.DisplayWidth, entity.DisplayHeight));
            var back = DeviceModelConvert.DeviceModelByDB(entity);
            Assert.Equal((1920, 1080, "t"), (back.Width, back.Height, back.Token));
            // The list overload converts each model in turn.
            Assert.Equal(new[] { "SN-C" }, DeviceModelConvert.DeviceModelToDB(new List<DeviceModel> { device }).Select(e => e.Sn));

            // without a set screen size the program uses the current resolution
            Assert.Equal((1280, 720), (new DeviceModel { DisplayWidth = 1280, DisplayHeight = 720 }.Width, new DeviceModel { DisplayWidth = 1280, DisplayHeight = 720 }.Height));
        }

        [Fact]
        public void TheEncryptionConfigRoundTripsThroughTheExtensionJson()
        {
            var entity = DeviceExtensionModelConvert.ToProtocolEncryptionEntity("SN-E", new JtProtocolEncryptionConfig(JtTrafficCipherType.Encrypted, "12345678"));

            // The row key is the serial number joined to extension key 0 with an underscore.
            Assert.Equal(("SN-E_0", 0), (entity.SnKey, entity.ExtensionKey));
            var back = DeviceExtensionModelConvert.FromProtocolEncryptionEntity(entity);
            Assert.Equal((JtTrafficCipherType.Encrypted, "12345678", true), (back.EncryptionType, back.SecretKey, back.IsEnabled));
            // A missing row and blank JSON both give the shared None instance rather than a new
            // object.
            Assert.Same(JtProtocolEncryptionConfig.None, DeviceExtensionModelConvert.FromProtocolEncryptionEntity(null));
            entity.ExtensionJson = " ";
            Assert.Same(JtProtocolEncryptionConfig.None, DeviceExtensionModelConvert.FromProtocolEncryptionEntity(entity));
        }

        [Fact]
        public void ServiceNodesWithoutARegionGiveEmptyLists()
        {
            var nodes = Newtonsoft.Json.JsonConvert.DeserializeObject<ServiceNodeResponse>(
                "{\"zh-cn\":[{\"label\":\"Node\",\"node\":\"https://node.example\"}]}")!.ToServerAddressList();

            // Each label becomes a Name. Regions absent from the JSON give empty lists, not null.
            Assert.Equal("Node", nodes.CnAddressList.Single().Name);
            Assert.Empty(nodes.EnAddressList);
            Assert.Empty(nodes.FRAddressList);
        }
    }
}
