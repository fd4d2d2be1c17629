/*
 * Contract for a modal picture-preview window whose image can be changed while it is open.
 */
using Brireria.UI.Common.ViewModel;

namespace Brireria.UI.Cloud.AIAgent;

internal interface IAiAgentPicturePreviewWindow
{
    event EventHandler? Closed;

    void ShowDialog();

    void UpdateImagePath(string imagePath);

    void Close();
}
