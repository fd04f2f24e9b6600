// Stand-in for Unity's Texture2D, Sprite and ImageConversion: the texture keeps its RGBA pixels
// in memory; StbImageSharp decodes JPEG/PNG bytes into it and StbImageWriteSharp encodes it as JPEG.
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Texture2D
    {
        public int width, height;
        public byte[] pixels;

        /// <summary>A blank (white) texture, as the missing art stands in.</summary>
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 4];
            System.Array.Fill(pixels, (byte)255);
        }

        /// <summary>Unity uploads the pixels to the GPU here; there is nothing to upload to.</summary>
        public void Apply() { }
    }

    public class Sprite
    {
        public Texture2D texture;
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                tex.pixels = image.Data;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(tex.pixels, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
                return stream.ToArray();
            }
        }
    }
}
