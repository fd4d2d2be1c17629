namespace Brireria.Base.Utils.Helper
{
    /// <summary>
    /// 角度统一工具类
    /// 统一所有角度格式（0/90/180/270），避免多套实现导致的歧义
    /// </summary>
    public static class RotationAngleHelper
    {
        /// <summary>
        /// 将角度归一化到 [0, 360)（委托单一真理来源 ImageTransformStateHelper.Normalize）
        /// </summary>
        /// <param name="angle">原始角度</param>
        /// <returns>归一化后的角度</returns>
        public static int Normalize(int angle)
        {
            return ImageTransformStateHelper.Normalize(angle);
        }

        /// <summary>
        /// 将角度规范化到 0/90/180/270
        /// </summary>
        /// <param name="angle">原始角度</param>
        /// <returns>规范化后的角度（0/90/180/270）</returns>
        public static int NormalizeToStep90(int angle)
        {
            var normalized = Normalize(angle);
            const int stepAngle = 90;
            // Integer division after normalizing rounds in-between angles down. For example, 135
            // gives 90, and -45 becomes 315 and then 270.
            return (normalized / stepAngle) * stepAngle;
        }
    }
}
