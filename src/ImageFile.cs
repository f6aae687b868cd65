/*
 * Checks dropped picture files and turns BMP, TGA and GIF files into RGBA pixels. Sniff names the
 * format from the leading bytes, and for TGA also from the file name. Problem runs Sniff and Size
 * over the raw bytes and returns a notice for the panel, or null when the file may be loaded.
 * Decode then picks the reader for the kind, and any index or argument error raised while reading
 * becomes an InvalidDataException. The BMP and TGA readers take the header size as given, so
 * Problem is where the size limits are applied before decoding. Fit shrinks a decoded Picture by a
 * whole-number step.
 */
using System;
using System.IO;

namespace LiveryStudio
{
    // Reads the picture files people drag in: PNG, JPG, BMP, TGA and GIF.
    public static class ImageFile
    {
        /// <summary>
        /// WebP and Svg are sniffed so that Problem can refuse them with their own message rather
        /// than as unknown files.
        /// </summary>
        public enum Kind { Unknown, Png, Jpeg, Bmp, Tga, Gif, WebP, Svg }

        public static readonly string[] Extensions =
        {
            ".png", ".jpg", ".jpeg", ".bmp", ".tga", ".gif"
        };

        public static readonly string[] Refused =
        {
            ".webp", ".svg"
        };

        // The largest picture that is accepted.
        public const int MaxSide = 16384;
        /// <summary>
        /// Checked on width times height, so a picture under MaxSide on both sides can still be
        /// refused: 8192 x 8192 is 67,108,864 pixels.
        /// </summary>
        public const long MaxPixels = 40000000;
        /// <summary>
        /// Compared with the raw byte count; the notice divides by 1,000,000 and so reads 60 MB.
        /// </summary>
        public const long MaxBytes = 60000000;

