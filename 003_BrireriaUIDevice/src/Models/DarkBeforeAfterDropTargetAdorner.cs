/*
 * Draws a before/after insertion marker for a GongSolutions drag-and-drop target: a line with a
 * filled triangle at each end, in a dark 2-pixel pen. OnRender picks the item container next to
 * the insert position and measures it in the adorned element's coordinates. It then moves the line
 * to the container's far edge when dropping after the last item, or past any grid header when the
 * list is empty, and clips it to the scroll viewport. DrawTriangle places the one frozen triangle
 * geometry, built by the static constructor, at each end of the line.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using GongSolutions.Wpf.DragDrop;
using GongSolutions.Wpf.DragDrop.Utilities;

namespace Brireria.UI.Device.Models
{
    /// <summary>
    /// 深色主题的前后插入指示器
    /// 用于在深色UI背景中清晰显示拖拽放置位置（更高对比度）
    /// </summary>
    public class DarkBeforeAfterDropTargetAdorner : DropTargetAdorner
    {
        /// <summary>
        /// Shared by every instance: a triangle with its tip at (5,0) and its base on x=0 from y=-5
        /// to y=5, so it points along +x before rotation.
        /// </summary>
        private static readonly PathGeometry m_Triangle;

        /// <summary>
        /// 深色指示线 Pen - 深灰色
        /// </summary>
        public Pen Pen
        {
            // Replacing the pen changes the line, the triangle fill (DrawTriangle uses Pen.Brush)
            // and the empty-list offset, which adds Pen.Thickness.
            get;
            set;
        } = new Pen(new SolidColorBrush(Color.FromArgb(255, 51, 51, 51)), 2.0);

        /// <summary>
        /// Initializes a new instance of the <see cref="DarkBeforeAfterDropTargetAdorner"/> class.
        /// </summary>
        /// <param name="adornedElement">The adorned control.</param>
        /// <param name="dropInfo">drop information</param>
        public DarkBeforeAfterDropTargetAdorner(UIElement adornedElement, IDropInfo dropInfo) : base(adornedElement, dropInfo)
        {
        }

        /// <summary>
        /// When overridden in a derived class, participates in rendering operations that are directed by the layout system. The rendering instructions for this element are not used directly when this method is invoked, and are instead preserved for later asynchronous use by layout and drawing.
        /// </summary>
        /// <param name="drawingContext">The drawing instructions for a specific element. This context is provided to the layout system.</param>
        protected override void OnRender(DrawingContext drawingContext)
        {
            IDropInfo dropInfo = this.DropInfo;

            // Only ItemsControl targets get a marker; for any other visual target nothing is
            // drawn.
            if (!(dropInfo.VisualTarget is ItemsControl targetItemsControl))
            {
                return;
            }

            UIElement itemContainer = dropInfo.VisualTargetItem ?? targetItemsControl;
            // The hovered container's own ItemsControl is used, which can be a nested control such
            // as a TreeViewItem's, not the drop target itself.
            ItemsControl adornerItemsControl = ItemsControl.ItemsControlFromItemContainer(itemContainer) ?? targetItemsControl;

            if (adornerItemsControl == null)
            {
                return;
            }

            int itemCount = adornerItemsControl.Items.Count;
            // Clamps past-the-end inserts to the last container. With 5 items and InsertIndex 5
            // this gives 4, and the vertical branch later moves the line to the bottom of item 4.
            // With 0 items it gives -1.
            int insertIndex = Math.Min(dropInfo.InsertIndex, itemCount - 1);
            bool showAfterLastItem = false;
            CollectionViewGroup targetGroup = dropInfo.TargetGroup;

            if (targetGroup != null &&
                targetGroup.IsBottomLevel &&
                dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem))
            {
                // In grouped views, dropping after the last item of a bottom-level group should
                // mark that item's bottom edge. If the group's last item sits at index 3,
                // InsertIndex is 4; the decrement below makes it 3, and the vertical branch then
                // adds item 3's height.
                showAfterLastItem = targetGroup.Items.IndexOf(dropInfo.TargetItem) == targetGroup.ItemCount - 1;
                if (showAfterLastItem && dropInfo.InsertIndex != itemCount)
                {
                    insertIndex--;
                }
            }

            UIElement adorneredChild = (UIElement)adornerItemsControl.ItemContainerGenerator.ContainerFromIndex(insertIndex);
            // With no container at that index, the whole control is used, but only if
            // ShowAlwaysDropTargetAdorner is set on it; otherwise nothing is drawn.
            if (adorneredChild == null && GongSolutions.Wpf.DragDrop.DragDrop.GetShowAlwaysDropTargetAdorner(adornerItemsControl))
            {
                adorneredChild = adornerItemsControl;
            }

            if (adorneredChild == null)
            {
                return;
            }

            // Container bounds in the adorned element's coordinates, so the line is drawn where
            // the container appears.
            Rect bounds = new Rect(
                adorneredChild.TranslatePoint(new Point(), this.AdornedElement),
                adorneredChild.RenderSize);

            Point start, end;
            double rotation = 0.0;
            // double.MaxValue means no clipping; a limit is set only in a direction the scroll
            // viewer can actually scroll.
            double maxX = double.MaxValue;
            double maxY = double.MaxValue;
            if (dropInfo.TargetScrollViewer != null)
            {
                if (dropInfo.TargetScrollViewer.ScrollableWidth != 0)
                {
                    maxX = dropInfo.TargetScrollViewer.ViewportWidth;
                }

                if (dropInfo.TargetScrollViewer.ScrollableHeight != 0)
                {
                    maxY = dropInfo.TargetScrollViewer.ViewportHeight;
                }
            }

            if (dropInfo.VisualTargetOrientation == Orientation.Vertical)
            {
                // Past-the-end or last-in-group inserts draw under the chosen container; an empty
                // list has no container height to add.
                if (dropInfo.InsertIndex == itemCount || showAfterLastItem)
                {
                    if (itemCount > 0)
                    {
                        bounds.Y += adorneredChild.RenderSize.Height;
                    }
                    else
                    {
                        // For an empty GridView or DataGrid the line is pushed below the column
                        // header row, then down by the pen thickness.
                        if ((targetItemsControl as ListView)?.View is GridView)
                        {
                            GridViewHeaderRowPresenter gridViewHeaderRowPresenter = targetItemsControl.GetVisualDescendent<GridViewHeaderRowPresenter>();
                            if (gridViewHeaderRowPresenter != null)
                            {
                                bounds.Y += gridViewHeaderRowPresenter.RenderSize.Height;
                            }
                        }
                        else if (targetItemsControl is DataGrid)
                        {
                            DataGridColumnHeadersPresenter dataGridColumnHeadersPresenter = targetItemsControl.GetVisualDescendent<DataGridColumnHeadersPresenter>();
                            if (dataGridColumnHeadersPresenter != null)
                            {
                                bounds.Y += dataGridColumnHeadersPresenter.RenderSize.Height;
                            }
                        }

                        bounds.Y += this.Pen.Thickness;
                    }
                }

                // The horizontal line is clamped to x ≥ 0 on the left and to the viewport width on
                // the right.
                var tempmaxX = Math.Min(bounds.Right, maxX);
                var tempminX = bounds.X < 0d ? 0d : bounds.X;
                start = new Point(tempminX, bounds.Y);
                end = new Point(tempmaxX, bounds.Y);
            }
            else
            {
                // Only the past-the-end case moves the vertical line to the container's right
                // edge; the grouped-last-item flag is not consulted here.
                if (dropInfo.InsertIndex == itemCount)
                {
                    if (itemCount > 0)
                    {
                        bounds.X += adorneredChild.RenderSize.Width;
                    }
                    else
                    {
                        bounds.X += this.Pen.Thickness;
                    }
                }

                // The vertical line runs from max(top, 0) to the smaller of the bottom and the
                // viewport height.
                var tempmaxY = bounds.Y < 0d ? 0d : bounds.Y;
                var tempminY = Math.Min(bounds.Bottom, maxY);
                start = new Point(bounds.X, tempmaxY);
                end = new Point(bounds.X, tempminY);
                // Rotating by 90° turns the +x triangle to point down, along the vertical line.
                rotation = 90.0;
            }

            drawingContext.DrawLine(this.Pen, start, end);

            this.DrawTriangle(drawingContext, start, rotation);
            // Adding 180° to the end triangle makes both triangles point inward toward the line's
            // middle.
            this.DrawTriangle(drawingContext, end, 180.0 + rotation);
        }

        [SuppressMessage("ReSharper", "AssignNullToNotNullAttribute")]
        private void DrawTriangle(DrawingContext drawingContext, Point origin, double rotation)
        {
            // Both transforms are pushed so the triangle is rotated about its base midpoint and
            // then moved onto the point. The two Pop calls below must match these pushes.
            drawingContext.PushTransform(new TranslateTransform(origin.X, origin.Y));
            drawingContext.PushTransform(new RotateTransform(rotation));
            // Filled with the pen's brush and no outline, so the triangles match the line colour.
            drawingContext.DrawGeometry(this.Pen.Brush, null, m_Triangle);
            drawingContext.Pop();
            drawingContext.Pop();
        }

        /// <summary>
        /// Each segment, the figure and the geometry are frozen, making the shared triangle
        /// immutable before any instance uses it.
        /// </summary>
        static DarkBeforeAfterDropTargetAdorner()
        {
            LineSegment arrowSegment1 = new LineSegment(new Point(0, -5), false);
            arrowSegment1.Freeze();
            LineSegment arrowSegment2 = new LineSegment(new Point(0, 5), false);
            arrowSegment2.Freeze();
            
            PathFigure triangleFigure = new PathFigure { StartPoint = new Point(5, 0) };
            triangleFigure.Segments.Add(arrowSegment1);
            triangleFigure.Segments.Add(arrowSegment2);
            triangleFigure.Freeze();

            m_Triangle = new PathGeometry();
            m_Triangle.Figures.Add(triangleFigure);
            m_Triangle.Freeze();
        }
    }
}
