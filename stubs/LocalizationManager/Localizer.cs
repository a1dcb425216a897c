// Stand-in for the LocalizationManager library: not LocalizationManager. Load reads the calling
// plugin's embedded translations/English.yml (key: text) and adds each word to the game's
// Localization.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

namespace LocalizationManager
{
    public static class Localizer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Load()
        {
            Assembly plugin = Assembly.GetCallingAssembly();
            string resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(".translations.English.yml"));
            if (resource == null) return;

            using StreamReader reader = new(plugin.GetManifestResourceStream(resource)!);
            Dictionary<string, string> words = new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader);
            foreach (var (key, text) in words) Localization.instance.AddWord(key, text);
        }
    }
}