        /// <summary>
        /// Magic words are tried first, in a fixed order, and only bytes that match none of them
        /// are looked at as SVG text or a TGA header.
        /// </summary>
        public static Kind Sniff(byte[] d, string name)
        {
            // Fewer than four bytes can't hold any of the magic words, so null and tiny inputs are
            // Unknown.
            if (d == null || d.Length < 4) return Kind.Unknown;

            // The first four bytes of the PNG signature: 137 followed by the letters P, N, G.
            if (d[0] == 137 && d[1] == 80 && d[2] == 78 && d[3] == 71) return Kind.Png;
            // Start-of-image marker FF D8 followed by the FF that opens the next segment.
            if (d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return Kind.Jpeg;
            // Only two bytes are checked, so any data starting with the letters BM counts as a
            // BMP.
            if (d[0] == 'B' && d[1] == 'M') return Kind.Bmp;
            // GIF8 covers both the GIF87a and GIF89a signatures.
            if (d[0] == 'G' && d[1] == 'I' && d[2] == 'F' && d[3] == '8') return Kind.Gif;
            // A RIFF container whose form type at bytes 8 to 11 is WEBP.
            if (d.Length > 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F'
                && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P') return Kind.WebP;

            // SVG and TGA are judged by their own rules rather than a magic
            // word, so a stray document can't pass as a texture.
            string head = System.Text.Encoding.ASCII.GetString(d, 0, Math.Min(d.Length, 512))
                .TrimStart('\uFEFF', '?', ' ', '\r', '\n', '\t');
            // The && binds tighter than ||, so the second form needs the text to open with <?xml
            // and also hold <svg within the first 512 bytes. The '?' in the trim above is there
            // because ASCII decoding turns every byte over 127, such as a UTF-8 byte order mark,
            // into '?'.
            if (head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                head.StartsWith("<?xml") && head.IndexOf("<svg", StringComparison.OrdinalIgnoreCase) >= 0)
                return Kind.Svg;

            // TGA has no magic word, so it needs the file name to say .tga
            // and the header to look like one.
            if (name != null && name.EndsWith(".tga", StringComparison.OrdinalIgnoreCase)
                && TgaHeader(d)) return Kind.Tga;
            return Kind.Unknown;
        }

        // Everything wrong with a file, phrased for the notice at the top
        // of the panel. Null when it can be loaded.
        public static string Problem(byte[] data, string name, out Kind kind)
        {
            // Set first so the out value is assigned on every return, including the empty-file
            // one; Sniff itself copes with null.
            kind = Sniff(data, name);
            if (data == null || data.Length == 0) return "The file is empty.";
            // The byte limit is checked before the format, so an oversized file is refused by size
            // whatever it holds.
            if (data.Length > MaxBytes)
                return "The file is over " + (MaxBytes / 1000000) + " MB. Save a smaller copy.";
            if (kind == Kind.WebP) return "WebP pictures aren't supported. Save it as PNG and try again.";
            if (kind == Kind.Svg) return "SVG drawings aren't supported. Export it as PNG and try again.";
            if (kind == Kind.Unknown) return "That isn't a PNG, JPG, BMP, TGA or GIF picture.";

            int w, h;
            // A size of zero or less also counts as damage; PNG and BMP sizes are read as signed
            // 32-bit values and can come out negative.
            if (!Size(data, kind, out w, out h) || w <= 0 || h <= 0)
                return "The picture is damaged: its size can't be read.";
            // The product is taken as long because header sizes can be near int.MaxValue and an
            // int product would wrap.
            if (w > MaxSide || h > MaxSide || (long)w * h > MaxPixels)
                return "The picture is " + w + " x " + h + ", which is too large. Shrink it to 4096 pixels or less.";
            return null;
        }

        // Pixel size out of the header, without decoding anything.
        public static bool Size(byte[] d, Kind kind, out int w, out int h)
        {
            // Zeroed first so the out values are defined when the header can't be read.
            w = h = 0;
            // A header cut short throws IndexOutOfRangeException from the byte helpers, which the
            // catch below turns into false.
            try
            {
                if (kind == Kind.Png)
                {
                    // The IHDR block is always first: after the signature,
                    // 4 bytes of length, then 'IHDR', then the two sizes.
                    w = Big32(d, 16);
                    // 8 signature bytes, 4 of length and 4 of 'IHDR' put the width at 16 and the
                    // height at 20, both big-endian.
                    h = Big32(d, 20);
                    return true;
                }
                if (kind == Kind.Gif)
                {
                    // The logical screen size straight after the six-byte signature,
                    // little-endian; a frame may be smaller than it.
                    w = Little16(d, 6);
                    h = Little16(d, 8);
                    return true;
                }
                if (kind == Kind.Tga) { w = Little16(d, 12); h = Little16(d, 14); return true; }
                if (kind == Kind.Bmp)
                {
                    // The header size at 14 is 12 for the old core header, which holds 16-bit
                    // sizes; larger headers hold 32-bit ones. A negative height marks a top-down
                    // file, hence the Abs.
                    if (Little32(d, 14) == 12) { w = Little16(d, 18); h = Little16(d, 20); }
                    else { w = Little32(d, 18); h = Math.Abs(Little32(d, 22)); }
                    return true;
                }
                if (kind == Kind.Jpeg)
                {
                    // Skip the FF D8 start-of-image marker.
                    int i = 2;
                    // Walk the segments to the first start-of-frame marker,
                    // which is the only one that says how big the image is.
                    while (i + 9 < d.Length)
                    {
                        // The loop keeps i + 8 inside the data, which covers every byte read for
                        // one marker; a byte other than 0xFF where a marker should start ends the
                        // walk with false.
                        if (d[i] != 0xFF) return false;
                        int marker = d[i + 1];
                        // A run of 0xFF bytes is fill before a marker, stepped over one byte at a
                        // time.
                        if (marker == 0xFF) { i++; continue; }
                        // TEM, RST0 to RST7 and SOI carry no length field, so they are two bytes
                        // long.
                        if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD8)) { i += 2; continue; }
                        // Start-of-frame markers C0 to CF, leaving out C4, C8 and CC, which share
                        // the range but are not frame headers.
                        if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                        {
                            // After the marker and two length bytes comes one precision byte, then
                            // height and width as big-endian 16-bit values, height first.
                            h = d[i + 5] << 8 | d[i + 6];
                            w = d[i + 7] << 8 | d[i + 8];
                            return true;
                        }
                        // The length counts its own two bytes but not the marker, so a marker FF
                        // E0 at i = 2 with length 16 moves i to 20.
                        i += 2 + (d[i + 2] << 8 | d[i + 3]);
                    }
                }
                // Also reached when the JPEG walk runs out of data before a frame marker.
                return false;
            }
            catch (IndexOutOfRangeException) { return false; }
        }

