// Stand-in for Microsoft.WindowsAPICodePack (its common file dialogs), written from the program's
// callers; the library itself is not served by any registry here.
namespace Microsoft.WindowsAPICodePack.Dialogs;

public enum CommonFileDialogResult
{
    Ok,
    Cancel,
}
