using System.Runtime.InteropServices;
using System.Text;
using Brireria.Base.Log;
using Brireria.Base.Network.Ftp;

namespace Brireria.Base.Network
{
    public class FtpManager
    {
        /// <summary>
        /// Shared easy handle used by the methods that take server-relative paths; it stays zero
        /// until InitCurl succeeds. Options set on it persist from one perform to the next, which
        /// is why the uploads switch Upload back off in their finally blocks.
        /// </summary>
        private IntPtr _curl = IntPtr.Zero;
        private readonly string _ip;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;

        /// <summary>
        /// Each transfer assigns these just before its perform so CurlProgressCallback can forward
        /// byte counts. They start null, which is why they are invoked null-conditionally.
        /// </summary>
        private Action<long, long> _sentProgressCallback = null!;
        private Action<long, long> _receivedProgressCallback = null!;
        /// <summary>
        /// Holds the completion callback of the latest async upload; the blocking UploadFileForCurl
        /// also reports an open failure through it.
        /// </summary>
        private Action<int, object> _curlCallback = null!;
        /// <summary>
        /// Last download total reported to the progress hook; DownloadFileForCurl compares the
        /// written file length against it.
        /// </summary>
        private long _downloadAllSize = 0;
        /// <summary>
        /// Delegates handed to native code are kept in readonly fields so the garbage collector
        /// cannot reclaim them while libcurl holds their function pointers across transfers.
        /// </summary>
        private readonly CurlDll._CurlProgressCallback _CurlProgressCallback;
        private readonly CurlDll._CurlDataCallback _CurlWriteDataCallback;
        private readonly CurlDll._CurlDataCallback _CurlReadDataCallback;

        /// <summary>
        /// Created lazily on the first directory listing and kept for the same reason;
        /// _directoryListBuffer collects the listing text across the write callbacks of one
        /// perform.
        /// </summary>
        private CurlDll._CurlDataCallback _CurlDirectoryListCallback = null!;
        private string _directoryListBuffer = string.Empty;

        /// <summary>
        /// Installed as the transfer-info function. It pushes download and upload counts to
        /// whichever callbacks are set and records the download total. Returning 0 lets the
        /// transfer continue; libcurl aborts on a nonzero value.
        /// </summary>
        private int CurlProgressCallback(IntPtr extraData,
            long dlTotal, long dlNow,
            long ulTotal, long ulNow)
        {
            _receivedProgressCallback?.Invoke(dlNow, dlTotal);
            _downloadAllSize = dlTotal;
            _sentProgressCallback?.Invoke(ulNow, ulTotal);

            return 0;
        }

        /// <summary>
        /// Cancel flags are cleared at the start of each transfer, so a cancel requested earlier
        /// does not abort the next one.
        /// </summary>
        private bool _cancelDownload;
        /// <summary>
        /// Write hook for DownloadFileForCurl; userdata is the FILE handle passed as WriteData.
        /// Returning fewer bytes than offered (0 when cancelled) makes libcurl stop with a write
        /// error. Otherwise it reports sz * nmemb, e.g. 1 * 16384 = 16384, as fully consumed.
        /// </summary>
        private long CurlWriteDataCallback(IntPtr ptr, int sz, int nmemb, IntPtr userdata)
        {
            if (_cancelDownload)
            {
                return 0;
            }
            FileUtil.fwrite(ptr, sz, nmemb, userdata);
            return sz * nmemb;
        }

        public void CancelDownload()
        {
            _cancelDownload = true;
        }

        private bool _cancelUpload;
        /// <summary>
        /// Read hook for the uploads on _curl. fread fills libcurl's buffer from the FILE in
        /// ReadData and returns the count it read. Returning 0 tells libcurl there is no more data,
        /// so a cancel ends the upload at the bytes already sent.
        /// </summary>
        private long CurlReadDataCallback(IntPtr ptr, int sz, int nmemb, IntPtr userdata)
        {
            if (_cancelUpload)
            {
                return 0;
            }
            return FileUtil.fread(ptr, sz, nmemb, userdata);
        }

        public void CancelUpload()
        {
            _cancelUpload = true;
        }

        /// <summary>
        /// Only stores the connection data and binds the callbacks; no native resource exists until
        /// InitCurl.
        /// </summary>
        public FtpManager(string ip, int port, string username, string password)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            _CurlProgressCallback = CurlProgressCallback;
            _CurlWriteDataCallback = CurlWriteDataCallback;
            _CurlReadDataCallback = CurlReadDataCallback;
        }

