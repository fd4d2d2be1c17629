/*
 * Holds a vertical text offset; assignments go through the base class's SetProperty for change
 * notification.
 */
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 文字偏移（像素）
    /// </summary>
    public class OffsetAttributes : ViewModelBase
    {
        public int YOffset { get => _yOffset; set => SetProperty(ref _yOffset, value); }
        private int _yOffset;
    }
}
