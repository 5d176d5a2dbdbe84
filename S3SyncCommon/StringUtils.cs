/*
 * Two string helpers. One keeps only letters (any Unicode letter, so é stays), digits, '_' and
 * '-'. The other draws characters from a fixed 62-character alphabet with a cryptographic random
 * generator.
 */
using System.Security.Cryptography;

namespace S3SyncCommon
{
    public static class StringUtils
    {
        private const string RandomAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        /// <summary>
        /// Keeps letters, digits, '_' and '-'; every other character is dropped.
        /// </summary>
        public static string SanitizeWorkstationName(string name)
        {
            return new string(name.Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '-').ToArray());
        }

        public static string GenerateRandomString(int length)
        {
            return new string(RandomNumberGenerator.GetItems<char>(RandomAlphabet, length));
        }
    }
}
