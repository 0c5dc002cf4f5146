// Small replacement for LocalizationManager: Load() reads the calling plug-in's embedded translations/English.yml
// with YamlDotNet and adds its words to the game's Localization.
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
            string? resource = plugin.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("translations.English.yml"));
            if (resource == null) return;
            using var reader = new StreamReader(plugin.GetManifestResourceStream(resource)!);
            foreach (KeyValuePair<string, string> word in new DeserializerBuilder().Build().Deserialize<Dictionary<string, string>>(reader))
                Localization.instance.AddWord(word.Key, word.Value);
        }
    }
}
