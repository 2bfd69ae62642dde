/*
 * Salted SHA-256 password hashing: GenerateSalt makes a random Base64 salt, and Hash combines the
 * password with that salt into an uppercase hex digest. The same salt must be passed back to Hash
 * to reproduce a stored hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace SensoryProfileAssessment.BLL.Services
{
    /// <summary>
    /// 密码加盐哈希：SHA-256(密码 + 盐)，结果为大写十六进制字符串，与 AssessorUser.PasswordHash 比较。
    /// </summary>
    public static class PasswordHasher
    {
        public static string GenerateSalt()
        {
            // 16 random bytes encode to a 24-character Base64 string, with two padding characters.
            var bytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            return Convert.ToBase64String(bytes);
        }

        public static string Hash(string plainPassword, string salt)
        {
            using (var sha = SHA256.Create())
            {
                // A null password or salt counts as empty, and the password comes before the salt
                // in the UTF-8 input.
                var digest = sha.ComputeHash(Encoding.UTF8.GetBytes((plainPassword ?? string.Empty) + (salt ?? string.Empty)));
                // BitConverter writes each of the 32 digest bytes as two uppercase hex digits
                // joined by dashes; removing the dashes leaves 64 characters.
                return BitConverter.ToString(digest).Replace("-", string.Empty);
            }
        }
    }
}
