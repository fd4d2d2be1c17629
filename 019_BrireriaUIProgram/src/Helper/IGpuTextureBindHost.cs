using Vortice.Direct3D9;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 共享纹理的显示宿主：presenter 绑定成功后把 device/texture/surface 交给它
    /// </summary>
    public interface IGpuTextureBindHost
    {
        /// <summary>
        /// 是否已打开过共享纹理
        /// </summary>
        bool HasOpenedSharedTexture { get; }

        /// <summary>
        /// 绑定成功：宿主接管 texture 与 surface；device 与上次相同时为复用
        /// </summary>
        void CommitSharedTextureBind(IDirect3DDevice9Ex device, IDirect3DTexture9 texture, IDirect3DSurface9 surface, int ordinal, string adapterName);

        /// <summary>
        /// 创建 D3D9 设备所用的窗口句柄
        /// </summary>
        IntPtr ResolveDeviceWindowHandle();

        /// <summary>
        /// 所有适配器都绑定失败
        /// </summary>
        void NotifyBindFailed();
    }
}
