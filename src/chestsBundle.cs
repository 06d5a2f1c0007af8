/*
 * Registers four extra storage chests as buildable hammer pieces, loaded from an asset bundle
 * embedded in the assembly, and lets a server admin set how many inventory rows each chest has.
 * Awake binds the config entries first, then, only when the Enable entry is true, adds English
 * names, loads the bundle and builds one CustomPiece per chest with its own recipe. Row counts are
 * written onto each registered prefab's Container when prefabs are registered and again on every
 * configuration sync, so the four row ConfigEntry fields are the state both paths read. Each step
 * catches and logs its own exceptions, so a failure in one does not stop Awake from running the
 * later steps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using static UnityEngine.Object;

namespace MOARChests
{
    /// <summary>
    /// The dependency attribute makes BepInEx load Jotunn before this plugin; the compatibility
    /// attribute makes Jotunn require the mod on every connected peer and compare PluginVersion up
    /// to its minor part.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class chestsBundle : BaseUnityPlugin
    {
        /// <summary>
        /// Used as the plugin's identity by BepInEx, so changing it makes the plugin count as a
        /// different mod.
        /// </summary>
        public const string PluginGUID = "cynerel.MOARChests";
        public const string PluginName = "MOAR Chests";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Kept so the English chest names stay tied to the CustomLocalization object that
        /// AddLocalizations registers with Jotunn.
        /// </summary>
        CustomLocalization Localization;
        /// <summary>
        /// Set by LoadBundle and read by AddChests; it stays null if loading throws, and then the
        /// first LoadAsset call in AddChests throws into its catch and no chest is added.
        /// </summary>
        public AssetBundle chestAssets;

        public static Boolean isModded = true;
        /// <summary>
        /// Read at start-up to decide whether anything is registered, so a changed value only takes
        /// effect on the next start.
        /// </summary>
        public ConfigEntry<bool> modEnable;
        /// <summary>
        /// Each row entry is copied into the matching chest prefab's Container.m_height by
        /// MakeChestsConfigurable; the defaults give 6, 8, 10 and 12 rows.
        /// </summary>
        public ConfigEntry<int> chest1ContainerHeight;
        public ConfigEntry<int> chest2ContainerHeight;
        public ConfigEntry<int> chest3ContainerHeight;
        public ConfigEntry<int> chest4ContainerHeight;


        // Awake is called when the game initializes
        private void Awake()
        {
            // Create the client/server configuration settings for the mod
            CreateConfigurationValues();
            // Must come after CreateConfigurationValues, since modEnable is only bound there.
            if (modEnable.Value == true)
            {
                // Add the chest localization texts
                AddLocalizations();

                // Load the bundle with the custom assets, i.e. the chests
                LoadBundle();

                // Add the chests
                AddChests();

                // Change the chest height when the game adds the chests
                PrefabManager.OnPrefabsRegistered += MakeChestsConfigurable;
                // and again when a server's settings arrive, which may be after that
                SynchronizationManager.OnConfigurationSynchronized += (obj, attr) => MakeChestsConfigurable();
            }
            else
            {
                Logger.LogMessage("Mod has been Disabled");
            }
            
        }

        public void CreateConfigurationValues()
        {
            try
            {
                // Makes every later change to a bound value be written to the config file straight
                // away.
                Config.SaveOnConfigSet = true;
                // IsAdminOnly marks the entry for Jotunn's admin handling, so a server's value
                // replaces the local one when configuration is synchronized.
                modEnable = Config.Bind("1 MOAR Chests", "Enable", true, new ConfigDescription("Enable's this mod", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
                // Section names start with numbers so a configuration manager lists the chests in
                // this order, under the Enable section.
                chest1ContainerHeight = Config.Bind("1.1 Strong Chest", "Number of Rows", 6, new ConfigDescription("Strong Chest", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
                chest2ContainerHeight = Config.Bind("1.2 Steel Chest", "Number of Rows", 8, new ConfigDescription("Steel Chest", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
                chest3ContainerHeight = Config.Bind("1.3 Princes Chest", "Number of Rows", 10, new ConfigDescription("Princes Chest", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
                chest4ContainerHeight = Config.Bind("1.4 Kings Chest", "Number of Rows", 12, new ConfigDescription("Kings Chest", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));

                // Report to the console when the client/server have been synchronized
                SynchronizationManager.OnConfigurationSynchronized += (obj, attr) =>
                {
                    // Jotunn flags the first sync after connecting as initial; later syncs come
                    // from admin changes made while connected.
                    if (attr.InitialSynchronization)
                    {
                        Jotunn.Logger.LogMessage("Initial Config sync event received for MOAR Chests");
                    }
                    else
                    {
                        Jotunn.Logger.LogMessage("Config sync event received for MOAR Chests");
                    }
                };
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Exception caught while adding configuration values for MOAR Chests: {e}");
            }
        }
        
        // Add the translations for the chest names in English
        private void AddLocalizations()
        {
            try
            {
                // The localization object must be registered with the manager before translations
                // are added to it so the names reach the game's text lookup.
                Localization = new CustomLocalization();
                LocalizationManager.Instance.AddLocalization(Localization);
                // The keys must match the name tokens used by the prefabs in the bundle; a key
                // that matches no token leaves that piece showing its raw token.
                Localization.AddTranslation("English", new Dictionary<string, string>
                {
                    { "piece_strongchest_dod", "Strong Chest" },
                    { "piece_steelchest_dod", "Steel Chest" },
                    { "piece_princechest_dod", "Prince's Chest" },
                    { "piece_kingschest_dod", "King's Chest" }
                });
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Exception caught while adding Localication for MOAR Chests: {e}");
            }
        }

        // Load the bundle containing the 4 chest assets
        public void LoadBundle()
        {
            try
            {
                // The bundle is named "moarchests" and is looked up among the assembly's embedded
                // resources, so it has to be embedded at build time under that name.
                chestAssets = AssetUtils.LoadAssetBundleFromResources("moarchests", Assembly.GetExecutingAssembly());
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Exception caught while loading bundle for MOAR Chests: {e}");
            }
        }

        // Add the 4 chests
        public void AddChests()
        {
            try
            {
                // All four chests share one try block, so a missing asset or a failed piece stops
                // the chests after it from being added.
                var chest1 = chestAssets.LoadAsset<GameObject>("StrongChest_DoD");
                // STRONG CHEST RECIPE
                var chestPiece1prefabConfig = new PieceConfig
                {
                    PieceTable = "Hammer",
                    Category = "Crafting",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "FineWood", Amount = 15, Recover = true },
                        new RequirementConfig { Item = "IronNails", Amount = 20, Recover = true },
                        new RequirementConfig { Item = "BlackMetal", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Tar", Amount = 2, Recover = true },
                    },
                };
                // fixReference asks Jotunn to resolve the placeholder references in the bundled
                // prefab to the game's own assets before the piece is used.
                var strongChest = new CustomPiece(chest1, fixReference: true, chestPiece1prefabConfig);
                // Adding the piece puts its prefab among those Jotunn registers, which is what
                // lets MakeChestsConfigurable later find it by the same name.
                PieceManager.Instance.AddPiece(strongChest);

                var chest2 = chestAssets.LoadAsset<GameObject>("SteelChest_DoD");
                // STEEL CHEST RECIPE
                var chestPiece2prefabConfig = new PieceConfig
                {
                    PieceTable = "Hammer",
                    Category = "Crafting",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "FineWood", Amount = 15, Recover = true },
                        new RequirementConfig { Item = "Silver", Amount = 5, Recover = true },
                        new RequirementConfig { Item = "BlackMetal", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Tar", Amount = 2, Recover = true },
                    },
                };
                var steelChest = new CustomPiece(chest2, fixReference: true, chestPiece2prefabConfig);
                PieceManager.Instance.AddPiece(steelChest);


                // The four recipes share fine wood, black metal and tar and differ in one item:
                // iron nails, silver, 25 coins or 50 coins.
                var chest3 = chestAssets.LoadAsset<GameObject>("PrinceChest_DoD");
                // PRINCES CHEST RECIPE
                var chestPiece3prefabConfig = new PieceConfig
                {
                    PieceTable = "Hammer",
                    Category = "Crafting",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "FineWood", Amount = 15, Recover = true },
                        new RequirementConfig { Item = "Coins", Amount = 25, Recover = true },
                        new RequirementConfig { Item = "BlackMetal", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Tar", Amount = 2, Recover = true },
                    },
                };
                var princesChest = new CustomPiece(chest3, fixReference: true, chestPiece3prefabConfig);
                PieceManager.Instance.AddPiece(princesChest);

                var chest4 = chestAssets.LoadAsset<GameObject>("KingsChest_DoD");
                // KINGS CHEST RECIPE
                var chestPiece4prefabConfig = new PieceConfig
                {
                    PieceTable = "Hammer",
                    Category = "Crafting",
                    Requirements = new[]
                    {
                        new RequirementConfig { Item = "FineWood", Amount = 15, Recover = true },
                        new RequirementConfig { Item = "Coins", Amount = 50, Recover = true },
                        new RequirementConfig { Item = "BlackMetal", Amount = 2, Recover = true },
                        new RequirementConfig { Item = "Tar", Amount = 2, Recover = true },
                    },
                };
                var kingsChest = new CustomPiece(chest4, fixReference: true, chestPiece4prefabConfig);
                PieceManager.Instance.AddPiece(kingsChest);
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Exception caught while adding chests for MOAR Chests: {e}");
            }
        }

        // Make the chests configurable
        public void MakeChestsConfigurable()
        {
            try
            {
                try
                {
                    // Each lookup uses the same asset name that AddChests loaded from the bundle,
                    // so a rename must be made in both methods.
                    GameObject chest1 = PrefabManager.Instance.GetPrefab("StrongChest_DoD");
                    Container c = chest1.GetComponent<Container>();
                    // Changes the prefab's Container row count; for example, a Steel Chest value
                    // of 8 gives its container 8 rows.
                    c.m_height = chest1ContainerHeight.Value;

                    GameObject chest2 = PrefabManager.Instance.GetPrefab("SteelChest_DoD");
                    c = chest2.GetComponent<Container>();
                    c.m_height = chest2ContainerHeight.Value;

                    GameObject chest3 = PrefabManager.Instance.GetPrefab("PrinceChest_DoD");
                    c = chest3.GetComponent<Container>();
                    c.m_height = chest3ContainerHeight.Value;

                    GameObject chest4 = PrefabManager.Instance.GetPrefab("KingsChest_DoD");
                    c = chest4.GetComponent<Container>();
                    c.m_height = chest4ContainerHeight.Value;
                }
                catch (Exception e)
                {
                    // The catch sits inside the try so the finally still unsubscribes after a
                    // failed lookup; one exception skips the remaining chests until the next
                    // config sync calls this method again.
                    Logger.LogWarning($"Exception caught while updating chests for MOAR Chests: {e}");
                }
            }
            finally
            {
                // Unsubscribing in finally makes the registration apply the row heights once, even if a
                // lookup failed, so later registrations never reapply them and a height change
                // needs a restart, unless a server's config sync brings it.
                PrefabManager.OnPrefabsRegistered -= MakeChestsConfigurable;
            }
        }
    }
}
