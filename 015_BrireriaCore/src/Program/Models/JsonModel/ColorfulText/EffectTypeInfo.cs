/*
 * Pairs the effect kind with a texture path; the path is a plain string that is not checked for
 * existence.
 */
using Brireria.Core.Program.Models.Enums;

namespace Brireria.Core.Program.Models.JsonModel.ColorfulText
{
    /// <summary>
    /// 炫彩效果：渐变、淡入淡出或纹理（纹理图片本地路径）
    /// </summary>
    public class EffectTypeInfo
    {
        public ColorfulTextEffectType EffectType { get; set; }

        public string TempTexturePath { get; set; }
    }
}
