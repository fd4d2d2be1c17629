// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
namespace Microsoft.Office.Interop.Excel;

public interface Range
{
    Range this[object Cell1, object Cell2] { get; }

    Range Rows { get; }

    Range Columns { get; }

    int Count { get; }

    int Row { get; }

    int Column { get; }

    /// <summary>The first matching cell, or null.</summary>
    Range Find(object What, object After, object LookIn, object LookAt, object SearchOrder,
        XlSearchDirection SearchDirection, object MatchCase, object MatchByte, object SearchFormat);

    /// <summary>Copies the range as a picture to the clipboard.</summary>
    object CopyPicture(XlPictureAppearance Appearance, XlCopyPictureFormat Format);
}
