/*
 * Drives an update-check dialog. CheckUpdate puts the dialog into a loading state with placeholder
 * texts and asks the shared CheckUpdateService. ShowUpdateResult turns the callback's data, or
 * null on failure, into the version line, the button caption and the description. The stored
 * result and the loading visibility are the state that ConfirmButtonClick reads to decide whether
 * the button closes the dialog, retries the check, or closes and opens the download window.
 * Version lines go through FormatCurrentVersion, which copes with localized templates that are
 * missing or malformed.
 */
using System;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using Brireria.Base.Utils.Helper;
using Brireria.UI.Common.View;
using Brireria.Base.Utils.Models;
using brireria.Core.Device.Model.Protocol;
using Brireria.Bll.Model.CheckUpdate;

using System.Windows;
using System.Windows.Input;
using Brireria.Bll.Software.CheckUpdate;
using WindowState = System.Windows.WindowState;
using Brireria.UI.Toolsmenu.View.Help.CheckUpdate;
using CommunityToolkit.Mvvm.Input;
using Config;

namespace Brireria.UI.Toolsmenu.ViewModel.Help.CheckUpdate
{
    public class CheckUpdateViewModel : ViewModelBase
    {
        /// <summary>
        /// Null both before any check has answered and after a failed check; ConfirmButtonClick
        /// treats null as "retry the check".
        /// </summary>
        private CheckUpdateResult? _checkUpdateResult;
        private string _currentVersion;
        private string _updateDescription;
        private string _confirmButtonText;
        /// <summary>
        /// Visible doubles as the "check in progress" flag that ConfirmButtonClick tests.
        /// </summary>
        private Visibility _loadingVisibility;
        
        public CheckUpdateViewModel()
        {
            
        }
        
        public string CurrentVersion 
        {
            get => _currentVersion;
            set => SetProperty(ref _currentVersion, value);
        }
        
        public string UpdateDescription
        {
            get => _updateDescription;
            set => SetProperty(ref _updateDescription, value);
        }
        
        public string ConfirmButtonText
        {
            get => _confirmButtonText;
            set => SetProperty(ref _confirmButtonText, value);
        }
        
        public Visibility LoadingVisibility 
        {
            get => _loadingVisibility;
            set => SetProperty(ref _loadingVisibility, value);
        }

        public ICommand Loaded { get; set; }
        public void CheckUpdate()
        {
            LoadingVisibility = Visibility.Visible;
            // While checking, the version line shows the checking text instead of a version, and
            // the button carries the same "IKnown" caption used for the up-to-date case.
            CurrentVersion = ResourceDictionaryManager.GetResource("Update_Checking");
            ConfirmButtonText = ResourceDictionaryManager.GetResource("IKnown");
            UpdateDescription = ""; 
            // The callback only routes to ShowUpdateResult. A failed result, or a successful one
            // without data, is logged and passed on as null so the dialog switches to the
            // error/retry state.
            CheckUpdateService.Instance.CheckUpdate((result) =>
            {
                if (result.IsSuccess && result.Data != null)
                {
                    ShowUpdateResult(result.Data);
                }
                else
                {
                    NLogHelper.LogInfo($"CheckUpdateService.Instance.CheckUpdate fail {result.Code},{result.Data}");
                    ShowUpdateResult(null);
                }
            });
        }

        public void ShowUpdateResult(CheckUpdateResult? result)
        {
            _checkUpdateResult = result;
            LoadingVisibility = Visibility.Collapsed;
            // Cleared on every result so a description from an earlier result does not stay
            // visible when this result offers no update.
            UpdateDescription = ""; 
            if (_checkUpdateResult == null)
            {
                CurrentVersion = ResourceDictionaryManager.GetResource("CheckUpdateError");
                ConfirmButtonText = ResourceDictionaryManager.GetResource("TaskCenter_Retry");
            }
            else if (_checkUpdateResult.HasNewVersion(CommonAppConfig.VersionCode))
            {
                CurrentVersion = FormatCurrentVersion("Update_CurrVersion", CommonAppConfig.VersionName);
                ConfirmButtonText = ResourceDictionaryManager.GetResource("Update_Now");
                UpdateDescription = _checkUpdateResult.UpgradeDescription?.GetDescriptionString() ?? "";
            }
            else
            {
                CurrentVersion = FormatCurrentVersion("Update_CurrVersionIsNew", CommonAppConfig.VersionName);
                ConfirmButtonText = ResourceDictionaryManager.GetResource("IKnown");
            }
        }

        /// <summary>
        /// Example: version " 2.1 " is trimmed to "2.1", and a blank version becomes "-". Template
        /// "Current: {0}" gives "Current: 2.1". Template "Current:" has no placeholder, so it gives
        /// "Current: 2.1" by appending. An empty template returns just "2.1". Template "{0} {1}"
        /// contains {0}, but string.Format throws for the missing index, so it also falls through
        /// to appending.
        /// </summary>
        private static string FormatCurrentVersion(string resourceKey, string versionName)
        {
            var versionText = string.IsNullOrWhiteSpace(versionName) ? "-" : versionName.Trim();
            var template = ResourceDictionaryManager.GetResource(resourceKey);
            if (string.IsNullOrWhiteSpace(template))
            {
                return versionText;
            }

            if (template.Contains("{0}", StringComparison.Ordinal))
            {
                try
                {
                    return string.Format(template, versionText);
                }
                catch (FormatException e)
                {
                    NLogHelper.LogInfo("CheckUpdate " + resourceKey + " format failed, fallback to append version. " + e.Message);
                }
            }
            else
            {
                NLogHelper.LogInfo("CheckUpdate " + resourceKey + " missing {0} placeholder, fallback to append version.");
            }

            return template.TrimEnd() + " " + versionText;
        }

        /// <summary>
        /// While the check is still running, the button just closes the dialog. After a failed
        /// check it restarts the check and keeps the dialog open. When a newer version exists, the
        /// dialog is closed before the download window is opened. Otherwise it only closes.
        /// </summary>
        public void ConfirmButtonClick(Action closeAction)
        {
            if (LoadingVisibility == Visibility.Visible)
            {
                closeAction.Invoke();
            }
            else
            {
                if (_checkUpdateResult == null)
                {
                    CheckUpdate();
                    return; 
                }
                if (_checkUpdateResult.HasNewVersion(CommonAppConfig.VersionCode))
                {
                    closeAction.Invoke();    
                    UpdateVersion();
                }
                else
                {
                    closeAction.Invoke();   
                }
            }
        }

        /// <summary>
        /// A download starts only when a download address is present and Size parses as a long byte
        /// count; otherwise the call logs and does nothing. ShowDialog blocks until the download
        /// window closes.
        /// </summary>
        private void UpdateVersion()
        {
            if (_checkUpdateResult == null || String.IsNullOrEmpty(_checkUpdateResult.DownloadAddress) || !long.TryParse(_checkUpdateResult.Size, out long size))
            {
                NLogHelper.LogInfo($"UpdateVersion Check error {_checkUpdateResult}  , {_checkUpdateResult?.DownloadAddress} , {_checkUpdateResult?.Size}");
                return;
            }
            new DownloadUpdateWindow(_checkUpdateResult.DownloadAddress, _checkUpdateResult.ProductVersion, size).ShowDialog();
        }
    }
}