        /// <summary>
        /// Decoded pixels, four bytes each in R, G, B, A order. Every reader here stores the bottom
        /// row of the image first: BMP and TGA rows keep or are flipped into bottom-up order, and
        /// GIF rows are flipped.
        /// </summary>
        public sealed class Picture
        {
            public int Width, Height;
            public byte[] Rgba;
        }

        /// <summary>
        /// Only Bmp, Tga and Gif have a reader; any other kind is refused with
        /// InvalidDataException, and one thrown by a reader passes through unchanged.
        /// </summary>
        public static Picture Decode(byte[] data, Kind kind)
        {
            try
            {
                if (kind == Kind.Bmp) return Bmp(data);
                if (kind == Kind.Tga) return Tga(data);
                if (kind == Kind.Gif) return Gif(data);
                throw new InvalidDataException("No reader for " + kind + ".");
            }
            catch (IndexOutOfRangeException)
            {
                throw new InvalidDataException("The picture is damaged or cut short.");
            }
            catch (ArgumentException)
            {
                // ArgumentException comes, for example, from MemoryStream.Write in Lzw when a
                // sub-block's length runs past the end of the data.
                throw new InvalidDataException("The picture is damaged or cut short.");
            }
        }

        // Shrinks the picture by a whole step until it fits, averaging
        // rather than picking a pixel.
        public static Picture Fit(Picture p, int maxSide)
        {
            // Ceiling of the longer side over maxSide, which must be above zero: 5000 x 3000 with
            // maxSide 2048 gives step 3.
            int step = (Math.Max(p.Width, p.Height) + maxSide - 1) / maxSide;
            // Already fits: the same Picture is returned, not a copy.
            if (step <= 1) return p;

            // Integer division drops pixels past the last whole step: 5000 / 3 gives 1666 columns,
            // so columns 4998 and 4999 are not sampled.
            int w = Math.Max(1, p.Width / step), h = Math.Max(1, p.Height / step);
            byte[] rgba = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                long r = 0, g = 0, b = 0, a = 0;
                int n = 0;
                for (int sy = y * step; sy < Math.Min(p.Height, (y + 1) * step); sy++)
                for (int sx = x * step; sx < Math.Min(p.Width, (x + 1) * step); sx++)
                {
                    int s = (sy * p.Width + sx) * 4;
                    int alpha = p.Rgba[s + 3];
                    // Colour is averaged only where something is there, so
                    // the transparent part of an edge can't drag a black ring
                    // across the cut.
                    r += p.Rgba[s] * alpha;
                    g += p.Rgba[s + 1] * alpha;
                    b += p.Rgba[s + 2] * alpha;
                    a += alpha;
                    n++;
                }
                int d = (y * w + x) * 4;
                // A block with no alpha at all stays 0, 0, 0, 0, as the new array starts zeroed.
                if (a != 0)
                {
                    // The alpha-weighted sum over the alpha sum, rounded half up: red 200 at alpha
                    // 255 beside red 0 at alpha 0 gives 51000 / 255 = 200, not 100.
                    rgba[d] = (byte)((r + a / 2) / a);
                    rgba[d + 1] = (byte)((g + a / 2) / a);
                    rgba[d + 2] = (byte)((b + a / 2) / a);
                    // Alpha alone is a plain mean over the n pixels of the block: the same pair
                    // gives (255 + 1) / 2 = 128.
                    rgba[d + 3] = (byte)((a + n / 2) / n);
                }
            }
            return new Picture { Width = w, Height = h, Rgba = rgba };
        }