        /// <summary>
        /// Creates the shared easy handle. On failure it logs and returns false, leaving _curl
        /// zero. ConnectCurl must follow before any transfer.
        /// </summary>
        public bool InitCurl()
        {
            // 初始化curl
            _curl = CurlDll.curl_easy_init();
            if (_curl == IntPtr.Zero)
            {
                NLogHelper.LogInfo(LogModuleType.Http, $"curl创建失败");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the session-wide options to _curl: credentials, base URL, timeouts and FTP
        /// behavior. Later methods override only the URL and per-transfer options, so these values
        /// hold for every transfer until the handle is rebuilt. ResetCurlConnection calls this with
        /// the defaults of 20 s and 6000 s.
        /// </summary>
        public bool ConnectCurl(long connectTimeout = 20, long transferTimeout = 6000)
        {
            //设置用户名密码
            string login = $"ftp://{_ip}:{_port}";
            string userpass = $"{_username}:{_password}";
            NLogHelper.LogInfo(LogModuleType.Http, $"ConnectCurl ip={_ip}, port={_port}, username={_username}");

            // libcurl copies string options, so the temporary null-terminated byte arrays need not
            // outlive the call.
            CurlDll.curl_easy_setopt(_curl, CurlOption.UserPwd, GetNullTerminatedBytes(userpass));
            //设置地址和端口
            CurlDll.curl_easy_setopt(_curl, CurlOption.Url, GetNullTerminatedBytes(login));

            //手动输出日志
            CurlDll.curl_easy_setopt(_curl, CurlOption.Verbose, 1L);

            //CURLOPT_CONNECTTIMEOUT - 连接超时时间（秒）
            CurlDll.curl_easy_setopt(_curl, CurlOption.ConnectTimeout, connectTimeout);

            // CURLOPT_LOW_SPEED_TIME - 低速持续时间（秒）
            CurlDll.curl_easy_setopt(_curl, CurlOption.LowSpeedTime, 10L);
            // CURLOPT_LOW_SPEED_LIMIT - 速度低于此值（bytes/sec）后触发超时检查。
            CurlDll.curl_easy_setopt(_curl, CurlOption.LowSpeedLimit, 5L);
            //CURLOPT_TIMEOUT - 整体传输超时时间（秒）
            CurlDll.curl_easy_setopt(_curl, CurlOption.Timeout, transferTimeout);

            // NoProgress set to 0 turns progress reporting on; without it, the transfer-info
            // callback each transfer installs would never be called.
            CurlDll.curl_easy_setopt(_curl, CurlOption.NoProgress, IntPtr.Zero);// 启动进度显示

            // NoSignal keeps libcurl from using signals for timeouts, which matters because
            // transfers also run on thread-pool threads via Task.Run.
            CurlDll.curl_easy_setopt(_curl, CurlOption.NoSignal, 1L);

            // An upload to a path whose directories are missing makes libcurl create them;
            // DeleteDirectory switches this off for its own request.
            CurlDll.curl_easy_setopt(_curl, CurlOption.FtpCreateMissingDirs, 1L);

            // With append off, an upload replaces an existing remote file rather than extending
            // it.
            CurlDll.curl_easy_setopt(_curl, CurlOption.FtpAppend, 0L);

            return true;
        }

        /// <summary>
        /// Releases the shared handle if one was created; InitCurl must run again before further
        /// use, as ResetCurlConnection does.
        /// </summary>
        public void CloseCurl()
        {
            if (_curl != IntPtr.Zero)
            {
                CurlDll.curl_easy_cleanup(_curl);
            }
        }

        /// <summary>
        /// Downloads romatePath, relative to the server root, into localPath over the shared
        /// handle; opening in "wb" truncates any existing file. After perform, the written length
        /// is checked against the total libcurl reported. For example, a cancel after 600 of 1000
        /// bytes leaves a 600-byte file, which is deleted, and UnsupportedProtocol is returned. A
        /// local file that cannot be opened yields PartialFile without touching the network.
        /// </summary>
        public CurlCode DownloadFileForCurl(string localPath, string romatePath, Action<long, long> progressCallback)
        {
            _cancelDownload = false;

            // Backslashes become forward slashes before the C runtime fopen sees the path.
            IntPtr file = FileUtil.fopen(localPath.Replace("\\", "/"), "wb");
            if (file == IntPtr.Zero)
            {
                NLogHelper.LogInfo(LogModuleType.Http, $"DownloadFileForCurl open fail {localPath}");
                return CurlCode.PartialFile;
            }
            string login = GetFtpUrl(romatePath);
            try
            {
                _receivedProgressCallback = progressCallback;

                CurlDll.curl_easy_setopt(_curl, CurlOption.Url, GetNullTerminatedBytes(login));

                // WriteData and WriteFunction are set on every download because
                // GetFtpDirectoryList installs its own write hook on the same handle.
                CurlDll.curl_easy_setopt(_curl, CurlOption.WriteData, file);
                CurlDll.curl_easy_setopt(_curl, CurlOption.WriteFunction, _CurlWriteDataCallback);
                CurlDll.curl_easy_setopt(_curl, CurlOption.CURLOPT_XFERINFOFUNCTION, _CurlProgressCallback);

                var res = CurlDll.curl_easy_perform(_curl);
                if (res != CurlCode.Ok)
                {
                    NLogHelper.LogInfo(LogModuleType.Http, $"DownloadFileForCurl error {login} {res}");
                }
                // The file is closed before FileInfo reads its length so buffered data is flushed.
                // The handle is zeroed so the finally block does not close it a second time.
                FileUtil.fclose(file);
                file = IntPtr.Zero;

                FileInfo fileInfo = new FileInfo(localPath);
                if (fileInfo.Length != _downloadAllSize)
                {
                    res = CurlCode.UnsupportedProtocol;
                    fileInfo.Delete();
                }
                return res;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Http, "DownloadFileForCurl Exception", ex);
                return CurlCode.UnsupportedProtocol;
            }
            finally
            {
                if (file != IntPtr.Zero)
                {
                    FileUtil.fclose(file);
                }
            }
        }

        /// <summary>
        /// Blocking upload of localPath to romatePath over the shared handle; the local path goes
        /// to fopen unchanged. Returns libcurl's result, or UnsupportedProtocol when the file
        /// cannot be opened or an exception escapes.
        /// </summary>
        public CurlCode UploadFileForCurl(string localPath, string romatePath, Action<long, long> progressCallback)
        {
            _cancelUpload = false;
            NLogHelper.LogInfo(LogModuleType.Http, $"UploadFileForCurl " + localPath + " " + romatePath);

            IntPtr file = FileUtil.fopen(localPath, "rb");
            if (file == IntPtr.Zero)
            {
                NLogHelper.LogInfo(LogModuleType.Http, $"UploadFileForCurl open fail " + localPath);
                _curlCallback?.Invoke(1, "File open fail");
                return CurlCode.UnsupportedProtocol;
            }
            try
            {
                _sentProgressCallback = progressCallback;
                string login = GetFtpUrl(romatePath);

                CurlDll.curl_easy_setopt(_curl, CurlOption.Url, GetNullTerminatedBytes(login));
                CurlDll.curl_easy_setopt(_curl, CurlOption.Upload, 1L);
                CurlDll.curl_easy_setopt(_curl, CurlOption.ReadFunction, _CurlReadDataCallback);
                CurlDll.curl_easy_setopt(_curl, CurlOption.ReadData, file);
                CurlDll.curl_easy_setopt(_curl, CurlOption.CURLOPT_XFERINFOFUNCTION, _CurlProgressCallback);

                var res = CurlDll.curl_easy_perform(_curl);

                if (res != CurlCode.Ok)
                {
                    NLogHelper.LogInfo(LogModuleType.Http, $"UploadFileForCurl error {login} {res}");
                }
                return res;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Http, "UploadFileForCurl Exception", ex);
                return CurlCode.UnsupportedProtocol;
            }
            finally
            {
                // Clearing Upload here, even after a failure, returns the shared handle to
                // download mode for the next call.
                CurlDll.curl_easy_setopt(_curl, CurlOption.Upload, 0L);
                FileUtil.fclose(file);
            }
        }

