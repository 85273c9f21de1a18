/*
 * Local file steps of an update: atomic saves, hashing, verified copies between builds, and the
 * check whether a running game holds a file.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Deckwreck
{
    internal static class Files
    {
        // Writes beside the file, then swaps it in, so a reader sees the old text or the new.
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        // Lowercase hex sha256 of a file.
        public static string Sha256(string path)
        {
            using (var s = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(s));
        }

        public static string Hex(byte[] hash)
        {
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        public static void TryDelete(string path)
        {
            try { File.Delete(path); } catch (Exception) { }
        }

        // Copies a file that another build already has, through a .part file; true only when the
        // copy has the entry's size and sha256, else nothing is left behind.
        public static bool CopyVerified(string from, string to, FileEntry f)
        {
            string part = to + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(from, part, true);
                if (new FileInfo(part).Length != f.Size || Sha256(part) != f.Sha) { TryDelete(part); return false; }
                if (File.Exists(to)) File.Delete(to);
                File.Move(part, to);
                return true;
            }
            catch (Exception) { TryDelete(part); return false; }
        }

        // True when the file exists and can't be opened for exclusive use, as while a game runs
        // from it.
        public static bool InUse(string path)
        {
            if (!File.Exists(path)) return false;
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (Exception) { return true; }
        }
    }
}
