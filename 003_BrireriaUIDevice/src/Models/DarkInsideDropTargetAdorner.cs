using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace Brireria.UI.Device.Models
{
    /// <summary>
    /// 深色主题的节点内插入指示器
    /// 拖拽到控件上时会增加一个区域覆盖当前节点预示将插入到该节点之中
    /// </summary>
    public class DarkInsideDropTargetAdorner : DropTargetAdorner
    {
        /// <summary>
        /// 半透明白色背景
        /// </summary>
        public Brush Background
        {
            // Alpha 20 of 255, about 8% white, which tints the node without hiding it.
            get;
            set;
        } = new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));

        public DarkInsideDropTargetAdorner(UIElement adornedElement, IDropInfo dropInfo) : base(adornedElement, dropInfo)
        {
        }

        /// <summary>
        /// When overridden in a derived class, participates in rendering operations that are directed by the layout system. The rendering instructions for this element are not used directly when this method is invoked, and are instead preserved for later asynchronous use by layout and drawing.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element. This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            // With no item under the pointer, nothing is drawn.
            UIElement itemContainer = this.DropInfo.VisualTargetItem;

            if (itemContainer != null)
            {
                Rect bounds = Rect.Empty;

                // A tree node's box starts 1 unit right of the node. It spans the width of the
                // node and its visible children, but only the node's own height, so expanded
                // children stay uncovered.
                if (itemContainer is TreeViewItem treeViewItem &&
                    VisualTreeHelper.GetChildrenCount(treeViewItem) > 0)
                {
                    Rect childBounds = treeViewItem.GetVisibleDescendantBounds();
                    Point topLeft = treeViewItem.TranslatePoint(new Point(), this.AdornedElement);
                    Rect itemBounds = new Rect(topLeft, treeViewItem.RenderSize);
                    childBounds.Union(itemBounds);

                    topLeft.Offset(1, 0);
                    bounds = new Rect(
                        topLeft,
                        new Size(childBounds.Width - topLeft.X - 1, treeViewItem.ActualHeight));
                }

                // Other containers are covered by the bounds of their visible descendants, moved
                // into the adorned element's coordinates.
                if (bounds.IsEmpty)
                {
                    Rect childBounds = itemContainer.GetVisibleDescendantBounds();
                    Point topLeft = itemContainer.TranslatePoint(childBounds.Location, this.AdornedElement);
                    bounds = new Rect(topLeft, childBounds.Size);
                }

                // Uses the Pen inherited from DropTargetAdorner, with a corner radius of 2.
                drawingContext.DrawRoundedRectangle(this.Background, this.Pen, bounds, 2, 2);
            }
        }
    }
}
