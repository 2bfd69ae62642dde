/*
 * Resolves the DefaultConnection string from application configuration once, decrypting it when it
 * is wrapped as ENC(base64) and passing plain values through unchanged, then runs SQL text against
 * SQL Server with a new connection per call. The three Execute methods share only that cached
 * string. EncryptConnectionString produces values DecryptConnectionString accepts, because both
 * use the same AES-CBC/PKCS7 settings and key material.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace SensoryProfileAssessment.DAL.Infrastructure
{
    public static class SqlDbHelper
    {
        /// <summary>
        /// Matched case-insensitively by DecryptConnectionString, so "enc(...)" is also treated as
        /// encrypted; the closing ")" is checked separately.
        /// </summary>
        private const string EncryptedPrefix = "ENC(";
        private static readonly byte[] CryptoKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
        private static readonly byte[] CryptoIv = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAA==");
        /// <summary>
        /// Resolved by the static initializer. A missing or undecryptable setting surfaces as a
        /// TypeInitializationException when the class's static fields are first used, which also
        /// blocks the encrypt and decrypt helpers.
        /// </summary>
        private static readonly string ConnectionString = ResolveConnectionString();

        private static string ResolveConnectionString()
        {
            var configured = ConfigurationManager.ConnectionStrings["DefaultConnection"]?.ConnectionString;
            if (string.IsNullOrWhiteSpace(configured))
            {
                throw new InvalidOperationException("缺少 DefaultConnection 连接字符串配置。");
            }

            // Trimming first keeps surrounding whitespace in the config value from defeating the
            // prefix and suffix checks.
            return DecryptConnectionString(configured.Trim());
        }

        public static string EncryptConnectionString(string plainText)
        {
            if (string.IsNullOrWhiteSpace(plainText))
            {
                throw new ArgumentException("连接字符串不能为空。", nameof(plainText));
            }

            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = CryptoKey;
                aes.IV = CryptoIv;

                var bytes = Encoding.UTF8.GetBytes(plainText);
                using (var encryptor = aes.CreateEncryptor())
                {
                    var cipher = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    return EncryptedPrefix + Convert.ToBase64String(cipher) + ")";
                }
            }
        }

        public static string DecryptConnectionString(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("连接字符串不能为空。", nameof(value));
            }

            // Values without the prefix are returned as they are, so plain-text configurations
            // keep working.
            if (!value.StartsWith(EncryptedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }

            if (!value.EndsWith(")", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("连接字符串密文格式无效，应为 ENC(base64)。");
            }

            // Strips the prefix and the trailing ")"; for "ENC(xyz)" of length 8 this takes
            // Substring(4, 8 - 4 - 1) = "xyz".
            var cipherBase64 = value.Substring(EncryptedPrefix.Length, value.Length - EncryptedPrefix.Length - 1);
            try
            {
                var cipher = Convert.FromBase64String(cipherBase64);
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = CryptoKey;
                    aes.IV = CryptoIv;

                    using (var decryptor = aes.CreateDecryptor())
                    {
                        var plain = decryptor.TransformFinalBlock(cipher, 0, cipher.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("连接字符串解密失败，请检查 ENC(...) 密文与密钥配置。", ex);
            }
        }

        /// <summary>
        /// Fill opens and closes the connection itself, so no Open call is needed. A SqlParameter
        /// can belong to only one command's collection, so callers pass fresh parameter objects on
        /// every call.
        /// </summary>
        public static DataTable ExecuteDataTable(string sql, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, connection))
            using (var adapter = new SqlDataAdapter(cmd))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// Returns the first column of the first row: null when no rows come back, DBNull.Value
        /// when that cell is NULL.
        /// </summary>
        public static object ExecuteScalar(string sql, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, connection))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                connection.Open();
                return cmd.ExecuteScalar();
            }
        }

        public static int ExecuteNonQuery(string sql, params SqlParameter[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, connection))
            {
                if (parameters != null && parameters.Length > 0)
                {
                    cmd.Parameters.AddRange(parameters);
                }

                connection.Open();
                return cmd.ExecuteNonQuery();
            }
        }
    }
}
