/*
 * Runs pre-publish checks on one playlist, or on each distinct playlist a schedule references, and
 * reports the problems page by page. CheckPlayList walks each scene's container widgets and then
 * its free page widgets. CheckWidget picks at most one error type per widget, and AddError merges
 * errors of the same type on a page into one ErrorContent. The shared instance keeps only the
 * latest playlist result in _programErrorData, which IgnoreError edits as errors are dismissed.
 * Set the delete callbacks through the two setters before a check, so that the ErrorContent items
 * it creates carry them.
 */
using System.Collections.ObjectModel;
using Base.MessageCenter;
using Brireria.Base.Log;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel.Office;
using Brireria.Core.Program.ProgramCheck.Models;

namespace Brireria.Core.Program.ProgramCheck;

/// <summary>
/// 发布前检查：按页收集节目（或排程内各节目）的错误，
/// 节目检查结果以 "PublishCheckMessage"、排程检查结果以 "ScheduleCheckMessage" 发出，
/// 并按是否有错误通知发布按钮可用状态。
/// </summary>
public class ProgramCheckManager
{
    /// <summary>
    /// Lazy in its default mode builds the single instance on first use, even when several threads
    /// reach it at once.
    /// </summary>
    private static readonly Lazy<ProgramCheckManager> _instance = new(() => new ProgramCheckManager());

    public static ProgramCheckManager GetInstance() => _instance.Value;

    /// <summary>
    /// Each playlist check replaces this collection. Schedule checks never write to it, so
    /// IgnoreError can only re-enable the playlist publish buttons.
    /// </summary>
    private ObservableCollection<PageErrorData> _programErrorData = new();
    /// <summary>
    /// Attached to every ErrorContent a playlist check creates; a null value is passed on as it is.
    /// </summary>
    private Action<ErrorContent> _programDeleteAction;

    /// <summary>
    /// 排程检查中错误项的删除回调（排程编辑页设置，离开时清空）
    /// </summary>
    public Action<ErrorContent> Schedule_DeleteAction { get; set; }

    public void SetProgramCheckAction(Action<ErrorContent> deleteAction)
    {
        _programDeleteAction = deleteAction;
    }

    public void SetScheduleCheckAction(Action<ErrorContent> deleteAction)
    {
        Schedule_DeleteAction = deleteAction;
    }

    /// <summary>
    /// 最近一次节目检查的错误（按页）
    /// </summary>
    public ObservableCollection<PageErrorData> GetProgramErrorData() => _programErrorData;

    /// <summary>
    /// 检查当前编辑的节目；结果存为 GetProgramErrorData 并发出消息。
    /// </summary>
    public void ProgramCheck(PlayListData playListData, DeviceModel deviceModel)
    {
        // A new collection is built on every call, so a page list handed out by an earlier check
        // is not changed by this one.
        var pageErrors = new ObservableCollection<PageErrorData>();
        if (playListData != null)
        {
            // A null scheduleUuid marks these pages as coming from a playlist check rather than a
            // schedule check.
            CheckPlayList(playListData, deviceModel, null, _programDeleteAction, pageErrors);
        }
        _programErrorData = pageErrors;
        NLogHelper.LogInfo(LogModuleType.Publish, $"节目检查 uuid={playListData?.Uuid} errorPages={pageErrors.Count}");
        MessageCenter.Instance.Publish(this, new MessageEventArgs("PublishCheckMessage", pageErrors));
        // Both button flags are true exactly when no page has an error. That includes a null
        // playListData, where nothing was checked.
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_PublishBtnIsEnableMessage", pageErrors.Count == 0));
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_BatchPublishBtnIsEnableMessage", pageErrors.Count == 0));
    }

    /// <summary>
    /// 检查排程中的每个节目；节目已不存在（关系上无节目）记为 ScheduleProgramNotExist。
    /// </summary>
    public void ProgramCheck(ScheduleData scheduleData, DeviceModel deviceModel)
    {
        var scheduleErrors = new ObservableCollection<ScheduleErrorData>();
        if (scheduleData?.RelationList != null)
        {
            // Relations are grouped by PlaylistUuid and only the first of each group is checked,
            // so a playlist used in three slots is reported once.
            foreach (var relation in scheduleData.RelationList.GroupBy(r => r.PlaylistUuid).Select(g => g.First()))
            {
                var playList = relation.PlayListModel;
                var errorData = new ScheduleErrorData
                {
                    PlayListUuid = relation.PlaylistUuid ?? string.Empty,
                    PlayListName = playList?.Name ?? string.Empty
                };
                // A relation whose PlayListModel is null gets a page with no scene, holding one
                // ScheduleProgramNotExist error and no widget entries.
                if (playList == null)
                {
                    var page = new PageErrorData { ScheduleUuid = scheduleData.Uuid, PlayListUuid = relation.PlaylistUuid };
                    AddError(page, PublishErrorType.ScheduleProgramNotExist, Schedule_DeleteAction);
                    errorData.PageErrors.Add(page);
                }
                else
                {
                    CheckPlayList(playList, deviceModel, scheduleData.Uuid, Schedule_DeleteAction, errorData.PageErrors);
                }
                // Playlists without errors are left out, so the schedule buttons are enabled only
                // when every distinct playlist passed.
                if (errorData.PageErrors.Count > 0)
                {
                    scheduleErrors.Add(errorData);
                }
            }
        }
        NLogHelper.LogInfo(LogModuleType.Publish, $"排程检查 uuid={scheduleData?.Uuid} errorPrograms={scheduleErrors.Count}");
        MessageCenter.Instance.Publish(this, new MessageEventArgs("ScheduleCheckMessage", scheduleErrors));
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_PublishBtnIsEnableMessage", scheduleErrors.Count == 0));
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Schedule_BatchPublishBtnIsEnableMessage", scheduleErrors.Count == 0));
    }

