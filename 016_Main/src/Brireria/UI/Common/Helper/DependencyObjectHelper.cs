/*
 * Tests whether an element, or any of its ancestors, has a given type.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Brireria.UI.Common.Helper
{
    /// <summary>
    /// 元素树查找
    /// </summary>
    public static class DependencyObjectHelper
    {
        /// <summary>
        /// 元素本身或其任一上级是 T 时返回 true；可视元素沿可视树向上，文本等内容元素沿逻辑树向上
        /// </summary>
        public static bool HasAncestorOrSelf<T>(DependencyObject element) where T : DependencyObject
        {
            while (element != null)
            {
                if (element is T)
                {
                    return true;
                }

                // VisualTreeHelper.GetParent accepts only a Visual or Visual3D, so content
                // elements such as a text Run step up through the logical parent instead; a null
                // parent ends the loop with false.
                element = element is Visual || element is Visual3D
                    ? VisualTreeHelper.GetParent(element)
                    : LogicalTreeHelper.GetParent(element);
            }

            return false;
        }
    }
}
