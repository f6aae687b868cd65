/*
 * Writes livery images and bytes to disk, either at once through LiveryFiles or later through
 * DeferredFiles. DeferredFiles copies the pixels when it is called and queues a job, so the
 * texture itself is not needed when Run encodes and writes the files in call order. Encoded PNGs
 * are cached by texture instance ID in a dictionary the caller supplies, and a texture found there
 * is written from the cache.
 */
using System;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    internal class LiveryFiles
    {
        public virtual void Picture(string path, Texture2D canvas) { File.WriteAllBytes(path, canvas.EncodeToPNG()); }
        public virtual void Pixels(string path, Color32[] pixels, int w, int h)
        {
            var shot = PaintKit.NewCanvas(w, h);
            shot.SetPixels32(pixels);
            shot.Apply();
            File.WriteAllBytes(path, shot.EncodeToPNG());
            UnityEngine.Object.Destroy(shot);
        }
        public virtual void Bytes(string path, byte[] data) { File.WriteAllBytes(path, data); }
    }

    internal sealed class DeferredFiles : LiveryFiles
    {
        readonly System.Collections.Generic.Dictionary<int, byte[]> known;
        readonly System.Collections.Generic.List<Action> jobs = new System.Collections.Generic.List<Action>();
        public DeferredFiles(System.Collections.Generic.Dictionary<int, byte[]> cache) { known = cache; }
        public override void Picture(string path, Texture2D canvas)
        {
            int id = canvas.GetInstanceID();
            // A cache hit goes through the overridden Bytes, so it is queued like every other
            // write.
            lock (known) { byte[] png; if (known.TryGetValue(id, out png)) { Bytes(path, png); return; } }
            var pixels = canvas.GetPixels32(); int w = canvas.width, h = canvas.height;
            jobs.Add(() => {
                byte[] png = Encode(pixels, w, h);
                lock (known) known[id] = png;
                File.WriteAllBytes(path, png);
            });
        }
        public override void Pixels(string path, Color32[] pixels, int w, int h)
        { jobs.Add(() => File.WriteAllBytes(path, Encode(pixels, w, h))); }
        public override void Bytes(string path, byte[] data) { jobs.Add(() => File.WriteAllBytes(path, data)); }
        static byte[] Encode(Color32[] pixels, int w, int h)
        { return ImageConversion.EncodeArrayToPNG(pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)w, (uint)h, 0); }
        public void Run() { foreach (Action job in jobs) job(); }
    }
}
