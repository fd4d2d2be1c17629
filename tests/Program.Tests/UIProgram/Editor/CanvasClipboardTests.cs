using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.ViewModel.PartialUpdate;
using Xunit;

namespace Program.Tests.UIProgram.Editor
{
    /// <summary>
    /// The editor's Ctrl + C / Ctrl + V on a canvas window, through the clipboard the editor view
    /// model uses (the commands then add the window through the page's add path, which is the
    /// native renderer and not run here), and the JT partial-update number pick.
    /// </summary>
    public class CanvasClipboardTests
    {
        private static WidgetContainerData Window(string x, string y, string width, string height, params string[] widgetTypes)
        {
            var container = new WidgetContainerData
            {
                Uuid = Guid.NewGuid(),
                Name = "Window2",
                ZOrder = 3,
                WinId = 77,
                Layout = new Layout { x = x, y = y, width = width, height = height },
            };
            foreach (var type in widgetTypes)
            {
                container.Contents.Widgets.Add(new WidgetData { Uuid = Guid.NewGuid(), Type = type, Name = type, widgetId = 88 });
            }
            return container;
        }

        [Fact]
        public void CopiedWindow_PastesAsANewWindowWithNewIdsShiftedByTheOffset()
        {
            var clipboard = new WidgetContainerClipboard();
            var source = Window("100", "50", "400", "300", MediaTypeEnum.PICTURE.ToString(), MediaTypeEnum.VIDEO.ToString());

            clipboard.Copy(source);
            // Later edits of the source (or its deletion by Cut) do not reach the snapshot.
            source.Name = "Changed";
            source.Contents.Widgets.Clear();
            var pasted = clipboard.CreatePasteCopy(1920, 1080, 10);

            Assert.NotEqual(source.Uuid, pasted.Uuid);
            Assert.Equal("Window2", pasted.Name);
            Assert.Equal(new[] { "PICTURE", "VIDEO" }, pasted.Contents.Widgets.Select(w => w.Type));
            Assert.All(pasted.Contents.Widgets, w => Assert.Equal(nint.Zero, w.widgetId));
            Assert.Equal(2, pasted.Contents.Widgets.Select(w => w.Uuid).Distinct().Count());
            Assert.Equal(nint.Zero, pasted.WinId);
            Assert.Equal(("110", "60", "400", "300"), (pasted.Layout.x, pasted.Layout.y, pasted.Layout.width, pasted.Layout.height));
            // A second paste is another new window, not the first one again.
            Assert.NotEqual(pasted.Uuid, clipboard.CreatePasteCopy(1920, 1080, 10).Uuid);
        }

        [Fact]
        public void Paste_WrapsPastTheCanvasEdge_ConvertsPercentLayouts_AndNeedsACopyFirst()
        {
            var clipboard = new WidgetContainerClipboard();
            Assert.Null(clipboard.CreatePasteCopy(1920, 1080, 10));

            clipboard.Copy(Window("50%", "50%", "50%", "50%", MediaTypeEnum.PICTURE.ToString()));
            // Copying nothing keeps what was copied before.
            clipboard.Copy(null);
            var pasted = clipboard.CreatePasteCopy(1920, 1080, 10);

            // 960 + 10 + 960 > 1920 and 540 + 10 + 540 > 1080: both directions go back to 0.
            Assert.Equal(("0", "0", "960", "540"), (pasted.Layout.x, pasted.Layout.y, pasted.Layout.width, pasted.Layout.height));
        }

        [Fact]
        public void PartialUpdate_PicksTheCheckedNumberStartingAtOne()
        {
            var vm = new PartialUpdateViewModel();
            Assert.Equal(1, vm.GetCheckedCount());

            vm.Items[0].IsChecked = false;
            vm.Items[4].IsChecked = true;
            Assert.Equal(5, vm.GetCheckedCount());

            vm.Items[4].IsChecked = false;
            Assert.Equal(0, vm.GetCheckedCount());
        }
    }
}
