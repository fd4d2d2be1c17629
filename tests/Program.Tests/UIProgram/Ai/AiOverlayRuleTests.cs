/*
 * Checks two overlay rules without WPF: how local step indexes move the four progress chips, and
 * how subtitles are split, joined and given their animated dots.
 */
using Brireria.UI.Program.AiCommon;
using Config;
using Xunit;

namespace Program.Tests.UIProgram.Ai
{
    public class AiOverlayRuleTests
    {
        [Fact]
        public void OverlayProgress_FoldsTheFiveLocalStepsOntoFourChips_AndNeverGoesBackUntilReset()
        {
            // Dispose stops DispatcherTimers (WPF), so the overlay is not disposed here.
            var overlay = new AiCommonOverlayViewModel();
            // Takes the first letter of each chip's state name, giving strings such as "DDAP".
            string States() => string.Concat(overlay.Steps.Select(s => s.State.ToString()[0]));

            Assert.Equal(0, overlay.ApplyStepIndex(1));
            Assert.Equal("APPP", States());
            Assert.Equal(2, overlay.ApplyStepIndex(3));
            Assert.Equal("DDAP", States());
            // An earlier step index leaves the chips where they are, and 9 is clamped to the last
            // chip, 3.
            Assert.Equal(2, overlay.ApplyStepIndex(0));
            Assert.Equal(3, overlay.ApplyStepIndex(9));
            Assert.Equal("DDDA", States());
            Assert.Equal(3, overlay.ApplyUiStepIndex(1));
            overlay.ResetStepsPending();
            // After a reset the chips can move back to an earlier index.
            Assert.Equal(1, overlay.ApplyUiStepIndex(1));
            Assert.Equal("DAPP", States());
        }

        [Fact]
        public void Subtitles_TypeByCharacterInCjkLanguages_ByWordElsewhere_WithTheirEllipsisAnimatedSeparately()
        {
            Assert.True(AiOverlaySubtitleTokenizer.IsCharacterByCharacterLocale(LanguageType.ZH));
            Assert.True(AiOverlaySubtitleTokenizer.IsCharacterByCharacterLocale(LanguageType.KR));
            Assert.False(AiOverlaySubtitleTokenizer.IsCharacterByCharacterLocale(LanguageType.EN));
            // ASCII dots, the ellipsis character and the ideographic full stop are all stripped.
            Assert.Equal("Uploading", AiOverlaySubtitleTokenizer.StripTrailingEllipsis("Uploading..…。"));
            // An emoji with a skin-tone modifier stays one token.
            Assert.Equal(new[] { "正", "在", "👍🏽" }, AiOverlaySubtitleTokenizer.Tokenize("正在👍🏽", true));
            var words = AiOverlaySubtitleTokenizer.Tokenize(" Designing   the\tlayout ", false);
            Assert.Equal(new[] { "Designing", "the", "layout" }, words);
            Assert.Equal("Designing the", AiOverlaySubtitleTokenizer.JoinVisible(words, 2, false));
            // A count beyond the word total shows every word.
            Assert.Equal("Designing the layout", AiOverlaySubtitleTokenizer.JoinVisible(words, 9, false));
            Assert.Equal(string.Empty, AiOverlaySubtitleTokenizer.JoinVisible(words, 0, false));
            // The dot count cycles 0 to 3 and then starts again.
            Assert.Equal(new[] { 0, 1, 2, 3, 0, 1 }, Enumerable.Range(0, 6).Select(AiOverlaySubtitleTokenizer.TrailingDotCountForTick));
        }
    }
}
