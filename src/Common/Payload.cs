/*
 * Appends a data block to a copy of an executable and reads it back from the running file. Write
 * copies the exe without any earlier payload, then adds the data, its length and an 8-character
 * tag. ReadRaw checks the tag and the length in the file's last 16 bytes and returns the block.
 * Inside that block, WithInfo and SplitInfo may add or remove a small public-info prefix, and Pack
 * and Unpack split data into two parts.
 */
using System;
using System.IO;

namespace GalnoNo.Common
{
    // The image is client.exe + payload + 16-byte trailer:
    //   [data: N bytes][8-byte length LE][8-byte tag]
    // The tag identifies what was baked in.
    public static class Payload
    {
        public const string ClientTag = "CDCLIENT";
        public const string ServerTag = "CDSERVER";
        const int TrailerSize = 16;
        const long MaxPayload = 16L * 1024 * 1024;   // guard against a corrupt length

        // Writes templateExe + payload to a NEW file (templateExe is never overwritten).
        public static void Write(string templateExe, string tag, byte[] data, string outExe)
        {
            Write(File.ReadAllBytes(templateExe), tag, data, outExe);
        }

        // exe is the template client.exe. Any old payload at its own tail is
        // removed first.
        // data -> [CDUI][4-byte len][public info json][... data ...]
        const string InfoMagic = "CDUI";
        const int MaxInfo = 4 * 1024;

        public static void Write(byte[] exe, string tag, byte[] data, string outExe)
        {
            // Cutting a payload already at the template's end makes a second signing replace it
            // rather than stack a new block after it.
            long exeEnd = CleanLength(exe);
            using (var fs = new FileStream(outExe, FileMode.Create, FileAccess.Write))
            {
                fs.Write(exe, 0, (int)exeEnd);
                fs.Write(data, 0, data.Length);
                // A 5000-byte exe with 100 bytes of data gives a 5116-byte file, with the length
                // at offset 5100 and the tag at 5108.
                fs.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
                // Only the first 8 ASCII bytes of the tag are written, and both tag constants are
                // exactly 8 characters long.
                fs.Write(System.Text.Encoding.ASCII.GetBytes(tag), 0, 8);
            }
        }

        public static byte[] ReadSelf(string tag)
        {
            return Read(AppInfo.ExePath, tag);
        }

        public static byte[] Read(string exePath, string tag)
        {
            byte[] info;
            // Returns only the data after any info prefix, or null when no matching trailer is
            // found.
            return SplitInfo(ReadRaw(exePath, tag), out info);
        }

        public static byte[] ReadSelfInfo(string tag)
        {
            byte[] info;
            // Returns the info section alone, or null when the payload is absent or has no valid
            // info prefix.
            SplitInfo(ReadRaw(AppInfo.ExePath, tag), out info);
            return info;
        }

        public static byte[] WithInfo(byte[] info, byte[] data)
        {
            if (info == null || info.Length == 0) return data;
            if (info.Length > MaxInfo) throw new ArgumentException("info");
            // The layout is "CDUI", a 4-byte info length, the info, then the data: 20 bytes of
            // info and 1000 bytes of data give 1028 bytes.
            byte[] r = new byte[8 + info.Length + data.Length];
            System.Text.Encoding.ASCII.GetBytes(InfoMagic, 0, 4, r, 0);
            Buffer.BlockCopy(BitConverter.GetBytes(info.Length), 0, r, 4, 4);
            Buffer.BlockCopy(info, 0, r, 8, info.Length);
            Buffer.BlockCopy(data, 0, r, 8 + info.Length, data.Length);
            return r;
        }

