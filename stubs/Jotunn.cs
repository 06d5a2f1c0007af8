// Stand-in for the Jotunn library: the piece, localization, prefab and config sync managers that
// the plug-in calls, holding what it adds. A server is not rebuilt: joining one takes that
// server's config file of the plug-ins.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource source = new ManualLogSource("Jotunn");

        public static void LogMessage(object data) => source.LogMessage(data);
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public class PieceConfig
    {
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, Dictionary<string, string> translations) =>
            this.translations[language] = translations;

        internal bool TryTranslate(string language, string key, out string text)
        {
            text = null;
            return translations.TryGetValue(language, out var texts) && texts.TryGetValue(key, out text);
        }
    }

    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored in this stub. Jotunn uses it to resolve mock references in the
        /// prefab.
        /// </summary>
        public CustomPiece(GameObject prefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = prefab;
            PieceConfig = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigEntryBaseExtension
    {
        // An entry is admin-only where a ConfigurationManagerAttributes among its tags says so.
        public static bool IsAdminOnly(this ConfigEntryBase entry) =>
            entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    public class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here. Jotunn keeps them to check that clients and server have
        /// matching mods.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }

    public static class AssetUtils
    {
        public static AssetBundle LoadAssetBundleFromResources(string bundleName, Assembly resourceAssembly) =>
            AssetBundle.LoadFromStream(resourceAssembly.GetManifestResourceStream(bundleName));
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly List<CustomLocalization> localizations = new List<CustomLocalization>();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public void AddLocalization(CustomLocalization localization) => localizations.Add(localization);

        // The text of a "$key" token in the language, or the token as it stands where no
        // localization has it.
        public string Translate(string token, string language)
        {
            foreach (var localization in localizations)
            {
                if (localization.TryTranslate(language, token.TrimStart('$'), out var text))
                {
                    return text;
                }
            }
            return token;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public void AddPiece(CustomPiece customPiece) => Pieces.Add(customPiece);
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnPrefabsRegistered;

        // The game calls this once its prefabs are in place.
        public static void RegisterPrefabs() => OnPrefabsRegistered?.Invoke();

        /// <summary>
        /// This stub searches only the prefabs of added pieces. Jotunn also looks up the game's own
        /// prefabs.
        /// </summary>
        public GameObject GetPrefab(string name) =>
            PieceManager.Instance.Pieces.Select(p => p.PiecePrefab).FirstOrDefault(p => p.name == name);
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public static class SynchronizationManager
    {
        private static bool synchronized;

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Joins a server, given as its config file of the plug-ins: each admin-only entry of the
        // loaded plug-ins takes the server's value where the server's file has one.
        public static void JoinServer(string serverConfigFile)
        {
            var server = new ConfigFile(serverConfigFile);
            foreach (var entry in Chainloader.Plugins.SelectMany(p => p.Config.Entries).Where(e => e.IsAdminOnly()))
            {
                if (server.TryGetValue(entry.Section, entry.Key, out var value))
                {
                    entry.SetSerializedValue(value);
                }
            }
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = !synchronized });
            synchronized = true;
        }
    }
}
