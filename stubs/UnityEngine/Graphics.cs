// Stand-in for Unity's Graphics.Blit and ImageConversion: a blit copies (and rescales) a texture's pixels into a
// render texture; encoded images are a plain dump of the pixels (size then RGBA bytes) that LoadImage reads back.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width, v = (y + 0.5f) / dest.height;
                    Color c = source is Texture2D t ? t.GetPixelBilinear(u, v)
                        : source is RenderTexture r ? r.m_pixels[Mathf.Min((int)(v * r.height), r.height - 1) * r.width + Mathf.Min((int)(u * r.width), r.width - 1)] : Color.clear;
                    dest.m_pixels[y * dest.width + x] = c;
                }
        }
    }

    public static class ImageConversion
    {
        private const int Magic = 0x58495052;

        /// <summary>
        /// quality is ignored, and the bytes are a raw pixel dump rather than the JPEG data Unity
        /// produces.
        /// </summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Magic); w.Write(tex.width); w.Write(tex.height);
            foreach (Color32 c in tex.GetPixels32()) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
            return stream.ToArray();
        }

        /// <summary>
        /// Only the dump written above loads here, and markNonReadable is ignored. Unity's
        /// LoadImage decodes PNG or JPG data.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 12 || BitConverter.ToInt32(data, 0) != Magic) return false;
            int width = BitConverter.ToInt32(data, 4), height = BitConverter.ToInt32(data, 8);
            if (width <= 0 || height <= 0 || data.Length < 12 + width * height * 4) return false;
            var pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[12 + i * 4], data[13 + i * 4], data[14 + i * 4], data[15 + i * 4]);
            tex.Reinitialize(width, height);
            tex.SetPixels32(pixels);
            return true;
        }
    }
}
