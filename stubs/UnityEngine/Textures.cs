// Stand-in for Unity's textures and sprites: a texture holds a real pixel array, readable until
// Apply(.., makeNoLongerReadable: true) releases its CPU copy, as on a server without graphics.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture2D : Object
    {
        private Color[] _pixels;

        /// <summary>
        /// This constructor asks for no mipmaps, whereas Unity's two-argument constructor makes the
        /// texture with a mip chain.
        /// </summary>
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width < 1 || height < 1) throw new ArgumentException("Texture dimensions must be positive.");
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }
        public bool isReadable => _pixels != null;

        public Color[] GetPixels() => GetPixels(0, 0, width, height);

        /// <summary>Row by row from the bottom-left corner, as Unity orders them.</summary>
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Block is outside the texture.");
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                Array.Copy(_pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            return block;
        }

        public void SetPixels(Color[] colors)
        {
            if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Nothing is uploaded here: Apply only drops the pixel array when asked, whereas Unity
            // sends the pixels to the GPU.
            if (makeNoLongerReadable) _pixels = null;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect, name = texture?.name ?? "" };
    }
}
