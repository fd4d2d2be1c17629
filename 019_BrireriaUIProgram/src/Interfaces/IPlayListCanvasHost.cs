using Brireria.Core.Program.Model.Data;

namespace Brireria.UI.Program.Interfaces;

/// <summary>节目画布宿主（AI 美化 / AI 改尺寸 / 模板共用）。</summary>
public interface IPlayListCanvasHost
{
    /// <summary>当前选中页索引。</summary>
    int CurrentSceneIndex { get; }

    /// <summary>节目宽（像素，无节目时为 0）。</summary>
    int CanvasWidth { get; }

    /// <summary>节目高（像素，无节目时为 0）。</summary>
    int CanvasHeight { get; }

    /// <summary>当前节目。</summary>
    PlayListData PlayList { get; }

    /// <summary>当前页是否有控件。</summary>
    bool CurrentPageHasContent { get; }

    /// <summary>节目切换或方向变化。</summary>
    event EventHandler PlayListContextChanged;

    /// <summary>若该页仍是当前节目的页则重新载入画布。</summary>
    Task RefreshCanvasIfCurrentAsync(int sceneIndex);

    /// <summary>保存当前节目。</summary>
    bool SavePlayList();

    /// <summary>模板已写入页面。</summary>
    void NotifyTemplateApplied(int sceneIndex, int designWidth, int designHeight, string templatePolotnoJson);
}
