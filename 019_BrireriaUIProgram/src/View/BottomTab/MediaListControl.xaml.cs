/*
 * Provides the media grid view, forwarding selection, keyboard commands, context-menu deletes and
 * refresh messages to a MediaListControlViewModel found in DataContext; any other DataContext
 * makes these handlers do nothing. Its dependency properties carry drag and drop handlers, the
 * import command and texts, an image-only flag and the program size. The constructor creates a
 * TabItemDragHandler, and program width and height are pushed into it as integers. On Loaded the
 * image-only flag is copied to the view model, the list is refreshed, scroll callbacks are handed
 * over and the "RefreshMediaList" message is subscribed; Unloaded unsubscribes it.
 */
using GongSolutions.Wpf.DragDrop;
using Base.MessageCenter;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.Models;
using Brireria.UI.Program.ViewModel.BottomTab;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WPF.UI.Toolkit.Controls.ItemsControls;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// Interaction logic for MediaListControl.xaml
    /// </summary>
    public partial class MediaListControl : FileDragUserControl
    {
        #region 依赖属性

        /// <summary>
        /// 只显示图片类型
        /// </summary>
        public static readonly DependencyProperty IsImageOnlyProperty =
            DependencyProperty.Register("IsImageOnly", typeof(bool), typeof(MediaListControl), new
            PropertyMetadata(false, OnIsImageOnlyChanged));

        /// <summary>
        /// 只显示图片类型属性变更回调
        /// </summary>
        private static void OnIsImageOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The callback only runs when the value changes and only reaches a view model already
            // in DataContext; Loaded copies the flag again to cover a view model assigned later.
            if (d is MediaListControl mediaListControl)
            {
                if (mediaListControl.DataContext is MediaListControlViewModel viewModel)
                {
                    viewModel.IsImageOnly = (bool)e.NewValue;
                }
            }
        }


        /// <summary>
        /// 只显示图片类型 绑定值
        /// </summary>
        public bool IsImageOnly
        {
            get { return (bool)GetValue(IsImageOnlyProperty); }
            set { SetValue(IsImageOnlyProperty, value); }
        }

        /// <summary>
        /// Defaults to null, but the constructor sets a TabItemDragHandler; any other IDragSource
        /// put here skips the program size updates, which check for that type.
        /// </summary>
        public static readonly DependencyProperty DragHandlerProperty =
           DependencyProperty.Register("DragHandler", typeof(IDragSource), typeof(MediaListControl), new PropertyMetadata(null));
        public IDragSource DragHandler
        {
            get { return GetValue(DragHandlerProperty) as IDragSource; }
            set { SetValue(DragHandlerProperty, value); }
        }

        /// <summary>
        /// Defaults to null and is never set in this class.
        /// </summary>
        public static readonly DependencyProperty DropHandlerProperty =
           DependencyProperty.Register("DropHandler", typeof(IDropTarget), typeof(MediaListControl), new PropertyMetadata(null));
        public IDropTarget DropHandler
        {
            get { return GetValue(DropHandlerProperty) as IDropTarget; }
            set { SetValue(DropHandlerProperty, value); }
        }


        /// <summary>
        /// Registering "ImportCommand" again is allowed because the owner type here is
        /// MediaListControl, which is distinct from the toolbar's property of the same name.
        /// </summary>
        public static readonly DependencyProperty ImportCommandProperty =
         DependencyProperty.Register("ImportCommand", typeof(System.Windows.Input.ICommand), typeof(MediaListControl), new FrameworkPropertyMetadata
        (null, null));
        /// <summary>
        /// 导入素材命令
        /// </summary>
        public System.Windows.Input.ICommand ImportCommand
        {
            get { return GetValue(ImportCommandProperty) as System.Windows.Input.ICommand; }
            set { SetValue(ImportCommandProperty, value); }
        }

        /// <summary>
        /// 无数据时的按钮文本
        /// </summary>
        public static readonly DependencyProperty ImportClickTextProperty =
            DependencyProperty.Register("ImportClickText", typeof(string), typeof(MediaListControl), new PropertyMetadata(null));

        /// <summary>
        /// The three text properties default to null and are not read in this code-behind.
        /// </summary>
        public string ImportClickText
        {
            get { return (string)GetValue(ImportClickTextProperty); }
            set { SetValue(ImportClickTextProperty, value); }
        }

        public static readonly DependencyProperty ImportClickBeforeTextProperty =
            DependencyProperty.Register("ImportClickBeforeText", typeof(string), typeof(MediaListControl), new PropertyMetadata(null));

        public string ImportClickBeforeText
        {
            get { return (string)GetValue(ImportClickBeforeTextProperty); }
            set { SetValue(ImportClickBeforeTextProperty, value); }
        }

        public static readonly DependencyProperty ImportClickAlterTextProperty =
            DependencyProperty.Register("ImportClickAlterText", typeof(string), typeof(MediaListControl), new PropertyMetadata(null));

        public string ImportClickAlterText
        {
            get { return (string)GetValue(ImportClickAlterTextProperty); }
            set { SetValue(ImportClickAlterTextProperty, value); }
        }

        /// <summary>
        /// 节目宽度
        /// </summary>
        public static readonly DependencyProperty ProgramWidthProperty =
             DependencyProperty.Register("ProgramWidth", typeof(double), typeof(MediaListControl),
             new PropertyMetadata((double)100, OnProgramWidthPropertyChanged));
        /// <summary>
        /// 节目宽度属性变更回调
        /// </summary>
        private static void OnProgramWidthPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaListControl scaleSelectContorl)
            {
                // The size is only forwarded when the drag handler is a TabItemDragHandler; the
                // cast to int truncates, so 1919.7 becomes 1919.
                if (scaleSelectContorl.DragHandler is TabItemDragHandler canvasDragHandler)
                {
                    if (e.NewValue is double programWidth)
                    {
                        canvasDragHandler.ProgramWidth = (int)programWidth;
                    }
                }
            }
        }

        /// <summary>
        /// 节目高度属性变更回调
        /// </summary>
        private static void OnProgramHeightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaListControl scaleSelectContorl)
            {
                // Mirrors the width callback for ProgramHeight, with the same type check and
                // truncation.
                if (scaleSelectContorl.DragHandler is TabItemDragHandler canvasDragHandler)
                {
                    if (e.NewValue is double programHeight)
                    {
                        canvasDragHandler.ProgramHeight = (int)programHeight;
                    }
                }
            }
        }
        /// <summary>
        /// 节目宽度 绑定值
        /// </summary>
        public double ProgramWidth
        {
            get { return (double)GetValue(ProgramWidthProperty); }
            set { SetValue(ProgramWidthProperty, value); }
        }

        /// <summary>
        /// 节目高度
        /// </summary>
        public static readonly DependencyProperty ProgramHeightProperty =
             DependencyProperty.Register("ProgramHeight", typeof(double), typeof(MediaListControl),
             new PropertyMetadata((double)100, OnProgramHeightPropertyChanged));
        /// <summary>
        /// 节目高度 绑定值
        /// </summary>
        public double ProgramHeight
        {
            get { return (double)GetValue(ProgramHeightProperty); }
            set { SetValue(ProgramHeightProperty, value); }
        }
        #endregion
        public MediaListControl()
        {
            InitializeComponent();
            // The drag handler is created after InitializeComponent as a local value; a user of
            // the control that sets or binds DragHandler replaces it.
            DragHandler = new TabItemDragHandler();
        }

        /// <summary>
        /// 控件加载事件
        /// </summary>
        private void MediaListControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                // The flag is copied before OnRefreshList, so the refresh sees the current value.
                viewModel.IsImageOnly = this.IsImageOnly;
                viewModel.OnRefreshList();
                // The callbacks are reassigned on every Loaded, replacing earlier ones, so the
                // view model can scroll the grid without holding a reference to it.
                viewModel.OnScrollToSelectedItem = ScrollToSelectedItem;
                viewModel.OnScrollToTop = ScrollToTop;
            }

            // 订阅刷新媒体库消息
            MessageCenter.Instance.Subscribe("RefreshMediaList", OnRefreshMediaListEvent);
        }

        /// <summary>
        /// The change callbacks only fire on a change, so the default of 100 is never pushed by
        /// them; this method pushes both current values at once.
        /// </summary>
        public void UpdateProgramSize()
        {
            // 获取 DragHandler 并更新 ProgramWidth/ProgramHeight
            if (DragHandler is TabItemDragHandler canvasDragHandler)
            {
                canvasDragHandler.ProgramWidth = (int)this.ProgramWidth;
                canvasDragHandler.ProgramHeight = (int)this.ProgramHeight;
            }
        }
        /// <summary>
        /// Delegates the reset to the view model; does nothing without the expected DataContext.
        /// </summary>
        public void ClearSelection()
        {
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                viewModel.ClearSelection();
            }
        }

        /// <summary>
        /// 渲染方框前，先清空上次渲染记录
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MediaGrid_OnBoxSelectionStarting(object sender, EventArgs e)
        {
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                // Clears the view model's record of checked items before a new selection box is
                // drawn, so earlier marks do not carry over.
                viewModel.InitFileItemChecked();
            }
        }

        private void MediaGrid_OnSelectionChanged(object sender, VirtualizingWrapPanelGridSelectionChangedEventArgs e)
        {
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                // Only AbsDragWidgetItem entries are kept, copied into a new list before being
                // handed to the view model.
                var listSelectDragWidgetItem = e.SelectedItems.OfType<AbsDragWidgetItem>().ToList();
                viewModel.SetFileItemValue(listSelectDragWidgetItem);
            }
        }

        private void MediaGrid_OnKeyboardCommandRequested(object sender, VirtualizingWrapPanelGridKeyboardCommandEventArgs e)
        {
            if (DataContext is not MediaListControlViewModel vm)
            {
                return;
            }

            // Only SelectAll and DeleteSelected are acted on; every other keyboard command is
            // ignored.
            if (e.Command == VirtualizingWrapPanelGridKeyboardCommand.SelectAll)
            {
                vm.SelectAll();
                return;
            }

            if (e.Command == VirtualizingWrapPanelGridKeyboardCommand.DeleteSelected)
            {
                vm.DeleteKey();
            }
        }

        /// <summary>
        /// 素材项鼠标左键释放事件 - 左键选中
        /// </summary>
        private void MediaItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The grid handles the release itself, so the item click follows the grid's own
            // selection rules.
            mediaGrid.HandleItemMouseLeftButtonUp(e);
        }

        /// <summary>
        /// 右键菜单 - 删除素材
        /// </summary>
        private void DeleteMedium_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem)
            {
                return;
            }
            // The menu item's DataContext is the item passed to the delete command; a null
            // DataContext deletes nothing.
            var itemInfo = menuItem.DataContext;
            if (itemInfo == null)
            {
                return;
            }
            // 获取 ViewModel 并调用删除命令
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                viewModel.DeleteItemCommand.Execute(itemInfo);
            }
        }


        /// <summary>
        /// 控件卸载事件
        /// </summary>
        private void MediaListControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // 取消消息订阅
            MessageCenter.Instance.Unsubscribe("RefreshMediaList", OnRefreshMediaListEvent);
        }

        /// <summary>
        /// 收到刷新媒体库消息
        /// </summary>
        private void OnRefreshMediaListEvent(object sender, MessageEventArgs e)
        {
            if (this.DataContext is MediaListControlViewModel viewModel)
            {
                // The message sender and arguments are ignored; any "RefreshMediaList" message
                // reloads the list.
                viewModel.OnRefreshList();
            }
        }

        /// <summary>
        /// 滚动到选中项
        /// </summary>
        public void ScrollToSelectedItem()
        {
            // Returns without scrolling when the DataContext is not the view model or its item
            // list is null.
            if (this.DataContext is not MediaListControlViewModel viewModel || viewModel.MediaItems == null)
            {
                return;
            }

            // With several checked items, the first in list order is scrolled to; none checked
            // means no scroll.
            var selectedItem = viewModel.MediaItems.FirstOrDefault(item => item.IsChecked);

            if (selectedItem != null)
            {
                mediaGrid.ScrollToItem(selectedItem);
            }
        }

        /// <summary>
        /// 滚动到列表顶部
        /// </summary>
        public void ScrollToTop()
        {
            // Passes straight to the grid, with no DataContext check.
            mediaGrid.ScrollToTop();
        }
    }
}
