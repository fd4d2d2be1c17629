namespace Brireria.Base.Utils.Helper.Office.PPT;

/// <summary>
/// 经 Microsoft PowerPoint（PowerPoint.Application）转换演示文稿
/// </summary>
public class PptHelperByOfficeInterop : PptHelperByComBase
{
    protected override string ProgId => "PowerPoint.Application";
}
