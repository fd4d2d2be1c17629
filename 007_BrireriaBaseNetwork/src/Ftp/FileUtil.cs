/*
 * Declares native entry points for C runtime file I/O in msvcrt.dll and for libcurl's easy
 * interface, so managed code can run FTP transfers through curl. A transfer calls curl_global_init
 * once, gets a handle from curl_easy_init, and sets each option with the curl_easy_setopt overload
 * that matches the option's argument type. It then runs curl_easy_perform, releases the handle
 * with curl_easy_cleanup, and finally calls curl_global_cleanup. The fopen, fread, fwrite and
 * fclose bindings work on native FILE streams for local files, and the callback delegates use
 * Cdecl to match libcurl.
 */
using System.Runtime.InteropServices;

namespace Brireria.Base.Network.Ftp;

/// <summary>
/// 由于.net原生FTP不支持断点续传，故采用了curl的方法.
/// 需要引用curl库文件libcurl-x64.dll，否则ftp相关的方法不能被调起。
/// </summary>
public class FileUtil
{

    /// <summary>
    /// Returns the number of whole elements read, which can be less than count at end of file or on
    /// error; the stream must come from fopen and still be open.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fread")]
    public static extern int fread(
     IntPtr buffer,
     int size,
     int count,
     IntPtr stream);


    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fwrite")]
    public static extern int fwrite(
     IntPtr buffer,
     int size,
     int count,
     IntPtr stream);


    /// <summary>
    /// Bound to _wfopen with CharSet.Unicode, so path and mode go across as UTF-16 and non-ASCII
    /// paths work; it returns IntPtr.Zero when the file cannot be opened, which must be checked
    /// before any other call.
    /// </summary>
    [DllImport("msvcrt.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl, EntryPoint = "_wfopen")]
    public static extern IntPtr fopen(string path, string mode);


    /// <summary>
    /// Flushes buffered writes and closes the stream; each pointer from fopen must be closed
    /// exactly once.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fclose")]
    public static extern int fclose(IntPtr stream);

}

/// <summary>
/// Every delegate passed to setopt must stay referenced from managed code while the handle can
/// still call it, or the garbage collector may free it while curl holds the function pointer.
/// </summary>
public class CurlDll
{
    /// <summary>
    /// The library is loaded by file name at the first call; if it cannot be found, that call
    /// throws DllNotFoundException.
    /// </summary>
    const string LIBCURL = "libcurl-x64.dll";



    /// <summary>
    /// Returning a non-zero value from this callback makes libcurl abort the transfer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int _CurlProgressCallback(
     IntPtr extraData,		// 回调函数指定的自定义传输数据（参数 CURLOPT_PROGRESSDATA）
     long dlTotal,       // 预计要下载的总数据
     long dlNow,         // 已下载的数据
     long ulTotal,       // 预计要上传的总数据
     long ulNow        // 已上传的总数据
     );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int _CurlDebugCallback(
        IntPtr ptrCurl,     // curl 本次传输的句柄
        CurlInfoType infoType, // 信息类型
        IntPtr message,     // 字符串信息的指针（不以零结尾，按 size 读取）
        int size,            // 字符串信息的长度
        IntPtr ptrUserData    // 回调函数指定的自定义传输数据（参数 CURLOPT_DEBUGDATA）
        );

    /// <summary>
    /// When used as a write callback, returning anything other than sz * nmemb makes libcurl stop
    /// with an error; e.g. sz 1 and nmemb 4096 expects 4096 back.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int _CurlGenericCallback(
        IntPtr ptr,         // 数据指针
        int sz,            // 每一个元素的大小（字节）
        int nmemb,          // 元素的总个数
        IntPtr userdata);     // 用户自定义数据（参数 CURLOPT_WRITEDATA）

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int _CurlSslCtxCallback(IntPtr ctx, IntPtr parm);// 自定义数据（参数 CURLOPT_SSL_CTX_DATA）

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate CurlIoError _CurlIoctlCallback(
     CurlIoCommand cmd,  // 操作命令
     IntPtr parm         // 自定义数据（参数 CURLOPT_IOCTLDATA）
     );

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate long _CurlDataCallback(
        IntPtr ptr,
        int dlTotal,       // 数据总长度
        int dlNow,         // 数据当前长度
        IntPtr stream);

