// Stand-in for the Unity engine: textures as Color32 pixel arrays (row 0 at the bottom), render targets, Blit and sprites.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public enum SpritePackingRotation
    {
        None = 0,
        FlipHorizontal = 1,
        FlipVertical = 2,
        Rotate180 = 3,
        Any = 15,
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class Texture : Object
    {
        internal Color32[] pixels;

        protected Texture(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new UnityException("Failed to create texture because of invalid parameters.");
            }
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }

        public int height { get; }

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        /// <summary>Samples at normalised coordinates (v = 0 is the bottom edge) with this texture's filter and wrap modes.</summary>
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point)
            {
                return Fetch(Mathf.FloorToInt(u * width), Mathf.FloorToInt(v * height));
            }
            float px = u * width - 0.5f;
            float py = v * height - 0.5f;
            int x = Mathf.FloorToInt(px);
            int y = Mathf.FloorToInt(py);
            float fx = px - x;
            float fy = py - y;
            Color bottom = Fetch(x, y) * (1 - fx) + Fetch(x + 1, y) * fx;
            Color top = Fetch(x, y + 1) * (1 - fx) + Fetch(x + 1, y + 1) * fx;
            return bottom * (1 - fy) + top * fy;
        }

        private Color Fetch(int x, int y) => pixels[Wrap(y, height) * width + Wrap(x, width)];

        private int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? (i % n + n) % n : Mathf.Clamp(i, 0, n - 1);
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mip chain arguments are ignored: pixels are always one level of Color32,
        /// whereas Unity stores the data in the given format, with mipmap levels when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
        }

        /// <summary>False after Apply(_, true): the pixels can then only be reached through Blit, as in Unity.</summary>
        public bool isReadable { get; private set; } = true;

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length)
            {
                throw new ArgumentException("Array size must be width * height (" + pixels.Length + ").");
            }
            colors.CopyTo(pixels, 0);
        }

        /// <summary>Copies the region of <see cref="RenderTexture.active"/> into this texture with its bottom-left corner at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture from = RenderTexture.active;
            if (!from)
            {
                Debug.LogError("ReadPixels was called to read pixels from system frame buffer, while not inside drawing frame.");
                return;
            }
            int sx = (int)source.x;
            int sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
            {
                for (int i = 0; i < (int)source.width; i++)
                {
                    int fx = sx + i, fy = sy + j, tx = destX + i, ty = destY + j;
                    // Pixels outside either texture are skipped without a message; Unity logs an
                    // error when the read region runs outside the render target.
                    if (fx >= 0 && fy >= 0 && fx < from.width && fy < from.height && tx >= 0 && ty >= 0 && tx < width && ty < height)
                    {
                        pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                    }
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// Depth and format are ignored; the target is always a Color32 array like any other
        /// texture here.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) : base(width, height)
        {
        }

        /// <summary>The render target that ReadPixels reads from.</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // Unity reuses released temporary textures from a pool; this stub makes a new one on
            // every call, and ReleaseTemporary destroys it.
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Fills dest by sampling source at uv * scale + offset, where uv is the centre of each dest pixel.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (!source || !dest)
            {
                return;
            }
            // Unity's Blit also makes dest the active render target; this stub leaves
            // RenderTexture.active unchanged, so ReadPixels after a Blit needs it set first.
            var result = new Color32[dest.pixels.Length];
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    result[y * dest.width + x] = source.Sample(u, v);
                }
            }
            dest.pixels = result;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>The region in <see cref="texture"/>; the host may set it, with <see cref="packed"/>, to stand for an atlas entry.</summary>
        public Rect textureRect { get; set; }

        public bool packed { get; set; }

        public SpritePackingRotation packingRotation { get; set; }

        public float pixelsPerUnit { get; private set; }

        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            if (!texture)
            {
                Debug.LogError("Sprite.Create: the texture is null.");
                return null;
            }
            if (rect.x < 0 || rect.y < 0 || rect.width <= 0 || rect.height <= 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect + ") outside the texture (" + texture.width + "x" + texture.height + ").");
                return null;
            }
            return new Sprite
            {
                texture = texture,
                rect = rect,
                textureRect = rect,
                pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
            };
        }
    }
}
