/*
 * Opens a shared texture handle from the Qt renderer as a D3D9Ex texture and hands the device,
 * texture and top surface to an IGpuTextureBindHost. PresentSharedTexture converts the layout to a
 * pixel size, rejects invalid requests, and skips the bind when the handle and size match the last
 * bind. Otherwise it calls BindAcrossAdapters, which creates the Direct3D9Ex object once, gets a
 * window handle from the host, and tries each adapter through TryBindOnAdapter, putting the last
 * successful one first. Every Direct3D call goes through a raw COM vtable pointer read by Method.
 * Release drops the Direct3D9Ex object and forgets the bind state.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using Brireria.Base.Log;
using Vortice.Direct3D9;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 在 D3D9Ex 设备上打开 Qt 渲染器给出的共享纹理句柄，把 device/texture/surface 交给显示宿主。
    /// 先试上次成功的适配器，再依次试其余适配器；同一句柄、同一像素尺寸时沿用已有纹理。
    /// </summary>
    public unsafe class GpuSharedTexturePresenterV2
    {
        private const uint D3D_SDK_VERSION = 32;
        private const int D3DDEVTYPE_HAL = 1;
        private const uint D3DCREATE_FPU_PRESERVE = 0x2;
        private const uint D3DCREATE_MULTITHREADED = 0x4;
        private const uint D3DCREATE_HARDWARE_VERTEXPROCESSING = 0x40;
        private const int D3DSWAPEFFECT_DISCARD = 1;
        private const uint D3DPRESENT_INTERVAL_IMMEDIATE = 0x80000000;
        private const uint D3DUSAGE_RENDERTARGET = 0x1;
        private const int D3DFMT_A8R8G8B8 = 21;
        private const int D3DPOOL_DEFAULT = 0;

        // COM 虚表序号
        private const int VtRelease = 2;
        /// <summary>
        /// GetAdapterCount, GetAdapterIdentifier and CreateDeviceEx index the IDirect3D9Ex table;
        /// CreateTexture indexes the device table and GetSurfaceLevel the texture table.
        /// </summary>
        private const int VtGetAdapterCount = 4;
        private const int VtGetAdapterIdentifier = 5;
        private const int VtCreateDeviceEx = 20;
        private const int VtCreateTexture = 23;
        private const int VtGetSurfaceLevel = 18;

        // D3DADAPTER_IDENTIFIER9：Driver[512]、Description[512]、DeviceName[32]……共 1100 字节
        private const int AdapterIdentifierSize = 1100;
        /// <summary>
        /// The description text begins right after the 512-byte Driver field and is read as an ANSI
        /// string.
        /// </summary>
        private const int AdapterDescriptionOffset = 512;

        /// <summary>
        /// The field order must match the native structure, because a pointer to it is passed
        /// straight to CreateDeviceEx; fields that are not set stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct D3DPRESENT_PARAMETERS
        {
            public uint BackBufferWidth;
            public uint BackBufferHeight;
            public int BackBufferFormat;
            public uint BackBufferCount;
            public int MultiSampleType;
            public uint MultiSampleQuality;
            public int SwapEffect;
            public IntPtr hDeviceWindow;
            public int Windowed;
            public int EnableAutoDepthStencil;
            public int AutoDepthStencilFormat;
            public uint Flags;
            public uint FullScreen_RefreshRateInHz;
            public uint PresentationInterval;
        }

        /// <summary>
        /// Returns an HRESULT, where a negative value means failure; the out pointer is the
        /// IDirect3D9Ex object.
        /// </summary>
        [DllImport("d3d9.dll")]
        private static extern int Direct3DCreate9Ex(uint sdkVersion, out IntPtr d3d9Ex);

        private readonly IGpuTextureBindHost _host;
        /// <summary>
        /// Raw Direct3D9Ex pointer owned by this class, created on first bind and released in
        /// Release.
        /// </summary>
        private IntPtr _d3d;
        /// <summary>
        /// Device from the last successful bind; it is reused only for the same adapter ordinal,
        /// where -1 means none.
        /// </summary>
        private IDirect3DDevice9Ex _device;
        private int _deviceOrdinal = -1;
        /// <summary>
        /// Handle and pixel size of the last successful bind, used to detect duplicate requests.
        /// </summary>
        private IntPtr _boundHandle;
        private int _boundWidth;
        private int _boundHeight;

        public GpuSharedTexturePresenterV2(IGpuTextureBindHost host)
        {
            _host = host;
        }

        public GpuPresentResult PresentSharedTexture(GpuPresentRequest request)
        {
            var size = RenderControlBase.GetRenderSize(request.Host as Visual, request.LayoutWidth, request.LayoutHeight);
            int width = size.PixelWidth;
            int height = size.PixelHeight;
            // A zero handle or a non-positive size returns before any Direct3D call and leaves the
            // bind state untouched.
            if (request.SharedHandle == IntPtr.Zero || width <= 0 || height <= 0)
            {
                return new GpuPresentResult(GpuPresentOutcome.InvalidRequest, _deviceOrdinal, width, height, 0);
            }

            // The host must also report an opened texture, so the same handle and size bind again
            // once the host has none.
            if (_host.HasOpenedSharedTexture && request.SharedHandle == _boundHandle && width == _boundWidth && height == _boundHeight)
            {
                return new GpuPresentResult(GpuPresentOutcome.SkippedDuplicate, _deviceOrdinal, width, height, 0);
            }

            BindAcrossAdaptersResult bind = BindAcrossAdapters(request.SharedHandle, width, height);
            if (!bind.Success)
            {
                NLogHelper.LogError(LogModuleType.UiProgram,
                    $"[GpuSharedTexturePresenterV2] 绑定失败 window={request.WindowId} phase={request.Phase} size={width}x{height} " +
                    $"reason={bind.Attempt.FailureReason} hr=0x{bind.Attempt.HResult:X8} {bind.Attempt.FailureDetail}");
                _host.NotifyBindFailed();
                // Reports ordinal -1 and the HRESULT of the last attempt, keeping the previous
                // bound handle and size.
                return new GpuPresentResult(GpuPresentOutcome.BindFailed, -1, width, height, bind.Attempt.HResult);
            }

            // Recorded only after success, so a failed bind is retried on the next request.
            _boundHandle = request.SharedHandle;
            _boundWidth = width;
            _boundHeight = height;
            return new GpuPresentResult(GpuPresentOutcome.Success, bind.SelectedAdapterOrdinal, width, height, 0);
        }

        /// <summary>
        /// 释放 D3D9Ex 对象；device/texture/surface 由宿主释放
        /// </summary>
        public void Release()
        {
            if (_d3d != IntPtr.Zero)
            {
                ReleaseCom(_d3d);
                _d3d = IntPtr.Zero;
            }
            // Only the reference is dropped; with the ordinal reset to -1, the next bind creates a
            // fresh device.
            _device = null;
            _deviceOrdinal = -1;
            _boundHandle = IntPtr.Zero;
            _boundWidth = 0;
            _boundHeight = 0;
        }

        private BindAcrossAdaptersResult BindAcrossAdapters(IntPtr sharedHandle, int width, int height)
        {
            // Placeholder result used if no adapter is tried. With zero adapters, the method fails
            // with reason None and HRESULT 0.
            var last = new AdapterBindAttemptResult(-1, string.Empty, false, false, 0, AdapterBindFailureReason.None, string.Empty);
            if (_d3d == IntPtr.Zero)
            {
                // Created lazily and kept across calls until Release.
                int hr = Direct3DCreate9Ex(D3D_SDK_VERSION, out _d3d);
                if (hr < 0 || _d3d == IntPtr.Zero)
                {
                    last = last with { HResult = hr, FailureReason = AdapterBindFailureReason.CreateDeviceFailed, FailureDetail = "Direct3DCreate9Ex" };
                    return new BindAcrossAdaptersResult(false, -1, string.Empty, last);
                }
            }

            IntPtr hwnd = _host.ResolveDeviceWindowHandle();
            if (hwnd == IntPtr.Zero)
            {
                last = last with { FailureReason = AdapterBindFailureReason.NoWindowHandle };
                return new BindAcrossAdaptersResult(false, -1, string.Empty, last);
            }

            // Adapter count comes through the IDirect3D9Ex vtable.
            int count = (int)((delegate* unmanaged[Stdcall]<IntPtr, uint>)Method(_d3d, VtGetAdapterCount))(_d3d);
            var ordinals = Enumerable.Range(0, count).ToList();
            // Moves the remembered adapter to the front, so with 3 adapters and ordinal 2 the
            // order becomes 2, 0, 1. If that ordinal no longer exists, Remove fails and the order
            // stays unchanged.
            if (_deviceOrdinal >= 0 && ordinals.Remove(_deviceOrdinal))
            {
                ordinals.Insert(0, _deviceOrdinal);
            }

            foreach (int ordinal in ordinals)
            {
                // Each attempt overwrites last, so a total failure reports the final adapter's
                // reason.
                last = TryBindOnAdapter(ordinal, hwnd, sharedHandle, width, height);
                if (last.BindSucceeded)
                {
                    return new BindAcrossAdaptersResult(true, ordinal, last.AdapterName, last);
                }
            }
            return new BindAcrossAdaptersResult(false, -1, string.Empty, last);
        }

        private AdapterBindAttemptResult TryBindOnAdapter(int ordinal, IntPtr hwnd, IntPtr sharedHandle, int width, int height)
        {
            string name = GetAdapterName(ordinal);
            bool created = false;
            // A device is reused only when it belongs to this same adapter; otherwise a new one is
            // created.
            IDirect3DDevice9Ex device = _device != null && _deviceOrdinal == ordinal ? _device : null;
            int hr;
            if (device == null)
            {
                // A 1×1 windowed back buffer is enough to create the device; the shared texture
                // carries its own size.
                var pp = new D3DPRESENT_PARAMETERS
                {
                    BackBufferWidth = 1,
                    BackBufferHeight = 1,
                    SwapEffect = D3DSWAPEFFECT_DISCARD,
                    hDeviceWindow = hwnd,
                    Windowed = 1,
                    PresentationInterval = D3DPRESENT_INTERVAL_IMMEDIATE,
                };
                IntPtr devicePtr;
                // Arguments are the adapter ordinal, the HAL device type, the window and the
                // behaviour flags. The null pointer passes no fullscreen display mode.
                hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, int, IntPtr, uint, D3DPRESENT_PARAMETERS*, IntPtr, IntPtr*, int>)Method(_d3d, VtCreateDeviceEx))(
                    _d3d, (uint)ordinal, D3DDEVTYPE_HAL, hwnd,
                    D3DCREATE_HARDWARE_VERTEXPROCESSING | D3DCREATE_MULTITHREADED | D3DCREATE_FPU_PRESERVE,
                    &pp, IntPtr.Zero, &devicePtr);
                if (hr < 0 || devicePtr == IntPtr.Zero)
                {
                    return new AdapterBindAttemptResult(ordinal, name, false, false, hr, AdapterBindFailureReason.CreateDeviceFailed, "CreateDeviceEx");
                }
                device = new IDirect3DDevice9Ex(devicePtr);
                created = true;
            }

            IntPtr dev = device.NativePointer;
            IntPtr texturePtr;
            IntPtr handle = sharedHandle;
            // Because a non-null share handle is passed in, D3D9Ex opens the existing shared
            // resource instead of allocating one, so the width, height and format must match what
            // the renderer created.
            hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint, uint, int, int, IntPtr*, IntPtr*, int>)Method(dev, VtCreateTexture))(
                dev, (uint)width, (uint)height, 1, D3DUSAGE_RENDERTARGET, D3DFMT_A8R8G8B8, D3DPOOL_DEFAULT, &texturePtr, &handle);
            if (hr < 0 || texturePtr == IntPtr.Zero)
            {
                // Only a device created in this attempt is released; a reused _device stays alive.
                if (created) ReleaseCom(dev);
                return new AdapterBindAttemptResult(ordinal, name, created, false, hr, AdapterBindFailureReason.OpenSharedTextureFailed, "CreateTexture");
            }

            IntPtr surfacePtr;
            // Level 0 is the full-size surface of the single-level texture.
            hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Method(texturePtr, VtGetSurfaceLevel))(texturePtr, 0, &surfacePtr);
            if (hr < 0 || surfacePtr == IntPtr.Zero)
            {
                // The texture opened above is released, and a newly created device as well, so a
                // failed attempt leaks neither.
                ReleaseCom(texturePtr);
                if (created) ReleaseCom(dev);
                return new AdapterBindAttemptResult(ordinal, name, created, false, hr, AdapterBindFailureReason.GetSurfaceFailed, "GetSurfaceLevel");
            }

            // The device is adopted for later reuse, and the host takes ownership of the texture
            // and surface wrappers.
            _device = device;
            _deviceOrdinal = ordinal;
            _host.CommitSharedTextureBind(device, new IDirect3DTexture9(texturePtr), new IDirect3DSurface9(surfacePtr), ordinal, name);
            return new AdapterBindAttemptResult(ordinal, name, created, true, 0, AdapterBindFailureReason.None, string.Empty);
        }

        private string GetAdapterName(int ordinal)
        {
            // Stack buffer of the full identifier size; the flags argument is 0.
            byte* identifier = stackalloc byte[AdapterIdentifierSize];
            int hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, byte*, int>)Method(_d3d, VtGetAdapterIdentifier))(_d3d, (uint)ordinal, 0, identifier);
            // A failed call gives an empty adapter name.
            return hr < 0 ? string.Empty : Marshal.PtrToStringAnsi((IntPtr)(identifier + AdapterDescriptionOffset)) ?? string.Empty;
        }

        private static IntPtr Method(IntPtr com, int index)
        {
            // Reads the vtable pointer from the object's first field, then the entry at index ×
            // pointer size. For example, slot 20 on a 64-bit process is at byte offset 160.
            return Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), index * IntPtr.Size);
        }

        /// <summary>
        /// Calls Release through vtable slot VtRelease, ignoring the returned reference count.
        /// </summary>
        private static void ReleaseCom(IntPtr com)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, uint>)Method(com, VtRelease))(com);
        }
    }
}
