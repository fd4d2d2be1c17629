// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
namespace Microsoft.Office.Interop.Excel;

public interface Sheets
{
    /// <summary>A sheet by 1-based index or name.</summary>
    object this[object Index] { get; }
}
