/*
 * Reads a 128-byte embedded resource as fixed slices: 32-byte SHA-256 values for component files
 * and a 64-byte tail returned as Base64. Open hashes a component file and returns the open stream
 * only when the digest matches its slice.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Talreto
{
    internal static class CoreSeal
    {
        static byte[] Segment(int offset, int size)
        {
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("TALRETO.Core"))
            {
                // Any resource that is missing or not exactly 128 bytes long stops every caller.
                if (source == null || source.Length != 128) throw new InvalidDataException("Переустановите компоненты TALRETO.");
                source.Position = offset;
                using (BinaryReader reader = new BinaryReader(source)) return reader.ReadBytes(size);
            }
        }

        public static string WebKey()
        {
            // Returns bytes 64 to 127.
            return Convert.ToBase64String(Segment(64, 64));
        }

        /// <summary>
        /// index selects the 32-byte slice at index × 32; index 1 compares bytes 32 to 63. The
        /// returned stream is left at its end after hashing, so callers must seek back before
        /// reading it.
        /// </summary>
        public static FileStream Open(string root, string name, int index)
        {
            string path = Path.Combine(root, name);
            // FileShare.Read lets others read but not write the file while it is checked and in
            // use.
            FileStream file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                using (SHA256 digest = SHA256.Create())
                {
                    if (Convert.ToBase64String(digest.ComputeHash(file)) != Convert.ToBase64String(Segment(index * 32, 32)))
                        throw new InvalidDataException("Неверная версия или повреждение " + name + ". Восстановите комплект TALRETO.");
                }
                return file;
            }
            catch { file.Dispose(); throw; }
        }
    }
}
