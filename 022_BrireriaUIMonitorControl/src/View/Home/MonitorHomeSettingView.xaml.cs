/*
 * Settings card grid for the monitor home page that hides cards which do not fit, and runs the
 * child view models' lifecycle the same way as the group settings page. ApplyFold counts how many
 * 110-pixel rows fit in SettingScrollViewer and lets HomeCardFoldCalculator decide each card's
 * visibility and whether putAway shows. UpdatePutAwayState checks putAway when the main window is
 * at least 1920 wide and tall enough for every row, until the user toggles it once. Load
 * subscribes to the toggle and main window size events, and unload removes them.
 */
using Brireria.UI.Common.Component.Lifecycle;
using Brireria.UI.MonitorControl.ViewModel.Home;
using Brireria.UI.MonitorControl.ViewModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using WPF.UI.Toolkit.Controls.Buttons;
using System.Windows.Media;
using System.Windows.Data;
using Brireria.Base.Uitls.Models;
using Brireria.Base.FrameRouter.Attributes;

namespace Brireria.UI.MonitorControl.View.Home;

[InjectViewModel(typeof(MonitorHomeSettingViewModel))]
public partial class MonitorHomeSettingView : LifecyclePage, IHomeCardFoldHost
{
    /// <summary>
    /// Fixed height of one card row, used both to count the rows that fit in the viewport and to
    /// estimate the full grid height.
    /// </summary>
    private const double CardHeight = 110d;
    /// <summary>
    /// Guards against ApplyFold re-entering itself; a call made while one is running returns at
    /// once and is not repeated later.
    /// </summary>
    private bool _isApplyingFold;
    /// <summary>
    /// Set on the first user toggle and never cleared in this class; after that UpdatePutAwayState
    /// no longer changes putAway.
    /// </summary>
    private bool _isUserManuallyOperated;
    /// <summary>
    /// True only while UpdatePutAwayState assigns IsChecked, letting the Checked and Unchecked
    /// handlers tell that change from a user click.
    /// </summary>
    private bool _isUpdatingProgrammatically;

    public MonitorHomeSettingView()
    {
        InitializeComponent();
    }

    protected override void OnPage_Loaded(object sender, RoutedEventArgs e)
    {
        base.OnPage_Loaded(sender, e);

        // 触发子 ViewModel 的生命周期
        var childViewModels = new List<ViewModelBase>();
        childViewModels.AddRange(FindAllChildViewModel(SettingItemsPanel));
        childViewModels.AddRange(FindAllChildViewModel(AboutPanel));

        foreach (var vm in childViewModels)
        {
            if (vm is LifecycleViewModelBase lifecycleVM)
            {
                lifecycleVM.OnLoaded();
            }
        }

        // 将所有子 ViewModel 传递给 ViewModel
        if (DataContext is MonitorHomeSettingViewModel viewModel)
        {
            viewModel.InitializeAllViewModels(childViewModels);

            // 连接快速配置回调
            var homeView = FindParentView<MonitorHomeView>(this);
            // If there is no MonitorHomeView ancestor, or its DataContext is of another type, no
            // quick config callback is wired.
            if (homeView?.DataContext is MonitorHomeViewModel homeViewModel)
            {
                // Both the home view model's own action and this page's callback route to the home
                // view model's ShowQuickConfigDialog.
                homeViewModel.ShowQuickConfigDialogAction = dev =>
                    homeViewModel.ShowQuickConfigDialog(dev);
                viewModel.SetQuickConfigDialogAction(dev =>
                    homeViewModel.ShowQuickConfigDialog(dev));
            }
        }

        // Handlers attached here are detached in OnPage_UnLoaded, so repeated load and unload
        // cycles do not stack subscriptions.
        if (putAway != null)
        {
            putAway.Checked += PutAway_Checked;
            putAway.Unchecked += PutAway_Unchecked;
        }

        Window? mainWindow = Application.Current.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.SizeChanged += MainWindow_SizeChanged;
        }

