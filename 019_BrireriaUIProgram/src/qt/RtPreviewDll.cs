/*
 * Declares the managed bindings to the native preview renderer, grouped into runtime setup,
 * preview windows, forwarded input, callback registration, containers and widgets, and the
 * embedded web editor. Each renderer import uses the Cdecl convention and marshals bool arguments
 * as a single byte. Strings go as ANSI (LPStr) or UTF-8 (LPUTF8Str), depending on the parameter.
 * SetPreviewDllDirectory points the Windows loader at the renderer before first use. Three
 * registrations store their delegate in a static field, so it stays reachable while native code
 * holds its function pointer.
 */
using System.Runtime.InteropServices;

namespace Brireria.UI.Program.qt
{
    /// <summary>
    /// 原生预览渲染器 apppreviewcore.dll（Qt 预览窗口、控件、CEF 编辑器）的 P/Invoke 声明。
    /// 窗口/容器/控件以 ANSI 字符串 id 的指针标识；回调参数多为 ANSI（JSON）字符串指针。
    /// 传给原生侧的回调须保持引用，原生侧持有函数指针期间不得被回收。
    /// </summary>
    public static class RtPreviewDll
    {
        /// <summary>
        /// The loader resolves this name on the first call to any import below, so
        /// SetPreviewDllDirectory has to run earlier. Imports without an EntryPoint bind by their
        /// method name, so renaming one breaks its binding.
        /// </summary>
        private const string DllName = "apppreviewcore.dll";

        /// <summary>
        /// The handler receives a native pointer to an ANSI JSON string and has to convert it, for
        /// example with Marshal.PtrToStringAnsi, before using it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CallBackFunction(IntPtr jsonPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CefWebEventCallback(IntPtr eventJsonPtr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CursorShapeCallback(int cursorType);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WindowCreatedCallback(IntPtr winId, IntPtr sharedHandle);

        /// <summary>
        /// Delivers one frame as a pixel pointer with its width and height. In RenderWidget.MODE_QT
        /// this is the BGRA frame data, at four bytes per pixel.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void FrameReadyCallback(IntPtr winId, IntPtr data, int width, int height);

        // 以 lambda/方法组传入的回调在此保持引用
        private static CursorShapeCallback _cursorShapeCallback;
        private static WindowCreatedCallback _windowCreatedCallback;
        private static FrameReadyCallback _frameReadyCallback;

        /// <summary>
        /// A later call replaces the directory instead of adding a second one. SetLastError keeps
        /// the Win32 error available through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// 设置渲染器 DLL 的查找目录；须在首次调用原生接口前调用
        /// </summary>
        public static void SetPreviewDllDirectory(string directory) => SetDllDirectory(directory);

        /// <summary>
        /// initPreview 成功后由调用方标记；退出时据此决定是否 Quit/UnInit
        /// </summary>
        public static bool HasInitialized { get; private set; }

        /// <summary>
        /// Only ever sets the flag to true. Nothing in this class clears it, so it stays true after
        /// Quit or UnInit.
        /// </summary>
        public static void MarkInitialized() => HasInitialized = true;

        #region 运行时

        /// <summary>
        /// Takes a C-style argument count and argv pointer, so the caller has to build that native
        /// array of string pointers.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int initPreview(int argc, IntPtr argv);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Quit();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnInit();

        /// <summary>
        /// LPUTF8Str parameters are converted to UTF-8, so paths and font names keep their
        /// non-ASCII characters. LPStr parameters elsewhere use the system ANSI code page, where
        /// such characters can be lost.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetRunningPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLogPath([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void UpdateErrorString([MarshalAs(UnmanagedType.LPUTF8Str)] string json);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AddSystemFont([MarshalAs(UnmanagedType.LPUTF8Str)] string fontPath, [MarshalAs(UnmanagedType.LPUTF8Str)] string fontFamilyName);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDeviceModel([MarshalAs(UnmanagedType.LPUTF8Str)] string deviceModel);

        /// <summary>
        /// Takes no window id, unlike SetWindowWidgetMaxCount, which sets the limit for one window.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetContainerMaxWidget(int maxCount);

        #endregion

        #region 预览窗口

        /// <summary>
        /// Logical size and pixel size are separate, so a 1920 × 1080 canvas can be drawn into a
        /// 960 × 540 pixel surface. renderMode takes RenderWidget.MODE_DIRECT or MODE_QT.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateWindow(float logicalWidth, float logicalHeight, int pixelWidth, int pixelHeight, int renderMode);

        /// <summary>
        /// The one-byte return marshaling matches a C++ bool. Read as the default four-byte Win32
        /// BOOL, stray upper bytes could turn false into true.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AttachWindow(IntPtr winId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DetachWindow(IntPtr winId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DestroyWindow(IntPtr winId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PausePreviewForce(IntPtr winId, [MarshalAs(UnmanagedType.I1)] bool force);