    /// <summary>
    /// 排程选择节目时的检查（不针对设备）：没有任何错误为通过。
    /// </summary>
    public bool ProgramCheckTask_ScheduleProgram(PlayListData playListData)
    {
        if (playListData == null)
        {
            return false;
        }
        var pageErrors = new ObservableCollection<PageErrorData>();
        // With no device, the HDMI and environment-media checks cannot fail. No callbacks are
        // attached, since the errors are only counted and then dropped.
        CheckPlayList(playListData, null, null, null, pageErrors);
        return pageErrors.Count == 0;
    }

    /// <summary>
    /// 没有页，或所有页都没有任何组件时为空节目。
    /// </summary>
    public bool IsPlayListEmpty(PlayListData playListData)
    {
        // A null SceneItems and an empty one both count as empty, and so does a list whose scenes
        // hold only empty containers.
        return playListData?.SceneItems == null
               || !playListData.SceneItems.Any(scene => GetWidgets(scene).Any());
    }

    private static IEnumerable<WidgetData> GetWidgets(SceneData scene)
    {
        // Null scenes, pages, containers or contents are skipped instead of throwing. Container
        // widgets come before the page's free widgets.
        var containerWidgets = scene?.Page?.WidgetContainers?
            .Where(c => c?.Contents?.Widgets != null)
            .SelectMany(c => c.Contents.Widgets) ?? Enumerable.Empty<WidgetData>();
        return containerWidgets.Concat(scene?.Page?.Widgets ?? Enumerable.Empty<WidgetData>());
    }

    /// <summary>
    /// 逐页检查；有错误的页加入 pageErrors。deviceModel 为 null 时不做设备能力检查。
    /// </summary>
    private static void CheckPlayList(PlayListData playListData, DeviceModel deviceModel, string scheduleUuid,
        Action<ErrorContent> deleteAction, ObservableCollection<PageErrorData> pageErrors)
    {
        // One PageErrorData is built per scene, but it is kept only if at least one error was
        // added to it.
        foreach (var scene in playListData.SceneItems ?? new())
        {
            var page = new PageErrorData
            {
                ScheduleUuid = scheduleUuid,
                PlayListUuid = playListData.Uuid,
                SceneUuid = scene.Uuid,
                PageName = scene.Page?.Name ?? scene.Name
            };
            // A scene can get PageExistEmpty and still reach the container loop, where each empty
            // container adds WidgetExistEmpty as well.
            if (!GetWidgets(scene).Any())
            {
                AddError(page, PublishErrorType.PageExistEmpty, deleteAction);
            }
            foreach (var container in scene.Page?.WidgetContainers ?? new())
            {
                var widgets = container?.Contents?.Widgets;
                if (widgets == null || widgets.Count == 0)
                {
                    // A null container passes Guid.Empty here, so AddError records the error
                    // without a SingleErrorData entry, because it has neither a container nor a
                    // widget.
                    AddError(page, PublishErrorType.WidgetExistEmpty, deleteAction, container?.Uuid ?? Guid.Empty);
                    continue;
                }
                foreach (var widget in widgets)
                {
                    var errorType = CheckWidget(widget, deviceModel);
                    if (errorType != null)
                    {
                        // Example: two pictures in one container whose files are gone give one
                        // MediaNotExist error with two entries, each carrying that container's
                        // Uuid.
                        AddError(page, errorType.Value, deleteAction, container.Uuid, widget);
                    }
                }
            }
            foreach (var widget in scene.Page?.Widgets ?? new())
            {
                var errorType = CheckWidget(widget, deviceModel);
                if (errorType != null)
                {
                    // Free page widgets use Guid.Empty as their container, which tells their
                    // entries apart from those of container widgets.
                    AddError(page, errorType.Value, deleteAction, Guid.Empty, widget);
                }
            }
            if (page.Errors.Count > 0)
            {
                pageErrors.Add(page);
            }
        }
    }

