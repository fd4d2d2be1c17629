using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 背景音乐列表中的一首
    /// </summary>
    public class AudioDetail : ViewModelBase
    {
        /// <summary>
        /// 序号，从 1 开始
        /// </summary>
        public int Index { get => _index; set => SetProperty(ref _index, value); }
        private int _index;

        /// <summary>
        /// 显示名（源文件名去后缀）
        /// </summary>
        public string name { get => _name; set => SetProperty(ref _name, value); }
        private string _name;

        /// <summary>
        /// 音频目录中的文件名（md5 + 后缀）
        /// </summary>
        public string dataSource { get; set; }

        /// <summary>
        /// 本地源文件路径
        /// </summary>
        public string originalDataSource { get; set; }

        /// <summary>
        /// 时长（毫秒）
        /// </summary>
        public int duration { get => _duration; set => SetProperty(ref _duration, value); }
        private int _duration;
    }
}
