using System.Collections.ObjectModel;
using Brireria.Bll.OldVersionUpgrade;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using Brireria.Core.Program.Models.JsonModel.RichText;
using Xunit;

namespace Program.Tests.Main
{
    /// <summary>
    /// The legacy migration's rich-text rules: the page-switch structure is completed only in
    /// page-switch mode, and a missing widget duration is filled only when pages are known.
    /// </summary>
    public class OldDbDurationMigrationPolicyTests
    {
        [Fact]
        public void LegacyPageSwitchText_GetsItsStructure_StaticTextDoesNot()
        {
            var pageSwitch = new RichTextInfo { Type = SwitchingType.PAGE_SWITCH, Content = new RichTextContent { DisplayStyle = null } };
            OldDbDurationMigrationPolicy.EnsureLegacyPageSwitchRichTextStructure(pageSwitch);
            Assert.True(OldDbDurationMigrationPolicy.IsRichTextPageSwitchMode(pageSwitch));
            Assert.NotNull(pageSwitch.Content.DisplayStyle.PageSwitchAttributes);

            var staticText = new RichTextInfo { Type = SwitchingType.STATIC, Content = new RichTextContent { DisplayStyle = null } };
            OldDbDurationMigrationPolicy.EnsureLegacyPageSwitchRichTextStructure(staticText);
            Assert.False(OldDbDurationMigrationPolicy.IsRichTextPageSwitchMode(staticText));
            Assert.Null(staticText.Content.DisplayStyle);
        }

        [Fact]
        public void ZeroDuration_IsFilledFromPagesTimesRemainDuration_OnlyWhenPagesAreKnown()
        {
            var info = new RichTextInfo { Content = new RichTextContent() };
            info.Content.DisplayStyle.PageSwitchAttributes = new PageSwitchAttributes { RemainDuration = 3000 };
            var widget = new WidgetData { Duration = 0 };

            OldDbDurationMigrationPolicy.FillWidgetTotalDurationIfZero(widget, info);
            Assert.Equal(0, widget.Duration);

            info.PictureListSource = new ObservableCollection<PictureItem> { new PictureItem(), new PictureItem(), new PictureItem(), new PictureItem() };
            OldDbDurationMigrationPolicy.FillWidgetTotalDurationIfZero(widget, info);
            Assert.Equal(12000, widget.Duration);

            info.Content.DisplayStyle.PageSwitchAttributes.RemainDuration = 5000;
            OldDbDurationMigrationPolicy.FillWidgetTotalDurationIfZero(widget, info);
            Assert.Equal(12000, widget.Duration);
        }
    }
}
