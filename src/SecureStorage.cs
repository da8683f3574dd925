using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// Helper class for securely storing sensitive data using Windows DPAPI
    /// </summary>
    internal static class SecureStorage
    {
        /// <summary>
        /// Encrypts a string using Windows DPAPI and protects it with the current user's credentials
        /// </summary>
        /// <param name="plainText">The plain text to encrypt</param>
        /// <returns>Base64 encoded encrypted string</returns>
        public static string EncryptString(string plainText)
        {
            // Null and empty pass through unchanged, so stored empty secrets stay empty and not
            // Base64 text.
            if (string.IsNullOrEmpty(plainText))
                return plainText;

            try
            {
                // CurrentUser scope ties the ciphertext to this Windows user, so another account
                // cannot decrypt the stored file.
                byte[] encryptedData = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(plainText),
                    null,
                    DataProtectionScope.CurrentUser);

                return Convert.ToBase64String(encryptedData);
            }
            catch (Exception ex)
            {
                LogToFile($"Error encrypting string: {ex.Message}");
                // The error is logged and rethrown, so a caller never stores plain text by
                // mistake.
                throw;
            }
        }

        /// <summary>
        /// Decrypts a string that was encrypted using Windows DPAPI
        /// </summary>
        /// <param name="encryptedText">Base64 encoded encrypted string</param>
        /// <returns>The decrypted string</returns>
        public static string DecryptString(string encryptedText)
        {
            // Mirrors EncryptString: null and empty come back unchanged.
            if (string.IsNullOrEmpty(encryptedText))
                return encryptedText;

            try
            {
                // Text that is not valid Base64, such as a plain secret written by hand into the
                // file, throws here before decryption.
                byte[] encryptedData = Convert.FromBase64String(encryptedText);
                byte[] decryptedData = ProtectedData.Unprotect(
                    encryptedData,
                    null,
                    DataProtectionScope.CurrentUser);

                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (Exception ex)
            {
                LogToFile($"Error decrypting string: {ex.Message}");
                // Rethrown so the caller decides the fallback; the tenant loader clears the
                // secret.
                throw;
            }
        }

        /// <summary>
        /// Logs a message to the security log file
        /// </summary>
        /// <param name="message">The message to log</param>
        private static void LogToFile(string message)
        {
            try
            {
                // Same folder rule as the other logs: it lives beside the executable and write
                // failures are ignored.
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "secure_storage.log");
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
            }
            catch
            {
                // Ignore logging errors
            }
        }
    }
}