        // Uncompressed or run-length TGA, true-colour, colour-mapped or grey,
        // from either corner.
        static Picture Tga(byte[] d)
        {
            // Checked again because Decode can be called without Sniff.
            if (!TgaHeader(d))
                throw new InvalidDataException("This kind of TGA isn't supported.");
            // The low three bits map the run-length types 9, 10 and 11 onto 1, 2 and 3
            // (colour-mapped, true-colour, grey).
            int type = d[2] & 7, cmapLen = Little16(d, 5), cmapBits = d[7];
            int w = Little16(d, 12), h = Little16(d, 14), bits = d[16], descriptor = d[17];
            bool rle = d[2] >= 9;
            // The 18-byte header is followed by an image ID whose length is byte 0; the colour
            // table, if any, starts after it.
            int colour = 18 + d[0];
            int data = colour;
            // Bytes per table entry, rounded up: 15 or 16 bits take 2, 24 take 3, 32 take 4.
            int entry = (cmapBits + 7) / 8;
            int cmapOrigin = Little16(d, 3);
            // A colour table is skipped to reach the pixels even when the image type doesn't use
            // it.
            if (d[1] == 1) data += cmapLen * entry;
            // Colour-mapped images need a table present and 8-bit indices.
            if (type == 1 && !(d[1] == 1 && bits == 8))
                throw new InvalidDataException("This kind of TGA colour table isn't supported.");

            int bytes = (bits + 7) / 8;
            byte[] rgba = new byte[w * h * 4];
            // Descriptor bit 5 means rows start at the top and bit 4 that columns run right to
            // left; the low four bits count attribute bits.
            bool alpha = (descriptor & 32) != 0;
            bool right = (descriptor & 16) != 0;
            bool attrAlpha = (descriptor & 15) > 0;
            int run = 0;           // pixels left in the current RLE packet
            bool repeating = false;
            int repeatAt = 0;

            for (int n = 0; n < w * h; n++)
            {
                int at;
                if (!rle) { at = data; data += bytes; }
                else
                {
                    if (run == 0)
                    {
                        // A packet byte's low seven bits give a count of 1 to 128; with the high
                        // bit set one pixel value follows and is repeated, otherwise that many raw
                        // pixels follow. Packets run on across row ends since n counts through the
                        // whole image.
                        byte packet = d[data++];
                        run = (packet & 0x7F) + 1;
                        repeating = (packet & 0x80) != 0;
                        // The repeated value is read once; later pixels of the packet point back
                        // at repeatAt.
                        if (repeating) { repeatAt = data; data += bytes; }
                    }
                    at = repeating ? repeatAt : data;
                    if (!repeating) data += bytes;
                    run--;
                }

                byte red, green, blue, opaque = 255;
                if (type == 3)
                {
                    byte v = d[at];
                    red = green = blue = v;
                    // 16-bit grey carries alpha in its second byte.
                    if (bits == 16) opaque = d[at + 1];
                }
                else if (type == 1)
                {
                    // The table may not start at zero, so the index is read
                    // against where it says it does.
                    int index = d[at] - cmapOrigin;
                    // An index outside the table once the origin is taken off is refused rather
                    // than read past the table.
                    if (index < 0 || index >= cmapLen)
                        throw new InvalidDataException("The TGA's colour table is damaged.");
                    // Table entries of 32 bits carry their own alpha.
                    TgaColour(d, colour + index * entry, cmapBits, cmapBits == 32, out red, out green, out blue, out opaque);
                }
                else
                {
                    // 32-bit true colour uses its fourth byte as alpha only when the descriptor
                    // declares attribute bits.
                    TgaColour(d, at, bits, bits == 32 && attrAlpha, out red, out green, out blue, out opaque);
                }

                // Pixels come in file order and are mirrored as the descriptor says; with bit 5
                // clear the file's first row is the bottom row and lands at y = 0.
                int x = n % w, y = n / w;
                if (right) x = w - 1 - x;
                if (alpha) y = h - 1 - y;
                int o = (y * w + x) * 4;
                rgba[o] = red; rgba[o + 1] = green; rgba[o + 2] = blue; rgba[o + 3] = opaque;
            }
            return new Picture { Width = w, Height = h, Rgba = rgba };
        }

