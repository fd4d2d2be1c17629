namespace Brireria.Core.Program.Models.JsonModel.RichText
{
    /// <summary>
    /// 文字语音播报设置
    /// </summary>
    public class AudioAttribute
    {
        public bool Enable { get; set; }

        /// <summary>
        /// 播报与文字同步
        /// </summary>
        public bool IsTextSync { get; set; }

        public int PlayCount { get; set; }

        /// <summary>
        /// 发音人
        /// </summary>
        public int Speaker { get; set; }

        public int Volume { get; set; }

        public int Speed { get; set; }

        /// <summary>
        /// 语调
        /// </summary>
        public int Intonation { get; set; }
    }
}
