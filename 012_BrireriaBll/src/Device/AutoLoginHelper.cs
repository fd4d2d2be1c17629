/*
 * Queues NVR devices that report online but not logged in and logs them in in the background, with
 * a concurrency cap that grows with the number of tracked entries. CheckAndAutoLogin filters each
 * device, writes a per-SN DeviceAutoLoginInfo entry and enqueues the device. One long-running loop
 * takes a semaphore permit per device and starts ExecuteSingleLogin, whose finally returns the
 * permit. Results go through HandleLoginResult into UpdateDeviceAutoLoginStatus, which sets the
 * entry's status, completes its pending LoginResult task, invokes the registered callbacks and
 * publishes DeviceAutoLoginStatusChanged. While the device's IP is in a same-IP conflict, failures
 * and skips remove the entry instead of recording LoginFailed, and two SN sets grant one delayed
 * retry once the conflict clears.
 */
using Base.MessageCenter;
using Config;
using brireria.Core.Device;
using brireria.Core.Device.Control.Auth;
using brireria.Core.Device.Model.Device;
using Brireria.Base.Log;
using System.Collections.Concurrent;

namespace Brireria.Bll.Device
{
    /// <summary>
    /// Usually reached through Instance, but the constructor is public too, so a directly built
    /// instance gets its own queue, semaphore and background loop.
    /// </summary>
    internal class AutoLoginHelper : IDisposable
    {
        private static readonly Lazy<AutoLoginHelper> _instance = new(() => new AutoLoginHelper());
        public static AutoLoginHelper Instance => _instance.Value;
        private readonly string AutoLoginInfoPath = CommonFolderHelper.GetStartupPath("AutoLoginInfo.json");
        private const int PostConflictAutoLoginRetryDelayMs = 2500;

        #region 自动登录队列状态相关
        private Task? _autoLoginTask; // 常驻后台处理任务
        /// <summary>
        /// Counts the permits handed to _loginSemaphore so far. It starts equal to the semaphore's
        /// initial count of 10 and only rises, so AdjustConcurrencyIfNeeded can release just the
        /// difference.
        /// </summary>
        private int _currentMaxConcurrency = 10;
        private readonly object _concurrencyLock = new();
        /// <summary>
        /// 同 IP 冲突跳过后，解除时允许发起的自动登录重试集合。
        /// 仅由冲突跳过位置和冲突解除位置标记；冲突解除后的首次自动登录失败将直接调度 2.5 秒重试。
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _postConflictAutoLoginRetryEligible = new();
        /// <summary>
        /// Initial count 10, maximum 50, with each permit covering one login in flight. Releasing
        /// past 50 in total would throw SemaphoreFullException, which the clamp in
        /// CalcLoginConcurrency keeps from happening.
        /// </summary>
        private readonly SemaphoreSlim _loginSemaphore = new(10, 50);
        /// <summary>
        /// Filled by AddToAutoLoginQueue and drained only by ProcessAutoLoginQueue. The device's
        /// entry is written before the device is enqueued.
        /// </summary>
        private readonly ConcurrentQueue<DeviceModel> _autoLoginQueue = new();
        /// <summary>
        /// Cancelled only by Dispose; it ends the processing loop and any delayed post-conflict
        /// retry still waiting.
        /// </summary>
        private readonly CancellationTokenSource _autoLoginCts = new();
        /// <summary>
        /// Holds one entry per SN with its status, its pending result task and its callbacks keyed
        /// by action tag. A missing entry means no known login, which ShouldAutoLogin treats as
        /// allowed, so removing an entry is how a past failure is forgotten.
        /// </summary>
        private readonly ConcurrentDictionary<string, DeviceAutoLoginInfo> _autoLoginDeviceStatusDic = new();
        /// <summary>
        /// Guards creating entries, changing their status fields and the read in
        /// GetPendingLoginResult, so the pending task and the status are seen together.
        /// </summary>
        private readonly object _updateStatusLock = new();
        /// <summary>
        /// 因同 IP 冲突而跳过自动登录的 SN。
        /// 冲突解除后立即发起冲突跳过过的自动登录重试。
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _sameIpConflictSkippedSns = new();
        #endregion

