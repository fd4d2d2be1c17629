// Stand-in for Microsoft.WindowsAPICodePack (its common file dialogs), written from the program's
// callers; the library itself is not served by any registry here. It hands on to the Windows Forms
// FolderBrowserDialog (folder picker) or OpenFileDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs;

public class CommonOpenFileDialog
{
    public bool IsFolderPicker { get; set; }

    public bool Multiselect { get; set; }

    public string Title { get; set; }

    public string InitialDirectory { get; set; }

    /// <summary>Kept for the callers; the Windows Forms dialogs show file-system items only.</summary>
    public bool AllowNonFileSystemItems { get; set; }

    /// <summary>The chosen folder or file after ShowDialog returned Ok.</summary>
    public string FileName { get; private set; }

    public CommonFileDialogResult ShowDialog()
    {
        if (IsFolderPicker)
        {
            using var folderDialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = Title ?? string.Empty,
                UseDescriptionForTitle = !string.IsNullOrEmpty(Title),
                InitialDirectory = InitialDirectory ?? string.Empty,
                Multiselect = Multiselect,
            };
            if (folderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return CommonFileDialogResult.Cancel;
            }

            FileName = folderDialog.SelectedPath;
            return CommonFileDialogResult.Ok;
        }

        using var fileDialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = Title ?? string.Empty,
            InitialDirectory = InitialDirectory ?? string.Empty,
            Multiselect = Multiselect,
        };
        if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
        {
            return CommonFileDialogResult.Cancel;
        }

        FileName = fileDialog.FileName;
        return CommonFileDialogResult.Ok;
    }
}