        /// <summary>
        /// Non-blocking variant of UploadFileForCurl that returns at once and reports through
        /// curlCallback. On an open failure or an exception it passes 1 and a message; otherwise it
        /// passes the numeric CurlCode and its name, e.g. 0 and "Ok". Because it uses the shared
        /// handle and shared fields, no other call on this instance should start until that
        /// callback fires.
        /// </summary>
        public void UploadFileForCurlAsync(string localPath, string romatePath, Action<long, long> progressCallback, Action<int, object> curlCallback)
        {
            Task.Run(() =>
            {
                _cancelUpload = false;

                IntPtr file = FileUtil.fopen(localPath, "rb");
                if (file == IntPtr.Zero)
                {
                    NLogHelper.LogInfo(LogModuleType.Http, $"UploadFileForCurlAsync: fopen {localPath} failed.");
                    curlCallback?.Invoke(1, "File open fail");
                    return;
                }

                try
                {
                    _sentProgressCallback = progressCallback;
                    _curlCallback = curlCallback!;
                    string login = GetFtpUrl(romatePath);

                    CurlDll.curl_easy_setopt(_curl, CurlOption.Url, GetNullTerminatedBytes(login));
                    CurlDll.curl_easy_setopt(_curl, CurlOption.Upload, 1L);
                    CurlDll.curl_easy_setopt(_curl, CurlOption.ReadFunction, _CurlReadDataCallback);
                    CurlDll.curl_easy_setopt(_curl, CurlOption.ReadData, file);
                    CurlDll.curl_easy_setopt(_curl, CurlOption.CURLOPT_XFERINFOFUNCTION, _CurlProgressCallback);

                    var res = CurlDll.curl_easy_perform(_curl);
                    // The result is reported before logging, including on success.
                    _curlCallback?.Invoke((int)res, res.ToString());
                    if (res != CurlCode.Ok)
                    {
                        NLogHelper.LogInfo(LogModuleType.Http, $"UploadFileForCurlAsync error {login} {res}");
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError(LogModuleType.Http, "UploadFileForCurlAsync Exception", ex);
                    _curlCallback?.Invoke(1, "Upload fail");
                }
                finally
                {
                    CurlDll.curl_easy_setopt(_curl, CurlOption.Upload, 0L);
                    FileUtil.fclose(file);
                }
            });
        }

        /// <summary>
        /// Groups Ok together with a missing-file result and an access-denied reply as delete
        /// outcomes.
        /// </summary>
        public static readonly List<CurlCode> DeleteFileSuccessCodes =
            [CurlCode.Ok, CurlCode.FileNotExist, CurlCode.FtpAccessDenied];

        /// <summary>
        /// libcurl writes error text into a caller-supplied buffer that must hold at least this
        /// many bytes.
        /// </summary>
        private const int CURL_ERROR_SIZE = 256; // CURLOPT_ERRORBUFFER 默认大小

        /// <summary>
        /// 获取FTP服务器目录文件列表 过滤cfg
        /// </summary>
        /// <param name="ftpUrl"></param>
        /// <returns>文件列表</returns>
        public List<string> GetFtpFileList(string ftpUrl)
        {
            // Uses its own handle with the full directory URL in ftpUrl. In list-only mode the
            // server returns one name per line. The text is split on CR and LF with empty entries
            // dropped, and only names ending in .cfg are kept, so "a.cfg", CRLF, "b.txt", CRLF
            // yields just "a.cfg". Any failure returns an empty list.
            List<string> fileList = [];
            string responseData = string.Empty;
            IntPtr ptrCurl = CurlDll.curl_easy_init();
            if (ptrCurl == IntPtr.Zero)
            {
                NLogHelper.LogError("Failed to initialize _curl");
                return fileList;
            }

            try
            {
                // 设置FTP URL
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.Url, ftpUrl);

                // 设置用户名和密码
                if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
                {
                    string usernamePassword = _username + ":" + _password;
                    // Credentials are set only when both user name and password are non-empty;
                    // otherwise libcurl logs in anonymously.
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.UserPwd, usernamePassword);
                }

                // 设置只列出文件（不包含目录）
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.FtpListOnly, true);