        public AutoLoginHelper()
        {
        }
        #region 自动登录相关代码
        //自动登录，如果设备状态变为在线，连接设备
        public void CheckAndAutoLogin(DeviceModel res, bool checkAutoFlag = true, Action<bool> loginCallback = null, string actionTag = "def")
        {
            // Only NVRs that report OnlineNotLogged are considered. Other calls return without
            // invoking loginCallback.
            if (res.DeviceType != DeviceType.Nvr)
                return;
            if (res.Status != DeviceStatus.OnlineNotLogged)
                return;
            //检测是否已经存在当前队列
            if (IsAutoLoginWaitingOrRunning(res.Sn, loginCallback, actionTag))
                return;

            // Runs before the conflict check so that a LoginFailed entry from an earlier IP or
            // from a cleared conflict is removed. Otherwise ShouldAutoLogin would keep rejecting
            // the device.
            TryResetFailedAutoLoginOnRecovery(res);

            // During an active conflict the device is only remembered as skipped. No entry is made
            // and the callback is not invoked.
            if (DeviceManager.Instance.HasIpConflictForDevice(res.Sn))
            {
                _sameIpConflictSkippedSns[res.Sn] = 0;
                NLogHelper.LogDebug(LogModuleType.Common, $"{res.Sn} CheckAndAutoLogin skipped, same IP conflict active ip={res.IpAddress}");
                return;
            }
            // This is the first call after the conflict has gone. The skip record is consumed and
            // turned into one post-conflict retry grant, which is used if this attempt fails.
            if (_sameIpConflictSkippedSns.TryRemove(res.Sn, out _))
            {
                MarkPostConflictAutoLoginRetryEligible(res.Sn, "conflictSkipCleared");
            }

            var (shouldAutoLogin, deviceAutoLoginStatus) = ShouldAutoLogin(res, checkAutoFlag);
            if (!shouldAutoLogin)
            {
                // When the refusal is because a login is already Waiting or LoggingIn, the
                // callback is left for that run. Any other refusal answers false at once.
                if(deviceAutoLoginStatus != DeviceAutoLoginStatus.Waiting && deviceAutoLoginStatus != DeviceAutoLoginStatus.LoggingIn)
                {
                    loginCallback?.Invoke(false);
                }
                return;
            }
           
            // 检查是否可以加入队列
            if (!CanAddToQueue(res.Sn, loginCallback, actionTag))
                return;

            // 添加设备到自动登录队列
            lock (_updateStatusLock)
            {
                // CanAddToQueue above guards again between the earlier check and this write. This
                // line replaces any earlier finished entry and its callbacks, starting with only
                // this caller's callback, which may be null.
                _autoLoginDeviceStatusDic[res.Sn] = new DeviceAutoLoginInfo
                {
                    LoginCallbackDic = { [actionTag] = loginCallback }
                };
            }
            AddToAutoLoginQueue(res);
        }

        /// <summary>
        /// Entries in LoginSuccess, LoginFailed or Logout count as not running here. A non-null
        /// callback is merged only when true is returned.
        /// </summary>
        internal bool IsAutoLoginWaitingOrRunning(string sn, Action<bool>? loginCallback = null, string actionTag = "def")
        {
            if (!_autoLoginDeviceStatusDic.TryGetValue(sn, out DeviceAutoLoginInfo? existingDeviceStatus))
            {
                return false;
            }

            if (existingDeviceStatus.LoginStatus != DeviceAutoLoginStatus.Waiting && existingDeviceStatus.LoginStatus != DeviceAutoLoginStatus.LoggingIn)
            {
                return false;
            }

            if (loginCallback != null)
                existingDeviceStatus.LoginCallbackDic[actionTag] = loginCallback;
            NLogHelper.LogDebug($"设备 {sn} already exist auto login queue");
            return true;
        }

