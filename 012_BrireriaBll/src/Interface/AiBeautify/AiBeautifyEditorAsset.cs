namespace Brireria.Bll.Interface.AiBeautify
{
    /// <summary>
    /// 拷入页资源的素材（图片 / 字体）
    /// </summary>
    public sealed class AiBeautifyEditorAsset
    {
        /// <summary>相对页面 index.html 的路径</summary>
        public string RelativePath { get; init; }
    }
}
