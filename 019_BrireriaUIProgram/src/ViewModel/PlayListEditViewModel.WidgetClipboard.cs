/*
 * Gives the editor copy, cut and paste for canvas windows through one clipboard object held by
 * this view model. Copy stores the selected container, and cut copies it and then runs the normal
 * delete path. Paste asks the clipboard for a fresh copy for the program's size and _offset. It
 * then adds that copy through the same steps as a new window: z-order, page data, preview,
 * selection, save and checks.
 */
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Interfaces;
using System.Windows.Input;

namespace Brireria.UI.Program.ViewModel
{
    /// <summary>
    /// 画布窗口的复制、剪切、粘贴（画布快捷键 Ctrl + C / Ctrl + X / Ctrl + V）
    /// </summary>
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Each editor instance holds its own clipboard object.
        /// </summary>
        private readonly WidgetContainerClipboard _widgetClipboard = new WidgetContainerClipboard();
        private ICommand _copyWidgetCommand;
        private ICommand _cutWidgetCommand;
        private ICommand _pasteWidgetCommand;

        /// <summary>复制选中的窗口</summary>
        public ICommand CopyWidgetCommand => _copyWidgetCommand ??= new DelegateCommand<object>(_ => _widgetClipboard.Copy(ContainerSelected));

        /// <summary>剪切：复制选中的窗口后按删除窗口的流程删除它</summary>
        public ICommand CutWidgetCommand => _cutWidgetCommand ??= new DelegateCommand<object>(_ =>
        {
            // With nothing selected, neither copy nor delete runs, so the clipboard keeps its
            // earlier content.
            if (ContainerSelected == null)
            {
                return;
            }

            _widgetClipboard.Copy(ContainerSelected);
            OnDeleteWidgetContainer();
        });

        /// <summary>粘贴到当前页：按新增窗口的流程加入页面、建预览并选中</summary>
        public ICommand PasteWidgetCommand => _pasteWidgetCommand ??= new DelegateCommand<object>(_ => OnPasteWidget());

        private void OnPasteWidget()
        {
            // Paste needs an open program for the size and a selected page as the target.
            if (playListModel == null || SelectedSceneListItem?.Page == null)
            {
                return;
            }

            var container = _widgetClipboard.CreatePasteCopy(playListModel.Width, playListModel.Height, _offset);
            // A null copy ends the paste with no change to the page.
            if (container == null)
            {
                return;
            }

            // One above the highest window on the page, as for a new window.
            container.ZOrder = GetZorderList() + 1;
            // The layout records the current program's size, the same width and height the copy
            // was created for.
            container.Layout.screenWidth = playListModel.Width;
            container.Layout.screenHeight = playListModel.Height;
            // Naming happens here, so the pasted window gets the next free number of its base name.
            AddWidgetContanerData(SelectedSceneListItem, container);
            AddWidgetContainerPreview(container);
            ContainerSelected = container;
            // A widget is selected only when the pasted container has one.
            if (container.Contents.Widgets.Count > 0)
            {
                SelectedWidgetItem = container.Contents.Widgets[0];
            }

            // Saves once the page data and preview are updated. The AI resize notice, the
            // real-time check and the ClearIsEnabled refresh follow, because the page now has one
            // more window.
            SaveData();
            AiResize.OnCanvasEdited();
            ProgramRealTimeCheck();
            RaisePropertyChanged(nameof(ClearIsEnabled));
        }
    }
}