        /// <summary>
        /// 设备再次出线时重置上次登录失败状态。
        /// LoginFailed 会让 IsAutoLoginWaitingOrRunning / GetDeviceAutoLoginInfo 永久拦截新的自动登录，
        /// 仅在典型可恢复场景（IP 变化 / 同 IP 冲突解除）下重置，不影响常规密码错误等失败场景。
        /// </summary>
        private void TryResetFailedAutoLoginOnRecovery(DeviceModel device)
        {
            if (!_autoLoginDeviceStatusDic.TryGetValue(device.Sn, out DeviceAutoLoginInfo? info))
            {
                return;
            }

            if (info.LoginStatus != DeviceAutoLoginStatus.LoginFailed)
            {
                return;
            }

            string? currentIp = device.IpAddress?.Trim();
            string? previousIp = info.LastFailedLoginIp?.Trim();
            string? resetReason = null;
            // The reason is IpChanged when no failure IP was recorded, or when the current IP is
            // present and differs after trimming, ignoring case. Example: a failure at address A
            // with the device now at B gives IpChanged. A failure at A with an empty current IP
            // gives no IP reset and falls through to the conflict test.
            if (string.IsNullOrEmpty(previousIp) || (!string.IsNullOrEmpty(currentIp)
                && !string.Equals(previousIp, currentIp, StringComparison.OrdinalIgnoreCase)))
            {
                resetReason = "IpChanged";
            }
            else if (info.FailedDuringSameIpConflict
                && !DeviceManager.Instance.HasIpConflictForDevice(device.Sn))
            {
                // The IP is the same, but the failure happened during a conflict that is now gone.
                resetReason = "SameIpConflictResolved";
            }

            if (resetReason == null)
            {
                return;
            }

            // Removing the entry, rather than changing its status, makes ShouldAutoLogin see no
            // history and allow the login.
            if (_autoLoginDeviceStatusDic.TryRemove(device.Sn, out _))
            {
                NLogHelper.LogInfo(LogModuleType.Common,
                    $"设备 {device.Sn} 重置自动登录失败状态，reason={resetReason}, failedIp={previousIp ?? "-"}, currentIp={currentIp ?? "-"}");
                // Only a cleared conflict earns the retry grant; an IP change resets without one.
                if (string.Equals(resetReason, "SameIpConflictResolved", StringComparison.Ordinal))
                {
                    MarkPostConflictAutoLoginRetryEligible(device.Sn, resetReason);
                }
            }
        }

        /// <summary>
        /// Returns whether to queue, plus the entry's current status. CheckAndAutoLogin uses that
        /// status to decide whether a refusal should answer the callback.
        /// </summary>
        public (bool canAutoLogin, DeviceAutoLoginStatus? deviceAutoLoginStatus) ShouldAutoLogin(DeviceModel device, bool checkAutoFlag = true)
        {
            //历史数据 若设备没有自动登录标志
            bool autoLogin = device.AutoLogin;
            // Without a stored password, the device's own AutoLogin flag is ignored and the
            // app-wide IsAutoLogin setting decides. If that setting is on, the model is changed in
            // place to the default password with AutoLogin set, so later calls take the normal
            // path.
            if (string.IsNullOrEmpty(device.Password))
            {
                bool isAutoLoginByFile = CommonAppConfig.IsAutoLogin;
                autoLogin = isAutoLoginByFile;
                if (isAutoLoginByFile)
                {
                    NLogHelper.LogDebug($"{device.Sn} ShouldAutoLogin IsAutoLoginByFile {string.IsNullOrEmpty(device.Password)}");
                    device.Password = CommonAppConfig.DefaultDevicePwd;
                    device.AutoLogin = true;
                }
            }
            ;
            var deviceAutoLoginStatus = GetDeviceAutoLoginInfo(device.Sn)?.LoginStatus;

            // Example: an OnlineNotLogged device with a password, AutoLogin false, checkAutoFlag
            // true and no ConfigClient action gives false. The same device with action
            // ConfigClient gives true, even if its entry reads LoginFailed.
            bool canAutoLogin = device.Status == DeviceStatus.OnlineNotLogged && !string.IsNullOrEmpty(device.Password);
            var isForce = DeviceManager.Instance.GetDeviceAction(device.Sn) == DeviceAction.ConfigClient;
            // Passing checkAutoFlag false, or having a forced ConfigClient action, skips the
            // AutoLogin flag.
            if (checkAutoFlag && !isForce)
                canAutoLogin &= autoLogin;

            // Without force, any entry other than LoginSuccess blocks, that is Waiting, LoggingIn,
            // LoginFailed or Logout. No entry at all allows the login.
            if (!isForce)
                canAutoLogin = canAutoLogin && (!deviceAutoLoginStatus.HasValue || deviceAutoLoginStatus == DeviceAutoLoginStatus.LoginSuccess);
            NLogHelper.LogDebug($"{device.Sn} ShouldAutoLogin {device.Status} canAutoLogin {canAutoLogin} deviceAutoLoginStatus {deviceAutoLoginStatus}");
            return (canAutoLogin, deviceAutoLoginStatus);
        }