        // Fold runs first with the current toggle state; UpdatePutAwayState may then change
        // IsChecked, and any Checked or Unchecked event this raises applies the fold again.
        ApplyFold();
        UpdatePutAwayState();
    }

    protected override void OnPage_UnLoaded(object sender, RoutedEventArgs e)
    {
        // 先触发子 ViewModel 的 OnUnLoad
        var childViewModels = new List<ViewModelBase>();
        childViewModels.AddRange(FindAllChildViewModel(SettingItemsPanel));
        childViewModels.AddRange(FindAllChildViewModel(AboutPanel));

        foreach (var vm in childViewModels)
        {
            if (vm is LifecycleViewModelBase lifecycleVM)
            {
                lifecycleVM.OnUnLoad();
            }
        }

        // 再触发自己的 OnUnLoad
        base.OnPage_UnLoaded(sender, e);

        if (putAway != null)
        {
            putAway.Checked -= PutAway_Checked;
            putAway.Unchecked -= PutAway_Unchecked;
        }

        Window? mainWindow = Application.Current.MainWindow;
        if (mainWindow != null)
        {
            mainWindow.SizeChanged -= MainWindow_SizeChanged;
        }
    }

    private void PutAway_Checked(object sender, RoutedEventArgs e)
    {
        // 只有用户手动操作时才标记
        if (!_isUpdatingProgrammatically)
        {
            _isUserManuallyOperated = true;
        }
        ApplyFold();
    }

    private void PutAway_Unchecked(object sender, RoutedEventArgs e)
    {
        // 只有用户手动操作时才标记
        if (!_isUpdatingProgrammatically)
        {
            _isUserManuallyOperated = true;
        }
        ApplyFold();
    }

    public void ApplyFold()
    {
        // Skips when a fold is already running or when any named element is not yet created.
        if (_isApplyingFold || putAway == null || SettingItemsPanel == null || SettingScrollViewer == null)
            return;

        _isApplyingFold = true;
        try
        {
            // putAway sits inside the grid itself, so it is left out of the cards the calculator
            // sees.
            var childCards = SettingItemsPanel.Children
                .OfType<FrameworkElement>()
                .Where(child => child != putAway)
                .ToList();

            // Availability comes from each card's HomeCardFold value and stays in childCards
            // order, so the result is matched to cards by index.
            var cardAvailability = childCards
                .Select(HomeCardFold.GetIsAvailable)
                .ToList();

            double viewportHeight = SettingScrollViewer.ActualHeight
                - SettingScrollViewer.Padding.Top
                - SettingScrollViewer.Padding.Bottom
                - SettingItemsPanel.Margin.Top
                - SettingItemsPanel.Margin.Bottom;
            // Example: a height of 400 with padding 10 and 10 and margin 5 and 5 leaves 370, and
            // 370 / 110 = 3.36 floors to 3 rows; any viewport under 110 still counts as 1 row.
            int rowsPerColumn = Math.Max(1, (int)Math.Floor(viewportHeight / CardHeight));
            int columns = SettingItemsPanel.Columns;
            // The first-screen limit is the row count alone; the column count is passed to the
            // calculator separately.
            int maxCardsOnFirstScreen = rowsPerColumn;

            var result = HomeCardFoldCalculator.Calculate(
                cardAvailability,
                columns,
                maxCardsOnFirstScreen,
                putAway.IsChecked == true);

            for (int i = 0; i < childCards.Count; i++)
            {
                childCards[i].Visibility = result.CardVisible[i] ? Visibility.Visible : Visibility.Collapsed;
            }

            putAway.Visibility = result.IsToggleVisible ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _isApplyingFold = false;
        }
    }

    private void SettingScrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        double viewportWidth = SettingScrollViewer.ActualWidth
            - SettingScrollViewer.Padding.Left
            - SettingScrollViewer.Padding.Right
            - SettingItemsPanel.Margin.Left
            - SettingItemsPanel.Margin.Right;

        // Example: an ActualWidth of 640 with padding 16 and 16 and margin 4 and 4 leaves 600,
        // giving 3 columns; 601 or more gives 4.
        SettingItemsPanel.Columns = viewportWidth < 601 ? 3 : 4;

        // Columns are set before folding because ApplyFold reads SettingItemsPanel.Columns.
        ApplyFold();
        UpdatePutAwayState();
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePutAwayState();
    }

    /// <summary>
    /// 沿视觉树向上查找指定类型的父元素。
    /// </summary>
    private static T? FindParentView<T>(DependencyObject child) where T : DependencyObject
    {
        // The search starts at the parent, so the element itself is never returned; null comes
        // back when no ancestor matches.
        var parent = VisualTreeHelper.GetParent(child);
        while (parent != null)
        {
            if (parent is T typedParent)
                return typedParent;
            parent = VisualTreeHelper.GetParent(parent);
        }
        return default;
    }

    /// <summary>
    /// 递归查找所有包含 ViewModel 的子元素
    /// </summary>
    private List<ViewModelBase> FindAllChildViewModel(FrameworkElement parent)
    {
        var result = new List<ViewModelBase>();
        var visited = new HashSet<ViewModelBase>();
        CollectChildViewModels(parent, result, visited);
        return result;
    }

    private void CollectChildViewModels(FrameworkElement parent, List<ViewModelBase> result, HashSet<ViewModelBase> visited)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            if (VisualTreeHelper.GetChild(parent, i) is FrameworkElement child)
            {
                if (BindingOperations.IsDataBound(child, FrameworkElement.DataContextProperty)
                    || child.ReadLocalValue(FrameworkElement.DataContextProperty) != DependencyProperty.UnsetValue)
                {
                    var viewModel = child.DataContext as ViewModelBase;
                    if (viewModel != null && visited.Add(viewModel))
                    {
                        result.Add(viewModel);
                    }
                }

                CollectChildViewModels(child, result, visited);
            }
        }
    }

    private void SettingItemsPanel_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdatePutAwayState();
    }

    private void UpdatePutAwayState()
    {
        // After any user toggle, window and panel resizes no longer move putAway.
        if (_isUserManuallyOperated)
            return;
            
        if (putAway == null || SettingItemsPanel == null)
            return;

        Window? mainWindow = Application.Current.MainWindow;
        if (mainWindow == null)
            return;

        double windowWidth = mainWindow.ActualWidth;
        double windowHeight = mainWindow.ActualHeight;

        bool canDisplayAll = CanDisplayAllCards(windowWidth, windowHeight);
        
        // 设置程序化更新标志，避免触发 UserManuallyOperated
        _isUpdatingProgrammatically = true;
        try
        {
            // This assignment can raise Checked or Unchecked at once, so the flag is set around it
            // and cleared in finally.
            putAway.IsChecked = canDisplayAll;
        }
        finally
        {
            _isUpdatingProgrammatically = false;
        }
    }

    private bool CanDisplayAllCards(double windowWidth, double windowHeight)
    {
        // A window narrower than 1920 never counts as able to show every card, so putAway is
        // unchecked there.
        if (windowWidth < 1920)
        {
            return false;
        }

        if (SettingItemsPanel == null)
        {
            return false;
        }

        int count = 0;
        int childrenCount = VisualTreeHelper.GetChildrenCount(SettingItemsPanel);
        for (int i = 0; i < childrenCount; i++)
        {
            // Every FrameworkElement child is counted, including putAway and any cards that are
            // collapsed.
            if (VisualTreeHelper.GetChild(SettingItemsPanel, i) is FrameworkElement)
            {
                count++;
            }
        }

        int cols = SettingItemsPanel.Columns;
        if (cols <= 0)
        {
            // Used only when Columns is zero or less; because windowWidth is already at least 1920
            // here, this always yields 4.
            cols = windowWidth < 601 ? 3 : 4;
        }

        // Example: 10 children in 4 columns give ceiling(2.5) = 3 rows and 3 * 110 = 330, which
        // plus 225 and 95 totals 650 and fits a window 1080 high.
        int rows = (int)Math.Ceiling((double)count / cols);

        double cardHeight = CardHeight;
        double titleTotalHeight = rows * cardHeight;

        double otherPages = 225;

        double buttonSpace = 95;

        double totalHeight = titleTotalHeight + otherPages + buttonSpace;

        return totalHeight <= windowHeight;
    }
}
