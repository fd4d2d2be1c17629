// Stand-in for Vortice.Direct3D9 (Direct3D 9 bindings), which no registry here serves. Plain
// stand-in: it only carries a native pointer that it was given; it calls no Direct3D and frees nothing.
namespace Vortice.Direct3D9;

public class IDirect3DTexture9 : IDisposable
{
    public IDirect3DTexture9(IntPtr nativePointer)
    {
        NativePointer = nativePointer;
    }

    public IntPtr NativePointer { get; private set; }

    public void Dispose()
    {
        NativePointer = IntPtr.Zero;
    }
}
