namespace Brireria.Bll.Device
{
    /// <summary>
    /// 设备文件管理（FTP）：一次只做一个操作，TryBegin 返回 true 后须以 End 结束
    /// </summary>
    public interface IDeviceFileService
    {
        bool IsBusy { get; }

        string? BoundSn { get; }

        string Endpoint { get; }

        bool HasSelectionChanged { get; }

        void SelectDevice(string sn);

        bool NeedsRebind(string sn, string ip, int port);

        bool IsCurrent(string sn, string ip, int port);

        bool TryBegin(string sn, string ip, int port, string password);

        void End();

        void CancelUpload();

        void CancelDownload();

        Task<(int Code, List<DeviceFileEntry> Entries)> ListDirectoryAsync(string path);

        Task<bool> UploadAsync(string localPath, string remotePath, Action<int, int, string?>? progress);

        Task<bool> DownloadAsync(string localPath, List<DeviceFileEntry> files, int rootLength, Action<int, int, string?>? progress);

        Task<bool> DeleteAsync(List<DeviceFileEntry> files);

        Task<List<DeviceFileEntry>> GetDownloadFilesAsync(List<DeviceFileEntry> entries, string localPath, int rootLength);
    }
}
