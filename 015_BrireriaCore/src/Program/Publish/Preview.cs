/*
 * Launches the external preview player VPlayerCore.exe from the rtpreview folder for a playlist,
 * and tracks the launched process in static fields guarded by a lock. TryStartOrActivatePreview
 * brings an already tracked window to the front, or else calls StartPreview. StartPreview
 * publishes the playlist through GetPreviewJsonPath, builds a command line of quoted "-name=value"
 * arguments, starts the process and schedules background tasks that log early exits and activate
 * the window. When the process exits, OnPreviewProcessExited logs its run time and exit code, and
 * ClearPreviewProcess resets the shared fields. PreviewCovert is separate: it rewrites widgets in
 * place, giving rich text paragraphs the widget background and turning HDMI widgets into a fixed
 * picture.
 */
using Newtonsoft.Json;
using Brireria.Base.Log;
using Brireria.Base.Utils;
using Brireria.Base.Vplayer;
using Brireria.Core.Program.Convert;
using Brireria.Core.Program.Model.Data;
using Brireria.Core.Program.Models;
using Brireria.Core.Program.Models.Enums;
using Brireria.Core.Program.Models.JsonModel;
using brireria.Core.Device.Model.Device;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Config;

namespace Brireria.Core.Program.Publish;

using Helper = Brireria.Base.Utils.Helper;

/// <summary>
/// 预览
/// </summary>
public static class Preview
{
    // 进程状态目标窗口相关API
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool BringWindowToTop(IntPtr hWnd);

    /// <summary>
    /// Win32 ShowWindow command that restores a minimized window to its previous size and position,
    /// so it can be shown before it is brought forward.
    /// </summary>
    private const int SW_RESTORE = 9;

    // 预览进程管理
    private static Process _previewProcess = null;
    /// <summary>
    /// Guards the process reference and the starting flag in TryStartOrActivatePreview and
    /// ClearPreviewProcess.
    /// </summary>
    private static readonly object _previewLock = new object();
    /// <summary>
    /// True while a launch is in progress outside the lock, so a second caller during that time
    /// gets false instead of starting another process.
    /// </summary>
    private static bool _isStartingPreview = false;
    /// <summary>
    /// Set just before Process.Start and read by the exit handler to compute run time; null when no
    /// start is being timed.
    /// </summary>
    private static DateTime? _previewProcessStartTime = null;

    /// <summary>
    /// 尝试启动或激活预览（确保只有一个预览实例）
    /// </summary>
    /// <param name="playListModel">播放列表数据</param>
    /// <param name="deviceModel">设备模型</param>
    /// <param name="startPageId">指定要播放的起始页面ID</param>
    /// <returns>成功返回true，预览正在启动返回false</returns>
    public static bool TryStartOrActivatePreview(PlayListData playListModel, DeviceModel deviceModel, int startPageId)
    {
        // The check and the setting of the starting flag happen under one lock, while StartPreview
        // runs outside it, so the lock is not held during publishing and process launch.
        lock (_previewLock)
        {
            // 检查是否已有预览进程在运行
            if (_previewProcess != null && IsProcessRunning(_previewProcess))
            {
                // 已有预览进程，激活预览窗口
                ActivatePreviewWindow(_previewProcess);
                // Returns true whenever a live process was found, even if no window handle could
                // be activated.
                return true;
            }

            // 清理已退出的进程引用
            CleanupExitedProcess();

            // 检查是否正在启动预览（防止并发启动）
            if (_isStartingPreview)
            {
                return false;
            }

            _isStartingPreview = true;
        }

        try
        {
            // 启动新预览
            if (StartPreview(playListModel, deviceModel, startPageId, out Process process) && process != null)
            {
                lock (_previewLock)
                {
                    _previewProcess = process;
                    // The starting flag is cleared on every path, including the catch below; if it
                    // stayed true, every later call would return false without launching.
                    _isStartingPreview = false;
                }

                return true;
            }
            else
            {
                lock (_previewLock)
                {
                    _isStartingPreview = false;
                }

                NLogHelper.LogError("PreviewProcessLog [启动失败] TryStartOrActivatePreview: StartPreview返回false，VPlayerCore.exe启动失败", null);

                return false;
            }
        }
        catch (Exception ex)
        {
            lock (_previewLock)
            {
                _isStartingPreview = false;
            }
            NLogHelper.LogError($"PreviewProcessLog 启动预览失败: {ex.Message}", ex);


            return false;
        }
    }

