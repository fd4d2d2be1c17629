/*
 * Lets a Frame's page be chosen by binding a relative URI string: when the attached Source value
 * changes on a Frame, the frame navigates to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brireria.UI.Toolsmenu.View.Help
{
    public static class FrameNavigationHelper
    {
        // 1. 定义一个附加属性，名字叫 Source，只允许 Frame 控件使用
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached(
                "Source",
                typeof(string),
                typeof(FrameNavigationHelper),
                new PropertyMetadata(null, OnSourceChanged));

        // 2. 对应的 Get/Set 方法（这是附加属性的规范）
        public static string GetSource(DependencyObject obj) => (string)obj.GetValue(SourceProperty);
        public static void SetSource(DependencyObject obj, string value) => obj.SetValue(SourceProperty, value);

        // 3. 核心逻辑：当绑定的字符串变了，就执行导航
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Elements other than a Frame and null values are ignored. The callback only fires
            // when the value actually changes, so setting the same string again does not navigate
            // again.
            if (d is Frame frame)
            {
                var newSource = e.NewValue as string;
                if (newSource != null)
                {
                    // 执行导航：相对路径导航
                    try
                    {
                        frame.Navigate(new System.Uri(newSource, System.UriKind.Relative));
                    }
                    catch (System.Exception ex)
                    {
                        // 避免因为路径写错导致程序崩溃
                        System.Console.WriteLine("导航失败: " + ex.Message);
                    }
                }
            }
        }
    }
}
