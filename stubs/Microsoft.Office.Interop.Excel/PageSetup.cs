// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
namespace Microsoft.Office.Interop.Excel;

public interface PageSetup
{
    object Zoom { get; }

    double LeftMargin { get; }

    double RightMargin { get; }

    double TopMargin { get; }

    double BottomMargin { get; }

    double HeaderMargin { get; }

    double FooterMargin { get; }
}
