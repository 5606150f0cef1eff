// Stand-in for Unity's Texture2D, Sprite and Material (nothing is drawn, so pixels and sprite values are not kept).
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Material : Object
    {
    }
}
