/*
 * Returns a cryptographically random integer starting at minValue.
 */
using System;
using System.Security.Cryptography;

namespace Brireria.Base.Utils.Helper
{
    public static class NumberHelper
    {
        // 使用加密安全的随机数生成器
        public static int GenerateSecureRandomNumber(int minValue, int maxValue)
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                var randomBytes = new byte[4];
                rng.GetBytes(randomBytes);
                // With min 10 and max 20, the remainder by 10 lies in -9..9, its absolute value in
                // 0..9, and adding 10 gives 10..19.
                return Math.Abs(BitConverter.ToInt32(randomBytes, 0) % (maxValue - minValue)) + minValue;
            }
        }
    }
}
