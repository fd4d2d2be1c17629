/*
 * One item of an editable drop-down. Only Name raises change notifications, so a rename shows at
 * once. Data, IsCustom, CanEdit and CanDelete are plain properties that do not notify the UI when
 * they change.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 可编辑下拉框的一项：显示名、附带的值，以及能否改名、删除
    /// </summary>
    public class ComboBoxMenuItem : ViewModelBase
    {
        private string _name;

        public string Name
        {
            get => _name;
            set => SetProperty(ref _name, value);
        }

        public object Data { get; set; }

        /// <summary>
        /// 用户自定义的项
        /// </summary>
        public bool IsCustom { get; set; }

        public bool CanEdit { get; set; }

        public bool CanDelete { get; set; }
    }
}