                // 设置捕获响应数据的回调函数
                CurlDll._CurlGenericCallback writeCallback;
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.WriteFunction,
                    writeCallback = new CurlDll._CurlGenericCallback((buffer, size, nmemb, userdata) =>
                {
                    // Each chunk is copied out of native memory, decoded as UTF-8 and appended to
                    // responseData. Returning the full size tells libcurl the chunk was consumed.
                    int dataSize = size * nmemb;
                    byte[] data = new byte[dataSize];
                    Marshal.Copy(buffer, data, 0, dataSize);
                    string response = Encoding.UTF8.GetString(data);
                    responseData += response;
                    return dataSize;
                }));

                // 执行FTP命令
                CurlCode res = CurlDll.curl_easy_perform(ptrCurl);
                // Keeps the delegate reachable until perform returns, since native code holds only
                // its function pointer.
                GC.KeepAlive(writeCallback);

                // 检查命令是否成功执行
                if (res != CurlCode.Ok)
                {
                    NLogHelper.LogError("FTP list failed: " + res.ToString());
                    return fileList;
                }

                // 解析响应数据以获取文件列表
                fileList = responseData.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).ToList();
                fileList = fileList.Where(file => file.EndsWith(".cfg")).ToList();
            }
            finally
            {
                // 清理curl句柄
                CurlDll.curl_easy_cleanup(ptrCurl);
            }

            return fileList;
        }

        /// <param name="ftpUrlPath">文件所在目录的完整FTP URL</param>
        /// <param name="name">文件名</param>
        /// <returns>删除是否成功</returns>
        public bool DeleteFtpFile(string ftpUrlPath, string name)
        {
            NLogHelper.LogDebug("尝试删除FTP文件: " + ftpUrlPath + name);
            // Rejects only the case where both arguments are null or empty.
            if (string.IsNullOrEmpty(ftpUrlPath + name))
            {
                NLogHelper.LogError("FTP URL不能为空");
                return false;
            }

            IntPtr curl = IntPtr.Zero;
            bool success = false;
            // errorHandle starts unallocated so the finally block can tell whether the buffer was
            // pinned.
            GCHandle errorHandle = default;

            try
            {
                // 初始化cURL
                curl = CurlDll.curl_easy_init();
                if (curl == IntPtr.Zero)
                {
                    NLogHelper.LogError("无法初始化cURL");
                    return false;
                }

                // 设置基本选项
                var result = CurlDll.curl_easy_setopt(curl, CurlOption.Url, ftpUrlPath);
                if (result != CurlCode.Ok)
                {
                    NLogHelper.LogError($"设置URL失败，错误码: {result}");
                    return false;
                }

                // 设置用户名密码（如果存在）
                if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
                {
                    string credentials = $"{_username}:{_password}";
                    result = CurlDll.curl_easy_setopt(curl, CurlOption.UserPwd, credentials);

                    if (result != CurlCode.Ok)
                    {
                        NLogHelper.LogError($"设置用户认证失败，错误码: {result}");
                        return false;
                    }
                    NLogHelper.LogDebug("已设置认证信息 for " + _username);
                }
                else
                {
                    NLogHelper.LogDebug("未提供用户名/密码，使用匿名访问");
                }

                // 调试输出控制
                CurlDll.curl_easy_setopt(curl, CurlOption.Verbose, (IntPtr)1); // 设置启用详细输出
                CurlDll._CurlDebugCallback debugCallback;
                // Routes libcurl's verbose trace into the debug log; the delegate is kept alive
                // until perform returns.
                CurlDll.curl_easy_setopt(curl, CurlOption.DebugFunction,
                    debugCallback = new CurlDll._CurlDebugCallback((ptrCurl, infoType, message, size, ptrUserData) =>
                    {
                        NLogHelper.LogDebug("Debug: " + Marshal.PtrToStringAnsi(message, size));
                        return 0;
                    }));
                byte[] errorBuffer = new byte[CURL_ERROR_SIZE];
                // The buffer is pinned because libcurl writes into it by address during perform.
                // The finally block unpins it only after the handle is cleaned up.
                errorHandle = GCHandle.Alloc(errorBuffer, GCHandleType.Pinned);
                CurlDll.curl_easy_setopt(curl, CurlOption.ErrorBuffer, errorHandle.AddrOfPinnedObject());

                // 创建DELE命令列表 - 传入文件的绝对路径
                var uri = new Uri(ftpUrlPath);
                string deleteCommand = "DELE " + uri.AbsolutePath + name;

                // Quote commands are sent to the server before the transfer itself; the DELE text
                // is UTF-8 encoded for curl_slist_append.
                IntPtr commandList = CurlDll.curl_slist_append(IntPtr.Zero, Encoding.UTF8.GetBytes(deleteCommand));
                CurlDll.curl_easy_setopt(curl, CurlOption.Quote, commandList);

                // 执行传输
                result = CurlDll.curl_easy_perform(curl);
                GC.KeepAlive(debugCallback);
                if (result != CurlCode.Ok)
                {
                    // Trailing zero bytes of the unused buffer part are trimmed from the message.
                    string error = Encoding.UTF8.GetString(errorBuffer).TrimEnd('\0');
                    NLogHelper.LogError($"FTP删除失败: {result}, 错误: {error}");
                    return false;
                }

                success = true;
            }
            catch (Exception ex)
            {
                NLogHelper.LogError("删除FTP文件时发生异常: " + ex.Message, ex);
                success = false;
            }
            finally
            {
                if (curl != IntPtr.Zero)
                {
                    CurlDll.curl_easy_cleanup(curl);
                }
                if (errorHandle.IsAllocated)
                {
                    errorHandle.Free();
                }
            }

            return success;
        }

        /// <summary>
        /// 下载远程FTP服务器上的文件到本地路径
        /// </summary>
        /// <param name="localSavePath">本地保存路径</param>
        /// <param name="remoteFilePath">远程文件完整FTP路径</param>
        /// <param name="progressCallback">下载进度回调函数，参数为(已下载字节数, 总字节数)</param>
        /// <returns>下载成功返回true，失败返回false</returns>
        public bool DownloadFtpFile(string localSavePath, string remoteFilePath,
            Action<long, long>? progressCallback = null)
        {
            // 1. 初始化cURL会话
            IntPtr ptrCurl = CurlDll.curl_easy_init();
            if (ptrCurl == IntPtr.Zero)
            {
                NLogHelper.LogError("Failed to initialize _curl");
                return false;
            }

            try
            {
                // 2. 配置FTP连接参数
                Uri uri = new Uri(remoteFilePath);
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.Url, uri.AbsoluteUri);

                // 3. 设置认证信息（如果提供）
                if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
                {
                    string usernamePassword = _username + ":" + _password;
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.UserPwd, usernamePassword);
                }

                // 4. 配置本地文件
                IntPtr localFile = FileUtil.fopen(localSavePath.Replace("\\", "/"), "wb");
                if (localFile == IntPtr.Zero)
                {
                    NLogHelper.LogError("Failed to open local file: " + localSavePath);
                    return false;
                }
                try
                {
                    // 5. 设置写回调函数（直接写入文件流）
                    CurlDll._CurlProgressCallback progressDelegate = null!;
                    CurlDll._CurlGenericCallback writeCallback = new CurlDll._CurlGenericCallback(
                        (buffer, size, nmemb, stream) => FileUtil.fwrite(buffer, size, nmemb, stream)
                    );
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.WriteFunction, writeCallback);
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.WriteData, localFile);

                    // 6. 配置进度监控系统
                    if (progressCallback != null)
                    {
                        // 设置进度回调（总字节数/已下载字节数）
                        CurlDll.curl_easy_setopt(ptrCurl, CurlOption.CURLOPT_XFERINFOFUNCTION,
                            progressDelegate = new CurlDll._CurlProgressCallback((extraData, dlTotal, dlNow, ulTotal, ulNow) =>
                        {
                            // 转发进度到外部回调
                            progressCallback(dlNow, dlTotal);
                            return 0; // 非零值会中止传输
                        }));
                        // 启用进度监控系统
                        CurlDll.curl_easy_setopt(ptrCurl, CurlOption.NoProgress, false);
                    }

                    // 7. 配置超时系统
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.Timeout, (IntPtr)30);

                    // 执行传输
                    var res = CurlDll.curl_easy_perform(ptrCurl);
                    GC.KeepAlive(writeCallback);
                    GC.KeepAlive(progressDelegate);
                    if (res != CurlCode.Ok)
                    {
                        NLogHelper.LogError("FTP download failed: " + res.ToString());
                        return false;
                    }
                    return true;
                }
                finally
                {
                    // 确保关闭本地文件句柄
                    FileUtil.fclose(localFile);
                }
            }
            finally
            {
                // 确保释放cURL资源
                CurlDll.curl_easy_cleanup(ptrCurl);
            }
        }

        /// <summary>
        /// 上传多个文件到远程FTP服务器（支持进度回调）
        /// </summary>
        /// <param name="fileMap">上传文件映射集合：Key=本地文件路径，Value=远程FTP完整路径</param>
        /// <param name="progressCallback">进度回调函数：(本地文件路径, 当前文件已上传字节数, 当前文件总字节数, 进度回调次数)</param>
        /// <returns>上传结果字典：Key=本地文件路径，Value=上传是否成功</returns>
        public Dictionary<string, bool> UploadMultipleFilesToFtp(Dictionary<string, string> fileMap,
            Action<string, long, long, long>? progressCallback = null)
        {
            // Uploads entries one after another, each through UploadFileToFtp with its own handle,
            // and records success per local path. The completed counter is shared by all files and
            // bumped on every progress call, so the fourth callback argument counts events across
            // the batch. Three events for the first file and one for the second give 1, 2, 3, 4.
            var results = new Dictionary<string, bool>();
            int completed = 0;

            foreach (var entry in fileMap)
            {
                string localPath = entry.Key;
                string remotePath = entry.Value;

                try
                {
                    // An exception from one upload, such as a malformed remote URL, marks only
                    // that entry false, and the loop continues.
                    bool success = UploadFileToFtp(localPath, remotePath, (uploaded, total) =>
                        progressCallback?.Invoke(localPath, uploaded, total, ++completed));

                    results.Add(localPath, success);
                }
                catch (Exception)
                {
                    results.Add(localPath, false);
                }
            }

            return results;
        }

        /// <summary>
        /// 上传文件到FTP服务器
        /// </summary>
        /// <param name="localFilePath">本地文件路径（绝对路径或相对路径）</param>
        /// <param name="remoteFtpPath">远程FTP完整路径 ftp://主机:端口/路径1/路径2</param>
        /// <param name="progressCallback">进度回调函数（ulNow=已上传字节数, ulTotal=总字节数）</param>
        /// <returns>上传是否成功完成</returns>
        public bool UploadFileToFtp(string localFilePath, string remoteFtpPath,
            Action<long, long>? progressCallback = null)
        {
            // 1. 初始化cURL会话
            IntPtr ptrCurl = CurlDll.curl_easy_init();
            // Mirrors DownloadFtpFile with its own handle, using Upload mode, the declared file
            // size and fread as the data source. The size is declared so libcurl can report a
            // total in the progress callback. Returns true only when perform reports Ok.
            if (ptrCurl == IntPtr.Zero)
            {
                NLogHelper.LogError("Failed to initialize _curl");
                return false;
            }

            try
            {
                // 2. 配置FTP目标路径
                Uri uri = new Uri(remoteFtpPath);
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.Url, uri.AbsoluteUri);

                // 3. 设置认证凭证（如果提供）
                if (!string.IsNullOrEmpty(_username) && !string.IsNullOrEmpty(_password))
                {
                    string usernamePassword = _username + ":" + _password;
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.UserPwd, usernamePassword);
                }

                // 4. 启用上传模式（关键参数）
                CurlDll.curl_easy_setopt(ptrCurl, CurlOption.Upload, true);

                // 5. 打开本地文件流
                IntPtr localFile = FileUtil.fopen(localFilePath.Replace("\\", "/"), "rb");
                if (localFile == IntPtr.Zero)
                {
                    NLogHelper.LogError("Failed to open local file: " + localFilePath);
                    return false;
                }

                try
                {
                    // 6. 获取文件大小并设置上传长度
                    long fileSize = new FileInfo(localFilePath).Length;
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.InFileSizeLarge, fileSize);

                    // 7. 设置读取回调（从文件流读取并上传）
                    CurlDll._CurlProgressCallback progressDelegate = null!;
                    CurlDll._CurlGenericCallback readCallback = new CurlDll._CurlGenericCallback(
                        (buffer, size, nmemb, stream) => FileUtil.fread(buffer, size, nmemb, stream)
                    );
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.ReadFunction, readCallback);
                    CurlDll.curl_easy_setopt(ptrCurl, CurlOption.ReadData, localFile);

                    // 8. 配置进度监控（可选）
                    if (progressCallback != null)
                    {
                        CurlDll.curl_easy_setopt(ptrCurl, CurlOption.CURLOPT_XFERINFOFUNCTION, progressDelegate = new CurlDll._CurlProgressCallback(
                            (extraData, dlTotal, dlNow, ulTotal, ulNow) =>
                            {
                                // 上传进度：ulNow=当前上传量 ulTotal=总大小
                                progressCallback?.Invoke(ulNow, ulTotal);
                                return 0; // 非零返回值终止传输
                            }
                        ));
                        CurlDll.curl_easy_setopt(ptrCurl, CurlOption.NoProgress, false);
                    }

                    // 执行传输
                    var res = CurlDll.curl_easy_perform(ptrCurl);
                    GC.KeepAlive(readCallback);
                    GC.KeepAlive(progressDelegate);
                    if (res != CurlCode.Ok)
                    {
                        NLogHelper.LogError("FTP upload failed: " + res.ToString());
                        return false;
                    }
                    return true;
                }
                finally
                {
                    // 确保文件句柄释放
                    FileUtil.fclose(localFile);
                }
            }
            finally
            {
                // 确保释放cURL资源
                CurlDll.curl_easy_cleanup(ptrCurl);
            }
        }

        /// <summary>
        /// 目录回调，记录列表接口数据
        /// </summary>
        private long CurlDirectoryListCallback(IntPtr buffer, int size, int nmemb, IntPtr userdata)
        {
            // Write hook for GetFtpDirectoryList on the shared handle. Each chunk is decoded as
            // UTF-8 and appended to _directoryListBuffer, then the full size is returned so
            // libcurl keeps going.
            int length = size * nmemb;
            byte[] data = new byte[length];
            Marshal.Copy(buffer, data, 0, length);
            _directoryListBuffer += Encoding.UTF8.GetString(data);
            return length;
        }

        /// <summary>
        /// 获取FTP目录文件列表
        /// </summary>
        /// <param name="romatePath">以/开头和结尾的目录路径</param>
        private (int, string) GetFtpDirectoryList(string romatePath)
        {
            string login = $"ftp://{_ip}:{_port}{romatePath}".Replace("\\", "/");
            _directoryListBuffer = string.Empty;
            CurlCode res = CurlCode.UnsupportedProtocol;
            try
            {
                // 初始化目录回调
                _CurlDirectoryListCallback ??= new CurlDll._CurlDataCallback(CurlDirectoryListCallback);

                // 设置FTP URL
                CurlDll.curl_easy_setopt(_curl, CurlOption.Url, GetNullTerminatedBytes(login));

                // 设置捕获响应数据的回调函数
                CurlDll.curl_easy_setopt(_curl, CurlOption.WriteFunction, _CurlDirectoryListCallback);

                // 不指定文件名直接获取目录列表
                CurlDll.curl_easy_setopt(_curl, CurlOption.FtpListOnly, IntPtr.Zero);

                // 执行请求
                res = CurlDll.curl_easy_perform(_curl);
                if (res != CurlCode.Ok)
                {
                    NLogHelper.LogInfo(LogModuleType.Http, $"GetFtpDirectoryList error {login} {res}");
                }
            }
            catch (Exception ex)
            {
                NLogHelper.LogError(LogModuleType.Http, "GetFtpDirectoryList Exception " + login + " ", ex);
            }

            // The buffer is copied and cleared so the next listing starts empty.
            var temp = _directoryListBuffer;
            _directoryListBuffer = string.Empty;
            return ((int)res, temp);
        }

        /// <summary>
        /// 获取FTP目录文件列表
        /// </summary>
        /// <param name="romatePath">以/开头和结尾的目录路径</param>
        public async Task<(int, string)> GetFtpDirectoryListAsync(string romatePath)
        {
            // Moves the blocking listing onto a thread-pool thread; the rule against overlapping
            // calls on the shared handle still applies.
            return await Task.Run(() => GetFtpDirectoryList(romatePath));
        }

        public void  GetFtpDirectoryList(string romatePath, Action<int, string> curlCallback)
        {
            // Runs the listing through the helper with a default parameter and hands the code and
            // the text to curlCallback once it completes.
            Utils.Helper.TaskAsyncHelper.RunWithParam<(int, string), (int, string)>(req =>
            {
                return   GetFtpDirectoryList(romatePath);
            }, default, res =>
            {
                curlCallback(res.Item1, res.Item2);
            });
        }

        /// <summary>
        /// Issues DELE on the shared handle. For filePath "/data/logs/" and fileName "a.log",
        /// fullPath is "/data/logs/a.log" and the command is "DELE /data/logs/a.log". Blank
        /// arguments throw before any native work. A path containing '..' or '//', or a name
        /// containing separators or wildcard characters, throws inside the try and comes back as
        /// UnsupportedProtocol.
        /// </summary>
        public CurlCode DeleteFile(string filePath, string fileName)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            string login = GetFtpUrl(filePath.TrimEnd('/'));
            IntPtr command = IntPtr.Zero;
            byte[] errorBuffer = new byte[CURL_ERROR_SIZE];
            // Stays pinned for the whole call because libcurl writes errors into it during
            // perform.
            GCHandle errorHandle = GCHandle.Alloc(errorBuffer, GCHandleType.Pinned);
            try
            {
                CurlDll.curl_easy_setopt(_curl, CurlOption.ErrorBuffer, errorHandle.AddrOfPinnedObject());
                CurlDll.curl_easy_setopt(_curl, CurlOption.Verbose, 1L); // 启用详细调试日志

                byte[] url = GetNullTerminatedBytes(login);
                CurlDll.curl_easy_setopt(_curl, CurlOption.Url, url);

                string safePath = SanitizeFtpPath(filePath);
                string safeFileName = SanitizeFtpFileName(fileName);
                string fullPath = safePath.TrimEnd('/') + "/" + safeFileName.TrimStart('/');

                byte[] command1 = GetNullTerminatedBytes("DELE " + fullPath);
                // A null list pointer from curl_slist_append means the append failed; it becomes
                // an exception that the catch maps to UnsupportedProtocol.
                command = CurlDll.curl_slist_append(IntPtr.Zero, command1);
                if (command == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Failed to create FTP command list");
                }

                CurlDll.curl_easy_setopt(_curl, CurlOption.Quote, command);

                CurlCode res = CurlDll.curl_easy_perform(_curl);

                if (res != CurlCode.Ok)
                {
                    string errorMessage = GetErrorMessage(errorBuffer, res);
                    NLogHelper.LogInfo(LogModuleType.Http, $"DeleteFile failed: {login}/{fileName}. Error: {errorMessage}");
                }

                return res;
            }
            catch (Exception ex)
            {
                // No libcurl code applies here, so UnknownTelnetOption only labels whatever text
                // the buffer holds.
                string errorMessage = GetErrorMessage(errorBuffer, CurlCode.UnknownTelnetOption);
                NLogHelper.LogError(LogModuleType.Http, "DeleteFile Exception: " + errorMessage, ex);
                return CurlCode.UnsupportedProtocol;
            }
            finally
            {
                // 统一清理资源
                if (command != IntPtr.Zero)
                    CurlDll.curl_slist_free_all(command);

                // The handle is rebuilt before the buffer is unpinned, because the old handle
                // still points at the error buffer. It also carries the Quote list and the Verbose
                // setting, which must not reach later transfers. The rebuild uses ConnectCurl's
                // default timeouts.
                ResetCurlConnection();
                errorHandle.Free();
            }
        }

        /// <summary>
        /// Encodes input as UTF-8 with one extra zero byte for native C strings. "ab" has a byte
        /// count of 2, so a 3-byte array holds 0x61, 0x62, 0.
        /// </summary>
        private static byte[] GetNullTerminatedBytes(string input)
        {
            byte[] bytes = new byte[Encoding.UTF8.GetByteCount(input) + 1];
            Encoding.UTF8.GetBytes(input, 0, input.Length, bytes, 0);
            bytes[bytes.Length - 1] = 0;
            return bytes;
        }

        /// <summary>
        /// Any path containing '..' or '//' throws ArgumentException; otherwise surrounding
        /// whitespace is trimmed. "/a/../b" throws, and " /a/b " becomes "/a/b".
        /// </summary>
        private static string SanitizeFtpPath(string path)
        {
            // 禁止非法路径字符
            if (path.Contains("..") || path.Contains("//"))
            {
                throw new ArgumentException("Invalid path characters detected", nameof(path));
            }
            return path.Trim();
        }

        /// <summary>
        /// Rejects names holding a path separator, a colon, a wildcard or quote character, an angle
        /// bracket, a pipe, or '..', so the name stays a single path segment.
        /// </summary>
        private static string SanitizeFtpFileName(string fileName)
        {
            // 禁止非法文件名字符
            char[] invalidChars = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];
            if (fileName.IndexOfAny(invalidChars) >= 0 || fileName.Contains(".."))
            {
                throw new ArgumentException("Invalid filename characters detected", nameof(fileName));
            }
            return fileName.Trim();
        }

        /// <summary>
        /// Decodes the pinned error buffer as ASCII and trims zero bytes. A fresh buffer that
        /// libcurl never wrote decodes to nothing, giving "cURL error: &lt;code&gt;" instead of
        /// "&lt;code&gt; - &lt;text&gt;".
        /// </summary>
        private string GetErrorMessage(byte[] errorBuffer, CurlCode code)
        {
            // 确保缓冲区包含有效的错误信息
            string error = System.Text.Encoding.ASCII.GetString(errorBuffer).Trim('\0');
            if (!string.IsNullOrWhiteSpace(error))
            {
                return $"{code} - {error}";
            }
            return $"cURL error: {code}";
        }

        /// <summary>
        /// Destroys and recreates the shared handle, then reapplies the session options, discarding
        /// every per-call option set on the old one.
        /// </summary>
        private void ResetCurlConnection()
        {
            CloseCurl();
            InitCurl();
            ConnectCurl();
        }

        /// <summary>
        /// Removes a directory on the shared handle with two quote commands: CWD to the parent,
        /// then RMD of fileName. For filePath "/data/old/" and fileName "old", the trimmed
        /// "/data/old" becomes the URL. Its parent from Path.GetDirectoryName gives "CWD /data",
        /// and the second command is "RMD old". A filePath of only slashes trims to empty and
        /// throws before any native work.
        /// </summary>
        public CurlCode DeleteDirectory(string filePath, string fileName)
        {
            filePath = filePath.TrimEnd('/');
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            string resultUlr= GetFtpUrl(filePath);
            IntPtr command = IntPtr.Zero;
            byte[] errorBuffer = new byte[CURL_ERROR_SIZE];
            GCHandle errorHandle = GCHandle.Alloc(errorBuffer, GCHandleType.Pinned);
            try
            {
                CurlDll.curl_easy_setopt(_curl, CurlOption.ErrorBuffer, errorHandle.AddrOfPinnedObject());
                CurlDll.curl_easy_setopt(_curl, CurlOption.Verbose, 1L); // 启用详细调试日志
                // Directory creation is switched off so the request cannot create the directory it
                // is about to remove; ResetCurlConnection turns it back on afterwards.
                CurlDll.curl_easy_setopt(_curl, CurlOption.FtpCreateMissingDirs, 0);

                byte[] url = GetNullTerminatedBytes(resultUlr);
                CurlDll.curl_easy_setopt(_curl, CurlOption.Url, url);

                // Path.GetDirectoryName returns null for a root, in which case the path is kept.
                // On Windows it yields backslashes, which TransferredMeaningFtpUrl converts back
                // to '/'.
                filePath =  Path.GetDirectoryName(filePath) ?? filePath;
                filePath = SanitizeFtpPath(TransferredMeaningFtpUrl(filePath));
                string safeFileName = SanitizeFtpFileName(fileName);

                string tryToGo = "CWD " + filePath;
                string back     = "RMD " + safeFileName;
      

                byte[] command1 =GetNullTerminatedBytes( tryToGo);
                byte[] command2 = GetNullTerminatedBytes(back);
                command = CurlDll.curl_slist_append(command, command1);
                command = CurlDll.curl_slist_append(command, command2);
                // Only the final list pointer is checked, after both appends.
                if (command == IntPtr.Zero)
                {
                    throw new InvalidOperationException("Failed to create FTP command list");
                }

                CurlDll.curl_easy_setopt(_curl, CurlOption.Quote, command);
                CurlCode res = CurlDll.curl_easy_perform(_curl);

                if (res != CurlCode.Ok)
                {
                    string errorMessage = GetErrorMessage(errorBuffer, res);
                    NLogHelper.LogInfo(LogModuleType.Http, $"DeleteDirectory failed: {resultUlr} Error: {errorMessage} deleteCwd：{tryToGo} deleteRmd：{back}");
                }

                return res;
            }
            catch (Exception ex)
            {
                string errorMessage = GetErrorMessage(errorBuffer, CurlCode.UnknownTelnetOption);
                NLogHelper.LogError(LogModuleType.Http, "DeleteDirectory Exception: " + errorMessage, ex);
                return CurlCode.UnsupportedProtocol;
            }
            finally
            {
                if (command != IntPtr.Zero)
                {
                    CurlDll.curl_slist_free_all(command);
                }
                // As in DeleteFile, the handle is rebuilt before the error buffer is unpinned.
                ResetCurlConnection();
                errorHandle.Free();
            }
        }

        /// <summary>
        /// Joins host, port and a server-relative path into an ftp URL, then normalizes it with
        /// TransferredMeaningFtpUrl.
        /// </summary>
        private string GetFtpUrl(string path)
        {
            string url = "ftp://" + _ip + $":{_port}/" + path;
            return TransferredMeaningFtpUrl(url);
        }
        
        /// <summary>
        /// Turns backslashes into '/', collapses '//' into '/' and encodes spaces as %20, so
        /// \data\my file becomes /data/my%20file. Replace makes a single pass, so "///" shrinks
        /// only to "//".
        /// </summary>
        private static string TransferredMeaningFtpUrl(string path)
        {
            return path.Replace("\\", "/").Replace("//", "/").Replace(" ", "%20");
        }
    }
}