        /// <summary>
        /// 15 and 16-bit values pack five bits each of red, green and blue, scaled to 0 to 255: a
        /// field of 16 gives 16 * 255 / 31 = 131. Other depths read bytes in blue, green, red,
        /// alpha order.
        /// </summary>
        static void TgaColour(byte[] d, int at, int bits, bool useAlpha, out byte r, out byte g, out byte b, out byte a)
        {
            a = 255;
            if (bits == 15 || bits == 16)
            {
                int c = Little16(d, at);
                r = (byte)(((c >> 10) & 31) * 255 / 31);
                g = (byte)(((c >> 5) & 31) * 255 / 31);
                b = (byte)((c & 31) * 255 / 31);
                return;
            }
            b = d[at]; g = d[at + 1]; r = d[at + 2];
            if (useAlpha) a = d[at + 3];
        }

        // Only the first frame of a GIF is read.
        static Picture Gif(byte[] d)
        {
            // The logical screen size; the returned canvas has this size whatever the frame's own
            // size.
            int width = Little16(d, 6), height = Little16(d, 8);
            int colours = d[10];
            int p = 13;
            int globalAt = -1, globalSize = 0;
            // Packed byte 10: bit 7 says a global table follows the 13-byte header, and the low
            // three bits n give 2 << n entries of three bytes, so n = 7 means 256 colours.
            if ((colours & 128) != 0) { globalAt = p; globalSize = 2 << (colours & 7); p += globalSize * 3; }
            int transparent = -1;

            while (p < d.Length)
            {
                int block = d[p++];
                if (block == 0x21)                      // extension
                {
                    int kind = d[p++];
                    // A graphic control extension has block size 4, a packed byte whose bit 0
                    // flags transparency, two bytes of delay, then the transparent index at p + 4.
                    // One met before the first image applies to it.
                    if (kind == 0xF9 && d[p] >= 4 && (d[p + 1] & 1) != 0)
                        transparent = d[p + 4];
                    while (d[p] != 0) p += d[p] + 1;
                    // Steps over the zero-length terminator that ends the extension's sub-blocks,
                    // each of which sits behind its own length byte.
                    p++;
                    continue;
                }
                if (block != 0x2C) break;               // trailer or damage
                // Image descriptor: frame position and size, then a packed byte whose bit 7 flags
                // a local table and bit 6 interlacing.
                int left = Little16(d, p), top = Little16(d, p + 2);
                int w = Little16(d, p + 4), h = Little16(d, p + 6);
                int fields = d[p + 8];
                p += 9;
                // A local table replaces the global one for this frame.
                int colourAt = globalAt, colourSize = globalSize;
                if ((fields & 128) != 0)
                {
                    colourAt = p; colourSize = 2 << (fields & 7); p += colourSize * 3;
                }
                // Refused without any colour table, with an empty frame, or above the pixel limit,
                // before Lzw allocates w * h bytes.
                if (colourAt < 0 || w <= 0 || h <= 0 || (long)w * h > ImageFile.MaxPixels)
                    throw new InvalidDataException("The GIF is damaged.");
                byte[] index = Lzw(d, ref p, w * h);

                // Pixels outside the frame, and transparent ones, stay 0, 0, 0, 0.
                byte[] rgba = new byte[width * height * 4];
                bool interlaced = (fields & 64) != 0;
                // Interlaced frames come in four passes over the lines.
                int[] firstLine = { 0, 4, 2, 1 };
                // Pass 1 takes rows 0, 8, 16 and on, pass 2 rows 4, 12 and on, pass 3 rows 2, 6
                // and on, pass 4 the odd rows; decoded indices arrive in that order, so slot just
                // counts on.
                int[] stride = { 8, 8, 4, 2 };
                int slot = 0;
                for (int pass = 0; pass < (interlaced ? 4 : 1); pass++)
                for (int y = interlaced ? firstLine[pass] : 0; y < h; y += interlaced ? stride[pass] : 1)
                for (int x = 0; x < w; x++)
                {
                    int c = index[slot++];
                    // Frame rows are flipped so the top line lands last; pixels past the canvas on
                    // the right or below it, transparent ones and indices beyond the table are
                    // dropped.
                    int px = left + x, py = height - 1 - (top + y);
                    if (c == transparent || c >= colourSize || px >= width || py < 0) continue;
                    int o = (py * width + px) * 4;
                    int q = colourAt + c * 3;
                    rgba[o] = d[q]; rgba[o + 1] = d[q + 1]; rgba[o + 2] = d[q + 2]; rgba[o + 3] = 255;
                }
                // Only the first image descriptor is decoded; the method returns from inside the
                // loop.
                return new Picture { Width = width, Height = height, Rgba = rgba };
            }
            throw new InvalidDataException("The GIF holds no picture.");
        }

