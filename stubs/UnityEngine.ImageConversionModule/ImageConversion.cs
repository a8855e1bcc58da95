// Stand-in for Unity's UnityEngine.ImageConversionModule: EncodeToPNG writes a real 8-bit RGBA PNG.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var pixels = tex.GetPixels();
            var raw = new MemoryStream();
            // PNG rows run top-down; Unity's pixels run bottom-up. Each row starts with filter 0.
            for (int row = tex.height - 1; row >= 0; row--)
            {
                raw.WriteByte(0);
                for (int col = 0; col < tex.width; col++)
                {
                    var c = pixels[row * tex.width + col];
                    foreach (var channel in new[] { c.r, c.g, c.b, c.a })
                        raw.WriteByte((byte)Math.Round(Mathf.Clamp(channel, 0f, 1f) * 255f));
                }
            }

            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new MemoryStream();
            WriteInt(header, (uint)tex.width);
            WriteInt(header, (uint)tex.height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5); // 8 bits, RGBA, deflate, no filter, no interlace
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", Zlib(raw.ToArray()));
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static byte[] Zlib(byte[] data)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true)) deflate.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
            WriteInt(output, (b << 16) | a);
            return output.ToArray();
        }

        private static void WriteChunk(Stream png, string type, byte[] data)
        {
            WriteInt(png, (uint)data.Length);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            png.Write(typeAndData, 0, typeAndData.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var d in typeAndData)
            {
                crc ^= d;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            WriteInt(png, crc ^ 0xFFFFFFFF);
        }

        private static void WriteInt(Stream stream, uint value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }
    }
}
