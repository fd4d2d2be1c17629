/*
 * Turns a pattern border style number into its image path and a border width equal to the image's
 * pixel height. TryGetByMvalue looks the number up in MemberValue.PatternBorderStyles.
 * TryReadPngHeight then reads only the first 24 bytes of the file to check the PNG signature and
 * IHDR chunk and to decode the height.
 */
using System;
using System.IO;
using System.Linq;
using Brireria.Core.Program.Models.JsonModel;

namespace Brireria.UI.Program.Helper
{
    /// <summary>
    /// 内置图形边框目录：样式号对应 Images/PatternBorder 下的图片，边框宽度为图片（PNG）的像素高度
    /// </summary>
    public static class PatternBorderCatalog
    {
        /// <summary>
        /// 按样式号查找；没有该样式、图片不是 PNG 或读不出高度时返回 false
        /// </summary>
        public static bool TryGetByMvalue(int mvalue, out (int BorderWidth, string ImagePath) entry)
        {
            entry = default;
            // If several styles share a number, FirstOrDefault returns the first one in the list.
            var style = MemberValue.PatternBorderStyles.FirstOrDefault(x => x.Mvalue == mvalue);
            // A header that parses but gives a height of zero is also rejected, so entry stays
            // default.
            if (style == null || !TryReadPngHeight(style.ImagePath, out var height) || height <= 0)
            {
                return false;
            }

            entry = (height, style.ImagePath);
            return true;
        }

        /// <summary>
        /// PNG：8 字节签名后第一个块为 IHDR，宽、高为其后的两个大端 4 字节整数（偏移 16、20）
        /// </summary>
        private static bool TryReadPngHeight(string path, out int height)
        {
            height = 0;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            var head = new byte[24];
            using (var stream = File.OpenRead(path))
            {
                // A file shorter than 24 bytes cannot hold the signature and the IHDR height, so
                // it is treated as unreadable.
                if (stream.ReadAtLeast(head, head.Length, false) < head.Length)
                {
                    return false;
                }
            }

            if (head[0] != 0x89 || head[1] != (byte)'P' || head[2] != (byte)'N' || head[3] != (byte)'G'
                || head[12] != (byte)'I' || head[13] != (byte)'H' || head[14] != (byte)'D' || head[15] != (byte)'R')
            {
                return false;
            }

            // The height is read as a big-endian value: bytes 00 00 01 2C at offsets 20 to 23 give
            // 300.
            height = (head[20] << 24) | (head[21] << 16) | (head[22] << 8) | head[23];
            return true;
        }
    }
}
