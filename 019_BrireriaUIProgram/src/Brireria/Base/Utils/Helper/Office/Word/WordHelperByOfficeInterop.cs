namespace Brireria.Base.Utils.Helper.Office.Word;

/// <summary>
/// 经 Microsoft Word（Word.Application）转换 Word 文档
/// </summary>
public class WordHelperByOfficeInterop : WordHelperByComBase
{
    protected override string ProgId => "Word.Application";
}
