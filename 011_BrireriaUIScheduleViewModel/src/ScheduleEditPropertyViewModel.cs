/*
 * Backs the schedule property panel: it holds one ScheduleData with its Schedule2Playlist
 * relations, tracks which relation is selected and builds a RepeatMode editor for it. LoadParams
 * supplies the schedule, OnLoaded subscribes to program-check results, and picking a device in the
 * tree runs ProgramCheckManager against that device. Check results come back in two ways: a
 * broadcast error list that flags relations with error tips, and per-error delete requests. A
 * delete request edits the playlist or relation data, saves it through the services and then
 * reruns the check. OnUnLoad drops the subscriptions, and ReleaseResources also clears the
 * schedule, the selection and the cached device.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using BLL.Program;
using Microsoft.Practices.Composite.Presentation.Commands;
using Brireria.Core.Program.Model.Data;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using System.Windows.Controls;
using Brireria.Bll.Model.Device;

namespace Brireria.UI.Schedule.ViewModel
{
    /// <summary>
    /// Derives from UiDeviceSelectedViewModel, which delivers device-tree selections to
    /// OnTreeItemSelectChanged and exposes SelectedTreeItemModel, used by the real-time recheck.
    /// </summary>
    public class ScheduleEditPropertyViewModel : UiDeviceSelectedViewModel
    {
        /// <summary>
        /// Guards subscribe and unsubscribe so the handlers are registered at most once per load,
        /// even if OnLoaded runs repeatedly; ReleaseResources also reads it to tell whether
        /// teardown is still pending.
        /// </summary>
        private bool _messageSubscribed;

        /// <summary>
        /// replaceProgramAction receives a relation's playlist uuid plus ReplaceProgramResult as
        /// the callback for the chosen playlist. selectedSchedule2PlaylistChangeAction is invoked
        /// with no null check on every set of SelectedSchedule2Playlist, including null, so it must
        /// be non-null.
        /// </summary>
        public ScheduleEditPropertyViewModel(Action<string, Action<PlayListData>> replaceProgramAction, Action<Schedule2Playlist> selectedSchedule2PlaylistChangeAction)
            : base(false)
        {
            _replaceProgramAction = replaceProgramAction;
            _selectedSchedule2PlaylistChangeAction = selectedSchedule2PlaylistChangeAction;
        }

        public override void OnLoaded()
        {
            // Cleared before loading so that a later ReleaseResources runs its full teardown again
            // after a reload.
            _resourcesReleased = false;
            base.OnLoaded();
            EnsureMessageSubscriptions();
        }

        public override void OnUnLoad()
        {
            // Unloading only drops the subscriptions; ScheduleModel and the selection stay set,
            // unlike ReleaseResources.
            ReleaseSubscriptions();
            base.OnUnLoad();
        }

        /// <summary>
        /// Does nothing when nothing is subscribed; otherwise it unsubscribes the message and
        /// clears Schedule_DeleteAction on the shared ProgramCheckManager instance.
        /// </summary>
        public void ReleaseSubscriptions()
        {
            if (!_messageSubscribed)
            {
                return;
            }

            RemoveMessageSubscriptions();
            Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().Schedule_DeleteAction = null;
        }

        public void ReleaseResources()
        {
            // Returns early only when already released and nothing is subscribed; the flag starts
            // true and OnLoaded clears it, so a release before any load is a no-op.
            if (_resourcesReleased && !_messageSubscribed)
            {
                return;
            }

            ReleaseSubscriptions();
            // Goes through the property setters: clearing SelectedSchedule2Playlist invokes the
            // external change callback with null and sets IsShowScheduleRelationNone to true.
            ScheduleModel = null;
            SelectedSchedule2Playlist = null;
            _deviceModel = null;
            _resourcesReleased = true;
        }

        /// <summary>
        /// Two registrations: the "ScheduleCheckMessage" broadcast for marking errors, and
        /// OnScheduleCheckDeleteAction as the manager's handler for delete requests. The flag is
        /// set last.
        /// </summary>
        private void EnsureMessageSubscriptions()
        {
            if (_messageSubscribed)
            {
                return;
            }

            global::Base.MessageCenter.MessageCenter.Instance.Subscribe("ScheduleCheckMessage", OnScheduleCheckMessageAction);
            Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().SetScheduleCheckAction(OnScheduleCheckDeleteAction);
            _messageSubscribed = true;
        }

        private void RemoveMessageSubscriptions()
        {
            if (!_messageSubscribed)
            {
                return;
            }

            global::Base.MessageCenter.MessageCenter.Instance.Unsubscribe("ScheduleCheckMessage", OnScheduleCheckMessageAction);
            _messageSubscribed = false;
        }

        /// <summary>
        /// Payloads that are not a ScheduleErrorData collection are ignored. All relation flags are
        /// reset first and then rebuilt from the whole error set, so marks from an earlier check
        /// never linger.
        /// </summary>
        private void OnScheduleCheckMessageAction(object sender, global::Base.MessageCenter.MessageEventArgs message)
        {
            if (!(message.Data is ObservableCollection<Core.Program.ProgramCheck.Models.ScheduleErrorData>))
            {
                return;
            }

            ObservableCollection<Core.Program.ProgramCheck.Models.ScheduleErrorData> datas = (ObservableCollection<Core.Program.ProgramCheck.Models.ScheduleErrorData>)message.Data;
            if (ScheduleModel == null)
            {
                return;
            }

            foreach (var relationData in ScheduleModel.RelationList)
            {
                // The reset must come before marking, because the tip logic below keeps only a tip
                // that is still null.
                relationData.IsDeleted = false;
                relationData.IsCheckError = false;
                relationData.CheckErrorTip = null;
            }

            foreach (var scheduleErrorData in datas)
            {
                foreach (var pageError in scheduleErrorData.PageErrors)
                {
                    // A page error with an empty ScheduleUuid applies to any schedule; one that
                    // names a different schedule is skipped.
                    if (!string.IsNullOrEmpty(pageError.ScheduleUuid) &&
                        !pageError.ScheduleUuid.Equals(ScheduleModel.Uuid))
                    {
                        continue;
                    }

                    // Only these four types are shown on relations. TransformError and
                    // ExtraInfoNull are handled by the delete path but never flagged here.
                    var errors = pageError.Errors.Where(x => x.PublishErrorType ==
                                                             Core.Program.ProgramCheck.Models.PublishErrorType.ProgramNotExist ||
                                                             x.PublishErrorType ==
                                                             Core.Program.ProgramCheck.Models.PublishErrorType.PageEmpty ||
                                                             x.PublishErrorType ==
                                                             Core.Program.ProgramCheck.Models.PublishErrorType.WidgetEmpty ||
                                                             x.PublishErrorType ==
                                                             Core.Program.ProgramCheck.Models.PublishErrorType.MediaNotExist);
                    foreach (var errorInfo in errors)
                    {
                        // Relations match by playlist uuid. When the page error names this
                        // schedule, the relation's ScheduleUuid must also equal it. ToList takes a
                        // snapshot of the matches.
                        var sps = ScheduleModel.RelationList
                            .Where(x => x.PlaylistUuid == errorInfo.PageErrorData.PlayListUuid &&
                                        (string.IsNullOrEmpty(pageError.ScheduleUuid) ||
                                         x.ScheduleUuid == this.ScheduleModel.Uuid)).ToList();
                        foreach (var sp in sps)
                        {
                            sp.IsCheckError = true;
                            string tipKey = string.Empty;
                            if (errorInfo.PublishErrorType ==
                                Core.Program.ProgramCheck.Models.PublishErrorType.ProgramNotExist)
                            {
                                // Only a missing program marks the relation as deleted; the other
                                // types just flag it and set a tip.
                                sp.IsDeleted = true;
                                tipKey = "PublishCheck_ScheduleCheck_HoverTip_ProgramNotExist";
                            }
                            else if (errorInfo.PublishErrorType ==
                                     Core.Program.ProgramCheck.Models.PublishErrorType.PageEmpty)
                            {
                                tipKey = "PublishCheck_ScheduleCheck_HoverTip_PageEmpty";
                            }
                            else if (errorInfo.PublishErrorType ==
                                     Core.Program.ProgramCheck.Models.PublishErrorType.WidgetEmpty)
                            {
                                tipKey = "PublishCheck_ScheduleCheck_HoverTip_WidgetEmpty";
                            }
                            else if (errorInfo.PublishErrorType ==
                                     Core.Program.ProgramCheck.Models.PublishErrorType.MediaNotExist)
                            {
                                tipKey = "PublishCheck_ScheduleCheck_HoverTip_MediaNotExist";
                            }

                            // First tip wins. Example: a PageEmpty error followed by a
                            // ProgramNotExist error for the same playlist leaves IsDeleted true
                            // but keeps the PageEmpty tip.
                            if (sp.CheckErrorTip == null)
                            {
                                sp.CheckErrorTip = tipKey;
                            }
                        }
                    }
                }
            }
        }

        private bool _isShowScheduleRelationNone;

        /// <summary>
        /// True when there is no schedule or no selected relation; the selection setter and
        /// LoadParams keep it in step.
        /// </summary>
        public bool IsShowScheduleRelationNone
        {
            get { return _isShowScheduleRelationNone; }
            set { SetProperty(ref _isShowScheduleRelationNone, value); }
        }


        /// <summary>
        /// Cached from the last device item picked in the tree; null until then and after
        /// ReleaseResources.
        /// </summary>
        private brireria.Core.Device.Model.Device.DeviceModel _deviceModel;

        protected brireria.Core.Device.Model.Device.DeviceModel DeviceModel
        {
            get { return _deviceModel; }
        }

        private ScheduleData _scheduleModel;
        private readonly Action<Schedule2Playlist> _selectedSchedule2PlaylistChangeAction;

        public ScheduleData ScheduleModel
        {
            get { return _scheduleModel; }
            // Each non-null schedule gets two callbacks. Both lambdas read the fields when they
            // run, not when they are assigned, so they always see the current schedule and device.
            set
            {
                SetProperty(ref _scheduleModel, value);
                if (_scheduleModel != null)
                {
                    // On relation changes the check is rerun against the cached device, and the
                    // first relation is selected if nothing is. Without a device it only logs a
                    // warning and does neither.
                    _scheduleModel.RelationChangeAction = schedule =>
                    {
                        if (DeviceModel == null)
                        {
                            Base.Log.NLogHelper.LogWarn(Base.Log.LogModuleType.WPF,
                                "[ScheduleEditProperty] RelationChangeAction skipped: device not ready, schedule=" +
                                _scheduleModel?.Uuid);
                            return;
                        }

                        Core.Program.ProgramCheck.ProgramCheckManager.GetInstance()
                            .ProgramCheck(_scheduleModel, DeviceModel);

                        if (SelectedSchedule2Playlist == null)
                        {
                            SelectedSchedule2Playlist = ScheduleModel?.RelationList.FirstOrDefault();
                        }
                    };
                    // Used for a relation added after loading: its callbacks are wired, then it
                    // becomes the selection.
                    _scheduleModel.BindSchedule2PlaylistActions = relation =>
                    {
                        BindSchedule2PlaylistActions(relation);
                        SelectedSchedule2Playlist = relation;
                    };
                }
            }
        }

        /// <summary>
        /// A null schedule just shows the placeholder. Otherwise the first relation is selected
        /// before callbacks are wired; an empty RelationList gives a null selection and the
        /// placeholder. ForEach runs over a ToList snapshot.
        /// </summary>
        public void LoadParams(ScheduleData data)
        {
            ScheduleModel = data;
            if (ScheduleModel != null)
            {
                SelectedSchedule2Playlist = ScheduleModel.RelationList.FirstOrDefault();
                ScheduleModel.RelationList.ToList().ForEach(r =>
                {
                    BindSchedule2PlaylistActions(r);
                    if (r.PlayListModel != null && !string.IsNullOrWhiteSpace(r.PlayListModel.Name))
                    {
                        r.ConstraintName = r.PlayListModel.Name;
                    }
                });
            }
            else
            {
                IsShowScheduleRelationNone = true;
            }
        }

        private void BindSchedule2PlaylistActions(Schedule2Playlist sp)
        {
            // Selecting here already builds a RepeatMode in the setter; this builds a second one
            // from the same relation and replaces RepeatModeInfo with it. Its callback writes
            // edits to whatever relation is selected when it fires, not necessarily this one.
            sp.AreaChangeAction = a =>
            {
                SelectedSchedule2Playlist = a;
                var vm = new RepeatMode();
                RepeatModeExpand.Init(vm, a);
                RepeatModeInfo = vm;
                vm.CallbackAction = repeatMode =>
                {
                    if (SelectedSchedule2Playlist != null)
                        RepeatModeExpand.ConvertTo(repeatMode, SelectedSchedule2Playlist);
                };
            };
            // Only a change to IsSelected true moves the selection; a deselect is ignored, so this
            // path never clears the selection.
            sp.SelectChangedAction = (e =>
            {
                if (e.IsSelected)
                {
                    SelectedSchedule2Playlist = e;
                }
            });

            // The playlist's name is shown as the relation's name only when it is non-blank;
            // otherwise ConstraintName is left unchanged.
            if (sp.PlayListModel != null &&
                !string.IsNullOrWhiteSpace(sp.PlayListModel.Name))
            {
                sp.ConstraintName = sp.PlayListModel.Name;
            }
        }

        private Schedule2Playlist _selectedSchedule2Playlist;

        public Schedule2Playlist SelectedSchedule2Playlist
        {
            get { return _selectedSchedule2Playlist; }
            // The return value of SetProperty is not checked, so every set runs the full sequence,
            // even with the same value: notify the expander, rebuild the repeat editor or show the
            // placeholder, call the host callback, and sync the IsSelected flags.
            set
            {
                SetProperty(ref _selectedSchedule2Playlist, value);
                RaisePropertyChanged("PropertyExpanderVisibility");
                if (value != null)
                {
                    IsShowScheduleRelationNone = false;
                    var vm = new RepeatMode();
                    RepeatModeExpand.Init(vm, value);
                    // The editor is built from the new value, but its callback writes back to the
                    // selection current when an edit happens.
                    vm.CallbackAction = (repeatMode =>
                    {
                        if (SelectedSchedule2Playlist != null) //寻找选中的，然后将vm的值赋值给他
                            RepeatModeExpand.ConvertTo(repeatMode, SelectedSchedule2Playlist);
                    });
                    RepeatModeInfo = vm;
                }
                else
                {
                    IsShowScheduleRelationNone = true;
                }

                _selectedSchedule2PlaylistChangeAction.Invoke(_selectedSchedule2Playlist);
                SetSelectedSchedule2Playlist(_selectedSchedule2Playlist);
            }
        }

        /// <summary>
        /// Clears IsSelected on every relation in the list and then sets it on sp; a null sp,
        /// schedule or list leaves all flags as they are.
        /// </summary>
        private void SetSelectedSchedule2Playlist(Schedule2Playlist sp)
        {
            if (sp == null)
            {
                return;
            }

            if (ScheduleModel == null)
            {
                return;
            }

            if (ScheduleModel.RelationList == null)
            {
                return;
            }

            foreach (var relation in ScheduleModel.RelationList)
            {
                relation.SetSelected(false);
            }

            sp.SetSelected(true);
        }

        /// <summary>
        /// Computed from the selection; the selection setter raises its change notice by name,
        /// since no setter of its own exists.
        /// </summary>
        public Visibility PropertyExpanderVisibility
        {
            get
            {
                if (SelectedSchedule2Playlist != null)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts true so that ReleaseResources before the first load, with nothing subscribed,
        /// returns immediately.
        /// </summary>
        private bool _resourcesReleased = true;
        /// <summary>
        /// Starts non-null so the go-to-today commands work before any relation is selected.
        /// </summary>
        private RepeatMode _repeatModeInfo = new RepeatMode();
        public RepeatMode RepeatModeInfo
        {
            get { return _repeatModeInfo; }
            set { SetProperty(ref _repeatModeInfo, value); }
        }
        private bool _isPriorityPlayChecked;

        public bool IsPriorityPlayChecked
        {
            get { return _isPriorityPlayChecked; }
            set { SetProperty(ref _isPriorityPlayChecked, value); }
        }

        /// <summary>
        /// Items that are not device items are ignored and the previous device stays cached. A
        /// device item replaces the cache and, if it carries a device, the current schedule is
        /// checked against it.
        /// </summary>
        protected override void OnTreeItemSelectChanged(TreeItemModel model)
        {
            if (!(model is TreeDeviceItemModel m))
            {
                return;
            }
            _deviceModel = m.DeviceModel;
            if (DeviceModel != null)
            {
                Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().ProgramCheck(_scheduleModel, DeviceModel);
            }
        }

        /// <summary>
        /// The parameter must be a Schedule2Playlist. The host is given its playlist uuid and
        /// ReplaceProgramResult to call with the chosen playlist.
        /// </summary>
        public ICommand ReplaceProgramBtnCommand
        {
            get
            {
                return new DelegateCommand<object>(OnReplaceProgramBtnCommand);
            }
        }

        /// <summary>
        /// Created on first access and then reused.
        /// </summary>
        public ICommand DeleteProgramCommand
        {
            get
            {
                if (_deleteProgramCommand == null)
                {
                    _deleteProgramCommand = new DelegateCommand<object>(OnDeleteProgramCommand);
                }
                return _deleteProgramCommand;
            }
        }

        private readonly Action<string, Action<PlayListData>> _replaceProgramAction;
        private ICommand _deleteProgramCommand;

        private void OnReplaceProgramBtnCommand(object parameter)
        {
            if (parameter is Schedule2Playlist sp)
            {
                _replaceProgramAction.Invoke(sp.PlaylistUuid, ReplaceProgramResult);
            }
        }

        /// <summary>
        /// Applies to the current selection, not necessarily the relation whose button was pressed.
        /// Ignored when the result is null, nothing is selected, or the result's Uuid equals the
        /// selected relation's Uuid. Otherwise the relation is repointed and renamed, and
        /// ScheduleEditAreaViewModel is updated.
        /// </summary>
        public void ReplaceProgramResult(PlayListData playListData)
        {
            if (playListData != null &&
                SelectedSchedule2Playlist != null &&
                playListData.Uuid != this.SelectedSchedule2Playlist.Uuid)
            {
                SelectedSchedule2Playlist.PlaylistUuid = playListData.Uuid;
                SelectedSchedule2Playlist.ConstraintName = playListData.Name;
                ScheduleEditAreaViewModel.UpdateData(SelectedSchedule2Playlist);
            }
        }

        /// <summary>
        /// The relation is removed from the UI list only after the service reports the database
        /// delete succeeded. DeleteAction then lets its owner react, and the first remaining
        /// relation is selected, or null, which shows the placeholder. On failure it only logs and
        /// leaves the list untouched.
        /// </summary>
        private void OnDeleteProgramCommand(object parameter)
        {
            if (parameter is Schedule2Playlist sp)
            {
                if (ScheduleModel == null)
                {
                    return;
                }

                if (ScheduleModel.RelationList == null)
                {
                    return;
                }

                if (Bll.Schedule.Schedule2PlayListService.Instance.DeleteScheduleRelation(sp.Uuid))
                {
                    ScheduleModel?.RelationList.Remove(sp);
                    sp.DeleteAction?.Invoke(sp);
                    this.SelectedSchedule2Playlist = ScheduleModel?.RelationList.FirstOrDefault();
                }
                else
                {
                    Base.Log.NLogHelper.LogError(Base.Log.LogModuleType.WPF, "DeleteProgram Failed Uuid=" + sp.Uuid);
                }
            }
        }

        /// <summary>
        /// Both commands are cached on first access and can always execute.
        /// </summary>
        private ICommand _goToTodayCommand;
        private ICommand _endTimeGoToTodayCommand;

        public ICommand GoToTodayCommand
        {
            get
            {
                return _goToTodayCommand ?? (_goToTodayCommand = new DelegateCommand<object>(GoToToday, arg => true));
            }
        }

        public ICommand EndTimeGoToTodayCommand
        {
            get
            {
                return _endTimeGoToTodayCommand ??
                       (_endTimeGoToTodayCommand = new DelegateCommand<object>(EndGoToToday, arg => true));
            }
        }
        /// <summary>
        /// Sets the current date and time, not midnight, on whichever RepeatMode is current.
        /// </summary>
        private void GoToToday(object obj)
        {
            if (RepeatModeInfo != null)
                RepeatModeInfo.StartDate = DateTime.Now;
        }
        private void EndGoToToday(object obj)
        {
            if (RepeatModeInfo != null)
                RepeatModeInfo.EndDate = DateTime.Now;
        }



        /// <summary>
        /// ProgramCheckManager calls this for a single error. The playlist is loaded first. If it
        /// is missing, only ProgramNotExist is handled, by dropping the relations; other types are
        /// discarded. Types without a case below, such as ProgramNotExist on an existing playlist,
        /// do nothing.
        /// </summary>
        public void OnScheduleCheckDeleteAction(Core.Program.ProgramCheck.Models.ErrorContent errorContent)
        {
            var scheduleUuid = errorContent.PageErrorData.ScheduleUuid;
            var playListUuid = errorContent.PageErrorData.PlayListUuid;
            var sceneUuid = errorContent.PageErrorData.SceneUuid;

            var playListData = global::BLL.Program.PlayListService.Instance.GetPlayListDataByUuid(playListUuid);
            if (playListData == null)
            {
                if (errorContent.PublishErrorType ==
                    Core.Program.ProgramCheck.Models.PublishErrorType.ProgramNotExist)
                {
                    ScheduleCheck_DeleteProgramRelation(scheduleUuid, playListUuid);
                }

                return;
            }

            switch (errorContent.PublishErrorType)
            {
                case Core.Program.ProgramCheck.Models.PublishErrorType.MediaNotExist:
                    ScheduleCheck_DeleteMedia(playListData, sceneUuid, errorContent);
                    break;
                case Core.Program.ProgramCheck.Models.PublishErrorType.PageEmpty:
                    ScheduleCheck_DeletePage(playListData, sceneUuid, errorContent);
                    break;
                case Core.Program.ProgramCheck.Models.PublishErrorType.TransformError:
                case Core.Program.ProgramCheck.Models.PublishErrorType.ExtraInfoNull:
                case Core.Program.ProgramCheck.Models.PublishErrorType.WidgetEmpty:
                    ScheduleCheck_DeleteWidgetContainer(playListData, sceneUuid, errorContent);
                    break;
            }
        }

        /// <summary>
        /// Deletes in storage by schedule and playlist, then removes every local relation with that
        /// playlist uuid, iterating a ToList snapshot so Remove is safe. DeleteAction runs before
        /// Remove here, the reverse of OnDeleteProgramCommand.
        /// </summary>
        private void ScheduleCheck_DeleteProgramRelation(string scheduleUuid, string playListUuid)
        {
            Bll.Schedule.Schedule2PlayListService.Instance.DeleteScheduleRelationByPlayListUuid(scheduleUuid,
                playListUuid);
            if (ScheduleModel != null)
            {
                foreach (var sp in ScheduleModel.RelationList.Where(x => x.PlaylistUuid == playListUuid).ToList())
                {
                    sp.DeleteAction?.Invoke(sp);
                    ScheduleModel.RelationList.Remove(sp);
                }
            }

            // A new selection is picked when nothing is selected or the selected link was removed.
            if (SelectedSchedule2Playlist == null || SelectedSchedule2Playlist.PlaylistUuid == playListUuid)
            {
                SelectedSchedule2Playlist = ScheduleModel?.RelationList.FirstOrDefault();
            }

            // Reruns the check so the flags and tips reflect the removal.
            ScheduleRealTimeCheck();
        }

        /// <summary>
        /// Each error item removes one widget. The playlist is saved once after all of them; a
        /// failed save is only logged and the in-memory edits stay.
        /// </summary>
        private void ScheduleCheck_DeleteMedia(PlayListData playListData, Guid sceneUuid, Core.Program.ProgramCheck.Models.ErrorContent errorContent)
        {
            if (errorContent.PublishErrorType != Core.Program.ProgramCheck.Models.PublishErrorType.MediaNotExist)
            {
                return;
            }

            foreach (var singleError in errorContent.ErrorDataLists)
            {
                var widgetContainerUuid = singleError.WidgetContainerUuid;
                var widgetUuid = singleError.WidgetUuid;
                DeleteAllPlaylistWidgetById(playListData,
                    sceneUuid.ToString(),
                    widgetContainerUuid.ToString(),
                    widgetUuid.ToString());
            }

            if (!global::BLL.Program.PlayListService.Instance.UpdatePlayList(playListData))
            {
                Base.Log.NLogHelper.LogInfo(Base.Log.LogModuleType.Program, "实时更新排期节目数据失败");
            }

            ScheduleRealTimeCheck();
        }

        /// <summary>
        /// Any empty id skips the work. Scene and container are found by comparing Guid strings; a
        /// missing scene, page or container changes nothing.
        /// </summary>
        private void DeleteAllPlaylistWidgetById(PlayListData playListData, string sceneUuid, string widgetContainerUuid, string widgetUuid)
        {
            if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid) ||
                string.IsNullOrEmpty(widgetUuid))
            {
                
                return;
            }

            var sceneData = playListData?.SceneItems.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
            if (sceneData?.Page == null)
            {
                return;
            }

            var widgetContainerData = sceneData.Page.WidgetContainers.FirstOrDefault(x => x.Uuid.ToString() == widgetContainerUuid);
            if (widgetContainerData == null)
            {
                return;
            }

            
            DeleteWidgetById(widgetUuid, widgetContainerData, sceneData);
        }

        /// <summary>
        /// Example: a container holding only widget W. Removing W leaves zero widgets, so the
        /// container itself is removed from the scene's page, provided sceneData was passed.
        /// </summary>
        private void DeleteWidgetById(string uuid, WidgetContainerData widgetContainer, SceneData sceneData = null)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return;
            }
            if (widgetContainer == null)
            {
                return;
            }
            var widgetData = widgetContainer.Contents.Widgets.FirstOrDefault(r => r.Uuid.ToString() == uuid);
            if (widgetData != null)
            {
                widgetContainer.Contents?.Widgets?.Remove(widgetData);
            }

            if (widgetContainer.Contents?.Widgets == null || widgetContainer.Contents.Widgets.Count == 0)
            {
                if (sceneData != null)
                {
                    DeleteWidgetContainerById(widgetContainer.Uuid.ToString(), sceneData);
                }
            }
        }

        /// <summary>
        /// A playlist with one or no scenes keeps its page: a warning is shown and nothing is saved
        /// or rechecked. Otherwise the scene is matched by Guid equality and removed, and the
        /// playlist is saved even if no scene matched.
        /// </summary>
        private void ScheduleCheck_DeletePage(PlayListData playListData, Guid sceneUuid, Core.Program.ProgramCheck.Models.ErrorContent errorContent)
        {
            if (errorContent.PublishErrorType != Core.Program.ProgramCheck.Models.PublishErrorType.PageEmpty)
            {
                return;
            }
            if (playListData.SceneItems.Count <= 1)
            {
                ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource("PublishCheck_Tips_PageOnlyOne_CannotDelete"), ResultType.Warning, 3);
                return;
            }
            var sceneData = playListData.SceneItems.FirstOrDefault(x => x.Uuid == sceneUuid);
            if (sceneData != null)
            {
                playListData.SceneItems.Remove(sceneData);
            }
            if (!global::BLL.Program.PlayListService.Instance.UpdatePlayList(playListData))
            {
                Base.Log.NLogHelper.LogInfo(Base.Log.LogModuleType.Program, "实时更新排期节目数据失败");
            }

            ScheduleRealTimeCheck();
        }

        /// <summary>
        /// Accepts the same three types the dispatcher routes here. Each error item names a
        /// container to remove; a repeated uuid is harmless because the second lookup finds
        /// nothing.
        /// </summary>
        private void ScheduleCheck_DeleteWidgetContainer(PlayListData playListData, Guid sceneUuid, Core.Program.ProgramCheck.Models.ErrorContent errorContent)
        {
            if (errorContent.PublishErrorType != Core.Program.ProgramCheck.Models.PublishErrorType.WidgetEmpty &&
                errorContent.PublishErrorType != Core.Program.ProgramCheck.Models.PublishErrorType.TransformError &&
                errorContent.PublishErrorType != Core.Program.ProgramCheck.Models.PublishErrorType.ExtraInfoNull)
            {
                return;
            }

            var widgetContainerUuids = errorContent.ErrorDataLists.Select(x => x.WidgetContainerUuid).ToList();
            foreach (var widgetContainerUuid in widgetContainerUuids)
            {
                DeleteAllWidgetContainerById(playListData, sceneUuid.ToString(), widgetContainerUuid.ToString());
            }

            if (!global::BLL.Program.PlayListService.Instance.UpdatePlayList(playListData))
            {
                Base.Log.NLogHelper.LogInfo(Base.Log.LogModuleType.Program, "实时更新排期节目数据失败");
            }

            ScheduleRealTimeCheck();
        }

        /// <summary>
        /// Page is checked here because DeleteWidgetContainerById dereferences sceneData.Page
        /// without a check.
        /// </summary>
        private void DeleteAllWidgetContainerById(PlayListData playListData, string sceneUuid, string widgetContainerUuid)
        {
            if (string.IsNullOrEmpty(sceneUuid) || string.IsNullOrEmpty(widgetContainerUuid))
            {
                return;
            }
            
            var sceneData = playListData?.SceneItems.FirstOrDefault(x => x.Uuid.ToString() == sceneUuid);
            if (sceneData?.Page == null)
            {
                return;
            }

            DeleteWidgetContainerById(widgetContainerUuid, sceneData);
        }

        /// <summary>
        /// Removes only the first container whose uuid string matches. Callers make sure
        /// sceneData.Page is non-null.
        /// </summary>
        private void DeleteWidgetContainerById(string uuid, SceneData sceneData)
        {
            if (string.IsNullOrEmpty(uuid))
            {
                return;
            }
            if (sceneData == null)
            {
                return;
            }

            var widgetContainer = sceneData.Page.WidgetContainers.FirstOrDefault(x => x.Uuid.ToString() == uuid);
            if (widgetContainer == null)
            {
                return;
            }

            sceneData.Page.WidgetContainers.Remove(widgetContainer);
        }

        /// <summary>
        /// Uses the base's SelectedTreeItemModel rather than the cached _deviceModel; with no tree
        /// selection, no check runs.
        /// </summary>
        private void ScheduleRealTimeCheck()
        {
            var selectedDevice = SelectedTreeItemModel;
            if (selectedDevice != null)
            {
                Core.Program.ProgramCheck.ProgramCheckManager.GetInstance().ProgramCheck(ScheduleModel, selectedDevice.DeviceModel);
            }
        }
    }
}
