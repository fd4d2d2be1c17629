// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
namespace Microsoft.Office.Interop.Excel;

public enum XlPictureAppearance
{
    xlScreen,
}
