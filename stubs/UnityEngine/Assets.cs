// Stand-in for Unity's asset types Texture, Texture2D, Sprite, TextAsset, Shader, Material, RenderTexture, Graphics and ImageConversion (Unity engine core).
namespace UnityEngine
{
    /// <summary>Base of textures.</summary>
    public class Texture : Object
    {
        /// <summary>Width in pixels.</summary>
        public virtual int width { get; set; }

        /// <summary>Height in pixels.</summary>
        public virtual int height { get; set; }

        /// <summary>Wrap mode (kept).</summary>
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture of a size (pixels are not kept).</summary>
    public class Texture2D : Texture
    {
        /// <summary>Creates a texture of the size.</summary>
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>Loads encoded images into textures.</summary>
    public static class ImageConversion
    {
        /// <summary>Takes the size of a PNG or JPEG image (pixels are not kept); false if the bytes are neither.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24)
            {
                return false;
            }
            if (data[0] == 0x89 && data[1] == (byte)'P' && data[2] == (byte)'N' && data[3] == (byte)'G')
            {
                tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
                tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
                return true;
            }
            for (int i = 2; data[0] == 0xFF && data[1] == 0xD8 && i + 8 < data.Length;)
            {
                if (data[i] != 0xFF)
                {
                    i++;
                    continue;
                }
                byte marker = data[i + 1];
                if (marker >= 0xC0 && marker <= 0xC3)
                {
                    tex.height = (data[i + 5] << 8) | data[i + 6];
                    tex.width = (data[i + 7] << 8) | data[i + 8];
                    return true;
                }
                i += 2 + ((data[i + 2] << 8) | data[i + 3]);
            }
            return false;
        }
    }

    /// <summary>An image for uGUI.</summary>
    public class Sprite : Object
    {
    }

    /// <summary>A text file asset.</summary>
    public class TextAsset : Object
    {
        /// <summary>Creates a text asset with the text.</summary>
        public TextAsset(string text)
        {
            this.text = text;
        }

        /// <summary>The file's text.</summary>
        public string text { get; set; }

        /// <inheritdoc/>
        public override string ToString() => text;
    }

    /// <summary>A shader, by name.</summary>
    public class Shader : Object
    {
        /// <summary>The shader of the name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    /// <summary>A material (a shader with properties).</summary>
    public class Material : Object
    {
        private readonly Shader shader;

        /// <summary>Creates a material for the shader.</summary>
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? "";
        }

        /// <summary>Copies a material.</summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
        }
    }

    /// <summary>A texture that can be rendered into.</summary>
    public class RenderTexture : Texture
    {
        /// <summary>Creates a render texture of the size.</summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Creates the texture on the GPU (nothing to do here).</summary>
        public bool Create() => true;

        /// <summary>Releases the GPU texture (nothing to do here).</summary>
        public void Release()
        {
        }
    }

    /// <summary>Rendering calls (nothing is drawn in the stand-in).</summary>
    public static class Graphics
    {
        /// <summary>Copies a texture through a material (nothing is drawn).</summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
        }
    }
}