    private static PublishErrorType? CheckWidget(WidgetData widget, DeviceModel deviceModel)
    {
        // This Enum.TryParse overload is case-sensitive. A widget whose Type is null or matches no
        // MediaTypeEnum member counts as having no error.
        if (widget == null || !Enum.TryParse(widget.Type, out MediaTypeEnum type))
        {
            return null;
        }
        switch (type)
        {
            case MediaTypeEnum.PICTURE:
            case MediaTypeEnum.VIDEO:
            case MediaTypeEnum.GIF:
            case MediaTypeEnum.AUDIO:
                // File.Exists returns false for a null, empty or unreachable path, so any of these
                // reports MediaNotExist.
                return File.Exists(widget.OriginalDataSource) ? null : PublishErrorType.MediaNotExist;
            case MediaTypeEnum.HTML:
                return string.IsNullOrWhiteSpace(widget.DataSource) ? PublishErrorType.HtmlAddressIsEmpty : null;
            case MediaTypeEnum.SIMPLE_RSS:
                return string.IsNullOrWhiteSpace(widget.DataSource) ? PublishErrorType.RssAddressIsEmpty : null;
            case MediaTypeEnum.STREAM_MEDIA:
                return string.IsNullOrWhiteSpace(widget.DataSource) ? PublishErrorType.StreamMediaAddressIsEmpty : null;
            case MediaTypeEnum.HDMI:
                // With no device model, the capability is not checked and the widget passes.
                return deviceModel != null && !deviceModel.IsHDMIInSupport() ? PublishErrorType.UnSupportHDMI : null;
            case MediaTypeEnum.RT_MEDIA:
                return deviceModel != null && !deviceModel.IsEnvironmentMediaSupport() ? PublishErrorType.UnSupportNoEnvironmentMedia : null;
            case MediaTypeEnum.OfficeControl:
                var office = widget.GetMetadata<OfficeData>();
                // An Office widget still under analysis reports that first. Otherwise, missing
                // metadata and an empty ImagePaths list both count as OfficeAnalysisFailed.
                if (office?.IsOfficeAnalysisInProgress == true)
                {
                    return PublishErrorType.OfficeAnalysisInProgress;
                }
                return office?.ImagePaths == null || office.ImagePaths.Count == 0 ? PublishErrorType.OfficeAnalysisFailed : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// 忽略一条错误：从其页移除；节目检查中页已无错误时移除该页，全部忽略后发布按钮可用。
    /// </summary>
    private void IgnoreError(ErrorContent error)
    {
        // Reached through ErrorContent.IngoreAction; the error's own page reference links it back
        // to the page list.
        var page = error.PageErrorData;
        page?.Errors.Remove(error);
        // The conditions are checked left to right. The page leaves _programErrorData only once it
        // has no errors left, and the buttons are enabled only if that removal succeeded and left
        // the list empty. Pages from a schedule check are not in the list, so Remove fails and no
        // message is sent.
        if (page == null || page.Errors.Count > 0 || !_programErrorData.Remove(page) || _programErrorData.Count > 0)
        {
            return;
        }
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_PublishBtnIsEnableMessage", true));
        MessageCenter.Instance.Publish(this, new MessageEventArgs("Program_BatchPublishBtnIsEnableMessage", true));
    }

    /// <summary>
    /// 同一页同一类型的错误合并为一条，出错的组件记入其 ErrorDataLists。
    /// </summary>
    private static void AddError(PageErrorData page, PublishErrorType errorType, Action<ErrorContent> deleteAction,
        Guid containerUuid = default, WidgetData widget = null)
    {
        // Errors are matched by type alone within a page, so the first call for a type decides
        // that error's DeleteAction.
        var error = page.Errors.FirstOrDefault(e => e.PublishErrorType == errorType);
        if (error == null)
        {
            error = new ErrorContent(errorType, page) { DeleteAction = deleteAction, IngoreAction = GetInstance().IgnoreError };
            page.Errors.Add(error);
        }
        // Page-level errors such as PageExistEmpty and ScheduleProgramNotExist pass neither a
        // container nor a widget, so they get no entry.
        if (containerUuid != Guid.Empty || widget != null)
        {
            error.ErrorDataLists.Add(new SingleErrorData
            {
                WidgetContainerUuid = containerUuid,
                WidgetUuid = widget?.Uuid ?? Guid.Empty,
                Type = widget?.Type ?? string.Empty,
                FileName = widget?.Name ?? string.Empty,
                FilePath = widget?.OriginalDataSource ?? string.Empty
            });
        }
    }
}