    /// <summary>
    /// 处理预览进程退出事件
    /// </summary>
    private static void OnPreviewProcessExited(object? sender, EventArgs e)
    {
        try
        {
            // The sender is the Process that raised Exited.
            if (sender is Process process)
            {
                // The start time is read without the lock; it is null if it was never set or was
                // already cleared, and then only a warning without run time is logged.
                var startTime = _previewProcessStartTime;
                TimeSpan? runTime = startTime.HasValue
                    ? DateTime.Now - startTime.Value
                    : null;

                var exitCode = process.ExitCode;
                var message = $"VPlayerCore.exe进程已退出，退出码: {exitCode}";
                if (runTime.HasValue)
                {
                    message += $"，运行时长: {runTime.Value.TotalSeconds:F2}秒";
                    // For example, a run of 1.5 s is logged as an error (possible crash on start),
                    // while 10 s is logged as a normal exit.
                    if (runTime.Value.TotalSeconds < 3)
                    {
                        // 进程启动后很快退出（在3秒内），可能是闪退
                        NLogHelper.LogError($"PreviewProcessLog [闪退检测] {message} - 进程启动后快速退出，可能存在启动参数错误或程序异常！", null);
                    }
                    else
                    {
                        NLogHelper.LogInfo($"PreviewProcessLog [进程退出] {message}");
                    }
                }
                else
                {
                    NLogHelper.LogWarn($"PreviewProcessLog [进程退出] {message} - 无法获取运行时长");
                }

                // 如果进程异常退出（非0退出码），记录错误
                if (exitCode != 0)
                {
                    NLogHelper.LogError($"PreviewProcessLog [进程异常退出] VPlayerCore.exe异常退出，退出码: {exitCode}，运行时长: {(runTime?.TotalSeconds ?? 0):F2}秒", null);
                }
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogError("PreviewProcessLog 处理预览进程退出事件时发生异常: " + ex.Message, ex);
        }
        finally
        {
            // 清理进程引用
            ClearPreviewProcess();
        }
    }

    /// <summary>
    /// 清理已退出的进程
    /// </summary>
    private static void CleanupExitedProcess()
    {
        // A disposed Process object counts as exited through IsProcessRunning; errors from Dispose
        // are ignored.
        if (_previewProcess != null && !IsProcessRunning(_previewProcess))
        {
            try
            {
                _previewProcess?.Dispose();
            }
            catch { }
            _previewProcess = null;
        }
    }

    /// <summary>
    /// 判断进程是否仍在运行（已释放的进程视为已退出）
    /// </summary>
    private static bool IsProcessRunning(Process process)
    {
        try
        {
            // HasExited throws InvalidOperationException when no process is associated with the
            // object, for example after Dispose, so that case is treated as exited.
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// 清除预览进程引用
    /// </summary>
    private static void ClearPreviewProcess()
    {
        lock (_previewLock)
        {
            if (_previewProcess != null)
            {
                try
                {
                    _previewProcess?.Dispose();
                }
                catch { }
                _previewProcess = null;
            }
            // The starting flag is cleared as well, so an exit during a launch does not block
            // later starts.
            _isStartingPreview = false;
            _previewProcessStartTime = null;
        }
    }

    /// <summary>
    /// 激活预览窗口
    /// </summary>
    private static void ActivatePreviewWindow(Process process)
    {
        if (process == null) return;

        try
        {
            if (process.HasExited) return;

            var windowHandle = process.MainWindowHandle;
            // Process caches MainWindowHandle; Refresh drops the cache so a window created after
            // the first read can still be found.
            if (windowHandle == IntPtr.Zero)
            {
                process.Refresh();
                windowHandle = process.MainWindowHandle;
            }

            if (windowHandle != IntPtr.Zero)
            {
                // The window is restored first so a minimized window becomes visible, then it is
                // given focus and raised.
                ShowWindow(windowHandle, SW_RESTORE);
                SetForegroundWindow(windowHandle);
                BringWindowToTop(windowHandle);
                NLogHelper.LogInfo("预览窗口激活成功");
            }
        }
        catch (Exception ex)
        {
            NLogHelper.LogWarn($"激活预览窗口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 启动预览
    /// </summary>
    /// <param name="playListModel">播放列表数据</param>
    /// <param name="deviceModel">设备模型</param>
    /// <param name="startPageId">指定要播放的起始页面ID</param>
    /// <param name="process">输出参数：创建的预览进程引用</param>
    /// <returns>成功返回true</returns>
    public static bool StartPreview(PlayListData playListModel, DeviceModel deviceModel, int startPageId, out Process? process)
    {
        // process is null on every false return; it is set only after a successful Start.
        process = null;
        if (deviceModel == null)
        {
            return false;
        }
        
        // The font object is passed into publishing through GetPreviewJsonPath and later
        // serialized into the -fontPath argument.
        PriviewFonts priviewFonts = new PriviewFonts();
        var playCoreJson = GetPreviewJsonPath(playListModel, deviceModel, priviewFonts);

        // A null result from deserializing the path JSON ends the launch with false.
        var obj = Helper.iJsonConvert.DeserializeObject<PlayCoreJsonPath>(playCoreJson);
        if (obj == null)
        {
            NLogHelper.LogError("PlayCoreJsonPath反序列化失败！", null);
            return false;
        }

        var apprect = PublishUtils.getPreviewRect(playListModel);
        string planlistPath = "-planlistPath=" + obj.PlanlistPath;
        // Only the first media path is passed; if the list is empty, the value is empty.
        string mediaPath = "-mediaPath=" + (obj.MediaPath.Count > 0 ? obj.MediaPath[0] : "");
        string title = CommonAppConfig.AppName;
        // The title carries its own escaped quotes inside the argument, and args later wraps the
        // whole argument in quotes again.
        string strTitle = $"-title=\"{title}\"";
        string x = "-x=" + apprect.X;
        string y = "-y=" + apprect.Y;
        string w = "-w=" + apprect.Width;
        string h = "-h=" + apprect.Height;
        string preview = "-preview=1";
        // 1 for a long-screen program, otherwise 0, sent as a quoted value.
        int overLength = BaseConvertProtocol.IsLongScreenProgram(playListModel, deviceModel) ? 1 : 0;
        string strOverLength = $"-overLength=\"{overLength}\"";

        // 起始播放页面参数
        string startPage = $"-startPage={startPageId}";

        // 处理预览过程中的logpath
        string logPath = $"-logPath={CommonFolderHelper.LogFilesFolder}";

        // Spaces in the minified font JSON become the literal text "&#160", so the value holds no
        // spaces. programBarInfo gets no such replacement.
        string font = "-fontPath=" + Helper.iJsonConvert.MinifyJsonWithConvert(
            Helper.iJsonConvert.SerializeObject(priviewFonts, Newtonsoft.Json.Formatting.Indented),
            true).Replace(" ","&#160");
        // Localized button and key labels, each looked up by resource key; only the pause key
        // passes a non-null second argument ("Space").
        PreviewLanguage previewLanguage = new PreviewLanguage()
        {
            PreviousBtn = Helper.ResourceDictionaryManager.GetResource("Preview_previousBtn", null),
            PreviousKeyBtn = Helper.ResourceDictionaryManager.GetResource("Preview_previousKeyBtn", null),
            NextBtn = Helper.ResourceDictionaryManager.GetResource("Preview_nextBtn", null),
            NextKeyBtn = Helper.ResourceDictionaryManager.GetResource("Preview_nextKeyBtn", null),
            EscBtn = Helper.ResourceDictionaryManager.GetResource("Preview_escBtn", null),
            EscKeyBtn = Helper.ResourceDictionaryManager.GetResource("Preview_escKeyBtn", null),
            ZoomInBtn = Helper.ResourceDictionaryManager.GetResource("Preview_zoomInBtn", null),
            ZoomOutBtn = Helper.ResourceDictionaryManager.GetResource("Preview_zoomOutBtn", null),
            OneToOneBtn = Helper.ResourceDictionaryManager.GetResource("Preview_oneToOneBtn", null),
            ExtendBtn = Helper.ResourceDictionaryManager.GetResource("Preview_extendBtn", null),
            PauseBtn = Helper.ResourceDictionaryManager.GetResource("Control_PlayControlPause", null),
            PlayBtn = Helper.ResourceDictionaryManager.GetResource("Control_PlayControlStart", null),
            PauseKeyBtn = Helper.ResourceDictionaryManager.GetResource("Preview_KeySpace", "Space")
        };
        string programBarInfo = "-programBarInfo=" + Helper.iJsonConvert.MinifyJsonWithConvert(
            Helper.iJsonConvert.SerializeObject(previewLanguage, Newtonsoft.Json.Formatting.Indented),
            true);

        // The executable path is built from the application base directory plus a fixed relative
        // path.
        string strPath = AppDomain.CurrentDomain.BaseDirectory + "/rtpreview/VPlayerCore.exe";

        // 检查文件是否存在
        if (!File.Exists(strPath))
        {
            NLogHelper.LogError($"PreviewProcessLog [启动失败] VPlayerCore.exe文件不存在: {strPath}", null);
            return false;
        }

        // With UseShellExecute false the executable is launched directly and Arguments is passed
        // to it as built.
        var processStartInfo = new ProcessStartInfo()
        {
            FileName = strPath,
            UseShellExecute = false,
            CreateNoWindow = false
        };

        // The arguments are passed in a fixed order, each one wrapped in double quotes.
        string args =
            $"\"{planlistPath}\" \"{mediaPath}\" \"{x}\" \"{y}\" \"{w}\" \"{h}\" \"{preview}\" \"{strOverLength}\" \"{strTitle}\" \"{startPage}\" \"{programBarInfo}\" \"{logPath}\" \"{font}\"";
        NLogHelper.LogInfo($"手动预览入参：{args}");

        processStartInfo.Arguments = args;

        var pro = new Process();
        pro.StartInfo = processStartInfo;

        // 监听进程退出事件
        pro.Exited += OnPreviewProcessExited;
        pro.EnableRaisingEvents = true;

        try
        {
            var startTime = DateTime.Now;
            // The start time is recorded before Start so the exit handler can see it; each failure
            // path below clears it again.
            _previewProcessStartTime = startTime;
            NLogHelper.LogInfo($"PreviewProcessLog [启动VPlayerCore] 开始启动进程，路径: {strPath}");

            var startResult = pro.Start();
            if (!startResult)
            {
                NLogHelper.LogError($"PreviewProcessLog [启动失败] VPlayerCore.exe启动失败，Process.Start()返回false", null);
                _previewProcessStartTime = null;
                pro.Dispose();
                return false;
            }

            NLogHelper.LogInfo($"PreviewProcessLog [启动成功] VPlayerCore.exe进程已启动，进程ID: {pro.Id}");

            process = pro;

            // 检查进程是否立即退出（闪退检测）
            Task.Run(async () =>
            {
                await Task.Delay(2000); // 等待2秒，给进程足够时间启动
                try
                {
                    if (pro != null && !pro.HasExited)
                    {
                        NLogHelper.LogInfo($"PreviewProcessLog [进程状态] VPlayerCore.exe进程运行正常，进程ID: {pro.Id}");
                    }
                    else if (pro != null && pro.HasExited)
                    {
                        var runTime = DateTime.Now - startTime;
                        NLogHelper.LogError($"PreviewProcessLog [闪退检测] VPlayerCore.exe在启动后{runTime.TotalSeconds:F2}秒内退出（闪退），退出码: {pro.ExitCode}，可能存在启动参数错误或程序异常！", null);
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"PreviewProcessLog 检测进程状态时发生异常: {ex.Message}", ex);
                }
            });
        }
        catch (Exception ex)
        {
            NLogHelper.LogError($"PreviewProcessLog [启动异常] VPlayerCore.exe启动时发生异常: {ex.Message}，路径: {strPath}", ex);
            _previewProcessStartTime = null;
            try
            {
                pro?.Dispose();
            }
            catch { }
            return false;
        }

        // 进程启动后处理（不阻塞）
        Task.Run(() =>
        {
            Task.Run(async () =>
            {
                try
                {
                    // 等待进程完全启动（启动逻辑线程通常需要1-2秒）
                    await Task.Delay(1500);

                    // 等待进程进入空闲状态，确保窗口已创建
                    pro.WaitForInputIdle(3000);

                    // 获取并激活窗口
                    var windowHandle = pro.MainWindowHandle;
                    if (windowHandle != IntPtr.Zero)
                    {
                        ShowWindow(windowHandle, SW_RESTORE);
                        SetForegroundWindow(windowHandle);
                        BringWindowToTop(windowHandle);
                        NLogHelper.LogInfo("预览窗口激活成功");
                    }
                    else
                    {
                        NLogHelper.LogWarn("预览窗口句柄获取失败");
                    }
                }
                catch (Exception ex)
                {
                    NLogHelper.LogError($"激活预览窗口失败: {ex.Message}", ex);
                }
            });

            pro.WaitForExit();
            pro.Dispose();
        });

        return true;
    }

    /// <summary>
    /// 预览json
    /// </summary>
    private static string GetPreviewJsonPath(PlayListData pm, DeviceModel deviceModel, PriviewFonts priviewFonts)
    {
        // Publishes the playlist and keeps only the directory of the returned file path, where
        // planlist.json is expected.
        var path = Path.GetDirectoryName(Publish.PublishPlaylist(pm, deviceModel, priviewFonts, true));
        // A null directory yields an empty string instead of path JSON.
        if (path == null) return string.Empty;

        var playCoreJsonPath = new PlayCoreJsonPath()
        {
            PlanlistPath = Path.Combine(path, "planlist.json"),
            MediaPath = [CommonFolderHelper.GetMediaPath("", "")]
        };

        return Helper.iJsonConvert.SerializeObject(playCoreJsonPath, Newtonsoft.Json.Formatting.Indented);
    }

    /// <summary>
    /// 预览转换
    /// </summary>
    public static void PreviewCovert(PlayListData playListModel)
    {
        // The pages and containers are copied with ToList before the loops; pages or containers
        // with no entries are skipped, and widgets are changed in place.
        foreach (var pageData in playListModel.SceneItems.Select(x => x.Page).ToList())
        {
            if (pageData?.WidgetContainers is not { Count: > 0 }) continue;
            foreach (var item in pageData.WidgetContainers.Select(x => x.Contents).ToList())
            {
                if (item?.Widgets is not { Count: > 0 }) continue;
                PreviewCovertWidget(item.Widgets);
            }
        }
    }

    /// <summary>
    /// 预览转换小部件
    /// </summary>
    private static void PreviewCovertWidget(ObservableCollection<WidgetData> widgets)
    {
        foreach (var widgetData in widgets.ToList())
        {
            // The original type is saved before any conversion, so an HDMI widget still records
            // HDMI after it becomes a picture.
            widgetData.OriginalType = widgetData.Type;

            // Every paragraph of a rich text widget takes the widget's background color; continue
            // skips the HDMI check. An ARCH_TEXT widget without RichTextInfo metadata falls
            // through and is left unchanged.
            if (widgetData.Type == MediaTypeEnum.ARCH_TEXT.ToString())
            {
                if (widgetData.Metadata is Models.JsonModel.RichText.RichTextInfo richTextInfo)
                {
                    if (richTextInfo.Content?.Paragraphs != null)
                    {
                        foreach (var paragraph in richTextInfo.Content.Paragraphs)
                        {
                            paragraph.BackgroundColor = widgetData.BackgroundColor;
                        }
                    }

                    continue;
                }
            }


            if (widgetData.Type == MediaTypeEnum.HDMI.ToString())
                CovertHDMIToImage(widgetData);
        }
    }


    /// <summary>
    /// HDMI转图片
    /// </summary>
    private static void CovertHDMIToImage(WidgetData widgetData)
    {
        // Turns the widget into a picture of the fixed HDMI image; DataSource becomes the MD5
        // value that FileManager returns for that file.
        widgetData.Type = MediaTypeEnum.PICTURE.ToString();
        widgetData.OriginalDataSource = CommonFolderHelper.HdmiImagePath;
        widgetData.DataSource = Helper.FileManager.GetMD5WithFilePath(widgetData.OriginalDataSource, false);
    }
}
