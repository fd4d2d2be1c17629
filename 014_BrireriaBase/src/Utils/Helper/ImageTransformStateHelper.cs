/*
 * Models an image's orientation as an angle plus horizontal and vertical mirror flags, with pure
 * functions that step that state, encode it into output file names and parse it back out of a
 * path. Rotate and flip calls return new states and never touch disk. The naming methods turn a
 * source MD5 and a state into {md5}_{angle}_{mirror}{ext}, and TryParseFromPath reverses that
 * format so a generated file can be traced back to its source MD5. Video names use a shorter
 * two-part form that the three-part parser rejects.
 */
using System;
using System.IO;

namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 图片变换状态（角度 + 镜像）——图片旋转/镜像的单一真理来源（Single Source of Truth）
    /// <para>注意：视频旋转与图片旋转语义完全不同（视频是“建议显示角”，元数据由 FFmpeg 持久化），
    /// 视频旋转继续使用 <see cref="RotationAngleHelper"/> 管理 0/90/180/270。</para>
    /// </summary>
    public readonly record struct ImageTransformState(int Angle, bool FlipH, bool FlipV);

    /// <summary>
    /// <see cref="ImageTransformState"/> 变换辅助方法（纯函数，不落盘）
    /// </summary>
    public static class ImageTransformStateHelper
    {
        /// <summary>
        /// 将角度归一化到 [0, 360)，应对负值与多圈旋转
        /// </summary>
        public static int Normalize(int angle)
        {
            // Plain % keeps the sign of the dividend, so a full circle is added before the second
            // modulo: -90 gives (-90 + 360) % 360 = 270, and 450 gives (90 + 360) % 360 = 90.
            const int fullCircle = 360;
            return (angle % fullCircle + fullCircle) % fullCircle;
        }

        /// <summary>顺时针旋转一次（角度 +90，镜像轴互换）</summary>
        public static ImageTransformState ApplyRotateCw(ImageTransformState s)
        {
            // 顺时针 = 角度 +90、镜像轴翻转：H↔V（否则 90°+H 会错成 90°+V）
            return new ImageTransformState(Normalize(s.Angle + 90), FlipH: s.FlipV, FlipV: s.FlipH);
        }

        /// <summary>逆时针旋转一次（角度 -90，镜像轴互换）</summary>
        public static ImageTransformState ApplyRotateCcw(ImageTransformState s)
        {
            // 逆时针 = 角度 -90、镜像轴翻转：H↔V
            return new ImageTransformState(Normalize(s.Angle - 90), FlipH: s.FlipV, FlipV: s.FlipH);
        }

        /// <summary>水平镜像开关（仅 FlipH 取反）</summary>
        public static ImageTransformState ApplyFlipH(ImageTransformState s) => s with { FlipH = !s.FlipH };

        /// <summary>垂直镜像开关（仅 FlipV 取反）</summary>
        public static ImageTransformState ApplyFlipV(ImageTransformState s) => s with { FlipV = !s.FlipV };

        /// <summary>
        /// 镜像编码 key：N=无 / H=仅横 / V=仅纵 / HV=双向
        /// </summary>
        public static string ToMirrorKey(ImageTransformState s) => (s.FlipH, s.FlipV) switch
        {
            (false, false) => "N",
            (true, false) => "H",
            (false, true) => "V",
            _ => "HV"
        };

        /// <summary>
        /// 由源 MD5 + 变换状态构建旋转文件名：<c>{sourceMd5}_{angle}_{mirrorKey}{ext}</c>
        /// </summary>
        public static string BuildRotateFileName(string sourceMd5, ImageTransformState state, string ext)
        {
            const char separator = '_';
            // The angle is written as stored, not normalized, and ext is appended verbatim, so it
            // must carry its own dot. Angle 90 with only FlipH and ext ".png" yields md5_90_H.png.
            // Only states with angle 0, 90, 180 or 270 can be parsed back by TryParseFromPath.
            return $"{sourceMd5}{separator}{state.Angle}{separator}{ToMirrorKey(state)}{ext}";
        }

        /// <summary>
        /// 由源 MD5 + 变换状态构建旋转文件完整路径
        /// </summary>
        public static string BuildRotateOutputPath(string sourceMd5, ImageTransformState state, string ext)
        {
            return Config.CommonFolderHelper.GetMediaRotatePath(sourceMd5, BuildRotateFileName(sourceMd5, state, ext));
        }

        /// <summary>
        /// 构建视频旋转文件名（视频侧：仅角度维度、镜像永久无 ⇒ <c>{sourceMd5}_{angle}{ext}</c>）
        /// <para>与图片旋转命名族对齐：<c>{md5}_{angle}</c> 形态便于按角度反查 MD5。</para>
        /// </summary>
        public static string BuildVideoRotateFileName(string sourceMd5, int angle, string ext)
        {
            // A bare extension gets a dot prepended, so "mp4" and ".mp4" both give md5_90.mp4,
            // while null or empty leaves the name without an extension.
            var safeExt = string.IsNullOrEmpty(ext)
                ? string.Empty
                : ext.StartsWith('.') ? ext : $".{ext}";
            const char separator = '_';
            return $"{sourceMd5}{separator}{angle}{safeExt}";
        }

        /// <summary>
        /// 判定角度是否为合法离散步进值（0/90/180/270）
        /// </summary>
        public static bool IsValidStepAngle(int angle)
        {
            return angle is 0 or 90 or 180 or 270;
        }

        /// <summary>
        /// 从旋转产物路径反解 MD5 与变换状态（解析契约的单一真理来源，FileStorageHelper 与
        /// MediaTransformSourceMd5Resolver 共用，杜绝双源将 HV 误解为非法镜像）
        /// <para>仅当镜像部分为合法键（N/H/V/HV）且角度为离散步进时返回 true。</para>
        /// </summary>
        public static bool TryParseFromPath(string path, out string sourceMd5, out ImageTransformState state)
        {
            // Outputs are cleared first so every false return leaves an empty MD5 and the default
            // state.
            sourceMd5 = "";
            state = default;

            // Strips the directory and the last extension. The remaining name must split on '_'
            // into exactly three parts, so a two-part video name or an MD5 containing '_' is
            // rejected.
            var name = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(name))
                return false;

            var parts = name.Split('_');
            if (parts.Length != 3)
                return false;

            if (!int.TryParse(parts[1], out var a) || !IsValidStepAngle(a))
                return false;

            var (ok, fh, fv) = parts[2] switch
            {
                "N" => (true, false, false),
                "H" => (true, true, false),
                "V" => (true, false, true),
                "HV" => (true, true, true),
                _ => (false, false, false)
            };
            if (!ok)
                return false;

            sourceMd5 = parts[0];
            state = new ImageTransformState(a, fh, fv);
            return true;
        }
    }
}
