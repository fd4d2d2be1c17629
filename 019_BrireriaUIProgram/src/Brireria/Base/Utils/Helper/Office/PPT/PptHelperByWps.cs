namespace Brireria.Base.Utils.Helper.Office.PPT;

/// <summary>
/// 经 WPS 演示（KWpp.Application）转换演示文稿
/// </summary>
public class PptHelperByWps : PptHelperByComBase
{
    protected override string ProgId => "KWpp.Application";
}
