/*
 * Create scales the sprite's region so its longer side is 96 pixels and renders it into a
 * temporary render texture. It then reads the pixels back into a new Texture2D, draws the badge
 * and wraps the texture in a new sprite. DrawBadge draws an H or V from line segments: Distance
 * gives each pixel's distance to the nearest segment, and Over blends a black outline and then a
 * gold core. Any failure returns null and logs a warning only the first time, while the finally
 * block restores the active render target and frees the temporary textures.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace ItemStandMenu
{
    // Builds a copy of an icon with a small orientation badge in its bottom-right corner.
    internal static class OrientationIcon
    {
        private const int IconSize = 96;
        /// <summary>
        /// Set after the first logged failure so that later failures stay silent.
        /// </summary>
        private static bool warned;
        private static readonly Color32 Gold = new Color32(255, 202, 96, 255);

        internal static Sprite Create(Sprite source, bool horizontal)
        {
            // Without a graphics device there is nothing to render into.
            if (!source || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }

            RenderTexture renderTexture = null;
            // Saved so the finally block can restore the caller's render target.
            RenderTexture previous = RenderTexture.active;
            Texture2D texture = null;

            try
            {
                if (source.packed && source.packingRotation != SpritePackingRotation.None)
                {
                    throw new System.NotSupportedException("Rotated sprite atlas entries are not supported.");
                }

                // Packed sprites sit in an atlas, so the region comes from textureRect. For
                // example, a 128×64 rect gives a scale of 0.75 and a 96×48 output.
                Rect rect = source.packed ? source.textureRect : source.rect;
                float scale = IconSize / Mathf.Max(rect.width, rect.height);
                int width = Mathf.Max(1, Mathf.RoundToInt(rect.width * scale));
                int height = Mathf.Max(1, Mathf.RoundToInt(rect.height * scale));
                Texture2D sourceTexture = source.texture;

                renderTexture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
                // Scale and offset are the rect's fraction of the whole texture, so only that
                // region is copied and stretched to fill the render texture.
                Graphics.Blit(sourceTexture, renderTexture,
                    new Vector2(rect.width / sourceTexture.width, rect.height / sourceTexture.height),
                    new Vector2(rect.x / sourceTexture.width, rect.y / sourceTexture.height));

                RenderTexture.active = renderTexture;
                texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels copies from the active render texture, which is why it was made
                // active first.
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);

                Color32[] pixels = texture.GetPixels32();
                DrawBadge(pixels, width, height, horizontal);
                texture.SetPixels32(pixels);
                // Passing true discards the CPU copy after upload, so the texture is no longer
                // readable afterwards.
                texture.Apply(false, true);
                texture.name = source.name + (horizontal ? "_H" : "_V");
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;

                Sprite sprite = Sprite.Create(texture, new Rect(0, 0, width, height),
                    new Vector2(0.5f, 0.5f), source.pixelsPerUnit, 0, SpriteMeshType.FullRect);
                if (!sprite)
                {
                    return null;
                }

                sprite.name = texture.name;
                // Clearing the local hands the texture to the sprite so finally keeps it. On an
                // earlier return or an exception, the texture is destroyed.
                texture = null;
                return sprite;
            }
            catch (System.Exception exception)
            {
                if (!warned)
                {
                    warned = true;
                    Debug.LogWarning("[LorraRa] Could not compose orientation icon: " + exception);
                }

                return null;
            }
            finally
            {
                RenderTexture.active = previous;
                if (renderTexture)
                {
                    RenderTexture.ReleaseTemporary(renderTexture);
                }

                if (texture)
                {
                    Object.Destroy(texture);
                }
            }
        }

        private static void DrawBadge(Color32[] pixels, int width, int height, bool horizontal)
        {
            // Sizes follow the shorter side. For a 96×96 icon, armLength is 28.8 and margin about
            // 5.2, so the badge's right edge is near x 90.8 and its base near y 5.2, where row 0
            // is the bottom.
            float armLength = Mathf.Min(width, height) * 0.30f;
            float margin = armLength * 0.18f;
            float x0 = width - margin;
            float y0 = margin;
            float tip = y0 + armLength;
            float branchX = x0 - armLength * 0.65f;
            float mid = (tip + y0) * 0.5f;
            float outline = armLength * 0.10f;
            float stroke = armLength * 0.065f;
            // The loop covers only the badge box, padded by the outline, the stroke and one pixel
            // for the soft edge, and clamped to the image.
            int left = Mathf.Max(0, Mathf.FloorToInt(branchX - outline - stroke - 1));
            int right = Mathf.Min(width - 1, Mathf.CeilToInt(x0 + outline + stroke + 1));
            int top = Mathf.Min(height - 1, Mathf.CeilToInt(tip + outline + stroke + 1));

            for (int y = 0; y <= top; y++)
            {
                for (int x = left; x <= right; x++)
                {
                    Vector2 point = new Vector2(x + 0.5f, y + 0.5f);
                    // H is two vertical arms joined by a crossbar at mid, and V is two segments
                    // meeting at the bottom centre.
                    float distance = horizontal
                        ? Mathf.Min(Mathf.Min(Distance(point, branchX, y0, branchX, tip), Distance(point, x0, y0, x0, tip)),
                            Distance(point, branchX, mid, x0, mid))
                        : Mathf.Min(Distance(point, branchX, tip, 0.5f * (branchX + x0), y0),
                            Distance(point, 0.5f * (branchX + x0), y0, x0, tip));
                    int index = y * width + x;
                    // The wider black pass forms the ring and the narrower gold pass the core.
                    // Adding 0.5 and clamping fades coverage from 1 to 0 across one pixel.
                    pixels[index] = Over(pixels[index], Color.black,
                        Mathf.Clamp01(outline + stroke + 0.5f - distance));
                    pixels[index] = Over(pixels[index], Gold,
                        Mathf.Clamp01(stroke + 0.5f - distance));
                }
            }
        }

        private static float Distance(Vector2 point, float ax, float ay, float bx, float by)
        {
            Vector2 a = new Vector2(ax, ay);
            Vector2 b = new Vector2(bx - ax, by - ay);
            // t projects the point onto the segment and is clamped to its ends, so the distance is
            // to the segment rather than the infinite line.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, b) / b.sqrMagnitude);
            return (point - a - t * b).magnitude;
        }

        private static Color32 Over(Color32 background, Color foreground, float coverage)
        {
            if (coverage <= 0)
            {
                return background;
            }

            Color current = background;
            // Straight-alpha over blending: the background keeps its alpha times the uncovered
            // fraction. Because coverage is above zero, alpha is positive and the division is
            // defined. For example, gold at coverage 0.5 over a transparent pixel gives pure gold
            // at alpha 0.5.
            float backgroundWeight = current.a * (1 - coverage);
            float alpha = coverage + backgroundWeight;
            return new Color(
                (foreground.r * coverage + current.r * backgroundWeight) / alpha,
                (foreground.g * coverage + current.g * backgroundWeight) / alpha,
                (foreground.b * coverage + current.b * backgroundWeight) / alpha,
                alpha);
        }
    }
}
