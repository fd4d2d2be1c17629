using Brireria.UI.MonitorControl.View.Home;
using Xunit;

namespace Program.Tests.UIMonitorControl.Home
{
    /// <summary>The monitor home's card fold: which cards show in the first screen and whether the more/less toggle shows.</summary>
    public class HomeCardFoldTests
    {
        [Fact]
        public void MoreAvailableCardsThanSlotsFoldToOneSlotLessAndShowTheToggle()
        {
            // 3 columns x 2 rows = 6 slots, 8 available cards: 5 shown, the sixth slot is the toggle
            var result = HomeCardFoldCalculator.Calculate(Enumerable.Repeat(true, 8).ToList(), 3, 2, isExpanded: false);

            Assert.Equal(5, result.CardVisible.Count(x => x));
            Assert.True(result.CardVisible.Take(5).All(x => x));
            Assert.True(result.IsToggleVisible);
        }

        [Fact]
        public void FoldRules()
        {
            // unavailable cards never show and use no slot
            var withGaps = HomeCardFoldCalculator.Calculate(new[] { false, true, false, true, true, true }, 2, 1, isExpanded: false);
            Assert.Equal(new[] { false, true, false, false, false, false }, withGaps.CardVisible);

            // expanded: every available card shows, the toggle stays to fold again
            var expanded = HomeCardFoldCalculator.Calculate(new[] { true, false, true, true }, 1, 1, isExpanded: true);
            Assert.Equal(new[] { true, false, true, true }, expanded.CardVisible);
            Assert.True(expanded.IsToggleVisible);

            // as many available cards as slots: nothing folds, no toggle
            var fits = HomeCardFoldCalculator.Calculate(new[] { true, true, true, true }, 2, 2, isExpanded: false);
            Assert.All(fits.CardVisible, Assert.True);
            Assert.False(fits.IsToggleVisible);

            // rows/columns of 0 count as 1: a single slot that folds shows no card
            var single = HomeCardFoldCalculator.Calculate(new[] { true, true }, 0, 0, isExpanded: false);
            Assert.DoesNotContain(true, single.CardVisible);
            Assert.True(single.IsToggleVisible);
        }
    }
}
