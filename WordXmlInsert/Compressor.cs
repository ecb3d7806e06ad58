/*
 * Packs a string into a one-bit-per-pixel PNG and back, carried as Base64 text so it can sit in an
 * attribute value. Compress writes the string's UTF-16 characters straight into the pixel bits and
 * stores the character count in the first two palette colours. Decompress reads the count back
 * from the palette and copies that many characters out of the pixel buffer.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace WordXmlInsert
{
    sealed class Compressor
    {
        private Compressor()
        {
        }

        static internal string Compress(string s)
        {
            return System.Convert.ToBase64String(CompressString(s));
        }

        static internal string Decompress(string s)
        {
            return DecompressString(System.Convert.FromBase64String(s));
        }

        static private byte[] CompressString(string s)
        {
            // Each char is 16 bits, so it takes 16 one-bit pixels: 10 chars give a 160x1 image,
            // while 5000 chars (80000 bits) give 32768 pixels wide and (80000 + 32767) / 32768 = 3
            // rows.
            int size = s.Length * 16;
            int width;
            int height;

            if (size < 65536)
            {
                // Max keeps an empty string at a 1x1 image, because a bitmap needs a positive
                // width.
                width = Math.Max(size, 1);
                height = 1;
            }
            else
            {
                width = 32768;
                height = (size + width - 1) / width;
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
            // Color.FromArgb(int) splits the count into its A, R, G and B bytes, which the next
            // two lines put into the green and blue of entries 0 and 1: a count of 300 (0x12C)
            // becomes (0,0,0) and (0,1,44).
            Color stringLength = Color.FromArgb(s.Length);
            ColorPalette palette = bitmap.Palette;
            Color[] entries = palette.Entries;
            entries[0] = Color.FromArgb(0, stringLength.A, stringLength.R);
            entries[1] = Color.FromArgb(0, stringLength.G, stringLength.B);
            bitmap.Palette = palette;

            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            Marshal.Copy(s.ToCharArray(), 0, data.Scan0, s.Length);
            bitmap.UnlockBits(data);

            MemoryStream output = new MemoryStream();
            bitmap.Save(output, ImageFormat.Png);
            bitmap.Dispose();
            output.Flush();

            return output.ToArray();
        }

        static private string DecompressString(byte[] bytes)
        {
            MemoryStream input = new MemoryStream(bytes);
            Bitmap bitmap = new Bitmap(input);

            int width = bitmap.Width;
            int height = bitmap.Height;

            Color[] entries = bitmap.Palette.Entries;
            // Rebuilds A, R, G and B from the green and blue of the two palette colours, and
            // ToArgb turns them back into the character count.
            Color stringLength = Color.FromArgb(entries[0].G, entries[0].B, entries[1].G, entries[1].B);
            int length = stringLength.ToArgb();
            char[] chars = new char[length];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format1bppIndexed);
            Marshal.Copy(data.Scan0, chars, 0, length);
            bitmap.UnlockBits(data);
            bitmap.Dispose();

            return new string(chars);
        }
    }
}
