using BLL.Program;
using Brireria.BLL.Cloud.Template;
using Brireria.Core.TemplateAi;
using Brireria.UI.Program.Adapter;
using CloudPlatform.Standin;
using Newtonsoft.Json.Linq;
using Program.Tests.Bll.Cloud;
using Program.Tests.DB;
using Xunit;
using static Program.Tests.Core.Convert.ProgramSamples;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>
    /// The cloud template tab: pages from the cloud (the stand-in on 127.0.0.1) as cards, and a card's
    /// apply through the service the tab calls, onto a program stored in a temp app-data folder.
    /// </summary>
    [Collection(LocalDbCollection.Name)]
    public class TemplateListTests : IDisposable
    {
        private readonly TempAppData _appData = new();
        private readonly CloudSession _session = new();

        public void Dispose()
        {
            _session.Dispose();
            _appData.Dispose();
        }

        [Fact]
        public async Task TemplatePagesBecomeCardsUntilTheCloudHasNoMore()
        {
            for (var i = 1; i <= 3; i++)
            {
                _session.Cloud.Templates.Add(new CloudTemplate { Id = "t" + i, Name = "T" + i, Width = 1920, Height = 1080 });
            }
            _session.Cloud.Templates.Add(new CloudTemplate { Id = "p1", Name = "P", Width = 1080, Height = 1920, Orientation = "portrait" });
            await _session.SignInAsync();
            var service = new TemplateService();

            var orientation = TemplateOrientationResolver.Resolve(1920, 1080);
            var first = await service.GetListAsync(new TemplateListQuery { Page = 1, PageSize = 2, Orientation = orientation });
            var second = await service.GetListAsync(new TemplateListQuery { Page = 2, PageSize = 2, Orientation = orientation });

            var cards = TemplateResizeAdapter.ToItemViewModels(first.Items).Concat(TemplateResizeAdapter.ToItemViewModels(second.Items)).ToList();
            Assert.Equal(new[] { "t1", "t2", "t3" }, cards.Select(x => x.Id));
            Assert.Equal(("T1", 1920, 1080, "1920×1080"), (cards[0].Name, cards[0].Width, cards[0].Height, cards[0].ResolutionText));
            Assert.EndsWith("covers/t1.png", cards[0].CoverUrl);
            Assert.Equal((true, false), (first.HasMore, second.HasMore));
            // with four columns the first page leaves a row half full, so the list asks for the next one
            Assert.True(TemplateListPaginationAligner.NeedsAnotherPage(2, 4, first.HasMore));
        }

        [Fact]
        public async Task AppliedTemplateReplacesTheCurrentPageOfTheStoredProgramAndOffersAResize()
        {
            TempAppData.NewDbAtVersion11(_appData);
            var png = Png(Path.Combine(_appData.Folder, "poster.png"), 40, 20);
            var design = new JObject
            {
                ["width"] = 1920,
                ["height"] = 1080,
                ["pages"] = new JArray(new JObject
                {
                    ["id"] = "p1",
                    ["children"] = new JArray(new JObject { ["id"] = "i1", ["type"] = "image", ["x"] = 0, ["y"] = 0, ["width"] = 960, ["height"] = 540, ["src"] = png }),
                }),
            };
            _session.Cloud.Templates.Add(new CloudTemplate { Id = "t1", Name = "Poster", Width = 1920, Height = 1080, PolotnoJson = design.ToString() });
            await _session.SignInAsync();
            // A portrait program whose only page holds a picture.
            var program = PlayList("p-1", "Show", Scene("Page1", 5000, Container(Layout("0", "0", "100", "100"),
                Picture(MediaFile(_appData.Folder, "a.png", "a"), "a.png"))));
            (program.Width, program.Height) = (1080, 1920);
            Assert.True(PlayListService.Instance.AddPlayList(program));
            var stored = PlayListService.Instance.GetPlayListDataByUuid("p-1");

            var applied = await new TemplateService().ApplyTemplateAsync("t1", stored, 0, 1080, 1920);

            Assert.True(applied.IsSuccess, applied.ErrorMessage);
            Assert.Equal(design.ToString(), applied.TemplatePolotnoJsonText);
            var page = Assert.Single(PlayListService.Instance.GetPlayListDataByUuid("p-1").SceneItems);
            var widget = Assert.Single(page.Page.WidgetContainers.SelectMany(c => c.Contents.Widgets));
            Assert.Equal(("PICTURE", "poster.png"), (widget.Type, widget.Name));
            // The editor hands the page's design size and the program size to the resize offer: a
            // landscape template on a portrait program is offered.
            Assert.Equal((1920, 1080), (page.PolotnoDesignWidth, page.PolotnoDesignHeight));
            Assert.True(new AiResizeEligibilityCore().ShouldOffer(page.PolotnoDesignWidth.Value, page.PolotnoDesignHeight.Value, 1080, 1920));

            // A template the cloud does not have leaves the page as it is.
            Assert.False((await new TemplateService().ApplyTemplateAsync("gone", stored, 0, 1080, 1920)).IsSuccess);
            Assert.Equal(widget.Uuid, PlayListService.Instance.GetPlayListDataByUuid("p-1").SceneItems[0].Page.WidgetContainers[0].Contents.Widgets[0].Uuid);
        }
    }
}
