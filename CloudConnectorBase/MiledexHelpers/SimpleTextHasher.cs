using System;
using System.Security.Cryptography;

namespace MiledexHelpers.StringHelpers
{
    /// <summary>
    /// Makes the app key, which becomes the relay endpoint path, so it holds only hex digits.
    /// </summary>
    public static class SimpleTextHasher
    {
        public static string GenerateApiKey()
        {
            var bytes = new byte[32];
            using (var random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "").ToLower();
        }
    }
}
