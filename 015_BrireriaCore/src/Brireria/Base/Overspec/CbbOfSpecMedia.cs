/*
 * A single process-wide instance that forwards calls to exports of CbbOfSpecMedia.dll through
 * P/Invoke with the Cdecl convention, marshalling strings as UTF-8. Before each native call, the
 * public method stores its callback in a dictionary keyed by the method's name. This keeps the
 * delegate reachable while native code may still call it after the method returns. Only the latest
 * callback per method is held, so a second call to the same method releases the first one's
 * delegate. Results arrive through the int return value and through the callback's code and text
 * pointer.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace Brireria.Base.Overspec
{
    /// <summary>
    /// 超规格媒体 CBB（原生媒体库 CbbOfSpecMedia.dll）的封装：探测、超规格裁决、转码、旋转、拆分。
    /// 各接口通过回调给出结果码与 UTF-8 JSON（或进度文本）指针；回调可能在接口返回后由原生线程调用。
    /// </summary>
    public class CbbOfSpecMedia
    {
        private const string DllName = "CbbOfSpecMedia.dll";

        /// <summary>
        /// 结果回调：code 为 0 表示成功，res 指向 UTF-8 文本
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CbbCallback(int code, IntPtr res);

        /// <summary>
        /// Created eagerly by the static initializer, and the private constructor prevents other
        /// instances.
        /// </summary>
        public static CbbOfSpecMedia Instance { get; } = new CbbOfSpecMedia();

        /// <summary>
        /// 每个接口最近一次传入的回调；原生侧持有函数指针期间不得被回收
        /// </summary>
        private readonly ConcurrentDictionary<string, CbbCallback> _callbacks = new ConcurrentDictionary<string, CbbCallback>();

        private CbbOfSpecMedia()
        {
        }

        /// <summary>
        /// 探测媒体信息，回调 JSON：{"mediaInfo":{...}}
        /// </summary>
        public int nGetSpecMediaInfoParseExp(string mediaPath, CbbCallback callback)
        {
            // Keep runs before the native call, so the delegate is referenced from managed code
            // for as long as the slot keeps it.
            return GetSpecMediaInfoParseExp(mediaPath, Keep(nameof(nGetSpecMediaInfoParseExp), callback));
        }

        /// <summary>
        /// 按设备能力裁决节目是否超规格，请求与回调均为 ProgramData JSON
        /// </summary>
        public int nOverSpecProgramRulingExp(string programJson, CbbCallback callback)
        {
            return OverSpecProgramRulingExp(programJson, Keep(nameof(nOverSpecProgramRulingExp), callback));
        }

        /// <summary>
        /// 按请求 JSON 转码，回调为 0~100 的进度文本
        /// </summary>
        public int nSpecMediaTranscodingExp(string transcodingJson, CbbCallback callback)
        {
            return SpecMediaTranscodingExp(transcodingJson, Keep(nameof(nSpecMediaTranscodingExp), callback));
        }

        /// <summary>
        /// 旋转视频写入 outputPath，返回结果码
        /// </summary>
        public int nRotateVideoExp(string inputPath, int angle, int mode, string outputPath, CbbCallback callback)
        {
            return RotateVideoExp(inputPath, angle, mode, outputPath, Keep(nameof(nRotateVideoExp), callback));
        }

        /// <summary>
        /// 取消正在进行的转码/旋转/拆分
        /// </summary>
        public int nCancelMediaTranscoding(bool cancel, CbbCallback callback)
        {
            // cancel is marshalled as a one-byte value through I1 rather than the default
            // four-byte Win32 BOOL.
            return CancelMediaTranscoding(cancel, Keep(nameof(nCancelMediaTranscoding), callback));
        }

        /// <summary>
        /// 拆分前检查媒体信息，回调给出拆分所需的目标尺寸：{"mediaInfo":{...}}
        /// </summary>
        public int nCheckSplitVideoMediaInfo(string mediaInfoJson, CbbCallback callback)
        {
            return CheckSplitVideoMediaInfo(mediaInfoJson, Keep(nameof(nCheckSplitVideoMediaInfo), callback));
        }

        /// <summary>
        /// 计算拆分片段，回调 JSON：{"segments":[...]}
        /// </summary>
        public int nCalcSplitVideoInfoExp(string mediaInfoJson, CbbCallback callback)
        {
            return CalcSplitVideoInfoExp(mediaInfoJson, Keep(nameof(nCalcSplitVideoInfoExp), callback));
        }

        /// <summary>
        /// 按片段信息拆分视频到 outputDir，回调进度与结果
        /// </summary>
        public int nSplitVideoByInfoExp(string inputPath, string outputDir, string splitInfoJson, CbbCallback callback)
        {
            return SplitVideoByInfoExp(inputPath, outputDir, splitInfoJson, Keep(nameof(nSplitVideoByInfoExp), callback));
        }

        /// <summary>
        /// The indexer overwrites any earlier entry. A null callback is stored as null and also
        /// passed to native code as null.
        /// </summary>
        private CbbCallback Keep(string name, CbbCallback callback)
        {
            _callbacks[name] = callback;
            return callback;
        }

        /// <summary>
        /// EntryPoint maps each private managed name to the exported function name prefixed with n.
        /// </summary>
        [DllImport(DllName, EntryPoint = "nGetSpecMediaInfoParseExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetSpecMediaInfoParseExp([MarshalAs(UnmanagedType.LPUTF8Str)] string mediaPath, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nOverSpecProgramRulingExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int OverSpecProgramRulingExp([MarshalAs(UnmanagedType.LPUTF8Str)] string programJson, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nSpecMediaTranscodingExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SpecMediaTranscodingExp([MarshalAs(UnmanagedType.LPUTF8Str)] string transcodingJson, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nRotateVideoExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RotateVideoExp([MarshalAs(UnmanagedType.LPUTF8Str)] string inputPath, int angle, int mode,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string outputPath, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nCancelMediaTranscoding", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CancelMediaTranscoding([MarshalAs(UnmanagedType.I1)] bool cancel, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nCheckSplitVideoMediaInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CheckSplitVideoMediaInfo([MarshalAs(UnmanagedType.LPUTF8Str)] string mediaInfoJson, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nCalcSplitVideoInfoExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CalcSplitVideoInfoExp([MarshalAs(UnmanagedType.LPUTF8Str)] string mediaInfoJson, CbbCallback callback);

        [DllImport(DllName, EntryPoint = "nSplitVideoByInfoExp", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SplitVideoByInfoExp([MarshalAs(UnmanagedType.LPUTF8Str)] string inputPath,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string outputDir, [MarshalAs(UnmanagedType.LPUTF8Str)] string splitInfoJson,
            CbbCallback callback);
    }
}
