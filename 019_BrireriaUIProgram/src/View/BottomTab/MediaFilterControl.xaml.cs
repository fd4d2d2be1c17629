/*
 * Provides the media list's top toolbar: a search box, a row of buttons and menus (mainStack), and
 * a resolution filter popup whose icon follows its open state. The Loaded handler hooks three
 * things: popup IsOpen changes, the static theme event and main window resizes. The Unloaded
 * handler removes each one again. Resizes and search-box focus loss lead to
 * ApplyMediaFilterToolbarVisibility. Windows wider than 1600 show both the row and the box, while
 * narrower ones show one or the other. Popup and theme changes lead to PopupIsOpenChanged, and
 * closing the popup runs the view model's MediumResolutionsCommand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Program.ViewModel.BottomTab;
using Config;
using System.ComponentModel;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// MediaFilterControl.xaml 的交互逻辑
    /// </summary>
    public partial class MediaFilterControl : StackPanel
    {
        public MediaFilterControl()
        {
            InitializeComponent();
            // A dynamic resource reference makes the button content follow the "Filter_Search"
            // resource, so replacing that resource later changes the text without touching this
            // code.
            btnSearch.SetResourceReference(ContentControl.ContentProperty, "Filter_Search");
        }

        /// <summary>
        /// 主题切换事件
        /// </summary>
        private void CommonAppConfig_AppThemeTypeChanged(object sender, AppThemeType e)
        {
            // Passing the popup as sender re-runs the icon choice for the popup's current IsOpen
            // state, so the icon is fetched again from the resources now in effect; the null event
            // args are never read.
            PopupIsOpenChanged(mediunpopup, null);
        }

        #region 依赖属性

        /// <summary>
        /// 导入素材命令
        /// </summary>
        public static readonly DependencyProperty ImportClickCommandProperty =
            DependencyProperty.Register("ImportCommand", typeof(System.Windows.Input.ICommand), typeof(MediaFilterControl), new FrameworkPropertyMetadata
            (null, null));
        /// <summary>
        /// 导入素材命令
        /// </summary>
        public System.Windows.Input.ICommand ImportCommand
        {
            // The field name differs from the registered name "ImportCommand", which matches this
            // wrapper; bindings and XAML resolve the property by its registered name, and the
            // as-cast yields null when nothing is set.
            get { return GetValue(ImportClickCommandProperty) as System.Windows.Input.ICommand; }
            set { SetValue(ImportClickCommandProperty, value); }
        }

        /// <summary>
        /// 清理素材命令
        /// </summary>
        public static readonly DependencyProperty ClearCommandProperty =
            DependencyProperty.Register("ClearCommand", typeof(System.Windows.Input.ICommand), typeof(MediaFilterControl), new FrameworkPropertyMetadata
            (null, null));
        /// <summary>
        /// 清理素材命令
        /// </summary>
        public System.Windows.Input.ICommand ClearCommand
        {
            get { return (System.Windows.Input.ICommand)GetValue(ClearCommandProperty); }
            set { SetValue(ClearCommandProperty, value); }
        }

        /// <summary>
        /// 显示类型筛选（前后台切换按钮）。LeftControl 等独立场景建议设为 False。
        /// </summary>
        public static readonly DependencyProperty ShowTypeFilterProperty =
            DependencyProperty.Register("ShowTypeFilter", typeof(bool), typeof(MediaFilterControl), new FrameworkPropertyMetadata(true));
        /// <summary>
        /// Defaults to true when not set.
        /// </summary>
        public bool ShowTypeFilter
        {
            get { return (bool)GetValue(ShowTypeFilterProperty); }
            set { SetValue(ShowTypeFilterProperty, value); }
        }

        /// <summary>
        /// 仅按钮文字、不显示导入图标（如区域选择去掉图标，仅保留「添加区域」）
        /// </summary>
        public static readonly DependencyProperty IsImportIconOnlyProperty =
            DependencyProperty.Register("IsImportIconOnly", typeof(bool), typeof(MediaFilterControl), new FrameworkPropertyMetadata(false));

        /// <summary>
        /// 顶部导入按钮是否仅显示文字（图标隐藏）
        /// </summary>
        public bool IsImportIconOnly
        {
            // Defaults to false, so the import icon is shown unless this is set.
            get { return (bool)GetValue(IsImportIconOnlyProperty); }
            set { SetValue(IsImportIconOnlyProperty, value); }
        }
        #endregion

        #region 排序菜单事件
        /// <summary>
        /// 排序菜单事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as MediaListControlViewModel).IsClickRes = true;
            // Marking the click handled stops it from bubbling, so ancestors with their own Click
            // handlers do not react to the same sort click.
            e.Handled = true;
        }
        #endregion

        #region 类型菜单事件
        /// <summary>
        /// 类型菜单事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemType_Click(object sender, RoutedEventArgs e)
        {
            var result = sender as Common.Component.Menus.TopMenuItem;
            if (result != null)
            {
                // IsChecked and IsSubmenuOpen are flipped together; for example, checked and open
                // becomes unchecked and closed, while unchecked and closed becomes checked and
                // open.
                result.IsChecked = !result.IsChecked;
                result.IsSubmenuOpen = !result.IsSubmenuOpen;
                // A menu whose submenu ends up closed is never left showing as checked.
                if (!result.IsSubmenuOpen)
                {
                    result.IsChecked = false;
                }
            }
        }
        /// <summary>
        /// 搜索按钮点击事件 - 切换按钮和搜索框显示
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {

            // Only at 1600 or narrower does the click swap the button row for the search box;
            // wider windows already show both, so the click changes nothing there.
            if (Application.Current.MainWindow.ActualWidth <= 1600)
            {
                if (this.mainStack != null)
                {
                    this.mainStack.Visibility = Visibility.Collapsed;

                }

                //媒体库
                if (this.SearchTextBox != null)
                {
                    this.SearchTextBox.Visibility = Visibility.Visible;
                    // Focus keeps the box shown: ApplyMediaFilterToolbarVisibility treats a
                    // focused box as having content, so a resize during editing does not collapse
                    // it.
                    this.SearchTextBox.Focus();
                }

            }
        }
        #endregion

        #region 排序菜单事件
        /// <summary>
        /// 排序菜单事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItemSort_Click(object sender, RoutedEventArgs e)
        {
            // The sender is only checked for its type; the toggling is always applied to menusort,
            // whichever item raised the click.
            var result = sender as Common.Component.Menus.TopMenuItem;
            if (result != null)
            {
                menusort.IsChecked = !menusort.IsChecked;
                menusort.IsSubmenuOpen = !menusort.IsSubmenuOpen;
                if (!menusort.IsSubmenuOpen)
                {
                    menusort.IsChecked = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// 类型图标点击事件
        /// </summary>
        private void IconButton_Click(object sender, RoutedEventArgs e)
        {
            var popup = this.FindName("mediunpopup") as Popup;
            if (popup != null)
            {
                // Each click flips the popup between open and closed.
                popup.IsOpen = !popup.IsOpen;
                popup.Closed -= TemplatePopupOnClosed;
                // The handler is removed before being added, so repeated clicks leave exactly one
                // Closed subscription.
                popup.Closed += TemplatePopupOnClosed;
            }
        }
        /// <summary>
        /// 弹窗关闭事件
        /// </summary>
        private void TemplatePopupOnClosed(object sender, EventArgs e)
        {
            // This runs however the popup closed, by button or by losing focus, and passes no
            // parameter to the command.
            if (this.DataContext is MediaListControlViewModel dataContext)
            {
                dataContext.MediumResolutionsCommand.Execute(null);
            }
        }

        #region 按钮搜索

        /// <summary>
        /// 搜索文本框文本改变事件
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text edits and key presses both go through SearchText.
            SearchText();
        }

        /// <summary>
        /// 搜索文本框键盘按下事件
        /// </summary>
        private void SearchTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            SearchText();
        }

        /// <summary>
        /// 搜索文本方法
        /// </summary>
        private void SearchText()
        {
            var key = this.SearchTextBox?.Text;
        }

        /// <summary>
        /// 搜索文本框失去焦点：当布局变窄或空框时恢复图标/菜单/搜索框显示
        /// 延后到下一轮 Dispatcher，避免把整块控件从视觉树摘掉时与仍在失焦路径上的布局同步修改冲突导致卡死。
        /// </summary>
        private void searchtext_LostFocus(object sender, RoutedEventArgs e)
        {
            // Background priority runs the update after pending input and layout work, so by then
            // the box no longer reports focus and an empty box collapses in a narrow window.
            Dispatcher.BeginInvoke(new Action(ApplyMediaFilterToolbarVisibility), System.Windows.Threading.DispatcherPriority.Background);
        }

        #endregion

        #region 窗口宽度变化处理
        /// <summary>
        /// 控件加载事件
        /// </summary>
        private void MediaFilterControl_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (mediunpopup != null)
            {
                // AddValueChanged fires on every IsOpen change, whatever set it. This keeps the
                // icon in step even when the popup closes without a button click. The descriptor
                // holds the handler strongly, so it is removed before adding (Loaded can repeat)
                // and again on Unloaded.
                DependencyPropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup));
                dpd.RemoveValueChanged(mediunpopup, PopupIsOpenChanged);
                dpd.AddValueChanged(mediunpopup, PopupIsOpenChanged);
            }

            // The theme event is static, so it is added on Loaded and removed on Unloaded like the
            // main window handler below.
            CommonAppConfig.AppThemeTypeChanged -= CommonAppConfig_AppThemeTypeChanged;
            CommonAppConfig.AppThemeTypeChanged += CommonAppConfig_AppThemeTypeChanged;

            // Application.Current or its MainWindow may be absent, for example while the main
            // window has not been assigned yet.
            if (Application.Current?.MainWindow != null)
            {
                Application.Current.MainWindow.SizeChanged += MainWindow_SizeChanged;
            }

            // 根据 MainWindow 当前宽度初始化：大图标与大搜索框二选一，避免窄窗下两者叠在顶端
            ApplyMediaFilterToolbarVisibility();
        }

        /// <summary>
        /// 控件卸载事件
        /// </summary>
        private void MediaFilterControl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (mediunpopup != null)
            {
                // Removing the IsOpen handler on Unloaded keeps the popup's descriptor from still
                // holding this control after it leaves the tree.
                DependencyPropertyDescriptor.FromProperty(Popup.IsOpenProperty, typeof(Popup)).RemoveValueChanged(mediunpopup, PopupIsOpenChanged);
            }

            CommonAppConfig.AppThemeTypeChanged -= CommonAppConfig_AppThemeTypeChanged;

            if (Application.Current?.MainWindow != null)
            {
                Application.Current.MainWindow.SizeChanged -= MainWindow_SizeChanged;
            }
        }

        /// <summary>
        /// 窗口大小变化事件
        /// </summary>
        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every main window resize re-applies the toolbar layout rule.
            ApplyMediaFilterToolbarVisibility();
        }

        /// <summary>
        /// 按窗口宽度与焦点状态设置：小图标 <-> 大搜索框
        /// </summary>
        private void ApplyMediaFilterToolbarVisibility()
        {
            var mainWindow = Application.Current?.MainWindow;
            // Nothing is changed until both the main window and the named search box exist.
            if (mainWindow == null || SearchTextBox == null)
            {
                return;
            }

            // For example, at a width of 1920 both the row and the box are shown; at 1600 or less
            // the narrow branch below decides.
            if (mainWindow.ActualWidth > 1600)
            {
                if (mainStack != null)
                {
                    mainStack.Visibility = Visibility.Visible;
                }
                // ClearValue drops the Visibility set locally by narrow mode, so the value from
                // markup or style applies again instead of a forced Visible.
                SearchTextBox.ClearValue(UIElement.VisibilityProperty);
                return;
            }

            // 窄窗：仅当搜索框有内容或当前在编辑时显示搜索框，否则只显示图标按钮与菜单
            bool hasSearchContent = !string.IsNullOrWhiteSpace(SearchTextBox.Text) || SearchTextBox.IsKeyboardFocused || SearchTextBox.IsFocused;
            // For example, a narrow window with an empty, unfocused box collapses the box and
            // shows the row; text "abc" or focus shows the box and collapses the row;
            // whitespace-only text counts as empty.
            if (hasSearchContent)
            {
                if (mainStack != null)
                {
                    mainStack.Visibility = Visibility.Collapsed;
                }
                SearchTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                if (mainStack != null)
                {
                    mainStack.Visibility = Visibility.Visible;
                }
                SearchTextBox.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// 分辨率弹窗开关时更新类型筛选按钮高亮图标
        /// </summary>
        private void PopupIsOpenChanged(object sender, EventArgs e)
        {
            var popup = sender as Popup;
            if (popup == null)
            {
                return;
            }
            // IconButton may not exist yet when the theme event or the descriptor fires early.
            if (IconButton == null)
            {
                return;
            }

            // An open popup gets the checked icon and a closed one gets the normal icon; if the
            // resource lookup returns null the current icon is left unchanged.
            if (popup.IsOpen)
            {
                var checkedImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Filter_Resolution_CheckedDrawingImage", null);
                if (checkedImg != null)
                {
                    IconButton.ToggleImagePath = checkedImg;
                }
            }
            else
            {
                var normalImg = ResourceDictionaryManager.GetResourceObj<ImageSource>("Filter_Resolution_DrawingImage", null);
                if (normalImg != null)
                {
                    IconButton.ToggleImagePath = normalImg;
                }
            }
        }
        #endregion

        private void IconButton_OnChecked(object sender, RoutedEventArgs e)
        {

        }
    }
}
