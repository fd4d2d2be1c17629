/*
 * Lock flag plus ratio kind for a window's aspect ratio, both set through SetProperty; they
 * default to false and to the enum's zero value.
 */
using Brireria.Base.Uitls.Models;
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 宽高比锁定设置
    /// </summary>
    public class AspectRatio : ViewModelBase
    {
        public bool IsLocked { get => _isLocked; set => SetProperty(ref _isLocked, value); }
        private bool _isLocked;

        public AspectRatioEnum Type { get => _type; set => SetProperty(ref _type, value); }
        private AspectRatioEnum _type;
    }
}
