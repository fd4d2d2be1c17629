// Stand-in for Microsoft.Office.Interop.Excel (the Excel COM interop assembly; Excel itself is a host
// program). Plain stand-in written from the program's callers: no Excel is behind it.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel;

/// <summary>
/// Cannot start Excel, so it cannot open files: creating it throws the COMException of an Excel that
/// is not installed (class not registered).
/// </summary>
public class ApplicationClass : Application
{
    private const int ClassNotRegistered = unchecked((int)0x80040154);

    public ApplicationClass()
    {
        throw new COMException(
            "Microsoft Excel is not available: this stand-in for the Excel interop cannot open files.",
            ClassNotRegistered);
    }

    public bool DisplayAlerts { get; set; }

    public Workbooks Workbooks => null;

    public void Quit()
    {
    }
}
