using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace ProjectOrbitalRing.Utils
{
    /// <summary>The plug-in's texts, read once from its embedded translation file (key to text).</summary>
    internal static class TranslateUtils
    {
        private static Dictionary<string, string> texts;

        /// <summary>The text for the key; a key with no text is shown as it is.</summary>
        internal static string TranslateFromJson(this string key)
        {
            if (texts == null)
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ProjectOrbitalRing.assets.translation.translation.json");
                texts = stream == null ? new Dictionary<string, string>()
                    : JsonConvert.DeserializeObject<Dictionary<string, string>>(new StreamReader(stream).ReadToEnd());
            }
            return key != null && texts.TryGetValue(key, out var text) ? text : key;
        }
    }
}
