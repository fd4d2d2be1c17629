/*
 * Code-behind for a panel with a media list and a text list that share one drag handler, so items
 * dragged out of either list are sized from the program canvas. A double click on either list runs
 * the view model's add-to-center command for that list's selected item. The host supplies the
 * canvas size through SetProgramSizeProvider, which passes it on to the shared handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.ViewModel.AiBeautify.Editor;

namespace Brireria.UI.Program.View.AiBeautify.Editor;

/// <summary>
/// AI 美化编辑器左侧组件面板：图片与文本组件，双击加到画布中心，拖入画布按松手位置加入。
/// DataContext 为 <see cref="AiBeautifyComponentPanelViewModel"/>。
/// </summary>
public partial class AiBeautifyComponentPanel : UserControl
{
    /// <summary>
    /// A single handler instance serves both lists, so one provider set later applies to media and
    /// text drags alike.
    /// </summary>
    private readonly AiBeautifyEditorDragHandler _dragHandler = new();

    public AiBeautifyComponentPanel()
    {
        InitializeComponent();
        GongSolutions.Wpf.DragDrop.DragDrop.SetDragHandler(MediaList, _dragHandler);
        GongSolutions.Wpf.DragDrop.DragDrop.SetDragHandler(TextList, _dragHandler);
    }

    /// <summary>拖拽尺寸按当前节目画布计算。</summary>
    public void SetProgramSizeProvider(Func<Size> provider)
    {
        _dragHandler.ProgramSizeProvider = provider;
    }

    private void MediaList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Execute((DataContext as AiBeautifyComponentPanelViewModel)?.AddImageToCenterCommand, MediaList.SelectedItem);
    }

    private void TextList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        Execute((DataContext as AiBeautifyComponentPanelViewModel)?.AddTextToCenterCommand, TextList.SelectedItem);
    }

    /// <summary>
    /// Runs only when an item is selected, the command exists and CanExecute returns true; a
    /// missing view model or an empty selection does nothing.
    /// </summary>
    private static void Execute(ICommand command, object item)
    {
        if (item != null && command?.CanExecute(item) == true)
        {
            command.Execute(item);
        }
    }
}
