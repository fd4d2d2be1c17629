/*
 * One write call takes the page image path along with the playlist and page ids it belongs to.
 */
namespace Brireria.Bll.Impl.AiBeautify
{
    /// <summary>
    /// 物化页时写页缩略图
    /// </summary>
    public interface IAiBeautifyPageThumbnailWriter
    {
        void Write(string pageImagePath, string playListUuid, string pageUuid);
    }
}
