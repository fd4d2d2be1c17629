/*
 * CanHandle decides whether to claim the dropped data; HandleDropAsync processes it using the drop
 * point and viewport size, and it can be cancelled.
 */
using System.Windows;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 在拖放进入原生渲染器之前截获它（如 AI 美化编辑器模式下的素材拖放）
    /// </summary>
    public interface IRenderDropInterceptor
    {
        bool CanHandle(IDataObject dataObject);

        Task HandleDropAsync(IDataObject dataObject, Point viewportPoint, Size viewportSize, CancellationToken cancellationToken);
    }
}