    // CURL 初始化启动方法
    [DllImport(LIBCURL, EntryPoint = "curl_global_init", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_global_init(int flags);

    // CURL 终止方法
    [DllImport(LIBCURL, EntryPoint = "curl_global_cleanup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void curl_global_cleanup();

    // CURL 建立会话句柄，返回句柄的指针
    [DllImport(LIBCURL, EntryPoint = "curl_easy_init", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr curl_easy_init();

    // CURL 销毁会话句柄
    [DllImport(LIBCURL, EntryPoint = "curl_easy_cleanup", CallingConvention = CallingConvention.Cdecl)]
    public static extern void curl_easy_cleanup(IntPtr pCurl);

    // CURL 设置 CURLoption 选项（指针类型的参数）
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, IntPtr parm);
    /// <summary>
    /// libcurl's setopt is variadic, so each overload fixes how the third argument is marshaled,
    /// and the caller must pick the one matching the option, e.g. a URL goes through the string
    /// overload.
    /// </summary>
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, string parm);
    /// <summary>
    /// Lets callers pass bytes they have already encoded, such as a zero-terminated UTF-8 string,
    /// instead of the default ANSI string marshaling.
    /// </summary>
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, byte[] parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, long parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, bool parm);

    // CURL 设置 CURLoption 选项（委托类型的参数）
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlGenericCallback parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlProgressCallback parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlDebugCallback parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlSslCtxCallback parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlIoctlCallback parm);
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, _CurlDataCallback parm);

    // CURL 设置 CURLoption 选项（ref 参数）
    [DllImport(LIBCURL, EntryPoint = "curl_easy_setopt", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_setopt(IntPtr pCurl, CurlOption opt, ref long parm);

    /// <summary>
    /// 特殊编码
    /// </summary>
    public static string curl_escape(byte[] pCurl, int parm) => TakeCurlString(curl_escape_native(pCurl, parm));
    public static string curl_escape(string pCurl, int parm) => TakeCurlString(curl_escape_native(pCurl, parm));

    /// <summary>
    /// Returns IntPtr so the native buffer is released with curl_free in TakeCurlString rather than
    /// by the marshaler.
    /// </summary>
    [DllImport(LIBCURL, EntryPoint = "curl_escape", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr curl_escape_native(byte[] pCurl, int parm);
    [DllImport(LIBCURL, EntryPoint = "curl_escape", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr curl_escape_native(string pCurl, int parm);
    [DllImport(LIBCURL, EntryPoint = "curl_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void curl_free(IntPtr p);

    /// <summary>
    /// Copies the escaped text into a managed string and frees the native buffer in finally, so the
    /// buffer is released even if the copy throws.
    /// </summary>
    private static string TakeCurlString(IntPtr p)
    {
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringAnsi(p); }
        finally { curl_free(p); }
    }


    // CURL 执行 HTTP 请求
    [DllImport(LIBCURL, EntryPoint = "curl_easy_perform", CallingConvention = CallingConvention.Cdecl)]
    public static extern CurlCode curl_easy_perform(IntPtr pCurl);

    // 构建 CURL list 列表
    [DllImport(LIBCURL, EntryPoint = "curl_slist_append", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr curl_slist_append(IntPtr list, string str);
    /// <summary>
    /// Each append returns the new list head, starting from IntPtr.Zero for an empty list; the
    /// final head is what setopt and curl_slist_free_all take.
    /// </summary>
    [DllImport(LIBCURL, EntryPoint = "curl_slist_append", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr curl_slist_append(IntPtr list, byte[] str);

    // 释放 CURL list 列表
    [DllImport(LIBCURL, EntryPoint = "curl_slist_free_all", CallingConvention = CallingConvention.Cdecl)]
    public static extern void curl_slist_free_all(IntPtr list);
}
