/*
 * A Freezable that holds any object in its Data property. As a resource, it lets bindings reach a
 * DataContext from elements outside the visual tree. CreateInstanceCore lets Freezable clone it.
 */
using System.Windows;

namespace Brireria.UI.Common.Models
{
    public class BindingProxy : Freezable
    {
        #region Overrides of Freezable

        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        #endregion
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        public object Data
        {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }
    }
}