        /// <summary>
        /// Unlike the other window calls, this takes the window id as an ANSI string, so the caller
        /// passes the id's text, not the IntPtr used elsewhere.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int setWindowRenderSize([MarshalAs(UnmanagedType.LPStr)] string winId, float logicalWidth, float logicalHeight, int pixelWidth, int pixelHeight, int renderMode);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void updateQuickWindow();

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWindowBackColor(IntPtr winId, [MarshalAs(UnmanagedType.LPStr)] string color);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetCanvasWidth(IntPtr winId, float width);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetCanvasHeight(IntPtr winId, float height);

        /// <summary>
        /// An integer percentage, for example 150 for one and a half times the size.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWindowScale(IntPtr winId, int scalePercent);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWindowWidgetMaxCount(IntPtr winId, int maxCount);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDeleteButtonInvisible(IntPtr winId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ShowLogo(IntPtr winId, [MarshalAs(UnmanagedType.I1)] bool isPreview);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void GrabWindowImage(IntPtr winId, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        /// <summary>
        /// Visibility goes as an int here, not as a one-byte bool like the other flags.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void NWindow_setAIWatermarkVisible(IntPtr winId, int visible);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void NWindow_setAIWatermarkPosition(IntPtr winId, int position);

        #endregion

        #region 输入事件转发

        /// <summary>
        /// No window id is passed, so the renderer routes these events itself. Button values are
        /// plain ints.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sendMousePressEvent(int x, int y, int button);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sendMouseReleaseEvent(int x, int y, int button);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sendMouseMoveEvent(int x, int y, int buttons);

        /// <summary>
        /// Carries the horizontal and vertical deltas separately, plus whether Ctrl was held.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sendMouseWheelEvent(int x, int y, int xDelta, int yDelta, [MarshalAs(UnmanagedType.I1)] bool isControlPressed);

        /// <summary>
        /// The drag calls share one shape: position, the dragged data as UTF-8 MIME JSON, and an
        /// action value. Enter and move return an int, drop returns a one-byte bool, and leave
        /// takes no arguments.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sendDragEnterEvent(int x, int y, [MarshalAs(UnmanagedType.LPUTF8Str)] string mimeJson, int proposedActions);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int sendDragMoveEvent(int x, int y, [MarshalAs(UnmanagedType.LPUTF8Str)] string mimeJson, int proposedActions);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool sendDropEvent(int x, int y, [MarshalAs(UnmanagedType.LPUTF8Str)] string mimeJson, int dropAction);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void sendDragLeaveEvent();

        #endregion

        #region 回调注册

