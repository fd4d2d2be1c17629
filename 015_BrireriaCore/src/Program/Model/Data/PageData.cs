/*
 * Change-notifying page model. Each setter goes through SetProperty, so bindings see whole values
 * being replaced, and the two observable collections also report items being added or removed. A
 * new page gets a random Uuid, an empty Border and empty collections, while Name starts null.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.Core.Program.Model.Data
{
    /// <summary>
    /// 页面：直接放置的组件与窗口；Border 中带页面背景音乐
    /// </summary>
    public class PageData : ViewModelBase
    {
        public int Id { get => _id; set => SetProperty(ref _id, value); }
        private int _id;

        public Guid Uuid { get => _uuid; set => SetProperty(ref _uuid, value); }
        private Guid _uuid = Guid.NewGuid();

        public string Name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        public Border Border { get => _border; set => SetProperty(ref _border, value); }
        private Border _border = new Border();

        /// <summary>
        /// Widgets placed directly on the page, separate from those inside WidgetContainers;
        /// GetOwnFileSize adds up both.
        /// </summary>
        public ObservableCollection<WidgetData> Widgets { get => _widgets; set => SetProperty(ref _widgets, value); }
        private ObservableCollection<WidgetData> _widgets = new ObservableCollection<WidgetData>();

        public ObservableCollection<WidgetContainerData> WidgetContainers { get => _widgetContainers; set => SetProperty(ref _widgetContainers, value); }
        private ObservableCollection<WidgetContainerData> _widgetContainers = new ObservableCollection<WidgetContainerData>();
    }
}
