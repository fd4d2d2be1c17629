using Brireria.BLL.Cloud.Template;
using Brireria.UI.Program.Adapter;
using CloudPlatform.Standin;
using Program.Tests.Bll.Cloud;
using Xunit;

namespace Program.Tests.UIProgram.ProgramList
{
    /// <summary>The cloud template list of the bottom tab: pages from the cloud (the stand-in on 127.0.0.1) as cards.</summary>
    [Collection(Program.Tests.DB.LocalDbCollection.Name)]
    public class TemplateListTests : IDisposable
    {
        private readonly CloudSession _session = new();

        public void Dispose() => _session.Dispose();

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
    }
}