        /// <summary>
        /// Kept private so registration goes through the wrapper below, which first stores the
        /// delegate in a static field. A delegate passed straight to native code with nothing
        /// holding it can be collected, and the renderer would then call into freed code.
        /// </summary>
        [DllImport(DllName, EntryPoint = "setCursorShapeCallback", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetCursorShapeCallbackNative(CursorShapeCallback callback);

        public static void setCursorShapeCallback(CursorShapeCallback callback)
        {
            // Stored before registering, so the delegate is reachable before native code can call
            // it. Registering again overwrites the field, leaving only the newest delegate held.
            _cursorShapeCallback = callback;
            SetCursorShapeCallbackNative(callback);
        }

        [DllImport(DllName, EntryPoint = "setOnWindowCreated", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetOnWindowCreatedNative(WindowCreatedCallback callback);

        public static void setOnWindowCreated(WindowCreatedCallback callback)
        {
            _windowCreatedCallback = callback;
            SetOnWindowCreatedNative(callback);
        }

        [DllImport(DllName, EntryPoint = "setOnFrameReady", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetOnFrameReadyNative(FrameReadyCallback callback);

        public static void setOnFrameReady(FrameReadyCallback callback)
        {
            _frameReadyCallback = callback;
            SetOnFrameReadyNative(callback);
        }

        // 以下回调由调用方以字段保持引用
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnWidgetSelected(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnCurrentWidgetChanged(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnRectChanged(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnWidgetDoubleClicked(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnKeyChanged(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFpsCallback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetMouseWheelCallback(CallBackFunction callback);

        /// <summary>
        /// This import and SetDrapInfoChangedCallback bind by their exact method names, since no
        /// EntryPoint is given, so the spelling has to stay as it is.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetFullCalTback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetDurationCallback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetAiEditCallback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetPageScreenShotCallback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDropCallback(CallBackFunction callback);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetDrapInfoChangedCallback(CallBackFunction callback);

        #endregion

        #region 容器与控件

        /// <summary>
        /// 在当前附加的预览窗口中创建容器（parentId 为 0）或在容器中创建控件；返回其 id 指针
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr CreateWidget(IntPtr parentId, [MarshalAs(UnmanagedType.LPStr)] string type,
            [MarshalAs(UnmanagedType.LPStr)] string uuid, [MarshalAs(UnmanagedType.LPUTF8Str)] string widgetJson);

        /// <summary>
        /// 按 uuid 查找渲染器自行创建（拖放落入）的容器/控件；没有时返回 0
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr FindWidget([MarshalAs(UnmanagedType.LPStr)] string uuid);

        /// <summary>
        /// The id pointer is invalid after this call. That is why MediaWidgetBase.Dispose zeroes Id
        /// right after calling it and skips the call when Id is already zero.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void DestroyWidget(IntPtr widgetId);

        /// <summary>
        /// Sends widget state as UTF-8 JSON to an id that already exists.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitWidget(IntPtr widgetId, [MarshalAs(UnmanagedType.LPUTF8Str)] string widgetJson);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetX(IntPtr widgetId, float x);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetY(IntPtr widgetId, float y);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetWidth(IntPtr widgetId, float width);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetHeight(IntPtr widgetId, float height);

        /// <summary>
        /// Layer order is an int, while position and size are floats.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetZ(IntPtr widgetId, int z);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetSelect(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool select);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartPreview(IntPtr widgetId);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetContainerEnable(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool enable);

        /// <summary>
        /// Takes a 64-bit long, so the value MediaWidgetBase.SetWidgetDuration forwards is not
        /// narrowed on the way in.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetDuration(IntPtr widgetId, long duration);

        /// <summary>
        /// The image path goes as UTF-8, while the border colour setters below take ANSI strings,
        /// so colour text must stay within the system code page.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderType(IntPtr widgetId, int type, [MarshalAs(UnmanagedType.LPUTF8Str)] string imagePath);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderWidth(IntPtr widgetId, int width);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderBackColor(IntPtr widgetId, [MarshalAs(UnmanagedType.LPStr)] string color);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderGraColor(IntPtr widgetId, [MarshalAs(UnmanagedType.LPStr)] string color);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderScrollSpeed(IntPtr widgetId, int speed);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBorderDirection(IntPtr widgetId, int direction);

        /// <summary>
        /// Source text goes as UTF-8, together with a one-byte flag for AI-generated content.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetSource(IntPtr widgetId, [MarshalAs(UnmanagedType.LPUTF8Str)] string source, [MarshalAs(UnmanagedType.I1)] bool aiGenerated);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetAspectRatioLock(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool locked);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetEffectType(IntPtr widgetId, int type);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetEffectDuration(IntPtr widgetId, long duration);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetPageDuration(IntPtr widgetId, long duration);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetScrollSpeed(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool byPixel, int speed);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetScrollDirection(IntPtr widgetId, int direction);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetScrollIsEndToEnd(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool isEndToEnd);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetDisplayType(IntPtr widgetId, int displayType);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetPageSwitchTime(IntPtr widgetId, long time);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetPageSwitchAnimationType(IntPtr widgetId, int type);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetPageSwitchAnimationTime(IntPtr widgetId, long time);

        /// <summary>
        /// Offset and font size are doubles, unlike the float geometry setters, so eight-byte
        /// values are passed.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetVerticalOffset(IntPtr widgetId, double offset);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetTextJagged(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool antialiasing);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetBackgroundColor(IntPtr widgetId, [MarshalAs(UnmanagedType.LPStr)] string color);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetFontSize(IntPtr widgetId, double size);

        /// <summary>
        /// The paths go as one UTF-8 JSON string instead of an array, so the caller serializes the
        /// list first.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetPictureList(IntPtr widgetId, [MarshalAs(UnmanagedType.LPUTF8Str)] string pathListJson);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetWidgetLoadingShow(IntPtr widgetId, [MarshalAs(UnmanagedType.I1)] bool show);

        #endregion

        #region CEF 编辑器

        /// <summary>
        /// The web editor reports through its own delegate type, and this import takes the delegate
        /// directly, so the caller must keep it referenced while it is registered.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetOnCefWebEvent(CefWebEventCallback callback);

        /// <summary>
        /// Each editor call takes one UTF-8 JSON request and returns an int, which this class does
        /// not interpret.
        /// </summary>
        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CreateCefWebEditor([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DestroyCefWebEditor([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int SendCefWebCommand([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ExportCefWebEditor([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

        /// <summary>
        /// EntryPoint maps the managed name to the renderer's export, so the two spellings may
        /// differ.
        /// </summary>
        [DllImport(DllName, EntryPoint = "clearCefMediaDropLoading", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ClearCefMediaDropLoading([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

        #endregion
    }
}
