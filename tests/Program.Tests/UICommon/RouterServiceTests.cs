/*
 * Checks RouterService using plain page classes. A route maps a name to a page type and a start
 * type, and each page gets the view model named by its InjectViewModel attribute as its
 * DataContext. RecordingViewModel appends every lifecycle call to one static log, which NewRouter
 * clears, so a test can assert the exact order of calls across pages. The router hands each page
 * it shows to a callback, and these pages are collected in Shown.
 */
using Brireria.Base.FrameRouter.Attributes;
using Brireria.Base.FrameRouter.Navigation;
using Brireria.Base.FrameRouter.Service;
using Brireria.Base.FrameRouter.ViewModel;
using Xunit;

namespace Program.Tests.UICommon
{
    public class RouterServiceTests
    {
        /// <summary>
        /// Records lifecycle calls; CanNavigatedAway returns AllowLeave, which lets a test make a
        /// page refuse to leave.
        /// </summary>
        private sealed class RecordingViewModel : IRouterViewModelLifecycle
        {
            /// <summary>
            /// The log is static and shared by every instance, so calls from different pages form
            /// one sequence; tests clear it before the steps they check.
            /// </summary>
            public static readonly List<string> Log = new();
            public bool AllowLeave = true;
            public Dictionary<string, object> LastParameter;

            public void OnNavigatedTo(Dictionary<string, object> parameter = null)
            {
                LastParameter = parameter;
                Log.Add("to");
            }

            public void OnPageShow() => Log.Add("show");

            public void OnPageHide() => Log.Add("hide");

            public bool CanNavigatedAway() => AllowLeave;

            public void OnNavigatedAway() => Log.Add("away");
        }

        /// <summary>A page as the router sees one: any class with a DataContext property.</summary>
        [InjectViewModel(typeof(RecordingViewModel))]
        private sealed class HomePage
        {
            public object DataContext { get; set; }
        }

        [InjectViewModel(typeof(RecordingViewModel))]
        private sealed class DetailPage
        {
            public object DataContext { get; set; }
        }

        private static (RouterService Router, List<object> Shown) NewRouter()
        {
            var shown = new List<object>();
            // The router reports each page to show through this callback, and the list keeps the
            // pages in order.
            var router = new RouterService(shown.Add);
            // Home is Singleton, so one page is reused; Detail is NewInstance, so every navigation
            // builds a new page.
            router.RegisterRoute("Home", typeof(HomePage), RouterPageStartType.Singleton);
            router.RegisterRoute("Detail", typeof(DetailPage), RouterPageStartType.NewInstance);
            RecordingViewModel.Log.Clear();
            return (router, shown);
        }

        /// <summary>
        /// Reads DataContext through dynamic because the page classes share no base type.
        /// </summary>
        private static RecordingViewModel Vm(object page) => (RecordingViewModel)((dynamic)page).DataContext;

        [Fact]
        public async Task NavigateToShowsTheRegisteredPageWithItsInjectedViewModelAndParameter()
        {
            var (router, shown) = NewRouter();
            var parameter = new Dictionary<string, object> { { "index", 2 } };

            var page = await router.NavigateTo("Detail", parameter);

            Assert.IsType<DetailPage>(page);
            Assert.Same(page, Assert.Single(shown));
            Assert.Same(parameter, Vm(page).LastParameter);
            // Navigation calls OnNavigatedTo first and OnPageShow second.
            Assert.Equal(new[] { "to", "show" }, RecordingViewModel.Log);
        }

        [Fact]
        public async Task SingletonRoutesReuseThePageAndNewInstanceRoutesDoNot()
        {
            var (router, _) = NewRouter();

            var home = await router.NavigateTo("Home");
            var detail1 = await router.NavigateTo("Detail");
            var detail2 = await router.NavigateTo("Detail");
            var homeAgain = await router.NavigateTo("Home");

            Assert.NotSame(detail1, detail2);
            Assert.Same(home, homeAgain);
            // A route name that was never registered yields null.
            Assert.Null(await router.NavigateTo("Missing"));
        }

        [Fact]
        public async Task BackAndHomeFollowTheHistoryAndTellPagesWhenTheyLeave()
        {
            var (router, shown) = NewRouter();
            // With false, the history is kept and Home becomes the current page.
            router.SetHomeRoute("Home", false);
            var home = router.CurrentPage;
            var detail = await router.NavigateTo("Detail");
            RecordingViewModel.Log.Clear();

            router.GoBack();

            Assert.Same(home, router.CurrentPage);
            // Going back hides the leaving page, calls its OnNavigatedAway, and shows the earlier
            // page again without calling OnNavigatedTo on it.
            Assert.Equal(new[] { "hide", "away", "show" }, RecordingViewModel.Log);

            await router.NavigateTo("Detail");
            await router.NavigateTo("Detail");
            router.GoHome();
            Assert.Same(home, router.CurrentPage);
            router.GoBack();
            Assert.Same(home, router.CurrentPage);
            // Going back from home stays on home, and home is the last page shown.
            Assert.Same(home, shown[^1]);
        }

        [Fact]
        public async Task APageThatRefusesToLeaveKeepsTheRouterWhereItIs()
        {
            var (router, _) = NewRouter();
            var home = await router.NavigateTo("Home");
            var detail = await router.NavigateTo("Detail");
            Vm(detail).AllowLeave = false;

            // A page that refuses to leave makes NavigateTo return null and GoBack do nothing, so
            // Detail stays current.
            Assert.Null(await router.NavigateTo("Home"));
            router.GoBack();

            Assert.Same(detail, router.CurrentPage);
        }

        [Fact]
        public async Task SettingTheHomeWithClearedHistoryLetsEveryPageLeave()
        {
            var (router, _) = NewRouter();
            await router.NavigateTo("Detail");
            await router.NavigateTo("Detail");
            RecordingViewModel.Log.Clear();

            router.SetHomeRoute("Home", true);
            router.GoBack();

            // With true, each of the two Detail pages is hidden and navigated away in turn before
            // Home is created and shown; GoBack then leaves Home current.
            Assert.Equal(new[] { "hide", "away", "hide", "away", "to", "show" }, RecordingViewModel.Log);
            Assert.IsType<HomePage>(router.CurrentPage);
        }
    }
}
