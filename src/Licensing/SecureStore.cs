using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CadDash.Licensing
{
    /// <summary>
    /// Small string values kept one file per key under ApplicationData/CadDash, protected for the
    /// current user.
    /// </summary>
    public static class SecureStore
    {
        private static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CadDash");

        private static string PathOf(string key) => Path.Combine(Folder, key + ".dat");

        /// <summary>
        /// Null when the file is absent or cannot be read or unprotected.
        /// </summary>
        public static string Load(string key)
        {
            try
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(PathOf(key)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when a file is kept for the key, even one that Load cannot read.
        /// </summary>
        public static bool Exists(string key) => File.Exists(PathOf(key));

        public static void Save(string key, string value)
        {
            Directory.CreateDirectory(Folder);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(PathOf(key), data);
        }

        public static void Delete(string key)
        {
            if (File.Exists(PathOf(key)))
                File.Delete(PathOf(key));
        }
    }
}