        // Returns the data unchanged when no info is prepended.
        public static byte[] SplitInfo(byte[] data, out byte[] info)
        {
            info = null;
            if (data == null || data.Length < 8
                || System.Text.Encoding.ASCII.GetString(data, 0, 4) != InfoMagic) return data;
            int n = BitConverter.ToInt32(data, 4);
            // A length that is zero, above 4 KiB or past the end means the bytes did not come from
            // WithInfo. They are then returned whole, with info left null.
            if (n <= 0 || n > MaxInfo || n > data.Length - 8) return data;
            info = new byte[n];
            Buffer.BlockCopy(data, 8, info, 0, n);
            byte[] r = new byte[data.Length - 8 - n];
            Buffer.BlockCopy(data, 8 + n, r, 0, r.Length);
            return r;
        }

        static byte[] ReadRaw(string exePath, string tag)
        {
            try
            {
                // Sharing ReadWrite and Delete lets this open succeed while other handles to the
                // file are open for writing or deletion.
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    if (fs.Length < TrailerSize) return null;
                    var trailer = new byte[TrailerSize];
                    fs.Seek(-TrailerSize, SeekOrigin.End);
                    ReadExactly(fs, trailer);

                    if (System.Text.Encoding.ASCII.GetString(trailer, 8, 8) != tag)
                        return null;

                    long len = BitConverter.ToInt64(trailer, 0);
                    // These bounds stop a corrupt or foreign trailer from forcing a huge
                    // allocation or a seek before the file start. Any failure, including an I/O
                    // error caught below, gives null.
                    if (len <= 0 || len > MaxPayload || len > fs.Length - TrailerSize)
                        return null;

                    var data = new byte[len];
                    // In the 5116-byte example this seeks to 5116 - 16 - 100 = 5000, the first
                    // data byte.
                    fs.Seek(-TrailerSize - len, SeekOrigin.End);
                    ReadExactly(fs, data);
                    return data;
                }
            }
            catch { return null; }
        }

        // The exe without any existing payload and trailer.
        public static byte[] Strip(byte[] exe)
        {
            long end = CleanLength(exe);
            if (end == exe.Length) return exe;
            byte[] r = new byte[end];
            Buffer.BlockCopy(exe, 0, r, 0, (int)end);
            return r;
        }

        public static byte[] Pack(byte[] first, byte[] second)
        {
            byte[] r = new byte[4 + first.Length + second.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(first.Length), 0, r, 0, 4);
            Buffer.BlockCopy(first, 0, r, 4, first.Length);
            Buffer.BlockCopy(second, 0, r, 4 + first.Length, second.Length);
            return r;
        }

        public static bool Unpack(byte[] data, out byte[] first, out byte[] second)
        {
            first = second = null;
            if (data == null || data.Length < 4) return false;
            int n = BitConverter.ToInt32(data, 0);
            // An empty first part is rejected, but an empty second part is accepted.
            if (n <= 0 || n > data.Length - 4) return false;
            first = new byte[n];
            Buffer.BlockCopy(data, 4, first, 0, n);
            second = new byte[data.Length - 4 - n];
            Buffer.BlockCopy(data, 4 + n, second, 0, second.Length);
            return true;
        }

        // Length of the part of the file that is genuinely the exe: if its tail
        // holds a CDCLIENT/CDSERVER trailer with a sane length, the payload is
        // chopped off.
        static long CleanLength(byte[] exe)
        {
            if (exe.Length < TrailerSize) return exe.Length;
            string end = System.Text.Encoding.ASCII.GetString(exe, exe.Length - 8, 8);
            // Unlike ReadRaw, this accepts either tag and skips the 16 MiB cap, so any well-formed
            // trailer is cut off.
            if (end != ClientTag && end != ServerTag) return exe.Length;
            long len = BitConverter.ToInt64(exe, exe.Length - TrailerSize);
            if (len <= 0 || len > exe.Length - TrailerSize) return exe.Length;
            return exe.Length - TrailerSize - len;
        }

        static void ReadExactly(Stream s, byte[] buf)
        {
            int off = 0;
            while (off < buf.Length)
            {
                // Read may return fewer bytes than asked, so the loop runs until the buffer is
                // full. A zero return before that throws.
                int n = s.Read(buf, off, buf.Length - off);
                if (n <= 0) throw new EndOfStreamException();
                off += n;
            }
        }
    }
}
