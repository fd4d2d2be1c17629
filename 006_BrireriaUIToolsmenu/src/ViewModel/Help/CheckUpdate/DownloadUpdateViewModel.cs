using System.Diagnostics;
using System.Windows.Input;
using Brireria.Base.Log;
using Brireria.Base.Uitls.Models;
using CommunityToolkit.Mvvm.Input;

namespace Brireria.UI.Toolsmenu.ViewModel.Help.CheckUpdate
{
    /// <summary>
    /// 下载新版本安装包（打开窗口即开始），下载完成后可安装：启动安装包并退出本程序。
    /// 下载失败可重试。
    /// </summary>
    public class DownloadUpdateViewModel : ViewModelBase
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly string _url;
        private readonly Action _close;
        private int _progress;
        private bool _isDownloading;
        private bool _isDownloadFailed;
        private bool _isDownloadCompleted;

        public DownloadUpdateViewModel(string url, string versionName, long fileSize, Action close)
        {
            _url = url;
            VersionName = versionName;
            FileSize = fileSize;
            _close = close;
            var fileName = Path.GetFileName(new Uri(url).LocalPath);
            LocalPath = Path.Combine(Path.GetTempPath(), string.IsNullOrEmpty(fileName) ? $"Setup_{versionName}.exe" : fileName);
            Loaded = new RelayCommand(DownloadFile);
        }

        public ICommand Loaded { get; }

        public string VersionName { get; }

        /// <summary>安装包大小（字节），服务器未给出长度时用来算进度</summary>
        public long FileSize { get; }

        public string LocalPath { get; }

        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }

        public bool IsDownloading
        {
            get => _isDownloading;
            set => SetProperty(ref _isDownloading, value);
        }

        public bool IsDownloadFailed
        {
            get => _isDownloadFailed;
            set => SetProperty(ref _isDownloadFailed, value);
        }

        public bool IsDownloadCompleted
        {
            get => _isDownloadCompleted;
            set => SetProperty(ref _isDownloadCompleted, value);
        }

        /// <summary>
        /// 开始（或重新）下载；正在下载时不做任何事
        /// </summary>
        public async void DownloadFile()
        {
            await DownloadFileAsync();
        }

        public async Task<bool> DownloadFileAsync()
        {
            if (IsDownloading)
            {
                return false;
            }

            IsDownloading = true;
            IsDownloadFailed = false;
            IsDownloadCompleted = false;
            Progress = 0;
            try
            {
                using var response = await HttpClient.GetAsync(_url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength ?? FileSize;
                await using (var source = await response.Content.ReadAsStreamAsync())
                await using (var target = File.Create(LocalPath))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        if (total > 0)
                        {
                            Progress = (int)Math.Min(100, received * 100 / total);
                        }
                    }
                }

                Progress = 100;
                IsDownloadCompleted = true;
                return true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AppUpgrade, $"下载安装包失败 {_url}", ex);
                IsDownloadFailed = true;
                return false;
            }
            finally
            {
                IsDownloading = false;
            }
        }

        /// <summary>
        /// 启动下载好的安装包并退出本程序；未下载完成或启动失败时只回调
        /// </summary>
        public void InstallAppAndReboot(Action callback)
        {
            try
            {
                if (IsDownloadCompleted && File.Exists(LocalPath))
                {
                    Process.Start(new ProcessStartInfo(LocalPath) { UseShellExecute = true });
                    _close?.Invoke();
                    System.Windows.Application.Current?.Shutdown();
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.AppUpgrade, "启动安装包失败 " + LocalPath, ex);
            }
            finally
            {
                callback?.Invoke();
            }
        }
    }
}
