/*
 * Holds only the background music duration; no other music settings live here.
 */
namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 文字窗口背景音乐（编辑时时长为秒，下发时换算为毫秒）
    /// </summary>
    public class BackgroundMusic
    {
        public long Duration { get; set; }
    }
}
