// Stand-in for the Unity engine (not the real engine): the graphics values and objects that the
// package touches. Nothing is drawn; they only hold their values.
using System;
using System.Buffers.Binary;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    /// <summary>A texture: only its size is kept.</summary>
    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>Takes the size of a PNG image (the pixels are not decoded); false for other data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null) throw new ArgumentNullException(nameof(data));
            // The signature, then the IHDR chunk: length, "IHDR", width and height (big-endian).
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature)) return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
        }

        public Texture2D texture { get; }
        public Rect rect { get; }
        public Vector2 pivot { get; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(texture, rect, pivot);
    }

    /// <summary>The root of a UI; enabling it shows the UI (nothing is drawn here).</summary>
    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases()
        {
        }
    }
}
