/*
 * Loads and holds the video input sources of the device in TreeDeviceModel. GetInputSourceMode
 * gives the device to the VideoSourceService singleton, requests every source, and posts the reply
 * to the UI thread. There the list is rebuilt from scratch and the flags are derived from it. A
 * reply for a device that is no longer current is dropped without changing any state or calling
 * SourceChanged. On failure the list stays empty, the flags keep their old values, and
 * ErrorUCViewMode ends in the error state.
 */
using System.Collections.ObjectModel;
using Brireria.Base.Log;
using Brireria.Base.Threading;
using Brireria.Base.Uitls.Models;
using Brireria.Bll.Device.Control;
using Brireria.Bll.Model.Device;

namespace Brireria.UI.MonitorControl.Models
{
    /// <summary>
    /// 一台设备的视频输入源：GetInputSourceMode 读取全部源与当前源，读完（成功或失败）后在界面线程
    /// 结束 ErrorUCViewMode 并调用 SourceChanged。只有一个源时按单屏处理（HaveSourceConfig 为 true）。
    /// </summary>
    public class InputSourceBase : ViewModelBase
    {
        private InputSourceModel _selectSourceModel;
        /// <summary>
        /// Starts true, so the single-source layout shows until a read succeeds.
        /// </summary>
        private bool _haveSourceConfig = true;
        private bool _controlEnable;
        private bool _showSourceLinkState;

        public TreeDeviceItemModel TreeDeviceModel { get; set; }

        public Action SourceChanged { get; set; }

        public ErrorUCViewMode ErrorUCViewMode { get; } = new ErrorUCViewMode();

        public ObservableCollection<InputSourceModel> InputSourceModels { get; } = new ObservableCollection<InputSourceModel>();

        /// <summary>
        /// 当前源
        /// </summary>
        public InputSourceModel SelectSourceModel
        {
            get => _selectSourceModel;
            set => SetProperty(ref _selectSourceModel, value);
        }

        /// <summary>
        /// 单屏（没有多个信源可切换）
        /// </summary>
        public bool HaveSourceConfig
        {
            get => _haveSourceConfig;
            set => SetProperty(ref _haveSourceConfig, value);
        }

        /// <summary>
        /// 已读到信源配置，可以切换
        /// </summary>
        public bool ControlEnable
        {
            get => _controlEnable;
            set => SetProperty(ref _controlEnable, value);
        }

        /// <summary>
        /// 是否显示外部源的连接状态（有外部源时）
        /// </summary>
        public bool ShowSourceLinkState
        {
            get => _showSourceLinkState;
            set => SetProperty(ref _showSourceLinkState, value);
        }

        public void GetInputSourceMode()
        {
            // Captured so the callback can tell whether TreeDeviceModel changed while the request
            // was in flight.
            var treeDeviceModel = TreeDeviceModel;
            // The shared service is pointed at this device before the request is sent.
            VideoSourceService.Instance.SetDeviceModel(treeDeviceModel);
            VideoSourceService.Instance.GetALLVideoSourceInfo(result =>
            {
                UiDispatcherProvider.Post(() =>
                {
                    // 已切换到其他设备时丢弃
                    if (!ReferenceEquals(treeDeviceModel, TreeDeviceModel))
                    {
                        return;
                    }

                    // Cleared before the success check, so a failed read also leaves no sources
                    // and no selection.
                    InputSourceModels.Clear();
                    SelectSourceModel = null;
                    // Success needs a non-null result that is flagged successful and carries data.
                    // A null source list is then treated as empty.
                    bool isSuccess = result != null && result.IsSuccess && result.Data != null;
                    if (isSuccess)
                    {
                        foreach (var source in result.Data.VideoSourceList ?? new List<brireria.Core.Device.Control.VideoSource.Model.VideoSourceInfo>())
                        {
                            InputSourceModels.Add(new InputSourceModel
                            {
                                SourceNum = source.SourceNum,
                                SourceName = source.Name,
                                IsInside = source.IsInternalSource,
                                IsChecked = source.SourceNum == result.Data.CurrentSource,
                            });
                        }

                        // Null when no source number matches CurrentSource.
                        SelectSourceModel = InputSourceModels.FirstOrDefault(x => x.IsChecked);
                        // Example: one source gives true (single screen) and three give false;
                        // zero sources also give true.
                        HaveSourceConfig = InputSourceModels.Count <= 1;
                        ControlEnable = true;
                        // True when at least one source is external.
                        ShowSourceLinkState = InputSourceModels.Any(x => !x.IsInside);
                    }
                    else
                    {
                        NLogHelper.LogWarn($"GetInputSourceMode failed sn={treeDeviceModel?.SN} code={result?.Code}");
                    }

                    // Runs on both paths, before SourceChanged, so listeners see the final load
                    // state.
                    ErrorUCViewMode.SetComplete(isSuccess);
                    SourceChanged?.Invoke();
                });
            });
        }
    }
}
