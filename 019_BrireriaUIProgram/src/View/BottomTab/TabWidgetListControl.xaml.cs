/*
 * List control for bottom tab items, exposing the items, item template, drag handler and program
 * size as dependency properties for XAML binding. It reloads its view model's list every time it
 * is loaded. UpdateProgramSize copies the bound program width and height into the drag handler so
 * items dropped onto the canvas get a default size from the current program; binding ProgramWidth
 * or ProgramHeight alone does not reach the handler until that method is called.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using GongSolutions.Wpf.DragDrop;
using Brireria.UI.Program.Helper;
using Brireria.UI.Program.ViewModel.BottomTab;

namespace Brireria.UI.Program.View.BottomTab
{
    /// <summary>
    /// 底部页签的组件/素材列表：列表项可拖到画布，拖放时用节目宽高计算默认尺寸
    /// </summary>
    public partial class TabWidgetListControl : UserControl
    {
        /// <summary>
        /// Bound as a plain IEnumerable, so any collection type can feed the list.
        /// </summary>
        public static readonly DependencyProperty TabListItemsProperty =
            DependencyProperty.Register(nameof(TabListItems), typeof(IEnumerable), typeof(TabWidgetListControl), new PropertyMetadata(null));

        /// <summary>列表项</summary>
        public IEnumerable TabListItems
        {
            get => (IEnumerable)GetValue(TabListItemsProperty);
            set => SetValue(TabListItemsProperty, value);
        }

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(TabWidgetListControl), new PropertyMetadata(null));

        /// <summary>列表项模板</summary>
        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        /// <summary>
        /// Any IDragSource may be bound, but only a TabItemDragHandler receives the program size in
        /// UpdateProgramSize.
        /// </summary>
        public static readonly DependencyProperty DragHandlerProperty =
            DependencyProperty.Register(nameof(DragHandler), typeof(IDragSource), typeof(TabWidgetListControl), new PropertyMetadata(null));

        /// <summary>拖到画布的处理</summary>
        public IDragSource DragHandler
        {
            get => GetValue(DragHandlerProperty) as IDragSource;
            set => SetValue(DragHandlerProperty, value);
        }

        /// <summary>
        /// Defaults to 100 until bound, so calling UpdateProgramSize before the binding takes
        /// effect passes 100 by 100.
        /// </summary>
        public static readonly DependencyProperty ProgramWidthProperty =
            DependencyProperty.Register(nameof(ProgramWidth), typeof(double), typeof(TabWidgetListControl), new PropertyMetadata(100d));

        /// <summary>节目宽度</summary>
        public double ProgramWidth
        {
            get => (double)GetValue(ProgramWidthProperty);
            set => SetValue(ProgramWidthProperty, value);
        }

        public static readonly DependencyProperty ProgramHeightProperty =
            DependencyProperty.Register(nameof(ProgramHeight), typeof(double), typeof(TabWidgetListControl), new PropertyMetadata(100d));

        /// <summary>节目高度</summary>
        public double ProgramHeight
        {
            get => (double)GetValue(ProgramHeightProperty);
            set => SetValue(ProgramHeightProperty, value);
        }

        public TabWidgetListControl()
        {
            // Loaded fires again each time the control re-enters the visual tree, e.g. when the
            // user switches back to this tab, so OnRefreshList runs on every showing; without a
            // matching view model nothing happens.
            InitializeComponent();
            // 与媒体库列表一致：每次显示（切到该页签）时重新加载列表
            Loaded += (_, _) => (DataContext as AbsTabWidgetListControlViewModel)?.OnRefreshList();
        }

        /// <summary>
        /// 节目尺寸变化后，把当前节目宽高交给拖放处理（宽高向零取整）
        /// </summary>
        public void UpdateProgramSize()
        {
            // Handlers of any other type are left unchanged.
            if (DragHandler is TabItemDragHandler tabItemDragHandler)
            {
                // The int cast truncates toward zero, e.g. 1920.7 becomes 1920 and 1079.9 becomes
                // 1079.
                tabItemDragHandler.ProgramWidth = (int)ProgramWidth;
                tabItemDragHandler.ProgramHeight = (int)ProgramHeight;
            }
        }
    }
}