        /// <summary>
        /// Runs the same test as IsAutoLoginWaitingOrRunning and returns the opposite. True means
        /// there is no entry or a finished one.
        /// </summary>
        private bool CanAddToQueue(string sn, Action<bool>? loginCallback = null, string actionTag = "def")
        {
            if (!_autoLoginDeviceStatusDic.TryGetValue(sn, out DeviceAutoLoginInfo? existingDeviceStatus))
            {
                return true;
            }

            if (existingDeviceStatus.LoginStatus == DeviceAutoLoginStatus.Waiting ||
                existingDeviceStatus.LoginStatus == DeviceAutoLoginStatus.LoggingIn)
            {
                if (loginCallback != null)
                    existingDeviceStatus.LoginCallbackDic[actionTag] = loginCallback;
                NLogHelper.LogInfo($"设备 {sn} already exist auto login queue");
                return false;
            }
            return true;
        }

        /// <summary>根据已知设备数计算并发数：每6台1个，最低10，最高50。</summary>
        private static int CalcLoginConcurrency(int deviceCount)
            => Math.Clamp(deviceCount / 6, 10, 50);

        /// <summary>设备总数增长时，仅增加 Semaphore 可用许可数（不降低已有并发度）。</summary>
        private void AdjustConcurrencyIfNeeded()
        {
            // Counts tracked entries, not all devices. Entries are removed on resets, offline
            // results and conflicts, so the count can fall, yet permits are never taken back.
            // Example: 90 entries give 15, a delta of 5 over 10; 400 entries give 66, clamped to
            // 50.
            int deviceCount = _autoLoginDeviceStatusDic.Count;
            int newConcurrency = CalcLoginConcurrency(deviceCount);

            lock (_concurrencyLock)
            {
                int delta = newConcurrency - _currentMaxConcurrency;
                if (delta > 0)
                {
                    // The added permits let the loop start more logins at once. The total never
                    // passes the semaphore maximum of 50 because newConcurrency is clamped.
                    _loginSemaphore.Release(delta);
                    _currentMaxConcurrency = newConcurrency;
                    NLogHelper.LogDebug(LogModuleType.Performance, $"[AutoLogin] 并发数调整 {_currentMaxConcurrency - delta} → {_currentMaxConcurrency}，已知设备数={deviceCount}");
                }
            }
        }

        // 添加设备到自动登录队列
        private void AddToAutoLoginQueue(DeviceModel device)
        {
            _autoLoginQueue.Enqueue(device);
            // Recomputed on every enqueue, after the caller has written its entry, so that entry
            // is counted.
            AdjustConcurrencyIfNeeded();
            
            // 确保后台处理任务已启动
            StartProcessingTaskIfNeeded();
        }

        private void StartProcessingTaskIfNeeded()
        {
            // The loop ends only on cancellation, so a new task starts only when none exists or
            // the previous one has finished.
            if (_autoLoginTask == null || _autoLoginTask.IsCompleted)
                _autoLoginTask = Task.Run(() => ProcessAutoLoginQueue(_autoLoginCts.Token));
            else
                NLogHelper.LogDebug($"StartProcessingTaskIfNeeded _autoLoginTask {_autoLoginTask} is completed {_autoLoginTask?.IsCompleted}");
        }

