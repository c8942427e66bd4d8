/*
 * Converts emblem PNGs into BC3 (DXT5) texture data with a full mip chain, and converts such data
 * back into RGBA. TryDecodePng parses and unfilters the PNG into RGBA with the bottom row first,
 * and ToBlockSize can stretch the result so each side is a multiple of four. ToBc3WithMips encodes
 * every level, halving the image between levels and writing one 16-byte block per four-by-four
 * tile. FromBc3WithMips reads the chain in the same order, so both directions must use the same
 * MipCount and the same Math.Max(1, n / 2) halving. The only static field is the read-only
 * signature, and no state carries over between calls.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Badlands.Unity.Presentation
{
    public static class FaceCodec
    {
        /// <summary>
        /// Every accepted PNG must begin with these eight bytes; Decode compares them one by one
        /// before it reads any chunk.
        /// </summary>
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // A malformed emblem PNG becomes a false answer instead of a decoding exception.
        public static bool TryDecodePng(byte[] png, out int width, out int height, out byte[] rgba)
        {
            // The outs must be assigned before the try. Decode writes through these same
            // variables, so width and height can still hold header values when false is returned;
            // only the return value tells success.
            width = 0;
            height = 0;
            rgba = null;

            try
            {
                return Decode(png, out width, out height, out rgba);
            }
            catch (Exception error)
                when (error is InvalidDataException || error is IOException || error is IndexOutOfRangeException
                      || error is ArgumentException || error is OverflowException)
            {
                // Reads past the end of a short chunk, corrupt deflate data and similar failures
                // surface as exceptions of these kinds and end in the same false result as the
                // explicit checks in Decode.
                return false;
            }
        }

        // DXT stores four by four texels. A badge with sides that are not multiples of four is
        // therefore stretched to the next multiple with bilinear resampling.
        public static byte[] ToBlockSize(byte[] rgba, int width, int height, out int wide, out int tall)
        {
            // Adding three and clearing the two low bits rounds up to a multiple of four: a width
            // of 5 gives 8, and a width of 8 stays 8.
            wide = (width + 3) & ~3;
            tall = (height + 3) & ~3;

            // When neither side changes, the input array itself is returned rather than a copy, so
            // writing to the result also changes the caller's pixels.
            if (wide == width && tall == height)
            {
                return rgba;
            }

            byte[] result = new byte[wide * tall * 4];
            for (int y = 0; y < tall; y++)
            {
                // Maps the centre of destination row y back to source space with the centres
                // aligned. For height 6 stretched to 8, row 0 gives -0.125, which is clamped to 0.
                // Row 7 gives 5.125, so y0 and y1 are both 5 and wy is 0.125.
                double fy = Math.Max(0.0, (y + 0.5) * height / tall - 0.5);
                int y0 = Math.Min(height - 1, (int)fy);
                // Clamping the second sample keeps reads inside the source at the bottom edge,
                // where a row is then blended with itself; x1 does the same at the right edge.
                int y1 = Math.Min(height - 1, y0 + 1);
                double wy = fy - y0;
                for (int x = 0; x < wide; x++)
                {
                    double fx = Math.Max(0.0, (x + 0.5) * width / wide - 0.5);
                    int x0 = Math.Min(width - 1, (int)fx);
                    int x1 = Math.Min(width - 1, x0 + 1);
                    double wx = fx - x0;
                    int at = (y * wide + x) * 4;
                    for (int channel = 0; channel < 4; channel++)
                    {
                        double top = rgba[(y0 * width + x0) * 4 + channel] * (1.0 - wx)
                            + rgba[(y0 * width + x1) * 4 + channel] * wx;
                        double lower = rgba[(y1 * width + x0) * 4 + channel] * (1.0 - wx)
                            + rgba[(y1 * width + x1) * 4 + channel] * wx;
                        // Each channel, alpha included, is blended along x in both rows and then
                        // between the rows along y before rounding. The weights stay within 0..1,
                        // so the value never exceeds 255.
                        result[at + channel] = (byte)Math.Round(top * (1.0 - wy) + lower * wy);
                    }
                }
            }

            return result;
        }

        public static int MipCount(int width, int height)
        {
            // Each side halves on its own with a floor of one until both reach one: 8 by 4 goes to
            // 4 by 2, then 2 by 1, then 1 by 1, which gives 4 levels.
            int count = 1;
            while (width > 1 || height > 1)
            {
                width = Math.Max(1, width / 2);
                height = Math.Max(1, height / 2);
                count++;
            }

            return count;
        }

        public static int Bc3Size(int width, int height)
        {
            // Each started four-by-four tile costs 16 bytes, eight for alpha and eight for colour.
            // So a 2 by 1 level still takes 16 bytes, and a 5 by 5 level takes 64.
            return ((width + 3) / 4) * ((height + 3) / 4) * 16;
        }

        // Unity's BC3 texture expects one full mip chain: every width halved to one and every height
        // halved to one. Provide all levels up to that point, never only level zero.
        public static byte[] ToBc3WithMips(byte[] rgba, int width, int height)
        {
            int mips = MipCount(width, height);
            // The first pass only sums block sizes so the output can be allocated once. It must
            // halve exactly as Halve does, or the buffer length would not match the encoded
            // levels.
            int total = 0;
            int width_ = width, height_ = height;
            for (int level = 0; level < mips; level++)
            {
                total += Bc3Size(width_, height_);
                width_ = Math.Max(1, width_ / 2);
                height_ = Math.Max(1, height_ / 2);
            }

            byte[] output = new byte[total];
            int at = 0;
            byte[] current = rgba;
            int w = width, h = height;
            for (int level = 0; level < mips; level++)
            {
                // EncodeLevel returns the offset after its last block, so levels sit back to back
                // from the largest down to 1 by 1. Halving is skipped after the last level because
                // nothing would use the result.
                at = EncodeLevel(current, w, h, output, at);
                if (level + 1 < mips)
                {
                    current = Halve(current, w, h, out w, out h);
                }
            }

            return output;
        }

        // Decodes the whole mip chain that starts at offset into consecutive RGBA levels.
        public static byte[] FromBc3WithMips(byte[] bc3, int offset, int width, int height)
        {
            // RgbaSize sums w*h*4 over every level, which is exactly the amount the overload below
            // writes.
            byte[] result = new byte[RgbaSize(width, height)];
            FromBc3WithMips(bc3, offset, width, height, result);
            return result;
        }

        public static void FromBc3WithMips(byte[] bc3, int offset, int width, int height, byte[] output)
        {
            int mips = MipCount(width, height);
            // from advances by the bytes DecodeLevel consumed, while to advances by the level's
            // exact pixel bytes, so output holds levels with no block padding. output must be at
            // least RgbaSize long, and bc3 must hold the whole chain starting at offset.
            int from = offset, to = 0, w = width, h = height;
            for (int level = 0; level < mips; level++)
            {
                from = DecodeLevel(bc3, from, w, h, output, to);
                to += w * h * 4;
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }
        }

        public static int RgbaSize(int width, int height)
        {
            // For example, 4 by 4 gives 64 + 16 + 4 = 84 bytes over three levels.
            int total = 0, w = width, h = height;
            for (int level = 0, n = MipCount(width, height); level < n; level++)
            {
                total += w * h * 4;
                w = Math.Max(1, w / 2);
                h = Math.Max(1, h / 2);
            }

            return total;
        }

        /// <summary>
        /// Accepts only 8-bit, non-interlaced images of colour types 0, 2, 3, 4 and 6, at most
        /// 16384 on a side, and yields RGBA with the bottom image row first.
        /// </summary>
        static bool Decode(byte[] png, out int width, out int height, out byte[] rgba)
        {
            width = 0; height = 0; rgba = null;
            if (png == null || png.Length < 8)
            {
                return false;
            }

            for (int i = 0; i < Signature.Length; i++)
            {
                if (png[i] != Signature[i])
                {
                    return false;
                }
            }

            int depth = 0, type = -1, interlace = 0;
            byte[] palette = null, alpha = null;
            MemoryStream compressed = new MemoryStream();

            int at = 8;
            // A chunk is a four-byte big-endian length, a four-byte type, its data and a four-byte
            // checksum. The loop stops at IEND or when fewer than eight bytes remain, and chunk
            // types not listed here are stepped over.
            while (at + 8 <= png.Length)
            {
                int length = BigEndian(png, at);
                string kind = new string(new[]
                {
                    (char)png[at + 4], (char)png[at + 5], (char)png[at + 6], (char)png[at + 7],
                });
                int start = at + 8;
                // A length of 2^31 or more comes out of BigEndian negative and is rejected by the
                // sign test.
                if (length < 0 || start + length > png.Length)
                {
                    return false;
                }

                if (kind == "IHDR")
                {
                    // Only the fields used later are read: width, height, bit depth, colour type
                    // and interlace method, at data offsets 0, 4, 8, 9 and 12.
                    width = BigEndian(png, start);
                    height = BigEndian(png, start + 4);
                    depth = png[start + 8];
                    type = png[start + 9];
                    interlace = png[start + 12];
                }
                else if (kind == "PLTE")
                {
                    palette = new byte[length];
                    Buffer.BlockCopy(png, start, palette, 0, length);
                }
                else if (kind == "tRNS")
                {
                    alpha = new byte[length];
                    Buffer.BlockCopy(png, start, alpha, 0, length);
                }
                else if (kind == "IDAT")
                {
                    // IDAT chunks are appended in order, because one compressed stream may be
                    // split across several of them.
                    compressed.Write(png, start, length);
                }
                else if (kind == "IEND")
                {
                    break;
                }

                // Steps over the data and the trailing four-byte checksum, which is not compared.
                at = start + length + 4;
            }

            int channels;
            // channels also serves as the byte distance to the previous pixel in the filters,
            // which holds only because depth must be 8. Palette images store one index byte per
            // pixel.
            switch (type)
            {
                case 0: channels = 1; break;
                case 2: channels = 3; break;
                case 3: channels = 1; break;
                case 4: channels = 2; break;
                case 6: channels = 4; break;
                default: return false;
            }

            // Fewer than two compressed bytes cannot even hold the zlib header that is skipped
            // below.
            if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || depth != 8
                || interlace != 0 || (type == 3 && palette == null) || compressed.Length < 2)
            {
                return false;
            }

            int stride = width * channels;
            // Each row starts with one filter-type byte, hence stride + 1; a 3 by 2 RGB image
            // needs 2 * (9 + 1) = 20 bytes.
            byte[] raw = new byte[(stride + 1) * height];
            // GetBuffer can be longer than the data written, so the view is limited to Length. The
            // two-byte zlib header is skipped because DeflateStream expects raw deflate data.
            using (MemoryStream body = new MemoryStream(compressed.GetBuffer(), 2, (int)compressed.Length - 2))
            using (DeflateStream inflate = new DeflateStream(body, CompressionMode.Decompress))
            {
                int read = 0;
                // The stream must deliver the whole filtered image; a short stream returns false,
                // and any bytes after that are left unread.
                while (read < raw.Length)
                {
                    int n = inflate.Read(raw, read, raw.Length - read);
                    if (n <= 0)
                    {
                        return false;
                    }

                    read += n;
                }
            }

            byte[] pixels = new byte[stride * height];
            // preceding holds the rebuilt previous row and starts as zeros, which the Up, Average
            // and Paeth filters use for the first row. left and upperLeft are zero for a row's
            // first pixel.
            byte[] preceding = new byte[stride];
            for (int row = 0; row < height; row++)
            {
                int filter = raw[row * (stride + 1)];
                int src = row * (stride + 1) + 1;
                int dst = row * stride;
                for (int x = 0; x < stride; x++)
                {
                    int left = x >= channels ? pixels[dst + x - channels] : 0;
                    int up = preceding[x];
                    int upperLeft = x >= channels ? preceding[x - channels] : 0;
                    int value = raw[src + x];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: value += left; break;
                        case 2: value += up; break;
                        case 3: value += (left + up) >> 1; break;
                        case 4: value += Paeth(left, up, upperLeft); break;
                        default: return false;
                    }

                    // The cast wraps modulo 256, as the filters need: a raw 10 under Sub with a
                    // left byte of 250 gives 260, which is stored as 4.
                    pixels[dst + x] = (byte)value;
                }

                // The row is copied out only after it is fully rebuilt, because Up and Paeth still
                // read the previous row while this one is written.
                Buffer.BlockCopy(pixels, dst, preceding, 0, stride);
            }

            rgba = new byte[width * height * 4];
            // Rows are written in reverse order, so rgba begins with the image's bottom row, and
            // every pixel widens to four bytes.
            for (int row = 0; row < height; row++)
            {
                int src = row * stride;
                int dst = (height - 1 - row) * width * 4; // PNG top row first
                for (int x = 0; x < width; x++, dst += 4, src += channels)
                {
                    switch (type)
                    {
                        // Grey is copied to red, green and blue. Types without an alpha channel
                        // get 255, because tRNS is applied only to palette images.
                        case 0:
                            rgba[dst] = rgba[dst + 1] = rgba[dst + 2] = pixels[src]; rgba[dst + 3] = 255;
                            break;
                        case 2:
                            rgba[dst] = pixels[src]; rgba[dst + 1] = pixels[src + 1];
                            rgba[dst + 2] = pixels[src + 2]; rgba[dst + 3] = 255;
                            break;
                        case 3:
                        {
                            int index = pixels[src];
                            // An index without a full three-byte palette entry rejects the whole
                            // image. Indices past the end of tRNS stay opaque.
                            if (index * 3 + 2 >= palette.Length)
                            {
                                return false;
                            }

                            rgba[dst] = palette[index * 3]; rgba[dst + 1] = palette[index * 3 + 1];
                            rgba[dst + 2] = palette[index * 3 + 2];
                            rgba[dst + 3] = alpha != null && index < alpha.Length ? alpha[index] : (byte)255;
                            break;
                        }
                        case 4:
                            rgba[dst] = rgba[dst + 1] = rgba[dst + 2] = pixels[src]; rgba[dst + 3] = pixels[src + 1];
                            break;
                        case 6:
                            rgba[dst] = pixels[src]; rgba[dst + 1] = pixels[src + 1];
                            rgba[dst + 2] = pixels[src + 2]; rgba[dst + 3] = pixels[src + 3];
                            break;
                    }
                }
            }

            return true;
        }

        static int BigEndian(byte[] bytes, int at)
        {
            // Reads a most-significant-byte-first 32-bit value; a top byte of 128 or more makes
            // the int negative.
            return (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
        }

        static int Paeth(int left, int up, int corner)
        {
            // Predicts left + up - corner and returns the neighbour nearest that estimate, with
            // ties going to left, then up. For example, left 10, up 20 and corner 10 give an
            // estimate of 20, so up wins.
            int estimate = left + up - corner;
            int dl = Math.Abs(estimate - left), du = Math.Abs(estimate - up), dc = Math.Abs(estimate - corner);
            if (dl <= du && dl <= dc)
            {
                return left;
            }

            return du <= dc ? up : corner;
        }

        /// <summary>
        /// Averages each two-by-two square, adding 2 before the shift to round. With an odd side
        /// the last column or row is dropped: 5 halves to 2 and only columns 0 to 3 are read. A
        /// side of one reuses its single row or column through the clamps.
        /// </summary>
        static byte[] Halve(byte[] pixels, int width, int height, out int wide, out int tall)
        {
            wide = Math.Max(1, width / 2);
            tall = Math.Max(1, height / 2);
            byte[] result = new byte[wide * tall * 4];
            for (int y = 0; y < tall; y++)
            {
                int y0 = Math.Min(height - 1, y * 2), y1 = Math.Min(height - 1, y * 2 + 1);
                for (int x = 0; x < wide; x++)
                {
                    int x0 = Math.Min(width - 1, x * 2), x1 = Math.Min(width - 1, x * 2 + 1);
                    int a = (y0 * width + x0) * 4, b = (y0 * width + x1) * 4;
                    int c = (y1 * width + x0) * 4, d = (y1 * width + x1) * 4;
                    int at = (y * wide + x) * 4;
                    for (int channel = 0; channel < 4; channel++)
                    {
                        result[at + channel] = (byte)((pixels[a + channel] + pixels[b + channel]
                            + pixels[c + channel] + pixels[d + channel] + 2) >> 2);
                    }
                }
            }

            return result;
        }

        // Standard DXT5: interpolated alpha, and colour endpoints ordered so that
        // c0 > c1 selects the four-colour code rather than the three-colour-plus-transparent one.
        static int EncodeLevel(byte[] pixels, int width, int height, byte[] output, int at)
        {
            byte[] block = new byte[4 * 4 * 4];
            for (int by = 0; by < height; by += 4)
            {
                for (int bx = 0; bx < width; bx += 4)
                {
                    // Tiles that hang over the right or bottom edge repeat the last column or row,
                    // so a 2 by 2 level still fills a full sixteen-texel block. One block buffer
                    // is reused for every tile.
                    for (int y = 0; y < 4; y++)
                    {
                        int sy = Math.Min(height - 1, by + y);
                        for (int x = 0; x < 4; x++)
                        {
                            int sx = Math.Min(width - 1, bx + x);
                            Buffer.BlockCopy(pixels, (sy * width + sx) * 4, block, (y * 4 + x) * 4, 4);
                        }
                    }

                    // Each block is eight alpha bytes followed by eight colour bytes, the order in
                    // which DecodeLevel reads them.
                    EncodeAlpha(block, output, at);
                    EncodeColour(block, output, at + 8);
                    at += 16;
                }
            }

            return at;
        }

        // The decoder works for every block, including those Unity wrote outside our own encoder.
        static int DecodeLevel(byte[] bc3, int from, int width, int height, byte[] output, int to)
        {
            // The alpha and colour palettes are rebuilt for each block in reused arrays; colours
            // holds four RGB triples one after another.
            int[] alpha = new int[8];
            int[] colours = new int[12];

            for (int by = 0; by < height; by += 4)
            {
                for (int bx = 0; bx < width; bx += 4)
                {
                    int a0 = bc3[from], a1 = bc3[from + 1];
                    alpha[0] = a0;
                    alpha[1] = a1;
                    // With a0 > a1, eight values run evenly from a0 to a1: for 255 and 0 they are
                    // 255, 0, 218, 182, 145, 109, 72, 36. Otherwise six values lie between the
                    // endpoints, and codes 6 and 7 are fixed at 0 and 255.
                    if (a0 > a1)
                    {
                        for (int i = 1; i <= 6; i++)
                        {
                            alpha[i + 1] = ((7 - i) * a0 + i * a1) / 7;
                        }
                    }
                    else
                    {
                        for (int i = 1; i <= 4; i++)
                        {
                            alpha[i + 1] = ((5 - i) * a0 + i * a1) / 5;
                        }

                        alpha[6] = 0;
                        alpha[7] = 255;
                    }

                    // The 48 alpha index bits are read little-endian, three per texel in row-major
                    // order starting from the block's top-left texel.
                    ulong alphaBits = 0;
                    for (int i = 0; i < 6; i++)
                    {
                        alphaBits |= (ulong)bc3[from + 2 + i] << (8 * i);
                    }

                    int[] c0 = From565((ushort)(bc3[from + 8] | (bc3[from + 9] << 8)));
                    int[] c1 = From565((ushort)(bc3[from + 10] | (bc3[from + 11] << 8)));
                    for (int c = 0; c < 3; c++)
                    {
                        colours[c] = c0[c];
                        colours[3 + c] = c1[c];
                        // Codes 2 and 3 are the colours one third and two thirds of the way from
                        // c0 to c1, computed the same way as in Fit.
                        colours[6 + c] = (2 * c0[c] + c1[c]) / 3;
                        colours[9 + c] = (c0[c] + 2 * c1[c]) / 3;
                    }

                    uint indices = (uint)bc3[from + 12] | ((uint)bc3[from + 13] << 8)
                        | ((uint)bc3[from + 14] << 16) | ((uint)bc3[from + 15] << 24);

                    // Each texel takes two bits of the colour index word. Texels outside the level
                    // are skipped, but from still advances a full 16 bytes per block.
                    for (int y = 0; y < 4 && by + y < height; y++)
                    {
                        for (int x = 0; x < 4 && bx + x < width; x++)
                        {
                            int texel = y * 4 + x;
                            int code = (int)((indices >> (2 * texel)) & 3u) * 3;
                            // dst addresses this level inside output starting at to, using the
                            // level's real width rather than a padded one.
                            int dst = to + ((by + y) * width + bx + x) * 4;
                            output[dst] = (byte)colours[code];
                            output[dst + 1] = (byte)colours[code + 1];
                            output[dst + 2] = (byte)colours[code + 2];
                            output[dst + 3] = (byte)alpha[(int)((alphaBits >> (3 * texel)) & 7)];
                        }
                    }

                    from += 16;
                }
            }

            return from;
        }

        /// <summary>
        /// The endpoints are the block's highest and lowest alpha, so a0 &gt;= a1. When they are
        /// equal, every index stays 0, which decodes to a0 for all sixteen texels.
        /// </summary>
        static void EncodeAlpha(byte[] block, byte[] output, int at)
        {
            int a0 = 0, a1 = 255;
            for (int i = 0; i < 16; i++)
            {
                int value = block[i * 4 + 3];
                a0 = Math.Max(a0, value);
                a1 = Math.Min(a1, value);
            }

            output[at] = (byte)a0;
            output[at + 1] = (byte)a1;
            ulong bits = 0;
            if (a0 != a1)
            {
                for (int i = 0; i < 16; i++)
                {
                    int value = block[i * 4 + 3];
                    int best = 0, bestError = int.MaxValue;
                    // Since a0 > a1 on this path, the decoder uses its eight-value mode, which
                    // AlphaStep reproduces. The first code with the smallest error is kept and
                    // packed into three bits.
                    for (int code = 0; code < 8; code++)
                    {
                        int error = Math.Abs(AlphaStep(a0, a1, code) - value);
                        if (error < bestError)
                        {
                            bestError = error;
                            best = code;
                        }
                    }

                    bits |= (ulong)best << (3 * i);
                }
            }

            for (int i = 0; i < 6; i++)
            {
                output[at + 2 + i] = (byte)(bits >> (8 * i));
            }
        }

        /// <summary>
        /// Step k from 2 to 7 is ((8 - k) * most + (k - 1) * least) / 7, so with 255 and 0, step 2
        /// is 218 and step 7 is 36.
        /// </summary>
        static int AlphaStep(int most, int least, int step)
        {
            if (step == 0) return most;
            if (step == 1) return least;
            return ((8 - step) * most + (step - 1) * least) / 7;
        }

        // Bounding-box fit: endpoints at the extremes of the block, indices chosen per texel.
        static void EncodeColour(byte[] block, byte[] output, int at)
        {
            // These are the per-channel minimum and maximum of the sixteen texels, the corners of
            // the block's colour bounding box.
            int lowR = 255, lowG = 255, lowB = 255, highR = 0, highG = 0, highB = 0;
            for (int i = 0; i < 16; i++)
            {
                lowR = Math.Min(lowR, block[i * 4]); highR = Math.Max(highR, block[i * 4]);
                lowG = Math.Min(lowG, block[i * 4 + 1]); highG = Math.Max(highG, block[i * 4 + 1]);
                lowB = Math.Min(lowB, block[i * 4 + 2]); highB = Math.Max(highB, block[i * 4 + 2]);
            }

            Inset(ref lowR, ref highR);
            Inset(ref lowG, ref highG);
            Inset(ref lowB, ref highB);

            int bestError = int.MaxValue;
            ushort bestA = 0, bestB = 0;
            uint bestIndices = 0;
            // The four variants pair the red and blue extremes in every combination, while green
            // always runs from high in a to low in b. The lowest total error wins, and a tie keeps
            // the earlier variant.
            for (int variant = 0; variant < 4; variant++)
            {
                ushort a = To565((variant & 1) == 0 ? highR : lowR, highG, (variant & 2) == 0 ? highB : lowB);
                ushort b = To565((variant & 1) == 0 ? lowR : highR, lowG, (variant & 2) == 0 ? lowB : highB);
                // After the swap a is never below b. Equal endpoints, as for a single-colour
                // block, go to Fit's branch that leaves all indices 0.
                if (a < b)
                {
                    ushort swap = a; a = b; b = swap;
                }

                int error = Fit(block, a, b, out uint indices);
                if (error < bestError)
                {
                    bestError = error;
                    bestA = a;
                    bestB = b;
                    bestIndices = indices;
                }
            }

            // Endpoints and the index word are stored little-endian, the byte order DecodeLevel
            // reassembles.
            output[at] = (byte)bestA; output[at + 1] = (byte)(bestA >> 8);
            output[at + 2] = (byte)bestB; output[at + 3] = (byte)(bestB >> 8);
            output[at + 4] = (byte)bestIndices; output[at + 5] = (byte)(bestIndices >> 8);
            output[at + 6] = (byte)(bestIndices >> 16); output[at + 7] = (byte)(bestIndices >> 24);
        }

        /// <summary>
        /// Pulls both ends inward by a sixteenth of the range: low 10 and high 250 give an inset of
        /// 15, so 25 and 235. Ranges under 16 are left unchanged.
        /// </summary>
        static void Inset(ref int low, ref int high)
        {
            int inset = (high - low) >> 4;
            low = Math.Min(255, low + inset);
            high = Math.Max(0, high - inset);
        }

        /// <summary>
        /// Sums the squared RGB distance from each texel to its chosen palette colour, measured on
        /// the expanded 8-bit values the decoder will produce, so quantisation loss counts too.
        /// Alpha plays no part here.
        /// </summary>
        static int Fit(byte[] block, ushort first, ushort second, out uint indices)
        {
            indices = 0;
            Expand(first, out int r0, out int g0, out int b0);
            if (first == second)
            {
                int total = 0;
                for (int i = 0; i < 16; i++) total += Distance(block, i, r0, g0, b0);
                return total;
            }

            Expand(second, out int r1, out int g1, out int b1);
            int r2 = (2 * r0 + r1) / 3, g2 = (2 * g0 + g1) / 3, b2 = (2 * b0 + b1) / 3;
            int r3 = (r0 + 2 * r1) / 3, g3 = (g0 + 2 * g1) / 3, b3 = (b0 + 2 * b1) / 3;

            int sum = 0;
            for (int i = 0; i < 16; i++)
            {
                int best = 0;
                int bestError = Distance(block, i, r0, g0, b0);
                int error = Distance(block, i, r1, g1, b1);
                // Strict less-than sends ties to the lower code.
                if (error < bestError) { bestError = error; best = 1; }
                error = Distance(block, i, r2, g2, b2);
                if (error < bestError) { bestError = error; best = 2; }
                error = Distance(block, i, r3, g3, b3);
                if (error < bestError) { bestError = error; best = 3; }
                sum += bestError;
                indices |= (uint)(best << (2 * i));
            }

            return sum;
        }

        static int Distance(byte[] block, int texel, int red, int green, int blue)
        {
            int dr = block[texel * 4] - red, dg = block[texel * 4 + 1] - green, db = block[texel * 4 + 2] - blue;
            return dr * dr + dg * dg + db * db;
        }

        static ushort To565(int red, int green, int blue)
        {
            // Scales to 5 or 6 bits with rounding: red 255 maps to 31, red 128 to 16, and green
            // 255 to 63.
            int r = (red * 31 + 127) / 255, g = (green * 63 + 127) / 255, b = (blue * 31 + 127) / 255;
            return (ushort)((r << 11) | (g << 5) | b);
        }

        static void Expand(ushort packed, out int red, out int green, out int blue)
        {
            int r = (packed >> 11) & 31, g = (packed >> 5) & 63, b = packed & 31;
            // Copies the top bits into the low ones, so 31 expands to 255, 0 stays 0, and 16 gives
            // 132.
            red = (r << 3) | (r >> 2);
            green = (g << 2) | (g >> 4);
            blue = (b << 3) | (b >> 2);
        }

        static int[] From565(ushort packed)
        {
            // Uses the same expansion as Expand but returns it in a new three-element array on
            // each call.
            int r = (packed >> 11) & 31, g = (packed >> 5) & 63, b = packed & 31;
            return new[] { (r << 3) | (r >> 2), (g << 2) | (g >> 4), (b << 3) | (b >> 2) };
        }
    }
}
