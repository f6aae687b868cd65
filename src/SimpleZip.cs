/*
 * A plain ZIP reader and writer for livery archives, over the deflate of System.IO.Compression.
 * List reads the central directory at the end of the archive and returns every file entry with
 * its name, unpacked size and CRC-32; Open gives the unpacked bytes of one entry as a stream, and
 * leaves holding the entry to its declared size and checking the CRC to the caller. Write builds
 * an archive from names and bytes, deflating each entry unless that would make it larger. Only
 * single-part archives without encryption or ZIP64 are read; stored and deflated entries are the
 * two kinds every ZIP tool writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LiveryStudio
{
    public static class SimpleZip
    {
        const uint LocalSignature = 0x04034b50, CentralSignature = 0x02014b50, EndSignature = 0x06054b50;
        const int LocalSize = 30, CentralSize = 46, EndSize = 22;
        const ushort Stored = 0, Deflated = 8, Utf8Flag = 0x0800;

        public class Entry
        {
            public string Name;
            /// <summary>Unpacked size in bytes, as the archive declares it.</summary>
            public int Length;
            public uint Crc;
            internal int Method, Packed, Offset;
        }

        /// <summary>
        /// The file entries of a ZIP, in directory order; folder entries, which hold no data, are
        /// left out. Throws InvalidDataException for a damaged directory, an archive of more than
        /// maxFiles files, or entries that are encrypted, split, ZIP64 or packed another way.
        /// </summary>
        public static List<SimpleZip.Entry> List(byte[] zip, int maxFiles)
        {
            int end = FindEnd(zip);
            if (U16(zip, end + 4) != 0 || U16(zip, end + 6) != 0) throw new InvalidDataException("Split ZIP archives are not supported.");
            int count = U16(zip, end + 10);
            long size = U32(zip, end + 12), start = U32(zip, end + 16);
            if (start + size > end) throw new InvalidDataException("The ZIP directory is damaged.");
            if (count > maxFiles) throw new InvalidDataException("The ZIP holds more than " + maxFiles + " files.");
            var entries = new List<SimpleZip.Entry>();
            int at = (int)start;
            for (int i = 0; i < count; i++)
            {
                if (at + CentralSize > end || U32(zip, at) != CentralSignature) throw new InvalidDataException("The ZIP directory is damaged.");
                int flags = U16(zip, at + 8), method = U16(zip, at + 10);
                uint crc = U32(zip, at + 16);
                long packed = U32(zip, at + 20), length = U32(zip, at + 24), offset = U32(zip, at + 42);
                int nameLength = U16(zip, at + 28), extra = U16(zip, at + 30), comment = U16(zip, at + 32);
                if (at + CentralSize + nameLength > end) throw new InvalidDataException("The ZIP directory is damaged.");
                string name = Encoding.UTF8.GetString(zip, at + CentralSize, nameLength);
                at += CentralSize + nameLength + extra + comment;
                if (name.EndsWith("/", StringComparison.Ordinal) && length == 0) continue;
                if ((flags & 1) != 0) throw new InvalidDataException("Encrypted archive entry: " + name);
                if (method != Stored && method != Deflated) throw new InvalidDataException("Unsupported compression in archive entry: " + name);
                if (packed >= uint.MaxValue || length >= uint.MaxValue || offset >= uint.MaxValue || length > int.MaxValue || offset + packed > start)
                    throw new InvalidDataException("Unsupported or damaged archive entry: " + name);
                entries.Add(new SimpleZip.Entry { Name = name, Length = (int)length, Crc = crc, Method = method, Packed = (int)packed, Offset = (int)offset });
            }
            return entries;
        }

        /// <summary>
        /// The entry's unpacked bytes as a stream that runs to the end of its packed data, however
        /// long that turns out, so a caller reading a declared length can see a longer entry.
        /// </summary>
        public static Stream Open(byte[] zip, SimpleZip.Entry e)
        {
            if (e.Offset + LocalSize > zip.Length || U32(zip, e.Offset) != LocalSignature) throw new InvalidDataException("Damaged archive entry: " + e.Name);
            long data = (long)e.Offset + LocalSize + U16(zip, e.Offset + 26) + U16(zip, e.Offset + 28);
            if (data + e.Packed > zip.Length) throw new InvalidDataException("Truncated archive entry: " + e.Name);
            var packed = new MemoryStream(zip, (int)data, e.Packed, false);
            return e.Method == Stored ? (Stream)packed : new DeflateStream(packed, CompressionMode.Decompress);
        }

        static readonly uint[] Table = MakeTable();
        static uint[] MakeTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>The CRC-32 that ZIP and PNG use.</summary>
        public static uint Crc(byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++) c = Table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        /// <summary>
        /// A ZIP of the files in the dictionary's order, each deflated unless storing it is
        /// smaller, stamped with the current time.
        /// </summary>
        public static byte[] Write(Dictionary<string, byte[]> files)
        {
            var output = new MemoryStream();
            var directory = new MemoryStream();
            DateTime now = DateTime.Now;
            ushort time = (ushort)((now.Hour << 11) | (now.Minute << 5) | (now.Second / 2));
            ushort date = (ushort)(((Math.Max(1980, now.Year) - 1980) << 9) | (now.Month << 5) | now.Day);
            foreach (var file in files)
            {
                byte[] name = Encoding.UTF8.GetBytes(file.Key);
                ushort flags = Encoding.UTF8.GetByteCount(file.Key) == file.Key.Length ? (ushort)0 : Utf8Flag;
                byte[] packed = Deflate(file.Value);
                ushort method = Deflated;
                if (packed.Length >= file.Value.Length) { packed = file.Value; method = Stored; }
                uint crc = Crc(file.Value);
                long offset = output.Position;
                Header(output, LocalSignature, false, flags, method, time, date, crc, packed.Length, file.Value.Length, name, 0);
                output.Write(packed, 0, packed.Length);
                Header(directory, CentralSignature, true, flags, method, time, date, crc, packed.Length, file.Value.Length, name, (uint)offset);
            }
            long start = output.Position;
            directory.WriteTo(output);
            var end = new BinaryWriter(output);
            end.Write(EndSignature);
            end.Write((ushort)0); end.Write((ushort)0);
            end.Write((ushort)files.Count); end.Write((ushort)files.Count);
            end.Write((uint)directory.Length); end.Write((uint)start);
            end.Write((ushort)0);
            end.Flush();
            return output.ToArray();
        }

        /// <summary>Writes a local header, or with central set a directory record pointing at offset.</summary>
        static void Header(Stream to, uint signature, bool central, ushort flags, ushort method, ushort time, ushort date, uint crc, int packed, int length, byte[] name, uint offset)
        {
            var w = new BinaryWriter(to);
            w.Write(signature);
            if (central) w.Write((ushort)20);
            w.Write((ushort)20); w.Write(flags); w.Write(method); w.Write(time); w.Write(date);
            w.Write(crc); w.Write((uint)packed); w.Write((uint)length);
            w.Write((ushort)name.Length); w.Write((ushort)0);
            if (central)
            {
                w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)0); w.Write(0u);
                w.Write(offset);
            }
            w.Write(name);
            w.Flush();
        }

        static byte[] Deflate(byte[] data)
        {
            var packed = new MemoryStream();
            using (var deflate = new DeflateStream(packed, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
            return packed.ToArray();
        }

        /// <summary>The end-of-directory record, searched backwards past a comment of up to 64 KB.</summary>
        static int FindEnd(byte[] zip)
        {
            for (int at = zip.Length - EndSize; at >= 0 && at >= zip.Length - EndSize - 65535; at--)
                if (U32(zip, at) == EndSignature && at + EndSize + U16(zip, at + 20) == zip.Length) return at;
            throw new InvalidDataException("This is not a ZIP archive.");
        }

        static int U16(byte[] d, int at) { return d[at] | d[at + 1] << 8; }
        static uint U32(byte[] d, int at) { return (uint)(d[at] | d[at + 1] << 8 | d[at + 2] << 16 | d[at + 3] << 24); }
    }
}