        // Decompression algorithm of the format: reads codes from the block
        // stream and returns the first `wanted` indices.
        static byte[] Lzw(byte[] stream, ref int p, int wanted)
        {
            // The minimum code size: for 8 the clear code is 256, end is 257, the first free slot
            // is 258 and codes start 9 bits wide.
            int minimum = stream[p++];
            if (minimum < 1 || minimum > 11) throw new InvalidDataException("The GIF is damaged.");

            // The data comes in blocks of up to 255 bytes, each behind its
            // own length.
            MemoryStream joined = new MemoryStream();
            // Joining stops at the zero-length terminator, leaving p on it, or at the end of the
            // data.
            while (p < stream.Length && stream[p] != 0)
            {
                int n = stream[p++];
                joined.Write(stream, p, n);
                p += n;
            }
            byte[] bytes = joined.ToArray();

            int clear = 1 << minimum, end = clear + 1;
            int width = minimum + 1, free = end + 1, bit = 0, made = 0;
            int previous = -1;
            int[] prefix = new int[4096];
            byte[] suffix = new byte[4096];
            byte[] stack = new byte[4097];
            byte[] output = new byte[wanted];
            byte first = 0;

            // Codes are read lowest bit first across byte boundaries until enough indices are made
            // or the bits run out.
            while (made < wanted && bit + width <= bytes.Length * 8)
            {
                int code = 0;
                for (int i = 0; i < width; i++, bit++)
                    if ((bytes[bit >> 3] >> (bit & 7) & 1) != 0) code |= 1 << i;

                // Clear resets the width and forgets every added code; the next code must be a
                // literal.
                if (code == clear) { width = minimum + 1; free = end + 1; previous = -1; continue; }
                if (code == end) break;

                if (previous < 0)
                {
                    if (code >= clear) throw new InvalidDataException("The GIF is damaged.");
                    first = (byte)code; output[made++] = first; previous = code; continue;
                }

                // A code equal to free is the string just decoded plus its own first byte;
                // anything higher can't be decoded.
                if (code > free) throw new InvalidDataException("The GIF is damaged.");
                int walk = code;
                int top = 0;
                if (code == free)                       // not in the table yet
                {
                    stack[top++] = first;
                    walk = previous;
                }

                // Walking the prefix chain yields the string backwards, so it is pushed and then
                // popped; a chain longer than 4095 entries is refused.
                while (walk > end) { stack[top++] = suffix[walk]; walk = prefix[walk]; if (top > 4095) throw new InvalidDataException("The GIF is damaged."); }
                first = (byte)walk; stack[top++] = first;
                while (top > 0 && made < wanted) output[made++] = stack[--top];

                // The new entry is the previous string plus the first byte of this one. With
                // minimum 2, codes start 3 bits wide and widen to 4 once free reaches 8; at 4096
                // entries the table stops growing until the next clear.
                if (free < 4096)
                {
                    prefix[free] = previous; suffix[free] = first; free++;
                    // Once a code no longer fits in the current width the
                    // decoder widens it, up to twelve bits.
                    if (free == (1 << width) && width < 12) width++;
                }
                previous = code;
            }
            if (made < wanted) throw new InvalidDataException("The GIF is cut short.");
            return output;
        }

