/*
 * Feeds one renderer AddWidgetResult JSON payload through
 * XBitConverter.DataContractJsonDeserialize and iJsonConvert.DeserializeObject, and requires both
 * to give the same values.
 */
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.qt;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    public class AddWidgetResultTests
    {
        [Fact]
        public void TheRenderersAddWidgetJsonReadsTheSameWithEitherSerializer()
        {
            const string json = "{\"layout\":{\"x\":10,\"y\":20,\"width\":300,\"height\":200},\"zOrder\":3," +
                                "\"parentUuid\":\"p1\",\"widgets\":[{\"type\":\"PICTURE\",\"uuid\":\"w1\"}]}";

            foreach (var result in new[]
                     {
                         XBitConverter.DataContractJsonDeserialize<AddWidgetResult>(json),
                         iJsonConvert.DeserializeObject<AddWidgetResult>(json)
                     })
            {
                // Both results must give the same layout, z order and parent uuid.
                Assert.Equal((10, 20, 300, 200, 3, "p1"),
                    (result.Layout.X, result.Layout.Y, result.Layout.Width, result.Layout.Height, result.ZOrder,
                        result.ParentUuid));
                // The JSON "widgets" array is read into WidgetList.
                Assert.Equal(("PICTURE", "w1"), (result.WidgetList[0].Type, result.WidgetList[0].Uuid));
            }
        }
    }
}
