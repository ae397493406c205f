// Stand-in for the Unity engine (module ScreenCapture): nothing is rendered, so a screenshot is a black PNG of the screen's size.
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true)) { var row = new byte[1 + w * 3]; for (int y = 0; y < h; y++) z.Write(row, 0, row.Length); }
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            Chunk(png, "IHDR", new byte[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w, (byte)(h >> 24), (byte)(h >> 16), (byte)(h >> 8), (byte)h, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            // The file is written at once, and any relative name goes under persistentDataPath;
            // Unity saves once the frame has rendered and uses persistentDataPath for relative
            // names only on mobile.
            File.WriteAllBytes(Path.IsPathRooted(filename) ? filename : Path.Combine(Application.persistentDataPath, filename), png.ToArray());
        }
        static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
            Be(s, (uint)data.Length); s.Write(t); s.Write(data);
            uint c = 0xFFFFFFFF;
            foreach (byte b in t) c = Crc(c, b);
            foreach (byte b in data) c = Crc(c, b);
            Be(s, ~c);
        }
        static uint Crc(uint c, byte b) { c ^= b; for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320u & (uint)-(int)(c & 1)); return c; }
        static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
    }
}
