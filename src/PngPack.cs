/*
 * Packs paint piece pictures into PNG bytes away from the main thread. Queue.Add copies the
 * texture's pixels at once, so the caller may destroy the texture right after, and encodes them on
 * a pool thread through the engine's ImageConversion. Drain, called on the main thread, hands each
 * finished PNG to its callback there, since the callbacks write into the craft being built.
 * When the game has Ionic.Zip loaded (Strong), the PNG's image data is deflated again at Ionic's
 * best compression, which the engine's encoder does not reach; the result is still a plain PNG,
 * and whichever of the two is smaller is kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace LiveryStudio
{
    public static class PngPack
    {
        /// <summary>Names the game's Ionic.Zip assembly is loaded under.</summary>
        static readonly string[] IonicNames = { "Ionic.Zip", "DotNetZip" };
        static Type zlibStream;

        /// <summary>
        /// Whether Ionic.Zip is loaded, so pieces get the extra compression. Read on the main
        /// thread; a find is kept, a miss is looked for again next time.
        /// </summary>
        public static bool Strong { get { return ZlibStream() != null; } }

        static Type ZlibStream()
        {
            if (zlibStream != null) return zlibStream;
            foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
            {
                Assembly assembly = loaded.assembly;
                if (assembly == null || Array.IndexOf(IonicNames, assembly.GetName().Name) < 0) continue;
                Type type = assembly.GetType("Ionic.Zlib.ZlibStream", false);
                if (type != null) return zlibStream = type;
            }
            return null;
        }

        public class Queue
        {
            sealed class Job
            {
                public Color32[] Pixels;
                public int W, H;
                public Type Zlib;
                public Action<byte[]> Done;
                public byte[] Png;
                public Exception Error;
                public volatile bool Finished;
            }

            /// <summary>Jobs in the order they were added; only the main thread touches the list.</summary>
            readonly List<Job> jobs = new List<Job>();

            /// <summary>Copies t's pixels and starts encoding them; done gets the PNG in a later Drain.</summary>
            public void Add(Texture2D t, Action<byte[]> done)
            {
                var job = new Job { Pixels = t.GetPixels32(), W = t.width, H = t.height, Zlib = ZlibStream(), Done = done };
                jobs.Add(job);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { job.Png = Pack(job.Pixels, job.W, job.H, job.Zlib); }
                    catch (Exception e) { job.Error = e; }
                    job.Pixels = null;
                    job.Finished = true;
                });
            }

            /// <summary>
            /// Hands every finished PNG to its callback, in the order they were added, and
            /// forgets those jobs. A job that failed throws here, on the main thread.
            /// </summary>
            public void Drain()
            {
                for (int i = 0; i < jobs.Count; i++)
                {
                    Job job = jobs[i];
                    if (!job.Finished) continue;
                    jobs.RemoveAt(i--);
                    if (job.Error != null) throw new InvalidDataException("A paint piece could not be packed: " + job.Error.Message, job.Error);
                    job.Done(job.Png);
                }
            }

            /// <summary>Jobs added and not yet handed over by Drain.</summary>
            public int Pending { get { return jobs.Count; } }
        }

        static byte[] Pack(Color32[] pixels, int w, int h, Type zlib)
        {
            byte[] png = ImageConversion.EncodeArrayToPNG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h, 0);
            if (zlib == null) return png;
            byte[] smaller = Repack(png, zlib);
            return smaller.Length < png.Length ? smaller : png;
        }

        /// <summary>
        /// The same PNG with all its image data in one chunk, inflated and deflated again through
        /// Ionic's ZlibStream at its best compression. Every other chunk is kept as it was.
        /// </summary>
        static byte[] Repack(byte[] png, Type zlib)
        {
            var before = new MemoryStream();
            var after = new MemoryStream();
            var data = new MemoryStream();
            before.Write(png, 0, 8);
            int at = 8;
            bool seen = false;
            while (at + 12 <= png.Length)
            {
                int length = png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
                string type = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
                if (length < 0 || at + 12 + length > png.Length) throw new InvalidDataException("The encoded PNG is damaged.");
                if (type == "IDAT") { data.Write(png, at + 8, length); seen = true; }
                else (seen ? after : before).Write(png, at, length + 12);
                at += length + 12;
            }
            byte[] raw;
            // A zlib stream is a two-byte header, the deflate data and a checksum, which the
            // deflate reader leaves unread.
            using (var inflate = new DeflateStream(new MemoryStream(data.GetBuffer(), 2, (int)data.Length - 2), CompressionMode.Decompress))
            using (var unpacked = new MemoryStream())
            {
                inflate.CopyTo(unpacked);
                raw = unpacked.ToArray();
            }
            var packed = new MemoryStream();
            Assembly ionic = zlib.Assembly;
            object mode = Enum.Parse(ionic.GetType("Ionic.Zlib.CompressionMode"), "Compress");
            object level = Enum.Parse(ionic.GetType("Ionic.Zlib.CompressionLevel"), "BestCompression");
            using (var deflate = (Stream)Activator.CreateInstance(zlib, packed, mode, level, true)) deflate.Write(raw, 0, raw.Length);
            var output = new MemoryStream();
            before.WriteTo(output);
            Chunk(output, "IDAT", packed.ToArray());
            after.WriteTo(output);
            return output.ToArray();
        }

        static void Chunk(Stream to, string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, body, 0);
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            uint crc = SimpleZip.Crc(body);
            to.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }, 0, 4);
            to.Write(body, 0, body.Length);
            to.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc }, 0, 4);
        }
    }
}
