/*
 * Lets the user view, apply and clear a selected device's TbPublicSdk configuration. Selecting a
 * tree device resets Model and, if the device is supported, reads its current configuration
 * through a service created by TbPublicSdkServiceFactory. Status and logout events only update the
 * current device and IsTbSupported. Apply validates the UI model through the adapter, calls
 * StartAsync, shows a localized result and closes on success. Clear calls StopAsync and resets
 * Model. Model.IsBusy marks an apply or clear in progress.
 */
using System;
using System.Threading.Tasks;
using Brireria.Bll.Model.Device;
using Brireria.Bll.TbPublicSdk;
using brireria.Core.Device.Model.Device;
using Brireria.Core.Device.Model.TbPublicSdk;
using Brireria.UI.Common.ViewModel;
using System.Collections.Generic;
using System.Windows.Input;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.Enum;
using Brireria.UI.Common.View;
using Microsoft.Practices.Composite.Presentation.Commands;

namespace Brireria.UI.Toolsmenu.ViewModel
{
    /// <summary>
    /// Name is localized display text; Value is the fixed key "Ip" or "Domain".
    /// </summary>
    public sealed record TbPublicSdkHostModeOption(string Name, string Value);

    public sealed class TbPublicSDKViewModel : UiDeviceSelectedViewModel
    {
        private DeviceModel? _currentDevice;
        private readonly TbPublicSdkUiAdapter _adapter = new();
        private TbPublicSdkUiModel _model = new();

        public TbPublicSDKViewModel() : base(false)
        {
            HostModes = new List<TbPublicSdkHostModeOption>
            {
                new(ResourceDictionaryManager.GetResource("Text_Device_SearchIP"), "Ip"),
                new(ResourceDictionaryManager.GetResource("TbPublicSdk_DomainOption"), "Domain")
            };
            ApplyCommand = new DelegateCommand<object?>(OnApply);
            ClearCommand = new DelegateCommand<object?>(OnClear);
        }

        public ICommand ApplyCommand { get; }
        public ICommand ClearCommand { get; }
        public Action? CloseAction { get; set; }
        public IReadOnlyList<TbPublicSdkHostModeOption> HostModes { get; }
        public TbPublicSdkUiModel Model { get => _model; private set => SetProperty(ref _model, value); }
        /// <summary>
        /// Computed from _currentDevice, so every assignment to that field raises this notification
        /// by hand.
        /// </summary>
        public bool IsTbSupported => TbPublicSdkSupport.IsTbPublicSdkSupported(_currentDevice);

        protected override void OnTreeItemSelectChanged(TreeItemModel? model)
        {
            _currentDevice = (model as TreeDeviceItemModel)?.DeviceModel;
            RaisePropertyChanged(nameof(IsTbSupported));
            // Model is reset before reading so the previous device's values are not shown.
            // ReadAsync runs without being awaited, so the handler returns before the read
            // finishes.
            Model = new TbPublicSdkUiModel();
            if (IsTbSupported)
            {
                ReadAsync();
            }
        }

        /// <summary>
        /// A status change does not reload Model.
        /// </summary>
        protected override void OnTreeDeviceItemStatusChanged(DeviceModel? device)
        {
            _currentDevice = device;
            RaisePropertyChanged(nameof(IsTbSupported));
        }

        protected override void OnTreeDeviceItemLogout(TreeDeviceItemModel model, DeviceStatus oldDeviceStatus)
        {
            _currentDevice = null;
            RaisePropertyChanged(nameof(IsTbSupported));
        }

        private async void OnApply(object? parameter)
        {
            // An apply started while another apply or clear is busy is ignored.
            if (Model.IsBusy)
            {
                return;
            }
            // Pre-set because the condition can short-circuit before TryCreateBusinessConfig
            // assigns it. In that case it stays None, and the method returns without a message.
            var validationError = TbPublicSdkValidationError.None;
            if (_currentDevice is null || !IsTbSupported || !_adapter.TryCreateBusinessConfig(Model, out var config, out validationError))
            {
                // Only these three validation errors have messages. Any other failure returns
                // silently.
                if (validationError == TbPublicSdkValidationError.IpInvalid)
                {
                    Show("TbPublicSdk_IpInvalid", ResultType.Failure);
                }
                else if (validationError == TbPublicSdkValidationError.DomainInvalid)
                {
                    Show("TbPublicSdk_DomainInvalid", ResultType.Failure);
                }
                else if (validationError == TbPublicSdkValidationError.PortRange)
                {
                    Show("TbPublicSdk_PortRangeInvalid", ResultType.Failure);
                }
                return;
            }
            Model.IsBusy = true;
            try
            {
                // IsBusy is reset in the finally block. The dialog closes only on success.
                var result = await CreateService().StartAsync(_currentDevice, config);
                Show(result.IsSuccess ? "TbPublicSdk_ApplySuccess" : "TbPublicSdk_ApplyFailed", result.IsSuccess ? ResultType.Success : ResultType.Failure);
                if (result.IsSuccess)
                {
                    CloseAction?.Invoke();
                }
            }
            finally
            {
                Model.IsBusy = false;
            }
        }

        private async void OnClear(object? parameter)
        {
            if (_currentDevice is null || !IsTbSupported)
            {
                return;
            }
            // On success Model becomes an empty model so the form blanks. Both outcomes reuse the
            // ApplySuccess/ApplyFailed messages.
            Model.IsBusy = true;
            var result = await CreateService().StopAsync(_currentDevice);
            Model.IsBusy = false;
            if (result.IsSuccess)
            {
                Model = new TbPublicSdkUiModel();
            }
            Show(result.IsSuccess ? "TbPublicSdk_ApplySuccess" : "TbPublicSdk_ApplyFailed", result.IsSuccess ? ResultType.Success : ResultType.Failure);
        }

        private async Task ReadAsync()
        {
            if (_currentDevice is null || !IsTbSupported)
            {
                return;
            }
            // The device is captured so that a result arriving after the selection has changed is
            // discarded and does not overwrite the newer device's form.
            var device = _currentDevice;
            var result = await CreateService().GetAsync(device);
            if (result.IsSuccess && ReferenceEquals(device, _currentDevice))
            {
                Model = _adapter.ToUiModel(result.Data);
            }
        }

        /// <summary>
        /// A new service is created for the current device on every call.
        /// </summary>
        private ITbPublicSdkService CreateService()
        {
            return TbPublicSdkServiceFactory.Create(_currentDevice);
        }

        private static void Show(string resourceKey, ResultType type)
        {
            ResultBox.Instance.ShowResult(ResourceDictionaryManager.GetResource(resourceKey), type);
        }
    }
}