        /// <summary>
        /// Reading past the end throws IndexOutOfRangeException, which Size and Decode rely on.
        /// Little32 and Big32 come out negative when the top bit is set.
        /// </summary>
        static int Little16(byte[] d, int at) { return d[at] | d[at + 1] << 8; }
        static int Little32(byte[] d, int at) { return d[at] | d[at + 1] << 8 | d[at + 2] << 16 | d[at + 3] << 24; }
        static int Big32(byte[] d, int at) { return d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3]; }

        // Whether the header describes a TGA this reader can handle.
        static bool TgaHeader(byte[] d)
        {
            if (d.Length < 18) return false;
            byte colourMap = d[1];
            int type = d[2], bits = d[16];
            // Colour map type 0 or 1, image types 1 to 3 and their run-length forms 9 to 11, and
            // the listed depths.
            return colourMap <= 1
                && (type == 1 || type == 2 || type == 3 || type == 9 || type == 10 || type == 11)
                && (bits == 8 || bits == 15 || bits == 16 || bits == 24 || bits == 32);
        }

        // Uncompressed or bit-field BMP at 1, 4, 8, 16, 24 or 32 bits.
        static Picture Bmp(byte[] d)
        {
            // Byte 10 holds where the pixel rows start.
            int offset = Little32(d, 10);
            int dib = Little32(d, 14);
            // A 12-byte core header has 16-bit sizes and 3-byte palette entries; other headers
            // under 40 bytes are refused.
            bool old = dib == 12;
            if (!old && dib < 40) throw new InvalidDataException("This kind of BMP isn't supported.");

            int width = old ? Little16(d, 18) : Little32(d, 18);
            // The core header's height is sign-extended through short so that a negative, top-down
            // height survives.
            int height = old ? (short)Little16(d, 20) : Little32(d, 22);
            int rows = Math.Abs(height);
            int bits = Little16(d, old ? 24 : 28);
            int squash = old ? 0 : Little32(d, 30);
            // Compression 3 is the bit-field layout, accepted only at 16 or 32 bits; every other
            // compression is refused.
            if (squash != 0 && !(squash == 3 && (bits == 16 || bits == 32)))
                throw new InvalidDataException("Compressed BMP files aren't supported. Save it as PNG.");
            if (bits != 1 && bits != 4 && bits != 8 && bits != 16 && bits != 24 && bits != 32)
                throw new InvalidDataException("This BMP colour depth isn't supported.");

            // 16-bit images are 5:5:5 unless the bit masks in the info
            // header say otherwise (the 5:6:5 form some tools write).
            uint red = (uint)(bits == 16 ? 0x7C00 : 0x00FF0000), green = (uint)(bits == 16 ? 0x03E0 : 0x0000FF00),
                 blue = (uint)(bits == 16 ? 0x001F : 0x000000FF), hasAlpha = bits == 32 ? 0xFF000000 : 0u;
            // Masks follow a 40-byte info header at 54, 58 and 62; the alpha mask at 66 is read
            // only when the header is at least 56 bytes, otherwise no alpha is taken.
            if (squash == 3)
            {
                red = (uint)Little32(d, 54); green = (uint)Little32(d, 58); blue = (uint)Little32(d, 62);
                hasAlpha = (uint)(dib >= 56 ? Little32(d, 66) : 0);
            }

            // The palette follows the header, 4 bytes per entry, or 3 for the core header.
            int pixels = 14 + dib;
            int entry = old ? 3 : 4;
            int colours = 0;
            if (bits <= 8)
            {
                // Colours used at 46; zero or more than the depth can index means the full 2^bits.
                colours = old ? 0 : Little32(d, 46);
                if (colours <= 0 || colours > 1 << bits) colours = 1 << bits;
            }
            // Rows are padded to four bytes: 3 pixels at 24 bits take (72 + 31) / 32 * 4 = 12
            // bytes, 9 of data and 3 of padding.
            int rowSize = ((width * bits) + 31) / 32 * 4;
            byte[] rgba = new byte[width * rows * 4];
            bool alpha = false;

            for (int row = 0; row < rows; row++)
            {
                int source = offset + row * rowSize;
                // A positive height means the file stores the bottom row first, which is kept; a
                // negative one is flipped into the same order.
                int destination = (height > 0 ? row : rows - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    int pixel = (destination + x) * 4;
                    byte b, g, r, a = 255;
                    if (bits <= 8)
                    {
                        // 4-bit pixels take the high nibble first; 1-bit pixels take the highest
                        // bit first.
                        int index = bits == 8 ? d[source + x]
                                  : bits == 4 ? d[source + x / 2] >> (x % 2 == 0 ? 4 : 0) & 15
                                  : d[source + x / 8] >> (7 - (x & 7)) & 1;
                        if (index >= colours) throw new InvalidDataException("The BMP's colour table is damaged.");
                        int at = pixels + index * entry;
                        b = d[at]; g = d[at + 1]; r = d[at + 2];
                    }
                    else if (bits == 24)
                    {
                        int at = source + x * 3;
                        b = d[at]; g = d[at + 1]; r = d[at + 2];
                    }
                    else
                    {
                        uint v = bits == 16 ? (uint)Little16(d, source + x * 2) : (uint)Little32(d, source + x * 4);
                        r = Channel(v, red); g = Channel(v, green); b = Channel(v, blue);
                        if (hasAlpha != 0)
                        {
                            a = Channel(v, hasAlpha);
                            // Records whether any pixel had non-zero alpha, for the fallback
                            // below.
                            if (a != 0) alpha = true;
                        }
                    }
                    rgba[pixel] = r; rgba[pixel + 1] = g; rgba[pixel + 2] = b; rgba[pixel + 3] = a;
                }
            }
            // Most editors leave the alpha byte of a 32-bit file at zero, so
            // an all-transparent result means the file simply has no alpha.
            if (hasAlpha != 0 && !alpha)
                for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
            return new Picture { Width = width, Height = rows, Rgba = rgba };
        }

        /// <summary>
        /// Scales a masked field to 0 to 255 with rounding: mask 0x7C00 gives shift 10 and a
        /// maximum of 31, so a field of 16 becomes (16 * 255 + 15) / 31 = 132. A zero mask gives 0.
        /// </summary>
        static byte Channel(uint value, uint mask)
        {
            if (mask == 0) return 0;
            int shift = 0;
            while ((mask >> shift & 1) == 0) shift++;
            uint bits = mask >> shift;
            return (byte)((((value & mask) >> shift) * 255 + bits / 2) / bits);
        }
    }
}
