/*
 * Background music list for a window: the arrangement file name, the play policy, the tracks, and
 * a stored total length.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Uitls.Models;

namespace Brireria.Core.Program.Models.JsonModel
{
    /// <summary>
    /// 背景音乐列表（下发为 audioList{n}.json）
    /// </summary>
    public class AudioListData : ViewModelBase
    {
        /// <summary>
        /// 音频编排文件名，如 "audioList1.json"
        /// </summary>
        public string AudioGroup { get; set; }

        /// <summary>
        /// 播放策略："ORDER" 或 "RANDOM"
        /// </summary>
        public string playPolicy { get => _playPolicy; set => SetProperty(ref _playPolicy, value); }
        private string _playPolicy;

        public ObservableCollection<AudioDetail> audioList { get => _audioList; set => SetProperty(ref _audioList, value); }
        private ObservableCollection<AudioDetail> _audioList = new ObservableCollection<AudioDetail>();

        /// <summary>
        /// 列表总时长（毫秒）
        /// </summary>
        public long duration { get => _duration; set => SetProperty(ref _duration, value); }
        private long _duration;

        /// <summary>
        /// 按各音频时长重算总时长
        /// </summary>
        public void SetDurationTime()
        {
            // The total is not kept in step with the list on its own, so call this after the
            // tracks change. Null entries are skipped, each duration is widened to long before
            // summing so that many long tracks cannot overflow int, and a null list gives 0.
            // Example: tracks of 180000 and 240000 ms give 420000.
            duration = audioList?.Where(x => x != null).Sum(x => (long)x.duration) ?? 0;
        }
    }
}
