// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
namespace Microsoft.Office.Interop.Excel;

public interface Worksheet
{
    PageSetup PageSetup { get; }

    Range UsedRange { get; }

    /// <summary>All cells; Cells[row, column] is one cell.</summary>
    Range Cells { get; }

    /// <summary>Range[cell1, cell2] is the block between two cells.</summary>
    Range Range { get; }
}
