/*
 * Zeroes byte and char arrays in place, and overwrites a file with bytes from
 * Crypto.Container.Random before deleting it. Null arrays and missing files are ignored.
 */
using System;
using System.IO;

namespace GalnoNo.Common
{
    public static class SecureBytes
    {
        public static void Wipe(byte[] data)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
        }

        public static void Wipe(char[] data)
        {
            if (data != null) Array.Clear(data, 0, data.Length);
        }

        // Overwrite before delete so the file's contents do not linger on disk.
        // Flash wear levelling makes this best-effort.
        public static void ShredFile(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return;
            // Clearing read-only lets both the write open and the final delete succeed.
            if (fi.IsReadOnly) fi.IsReadOnly = false;

            long len = fi.Length;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                var buf = new byte[64 * 1024];
                long left = len;
                while (left > 0)
                {
                    // Works in 64 KiB chunks, so a 150 KiB file is written as 64, 64 and 22 KiB.
                    int n = (int)Math.Min(buf.Length, left);
                    byte[] rnd = Crypto.Container.Random(n);
                    fs.Write(rnd, 0, n);
                    left -= n;
                }
                // Flush(true) pushes the bytes through the OS cache to the disk before the file is
                // deleted.
                fs.Flush(true);
            }
            File.Delete(path);
        }
    }
}
