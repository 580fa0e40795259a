// Replacement for the mod behind the plug-in's CommonAPI namespaces, written from the plug-in's calls alone: its GUID, the submodule attribute,
// the proto registry's name and the localization module, which keeps the registered texts.
using System;
using System.Collections.Generic;

namespace CommonAPI
{
    public static class CommonAPIPlugin
    {
        public const string GUID = "CommonAPI";
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CommonAPISubmoduleDependency : Attribute
    {
        public CommonAPISubmoduleDependency(params string[] submodules)
        {
        }
    }
}

namespace CommonAPI.Systems
{
    public static class ProtoRegistry
    {
    }
}

namespace CommonAPI.Systems.ModLocalization
{
    public static class LocalizationModule
    {
        private static readonly Dictionary<string, string[]> Translations = new Dictionary<string, string[]>();

        public static void RegisterTranslation(string key, string english, string chinese, string french)
        {
            Translations[key] = new[] { english, chinese, french };
        }

        /// <summary>The English text registered under the key, or the key itself.</summary>
        public static string Translate(string key) => Translations.TryGetValue(key, out var texts) ? texts[0] : key;
    }
}
