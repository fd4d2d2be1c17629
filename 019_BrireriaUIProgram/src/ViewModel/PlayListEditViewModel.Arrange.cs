/*
 * Handles arranging widget containers on the playlist edit canvas, plus manual preview and partial
 * update. It aligns the selected container to the canvas centre or edge, moves it up, down, to the
 * top or to the bottom of the stacking order, and clears every container from the current scene.
 * It also starts a preview of the current page and publishes a partial-update copy of a JT
 * playlist. The methods share the selected scene (SelectedSceneListItem), the selected container
 * (ContainerSelected) and playListModel. Every layout or z-order change is written to both the
 * container data and its live preview from PreviewManager. The change is then saved with
 * SaveData(true, false).
 */
using GongSolutions.Wpf.DragDrop.Utilities;
using Microsoft.Practices.Composite.Presentation.Commands;
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.TrackingPoint;
using Brireria.Base.TrackingPoint.Models.Enums;
using Brireria.Base.Utils;
using Brireria.Base.Utils.Helper;
using Brireria.Core.Device;
using Brireria.Core.Program;
using Brireria.Core.Program.Model;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Publish;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Brireria.UI.Common.ViewModel;
using Brireria.UI.Device.ViewModel;
using Brireria.UI.Program.AiBeautify.Editor;
using Brireria.UI.Program.Interfaces;
using Brireria.UI.Program.qt;
using Brireria.UI.Program.View;
using Brireria.UI.Program.View.PartialUpdate;
using Brireria.UI.Program.ViewModel.PartialUpdate;
using Brireria.UI.Program.ViewModel.RightProperty.Text;
using Brireria.UI.Program.ViewModel.RightProperty.Video;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Directory = System.IO.Directory;
using Path = System.IO.Path;
using System.Threading;
using Brireria.Bll.Impl.AiBeautify;
using Log = Brireria.Base.Log;

namespace Brireria.UI.Program.ViewModel
{
    public partial class PlayListEditViewModel : UiDeviceSelectedViewModel, IPlayListCanvasHost, IAiOverlayHost, IAiBeautifyPageDurationSource
    {
        /// <summary>
        /// Forwards a changed container height to the property panel's view model. Only text and
        /// colour-text panels react. A text panel is matched first and ends the call, so the
        /// colour-text check runs only when the panel is not a TextPropertyBaseViewModel.
        /// </summary>
        private void OnContainerLayoutHeightPropertyChanged(int height)
        {
            if (CurrentControl?.DataContext is TextPropertyBaseViewModel textViewModel)
            {
                textViewModel.OnContainerLayoutHeightPropertyChanged(height);
                return;
            }
            if (CurrentControl?.DataContext is ColorTextPropertyControlViewModel colorTextViewModel)
            {
                colorTextViewModel.OnContainerLayoutHeightPropertyChanged(height);
            }
        }

