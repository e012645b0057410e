using System;
using System.Linq;
using System.Security.Cryptography;

namespace ElsaNex.Services
{
    /// <summary>
    /// The one salted-hash scheme of the toolbox password: PBKDF2 (HMAC-SHA1, 10000 rounds, 32
    /// bytes) over a Base64 salt, stored as Base64. The backend's record and the settings' offline
    /// salt and hash both use it.
    /// </summary>
    public static class CryptoService
    {
        private const int Iterations = 10000;
        private const int HashBytes = 32;

        public static string HashPassword(string password, string salt)
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, Convert.FromBase64String(salt), Iterations))
            {
                return Convert.ToBase64String(derive.GetBytes(HashBytes));
            }
        }

        public static bool VerifyPassword(string password, string salt, string hash)
        {
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(salt) || string.IsNullOrEmpty(hash))
            {
                return false;
            }
            byte[] expected;
            byte[] actual;
            try
            {
                expected = Convert.FromBase64String(hash);
                actual = Convert.FromBase64String(HashPassword(password, salt));
            }
            catch (FormatException)
            {
                return false;
            }
            return expected.SequenceEqual(actual);
        }
    }
}
