using System.IO;
using System.Reflection;
using UnityEngine;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>
    /// The plug-in's own images, embedded as ProjectOrbitalRing.assets.{folder}.{name} (a '/' in the name
    /// becomes '.'). The item art is not in the repo: assets/texture holds blank placeholders.
    /// </summary>
    internal static class TextureHelper
    {
        /// <summary>Null when no such resource exists or it is no image.</summary>
        internal static Texture2D GetTexture(string name, string folder)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"ProjectOrbitalRing.assets.{folder}.{name.Replace('/', '.')}"))
            {
                if (stream == null) return null;
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    var texture = new Texture2D(2, 2) { name = name };
                    return texture.LoadImage(buffer.ToArray()) ? texture : null;
                }
            }
        }

        /// <summary>A sprite over the whole texture of that name, pivot in the middle; null without one.</summary>
        internal static Sprite GetSprite(string name)
        {
            var texture = GetTexture(name, "texture");
            return texture == null ? null : Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