        private void HandleVerticalCenter()
        {
            // Layout sizes are stored as strings, so a height that does not parse as an integer
            // cancels the alignment instead of throwing.
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.height, out int containerHeight))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleVerticalCenter ContainerSelected or playListModel is null or Layout.height is invalid");
                return;
            }
            // The container height is halved with integer division and the canvas height in
            // floating point, then the result is truncated. Example: canvas 1080 and container 301
            // give 540.0 - 150 = 390.
            int y = (int)(playListModel.Height / 2d - containerHeight / 2);
            // -1 tells SetSelectWidgetContainerLayout to keep x, width and height as they are, so
            // only y changes.
            SetSelectWidgetContainerLayout(-1, y, -1, -1);
        }

        private void HandleVerticalBottom()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.height, out int containerHeight))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleVerticalBottom ContainerSelected or playListModel is null or Layout.height is invalid");
                return;
            }
            // Aligns the bottom edge with the canvas bottom. A container taller than the canvas
            // gets a negative y.
            int y = (int)(playListModel.Height - containerHeight);
            SetSelectWidgetContainerLayout(-1, y, -1, -1);
        }

        private void HandleHorizontalCenter()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.width, out int containerWidth))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleHorizontalCenter ContainerSelected or playListModel is null or Layout.width is invalid");
                return;
            }
            // Same arithmetic as vertical centring, on the width. Example: canvas 1920 and
            // container 500 give 960.0 - 250 = 710.
            int x = (int)(playListModel.Width / 2d - containerWidth / 2);
            SetSelectWidgetContainerLayout(x, -1, -1, -1);
        }

        private void HandleHorizontalRight()
        {
            if (ContainerSelected == null || playListModel == null || !int.TryParse(ContainerSelected.Layout.width, out int containerWidth))
            {
                NLogHelper.LogWarn(LogModuleType.Program, "ProgramEdit HandleHorizontalRight ContainerSelected or playListModel is null or Layout.width is invalid");
                return;
            }
            // Aligns the right edge with the canvas right. Only x is passed; the other fields stay
            // at -1 and are left unchanged.
            int x = (int)(playListModel.Width - containerWidth);
            SetSelectWidgetContainerLayout(x, -1, -1, -1);
        }

        /// <summary>
        /// Asks for confirmation before removing every container of the selected scene. Nothing is
        /// removed unless the dialog's confirm callback runs.
        /// </summary>
        private void ClearWidgetContainers()
        {
            if (SelectedSceneListItem == null)
            {
                return;
            }
            var dialog = new DialogWindow(true);
            if (dialog.DataContext is DialogBoxViewModel dialogViewModel)
            {
                dialogViewModel.SetDialogType(DialogType.Warning, "");
                dialogViewModel.Content = ResourceDictionaryManager.GetResource("PlayList_Edit_ClearTip", null);
                dialogViewModel.ConfirmCallback = () =>
                {
                    // Previews are disposed before the collection is cleared, because afterwards
                    // their Uuids can no longer be reached through the page.
                    foreach (WidgetContainerData container in SelectedSceneListItem.Page.WidgetContainers)
                    {
                        PreviewManager.Instance.DisposeWidgetContainerPreview(container.Uuid.ToString());
                    }
                    SelectedSceneListItem.Page.WidgetContainers.Clear();
                    // Selection is reset so that no panel or handle keeps pointing at a container
                    // that was removed.
                    SelectedWidgetItem = null;
                    ContainerSelected = null;
                    SaveData(true, false);
                    ProgramRealTimeCheck();
                    HideTextEdit();
                };
                dialog.ShowDialog();
            }
            // Runs once the dialog call has returned, whether or not the user confirmed. It also
            // runs when the dialog's DataContext is not a DialogBoxViewModel and no dialog was
            // shown.
            RaisePropertyChanged("ClearIsEnabled");
        }

        /// <summary>
        /// Raises the selected container by one step. It swaps z-order with the container whose
        /// ZOrder is the smallest value above its own.
        /// </summary>
        internal void UpSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null)
            {
                return;
            }
            var zOrderList = new List<int>();
            GetZOrderList(zOrderList, SelectedSceneListItem);
            // If the selected container already holds the highest ZOrder, there is nothing above
            // it to swap with.
            if (zOrderList.Max() == ContainerSelected.ZOrder)
            {
                return;
            }
            // Example: ZOrders {1, 3, 7} with the selected container at 3 pick 7. After the swap
            // the selected container holds 7 and the other holds 3.
            int upZOrder = zOrderList.Where(x => x > ContainerSelected.ZOrder).Min();
            // When several containers share the target ZOrder, the first one in collection order
            // is taken.
            var target = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(i => i.ZOrder == upZOrder);
            if (target != null)
            {
                // The collection is passed here, so the two containers also trade places in the
                // list as well as trading ZOrder values.
                ExchangeZOrder(target, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
                SaveData(true, false);
            }
        }

        /// <summary>
        /// Mirror of UpSelectWidgetContainer. It swaps with the container whose ZOrder is the
        /// largest value below the selected one.
        /// </summary>
        internal void DownSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null)
            {
                return;
            }
            var zOrderList = new List<int>();
            GetZOrderList(zOrderList, SelectedSceneListItem);
            if (zOrderList.Min() == ContainerSelected.ZOrder)
            {
                return;
            }
            // Example: ZOrders {1, 3, 7} with the selected container at 7 pick 3.
            int downZOrder = zOrderList.Where(x => x < ContainerSelected.ZOrder).Max();
            var target = SelectedSceneListItem.Page.WidgetContainers.FirstOrDefault(i => i.ZOrder == downZOrder);
            if (target != null)
            {
                ExchangeZOrder(target, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
                SaveData(true, false);
            }
        }

        /// <summary>
        /// Brings the selected container to the top by swapping it, step by step, with every
        /// container above it.
        /// </summary>
        internal void TopSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null)
            {
                return;
            }
            var zOrderList = new List<int>();
            GetZOrderList(zOrderList, SelectedSceneListItem);
            if (zOrderList.Max() == ContainerSelected.ZOrder)
            {
                return;
            }
            var higherZOrders = new List<int>();
            // The higher values are visited in ascending order, so the selected container climbs
            // one level per swap.
            foreach (int zOrder in zOrderList.Where(x => x > ContainerSelected.ZOrder).OrderBy(x => x))
            {
                higherZOrders.Add(zOrder);
            }
            // Example: the selected container at 2 with higher values {4, 6, 9}. It ends at 9, and
            // the containers that held 4, 6 and 9 end at 2, 4 and 6. Their relative order is kept.
            ExchangeZOrderList(higherZOrders, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
            SaveData(true, false);
        }

        /// <summary>
        /// Sends the selected container to the bottom by stepping it down through every lower
        /// ZOrder.
        /// </summary>
        internal void BottomSelectWidgetContainer()
        {
            if (SelectedSceneListItem == null || ContainerSelected == null)
            {
                return;
            }
            var zOrderList = new List<int>();
            GetZOrderList(zOrderList, SelectedSceneListItem);
            if (zOrderList.Min() == ContainerSelected.ZOrder)
            {
                return;
            }
            var lowerZOrders = new List<int>();
            // Descending order makes each swap move the selected container down by exactly one
            // level.
            foreach (int zOrder in zOrderList.Where(x => x < ContainerSelected.ZOrder).OrderByDescending(x => x))
            {
                lowerZOrders.Add(zOrder);
            }
            ExchangeZOrderList(lowerZOrders, ContainerSelected, SelectedSceneListItem.Page.WidgetContainers);
            SaveData(true, false);
        }

        /// <summary>
        /// Performs a chain of ZOrder swaps between newWC and each listed value in turn. Each
        /// container is looked up by its current ZOrder, so the list must be ordered outward from
        /// newWC's own value.
        /// </summary>
        private static void ExchangeZOrderList(List<int> zOrderListTemp, WidgetContainerData newWC, ObservableCollection<WidgetContainerData> widgetContainerDatas)
        {
            foreach (int zOrder in zOrderListTemp)
            {
                var container = widgetContainerDatas.FirstOrDefault(i => i.ZOrder == zOrder);
                if (container != null)
                {
                    // Passing null skips the per-swap list moves. The collection is reordered once
                    // at the end instead.
                    ExchangeZOrder(container, newWC, null);
                }
            }
            // Reorders the collection by ZOrder so that list order matches the new stacking.
            widgetContainerDatas.Sort(x => x.ZOrder);
        }

        /// <summary>
        /// Swaps two containers' ZOrder values and pushes the new values to their previews when
        /// they exist. The list positions are swapped too only when a collection is given.
        /// </summary>
        private static void ExchangeZOrder(WidgetContainerData oldWC, WidgetContainerData newWC, ObservableCollection<WidgetContainerData> containers = null)
        {
            int oldZOrder = oldWC.ZOrder;
            int newZOrder = newWC.ZOrder;
            newWC.ZOrder = oldZOrder;
            oldWC.ZOrder = newZOrder;
            PreviewManager.Instance.GetContainerPreview(oldWC.Uuid.ToString())?.SetWidgetZ(oldWC.ZOrder);
            PreviewManager.Instance.GetContainerPreview(newWC.Uuid.ToString())?.SetWidgetZ(newWC.ZOrder);
            if (containers != null)
            {
                ExchangeContainerPosition(oldWC, newWC, containers);
            }
        }

        /// <summary>
        /// Swaps two items in an ObservableCollection using two Move calls. Moves change items in
        /// place instead of removing and inserting them.
        /// </summary>
        private static void ExchangeContainerPosition(WidgetContainerData container1, WidgetContainerData container2, ObservableCollection<WidgetContainerData> containers)
        {
            if (container1 == null || container2 == null || containers == null)
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"交换容器位置失败: 参数为空 - container1={container1 != null}, container2={container2 != null}, containers={containers != null}");
                return;
            }
            int index1 = containers.IndexOf(container1);
            int index2 = containers.IndexOf(container2);
            // Either container missing from the collection aborts the swap. The ZOrder values that
            // ExchangeZOrder already swapped are kept.
            if (index1 == -1 || index2 == -1)
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"交换容器位置失败: 容器不在集合中 - index1={index1}, index2={index2}, container1.Uuid={container1.Uuid}, container2.Uuid={container2.Uuid}");
                return;
            }
            if (index1 == index2)
            {
                NLogHelper.LogDebug(LogModuleType.Program, $"交换容器位置取消: 同一元素无需交换 - index={index1}, container.Uuid={container1.Uuid}");
                return;
            }
            // The count is recorded so that each Move can be skipped if the collection changed
            // size in between.
            int originalCount = containers.Count;
            NLogHelper.LogDebug(LogModuleType.Program, $"开始交换容器位置: index1={index1}, index2={index2}, count={originalCount}, container1.Uuid={container1.Uuid}, container2.Uuid={container2.Uuid}");
            try
            {
                if (index1 > index2)
                {
                    if (index1 >= containers.Count || index2 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, $"交换容器位置失败: 第一次 Move 前检查失败 - index1={index1}, index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    // Example with index1 = 5 and index2 = 2: container1 moves to 2, which pushes
                    // container2 to 3, that is index2 + 1.
                    containers.Move(index1, index2);
                    NLogHelper.LogDebug(LogModuleType.Program, $"第一次 Move 完成: ({index1} -> {index2})");
                    if (index1 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, $"交换容器位置失败: 第二次 Move 前检查失败 - index1={index1}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    // Moves container2 from index2 + 1 back to index1 (from 3 to 5 in the
                    // example), which completes the swap.
                    containers.Move(index2 + 1, index1);
                    NLogHelper.LogDebug(LogModuleType.Program, $"第二次 Move 完成: ({index2 + 1} -> {index1}), 交换成功");
                }
                else
                {
                    if (index2 >= containers.Count || index1 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, $"交换容器位置失败: 第一次 Move 前检查失败 - index1={index1}, index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    // Example with index1 = 1 and index2 = 4: container2 moves to 1, which pushes
                    // container1 to 2.
                    containers.Move(index2, index1);
                    NLogHelper.LogDebug(LogModuleType.Program, $"第一次 Move 完成: ({index2} -> {index1})");
                    if (index2 >= containers.Count || containers.Count != originalCount)
                    {
                        NLogHelper.LogInfo(LogModuleType.Program, $"交换容器位置失败: 第二次 Move 前检查失败 - index2={index2}, currentCount={containers.Count}, originalCount={originalCount}");
                        return;
                    }
                    // Moves container1 from index1 + 1 to index2 (from 2 to 4 in the example).
                    containers.Move(index1 + 1, index2);
                    NLogHelper.LogDebug(LogModuleType.Program, $"第二次 Move 完成: ({index1 + 1} -> {index2}), 交换成功");
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // An out-of-range index is logged, not rethrown. The collection may then be left
                // after only the first Move.
                NLogHelper.LogError(LogModuleType.Program, $"交换容器位置时索引越界: index1={index1}, index2={index2}, count={containers.Count}", ex);
            }
        }

        /// <summary>
        /// Appends the ZOrder of each non-null container in the scene's page to the list the caller
        /// passes in. Duplicate values are kept.
        /// </summary>
        private static void GetZOrderList(List<int> zOrderList, SceneData sceneData)
        {
            foreach (WidgetContainerData container in sceneData.Page.WidgetContainers)
            {
                if (container != null)
                {
                    zOrderList.Add(container.ZOrder);
                }
            }
        }

        /// <summary>
        /// Writes only the arguments that are not -1 into the selected container's layout strings
        /// and its preview. Because -1 means leave unchanged, -1 itself cannot be set as a value
        /// through this method.
        /// </summary>
        private void SetSelectWidgetContainerLayout(int x = -1, int y = -1, int width = -1, int height = -1)
        {
            if (ContainerSelected == null)
            {
                return;
            }
            ContainerPreview preview = PreviewManager.Instance.GetContainerPreview(ContainerSelected.Uuid.ToString());
            if (x != -1)
            {
                ContainerSelected.Layout.x = x.ToString();
                preview?.SetWidgetX(x);
            }
            if (y != -1)
            {
                ContainerSelected.Layout.y = y.ToString();
                preview?.SetWidgetY(y);
            }
            if (width != -1)
            {
                ContainerSelected.Layout.width = width.ToString();
                preview?.SetWidgetWidth(width);
            }
            if (height != -1)
            {
                ContainerSelected.Layout.height = height.ToString();
                preview?.SetWidgetHeight(height);
            }
            // Saves first, then reports the final layout. The report reads the stored strings, so
            // fields that were not changed still carry their current values.
            SaveData(true, false);
            // Convert.ToSingle accepts decimal strings using the current culture, and the cast
            // truncates them. For example "12.7" becomes 12.
            var layout = new WidgetLayout
            {
                X = (int)Convert.ToSingle(ContainerSelected.Layout.x),
                Y = (int)Convert.ToSingle(ContainerSelected.Layout.y),
                Width = (int)Convert.ToSingle(ContainerSelected.Layout.width),
                Height = (int)Convert.ToSingle(ContainerSelected.Layout.height)
            };
            // Reports the same layout as both pressed and released, so that listeners of drag
            // changes treat the alignment like a completed drag.
            OnDragInfoChanged(new DragInfoChangedResult { Id = ContainerSelected.Uuid.ToString(), Released = layout, Pressed = layout });
        }

        /// <summary>
        /// Created on first access. The command cannot run while a preview is still starting.
        /// </summary>
        public ICommand ProgramPreviewCommand =>
            _programPreviewCommand ?? (_programPreviewCommand = new DelegateCommand<object>(OnProgramProgramPreviewCommand, _ => !IsPreviewLoading));

        public bool IsPreviewLoading
        {
            get => _isPreviewLoading;
            set
            {
                // When the flag changes, the bound enabled state and the command's CanExecute are
                // refreshed together, so the preview button greys out while loading.
                if (SetProperty(ref _isPreviewLoading, value, true))
                {
                    RaisePropertyChanged("PreviewingIsEnabled");
                    _programPreviewCommand?.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Starts or activates a preview of the current page. It is async void, so every exception
        /// is caught here and only logged.
        /// </summary>
        private async void OnProgramProgramPreviewCommand(object obj)
        {
            if (playListModel == null || SelectedSceneListItem == null)
            {
                return;
            }
            // Stops a second start while one is running, even when it is triggered outside the
            // command's CanExecute.
            if (IsPreviewLoading)
            {
                return;
            }
            TrackProgramManagement(ProgramManagementOperationType.Preview, playListModel.Name, true, "");
            IsPreviewLoading = true;
            // The playlist, device and page index are captured before the first await. A selection
            // change during the await then cannot alter what is previewed.
            PlayListData model = playListModel;
            DeviceModel device = DeviceModel;
            int pageIndex = _selectSceneIndex;
            try
            {
                // If the HTML editor content cannot be persisted, the preview still goes ahead
                // with the data as it is.
                if (!await EnsureHtmlEditorPersistedForExportAsync(CancellationToken.None).ConfigureAwait(true))
                {
                    NLogHelper.LogWarn(LogModuleType.Preview, $"手动预览前置落图失败，按原稿预览 program={model.Name} pageIndex={pageIndex}");
                }
                // Rasterizing and starting the preview run on a worker thread.
                // ConfigureAwait(true) returns to the captured context, so the finally block
                // resets IsPreviewLoading there.
                await Task.Run(() =>
                {
                    Preview.TryStartOrActivatePreview(PreviewEnsureRasterized(model), device, pageIndex);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Preview, $"手动预览启动失败 program={model?.Name} pageIndex={pageIndex} deviceSn={device?.Sn}", ex);
            }
            finally
            {
                IsPreviewLoading = false;
            }
        }

        /// <summary>
        /// Returns a rasterized copy of the playlist for preview. If any step throws, or
        /// deserialization yields null, the unchanged model is returned.
        /// </summary>
        private PlayListData PreviewEnsureRasterized(PlayListData model)
        {
            try
            {
                var rasterizer = new AiBeautifyRasterizer(null);
                // Round-trips the model through JSON because the rasterizer works on a JSON
                // string. The preview then gets a separately built object.
                string json = JsonConvert.SerializeObject(model);
                return JsonConvert.DeserializeObject<PlayListData>(rasterizer.RasterizePlayListJson(json, CancellationToken.None)) ?? model;
            }
            catch (Exception ex)
            {
                NLogHelper.LogWarn(LogModuleType.Preview, "手动预览 Rasterize 失败回退原稿预览 program=" + model.Name + " err=" + ex.Message);
                return model;
            }
        }

        /// <summary>
        /// Derived only from IsPreviewLoading. The empty setter lets a binding write to it without
        /// effect.
        /// </summary>
        public bool PreviewingIsEnabled
        {
            get => !IsPreviewLoading;
            set { }
        }

        public bool IsJT
        {
            get => _isJT;
            set => SetProperty(ref _isJT, value, true);
        }

        public ICommand PartialUpdateCommand =>
            _partialUpdateCommand ?? (_partialUpdateCommand = new DelegateCommand<object>(OnPartialUpdateCommand));

        /// <summary>
        /// Sends the user to log in when the device is not logged in or is offline. Otherwise it
        /// lets them choose a partial update and publishes it.
        /// </summary>
        private void OnPartialUpdateCommand(object obj)
        {
            if (_deviceModel.Status == DeviceStatus.NotLogin || DeviceModel.Status == DeviceStatus.Offline)
            {
                LoginAction?.Invoke();
                return;
            }
            var view = new PartialUpdateView();
            if (view.DataContext is PartialUpdateViewModel partialUpdateViewModel)
            {
                // Publishing happens only if the dialog returns true and the current playlist is a
                // JtPlayListData. Any other playlist type closes the dialog without publishing.
                if (view.ShowDialog() == true && PlayListModel is JtPlayListData jtPlayList)
                {
                    // A copy is published, so the partial-update flags never land on the playlist
                    // being edited.
                    JtPlayListData copy = iJsonConvert.CopyObject(jtPlayList);
                    copy.IsPartialUpdate = true;
                    // The value from GetCheckedCount is stored as the partial-update ID of the
                    // copy.
                    copy.PartialUpdateID = partialUpdateViewModel.GetCheckedCount();
                    OnPublishCommand(copy);
                }
            }
        }

        /// <summary>
        /// 是否显示分辨率较小提示
        /// </summary>
        public bool IsShowResolutionTip
        {
            get => _isShowResolutionTip;
            set
            {
                // Logs only real changes, so repeated writes of the same value do not fill the
                // log.
                if (_isShowResolutionTip != value)
                {
                    Log.NLogHelper.LogDebug(LogModuleType.Program,
                        $"分辨率闪烁: IsShowResolutionTip 状态变化，从 {_isShowResolutionTip} 变为 {value}");
                }
                SetProperty(ref _isShowResolutionTip, value);
            }
        }
    }
}