        /// <summary>
        /// A permit is taken before an item is dequeued, so at most _currentMaxConcurrency logins
        /// run at once. On an empty queue the permit is given back and the loop polls every 100 ms
        /// rather than ending.
        /// </summary>
        private async Task ProcessAutoLoginQueue(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Waits while all permits are held by running logins. Cancellation throws here
                    // and ends the loop.
                    await _loginSemaphore.WaitAsync(cancellationToken);

                    if (!_autoLoginQueue.TryDequeue(out var device))
                    {
                        // Returns the permit at once so an idle poll holds none.
                        _loginSemaphore.Release();
                        await Task.Delay(100, cancellationToken);
                        continue;
                    }

                    // Marking LoggingIn before the login starts makes later CheckAndAutoLogin
                    // calls fold their callbacks into this run.
                    UpdateDeviceAutoLoginStatus(device.Sn, DeviceAutoLoginStatus.LoggingIn);
                    // Not awaited: the loop moves on to the next permit while this login runs. The
                    // permit taken above is released in ExecuteSingleLogin's finally.
                    ExecuteSingleLogin(device);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // 单次处理异常（如 Semaphore.Dispose 竞态）不应杀死整个 Task
                    NLogHelper.LogError($"ProcessAutoLoginQueue 循环异常，将继续运行: {ex.Message}", ex);
                }
            }
        }
        /// <summary>
        /// Returns the live entry held in the dictionary, or null when the SN has none.
        /// </summary>
        internal DeviceAutoLoginInfo? GetDeviceAutoLoginInfo(string sn)
        {
            if (_autoLoginDeviceStatusDic.TryGetValue(sn, out var deviceAutoLoginInfo))
            {
                NLogHelper.LogDebug($"设备 {sn} 的自动登录状态 {deviceAutoLoginInfo.LoginStatus}");
                return deviceAutoLoginInfo;
            }
            NLogHelper.LogDebug($"设备 {sn} 没有自动登录信息");
            return null;
        }
        /// <summary>
        /// Logout only sets the status and completes the pending task; it invokes no callbacks.
        /// </summary>
        public void UpdateLogoutStatus(string sn)
        {
            UpdateDeviceAutoLoginStatus(sn, DeviceAutoLoginStatus.Logout);
        }

        // 更新设备自动登录状态
        private void UpdateDeviceAutoLoginStatus(string sn, DeviceAutoLoginStatus status)
        {
            NLogHelper.LogInfo($"更新设备 {sn} 的自动登录状态 {status}");
            // Without an entry nothing is changed, but the status message below is still
            // published.
            if (_autoLoginDeviceStatusDic.TryGetValue(sn, out var deviceAutoLoginInfo))
            {
                lock (_updateStatusLock)
                {
                    deviceAutoLoginInfo.LoginStatus = status;
                    // 终态解析 pending 任务（失败/成功/注销），让等待者解除阻塞
                    if (status == DeviceAutoLoginStatus.LoginFailed
                        || status == DeviceAutoLoginStatus.LoginSuccess
                        || status == DeviceAutoLoginStatus.Logout)
                    {
                        // TrySetResult leaves a result already set by CompletePendingLogin
                        // untouched, so waiters keep the actual ConnectResult. Null reaches only
                        // waiters that were not answered yet.
                        deviceAutoLoginInfo.LoginResult.TrySetResult(null);
                    }
                    if (status == DeviceAutoLoginStatus.LoginSuccess)
                    {
                        // Success wipes the failure record and both conflict SN sets, so a later
                        // failure starts without an earlier grant.
                        deviceAutoLoginInfo.LoginTime = DateTime.UtcNow;
                        deviceAutoLoginInfo.LastFailedLoginIp = null;
                        deviceAutoLoginInfo.FailedDuringSameIpConflict = false;
                        _postConflictAutoLoginRetryEligible.TryRemove(sn, out _);
                        _sameIpConflictSkippedSns.TryRemove(sn, out _);
                    }
                    else if (status == DeviceAutoLoginStatus.LoginFailed)
                    {
                        // Records the IP and conflict state at the time of failure.
                        // TryResetFailedAutoLoginOnRecovery compares against these values later.
                        if (DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var deviceForLog))
                        {
                            deviceAutoLoginInfo.LastFailedLoginIp = deviceForLog?.IpAddress;
                        }
                        deviceAutoLoginInfo.FailedDuringSameIpConflict = DeviceManager.Instance.HasIpConflictForDevice(sn);
                    }
                }
                // Callbacks run outside the lock, each getting true on success, and are then
                // cleared so none is called twice.
                if (status == DeviceAutoLoginStatus.LoginFailed || status == DeviceAutoLoginStatus.LoginSuccess)
                {
                    foreach (var keyValuePair in deviceAutoLoginInfo.LoginCallbackDic)
                    {
                        keyValuePair.Value?.Invoke(status == DeviceAutoLoginStatus.LoginSuccess);
                    }
                    deviceAutoLoginInfo.LoginCallbackDic.Clear();
                    if (status == DeviceAutoLoginStatus.LoginSuccess)
                    {
                        // After a success, a device still reported as OnlineNotLogged rather than
                        // Logged goes through CheckAndAutoLogin again. Its entry now reads
                        // LoginSuccess, which ShouldAutoLogin accepts.
                        if (DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var device) && device is { Status: DeviceStatus.OnlineNotLogged })
                        {
                            NLogHelper.LogInfo(sn + " 设备登录成功，但是状态为在线未登录，重新检测是否需要再次登录");
                            CheckAndAutoLogin(device);
                        }
                    }
                }
            }
            // Subscribers get the SN and a flag that is true only for Waiting and LoggingIn.
            bool isWaitingOrRunning = status == DeviceAutoLoginStatus.Waiting || status == DeviceAutoLoginStatus.LoggingIn;
            // 发布状态变更消息
            MessageCenter.Instance.Publish(this, 
                new MessageEventArgs("DeviceAutoLoginStatusChanged", sn, isWaitingOrRunning));
        }

        /// <summary>需要"明确知道自动登录最终结果"的调用方，可通过此方法取到当前在跑自动登录的等待 Task。</summary>
        internal Task<ConnectResult?>? GetPendingLoginResult(string sn)
        {
            // Null means nothing is in flight: there is no entry, the task has finished, or the
            // status is neither Waiting nor LoggingIn.
            lock (_updateStatusLock)
            {
                if (_autoLoginDeviceStatusDic.TryGetValue(sn, out var info)
                    && !info.LoginResult.Task.IsCompleted
                    && (info.LoginStatus == DeviceAutoLoginStatus.Waiting
                        || info.LoginStatus == DeviceAutoLoginStatus.LoggingIn))
                {
                    return info.LoginResult.Task;
                }
                return null;
            }
        }

        /// <summary>
        /// Completes the task with the real result. TrySetResult succeeds only once, so later
        /// terminal status updates do not overwrite it.
        /// </summary>
        private void CompletePendingLogin(string sn, ConnectResult? result)
        {
            if (_autoLoginDeviceStatusDic.TryGetValue(sn, out var info))
            {
                info.LoginResult.TrySetResult(result);
            }
        }

        // 执行单个设备登录
        private async Task ExecuteSingleLogin(DeviceModel device)
        {
            NLogHelper.LogInfo(LogModuleType.Common, $"[PerfTiming][AutoLoginStart] sn={device.Sn} ip={device.IpAddress}");
            try
            {
                ConnectResult result;
                // The queued model may have been logged in elsewhere while it waited. In that case
                // a ConnectSuccess is built from its stored data instead of connecting again, with
                // the user defaulting to admin.
                if (device.Status == DeviceStatus.Logged &&
                    device.Version != null &&
                    device.SFConfig != null)
                {
                    NLogHelper.LogInfo($"设备 {device.Sn} 已经登录，不需要自动登录");
                    result = new ConnectSuccess(device.Sn, device.user ?? "admin", device.Token, device.Password ?? "", device.AutoLogin, device.Version, device.SFConfig);
                }
                else
                {
                    // The result goes through HandleLoginResult like any other. A Connecting
                    // result returns there and leaves the entry in LoggingIn.
                    result = await DeviceListService.Instance.ConnectAsync(device.AutoLogin, device.Password ?? "", device);
                }

                // autoLogin is true here, so the conflict and post-conflict retry rules apply.
                HandleLoginResult(device.Sn, result, true);
                string resultTag = result is ConnectSuccess ? "Success" : $"Failed({result?.GetType().Name ?? "null"})";
                NLogHelper.LogInfo(LogModuleType.Common, $"[PerfTiming][AutoLoginDone] sn={device.Sn} result={resultTag}");
            }
            catch (Exception ex)
            {
                // 异常路径不走 UpdateDeviceAutoLoginStatus（避免状态被覆盖），但必须显式解析 pending 任务
                CompletePendingLogin(device.Sn, null);
                NLogHelper.LogError($"自动登录异常: {ex.Message}", ex);
                NLogHelper.LogInfo(LogModuleType.Common, $"[PerfTiming][AutoLoginDone] sn={device.Sn} result=Exception");
                // Exceptions follow the same order as HandleLoginResult: defer during a conflict,
                // otherwise spend a retry grant if one exists, and only then record LoginFailed.
                if (DeviceManager.Instance.HasIpConflictForDevice(device.Sn))
                {
                    DeferAutoLoginUntilSameIpConflictResolved(device.Sn, device.IpAddress);
                    return;
                }
                if (!TrySchedulePostConflictAutoLoginRetryOnFailure(device.Sn, device.IpAddress))
                {
                    UpdateDeviceAutoLoginStatus(device.Sn, DeviceAutoLoginStatus.LoginFailed);
                }
            }
            finally
            {
                // Every path returns the permit taken by ProcessAutoLoginQueue, including the
                // exception path and its early return.
                _loginSemaphore.Release();
            }
        }

        /// <summary>
        /// Overwrites any existing grant, so one grant allows one delayed retry however many times
        /// it is marked.
        /// </summary>
        private void MarkPostConflictAutoLoginRetryEligible(string sn, string reason)
        {
            _postConflictAutoLoginRetryEligible[sn] = 0;
            NLogHelper.LogDebug(LogModuleType.Common,
                $"{sn} 授予冲突解除后首登重试资格 reason={reason}");
        }

        private void DeferAutoLoginUntilSameIpConflictResolved(string sn, string? conflictIp)
        {
            // The entry is removed so the device looks never tried. The pending task gets null,
            // and the callbacks are dropped without being invoked.
            if (_autoLoginDeviceStatusDic.TryRemove(sn, out var info))
            {
                info.LoginResult.TrySetResult(null);
                info.LoginCallbackDic.Clear();
            }
            // With the grant, the first failure after the conflict clears retries once instead of
            // recording LoginFailed.
            MarkPostConflictAutoLoginRetryEligible(sn, "conflictDefer");
            NLogHelper.LogInfo(LogModuleType.Common,
                $"设备 {sn} 同 IP 冲突期间自动登录失败，延后至冲突解除后重试 ip={conflictIp ?? "-"}");
        }

        /// <summary>
        /// 冲突解除后首次自动登录若仍失败，用独立延迟任务重试，已注册的回调保留并随重试一起传入。
        /// </summary>
        private bool TrySchedulePostConflictAutoLoginRetryOnFailure(string sn, string? ipAddress)
        {
            // Taking the grant spends it, so a second failure in a row falls through to
            // LoginFailed. Example: the conflict clears, the first attempt fails and schedules a
            // retry at +2500 ms; if that retry also fails, no grant remains.
            if (!_postConflictAutoLoginRetryEligible.TryRemove(sn, out _))
            {
                return false;
            }

            var preservedCallbacks = new ConcurrentDictionary<string, Action<bool>>();
            // The entry is removed so the retry's ShouldAutoLogin sees no history. Its callbacks
            // are copied out first.
            if (_autoLoginDeviceStatusDic.TryRemove(sn, out var info))
            {
                foreach (var kvp in info.LoginCallbackDic)
                {
                    preservedCallbacks[kvp.Key] = kvp.Value;
                }
            }

            NLogHelper.LogInfo(LogModuleType.Common,
                $"设备 {sn} 冲突解除后首登失败，{PostConflictAutoLoginRetryDelayMs}ms 后重试 ip={ipAddress ?? "-"}");

            Task.Run(async () =>
            {
                try
                {
                    // Uses the shared token, so Dispose cancels a retry that is still waiting.
                    await Task.Delay(PostConflictAutoLoginRetryDelayMs, _autoLoginCts.Token).ConfigureAwait(false);
                    // The retry is dropped if the device is gone, no longer OnlineNotLogged, or
                    // back in conflict. By then the grant has already been spent.
                    if (!DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var currentDevice)
                        || currentDevice == null
                        || currentDevice.Status != DeviceStatus.OnlineNotLogged
                        || DeviceManager.Instance.HasIpConflictForDevice(sn))
                    {
                        return;
                    }

                    // Only one callback is passed on. It is the def one if present, otherwise an
                    // arbitrary one, since dictionary order is unspecified. With no callbacks,
                    // none is passed and the postConflictRetry tag is used.
                    if (preservedCallbacks.TryGetValue("def", out var defCb))
                    {
                        CheckAndAutoLogin(currentDevice, checkAutoFlag: true, defCb, "def");
                    }
                    else if (!preservedCallbacks.IsEmpty)
                    {
                        var first = preservedCallbacks.First();
                        CheckAndAutoLogin(currentDevice, checkAutoFlag: true, first.Value, first.Key);
                    }
                    else
                    {
                        CheckAndAutoLogin(currentDevice, checkAutoFlag: true, null, "postConflictRetry");
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"冲突解除后自动登录重试调度异常 sn={sn}: {ex.Message}", ex);
                }
            });
            return true;
        }
        /// <summary>
        /// This file always passes autoLogin true. A caller passing false skips both conflict rules
        /// and the retry grant.
        /// </summary>
        public void HandleLoginResult(string sn, ConnectResult result, bool autoLogin)
        {
            // Connecting is not final: the pending task, the status and the callbacks stay as they
            // are.
            if (result is Connecting)
            {
                return;
            }
            // Waiters on GetPendingLoginResult get the result before any branch below runs.
            CompletePendingLogin(sn, result);
            // Status is read from the device manager's current model, not from the queued one.
            if (DeviceManager.Instance.QueryDeviceModelsBySn(sn, out var deviceForStatusCheck))
            {
                // 离线设备不标记登录失败 后续上线再登录
                if(deviceForStatusCheck != null && deviceForStatusCheck.Status == DeviceStatus.Offline)
                {
                    NLogHelper.LogDebug($"设备{sn}离线，不标记自动登录失败，保持Waiting状态");
                    NLogHelper.LogInfo($"设备{sn}自动 {autoLogin} 登录失败（设备离线）：{result}");
                    // An offline device's queued or running entry is removed and its callbacks get
                    // false. With no entry left, ShouldAutoLogin allows a fresh attempt once the
                    // device is back online.
                    if (_autoLoginDeviceStatusDic.TryGetValue(sn, out var offlineInfo)
                        && (offlineInfo.LoginStatus == DeviceAutoLoginStatus.Waiting || offlineInfo.LoginStatus == DeviceAutoLoginStatus.LoggingIn)
                        && _autoLoginDeviceStatusDic.TryRemove(sn, out _))
                    {
                        foreach (var keyValuePair in offlineInfo.LoginCallbackDic)
                        {
                            keyValuePair.Value?.Invoke(false);
                        }
                        offlineInfo.LoginCallbackDic.Clear();
                    }
                    return;
                }
            }

            // 冲突期间的自动登录失败不持久化 LoginFailed，解除冲突后允许自动恢复登录
            if (autoLogin && result is not ConnectSuccess
                && DeviceManager.Instance.HasIpConflictForDevice(sn))
            {
                // Checked before the retry grant, so a failure during an active conflict defers
                // and re-marks the grant instead of spending it.
                DeferAutoLoginUntilSameIpConflictResolved(sn, deviceForStatusCheck?.IpAddress);
                NLogHelper.LogInfo($"{sn}自动 {autoLogin} 登录失败（同 IP 冲突中，不持久化 LoginFailed）： {result}");
                return;
            }

            // 冲突解除后 2.5s 重试：仅当本次是自动登录失败、且该 SN 有「冲突解除后首登」资格
            // 此时不要把 LoginFailed 记进状态、不要把 callback(false) 透传给上层，直接调度一次新的自动登录。
            if (autoLogin && result is not ConnectSuccess
                && TrySchedulePostConflictAutoLoginRetryOnFailure(sn, deviceForStatusCheck?.IpAddress))
            {
                NLogHelper.LogInfo($"{sn}自动 {autoLogin} 登录失败（冲突解除后首登，已调度重试）： {result}");
                return;
            }

            DeviceAutoLoginStatus status = result is ConnectSuccess ? DeviceAutoLoginStatus.LoginSuccess : DeviceAutoLoginStatus.LoginFailed;
            UpdateDeviceAutoLoginStatus(sn, status);

            // Action 模型：清掉 PendingConfig/ConfigClient，Upgrade 保留
            var prevAction = DeviceManager.Instance.GetDeviceAction(sn);
            // Example: with autoLogin true, a PendingConfig action resets to None while Upgrade is
            // kept. With autoLogin false, only ConfigClient is reset.
            if (prevAction == DeviceAction.ConfigClient
                || (autoLogin && prevAction != DeviceAction.Upgrade))
            {
                DeviceManager.Instance.UpdateDeviceAction(sn, DeviceAction.None);
            }
            NLogHelper.LogInfo(result is ConnectSuccess ? $"{sn}自动 {autoLogin} 登录成功：" :
                $"{sn}自动 {autoLogin} 登录失败： {result}");
        }
        #endregion

        #region 释放相关方法
        /// <summary>
        /// Pending tasks are cancelled first so awaiters wake up. The token then stops the loop and
        /// any delayed retries, and the loop is waited on before the semaphore and token are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            // 唤醒所有仍在等的 pending login result，避免 Dispose 后调用方永久 await
            foreach (var info in _autoLoginDeviceStatusDic.Values)
            {
                // Awaiters get a cancelled task instead of a result.
                info.LoginResult.TrySetCanceled();
            }
            _autoLoginCts.Cancel();
            // Blocks the caller until the loop leaves WaitAsync or Delay through cancellation.
            _autoLoginTask?.Wait();
            _loginSemaphore.Dispose();
            _autoLoginCts.Dispose();
        }
        #endregion
    }
}
