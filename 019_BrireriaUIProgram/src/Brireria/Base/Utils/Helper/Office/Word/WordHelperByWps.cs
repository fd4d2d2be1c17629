namespace Brireria.Base.Utils.Helper.Office.Word;

/// <summary>
/// 经 WPS 文字（KWps.Application）转换 Word 文档
/// </summary>
public class WordHelperByWps : WordHelperByComBase
{
    protected override string ProgId => "KWps.Application";
}
