/*
 * Checks that members which share a value with other names still print the name that is stored.
 * For example, ProgramType.Normal must give "Common" and MediaStoreType.Image must give "PICTURE".
 */
using Brireria.Base.Utils.Models.Enum;
using Brireria.Core.Program.Model.Data;
using Xunit;

namespace Program.Tests.Core
{
    /// <summary>
    /// 同值的其他名称不改变枚举的 ToString（运行时对未按值排好的声明做不保序的排序，声明位置须使其仍取首名）
    /// </summary>
    public class EnumNameTests
    {
        [Fact]
        public void StoredNamesSurviveTheOtherNamesOfTheSameValue()
        {
            Assert.Equal(new[] { "Common", "JtProgram" },
                new[] { ProgramType.Normal.ToString(), ProgramType.ThirdParty.ToString() });
            // The global:: prefix selects the top-level Config namespace, not a Config reachable
            // from the test namespace.
            Assert.Equal(new[] { "ZH", "EN", "JP", "TR", "VIETNAMESE" },
                new[] { global::Config.LanguageType.Chinese.ToString(), global::Config.LanguageType.ENGLISH.ToString(),
                    global::Config.LanguageType.Japanese.ToString(), global::Config.LanguageType.Turkish.ToString(),
                    global::Config.LanguageType.VIETNAMESE.ToString() });
            // Each array position pairs a member with the name it must print, so XLSX_EXTEND_TYPE
            // must come out as "EXCEL".
            Assert.Equal(new[] { "PICTURE", "VIDEO", "GIF", "WORD", "EXCEL", "PPT", "PDF", "Audio" },
                new[] { MediaStoreType.Image.ToString(), MediaStoreType.Video.ToString(), MediaStoreType.Gif.ToString(),
                    MediaStoreType.Word.ToString(), MediaStoreType.XLSX_EXTEND_TYPE.ToString(),
                    MediaStoreType.PPT_TYPE.ToString(), MediaStoreType.Pdf.ToString(), MediaStoreType.AUDIO_TYPE.ToString() });
        }
    }
}
