/*
 * Boots the mod. On the first Awake it creates the ServerSync object, binds every config entry
 * through it, registers the pieces and effect prefabs, applies the Harmony patches and starts the
 * mixer helper, all with BepInEx auto-save suspended, then saves once. Other classes read the
 * static ConfigEntry fields directly, so Configure runs before PatchAll. A FileSystemWatcher on
 * the .cfg file then flags edits. A coroutine waits for the writes to go quiet, reloads the file
 * on a server or when no network instance exists, and retries on I/O errors.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ItemManager;
using ServerSync;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace Producers
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class ProducersPlugin : BaseUnityPlugin
    {
        public const string ModGUID = "caldebex.Producers";
        public const string ModName = "Producers";
        public const string ModVersion = "1.0.9";
        /// <summary>
        /// Keyed by the GUID; PatchAll in Awake applies every [HarmonyPatch] class in this
        /// assembly, including the nested ones in the blocker classes.
        /// </summary>
        private readonly Harmony _harmony = new(ModGUID);
        /// <summary>
        /// Static, so it outlives one plugin instance: after a successful setup, a later Awake
        /// skips setup; it stays false if setup throws.
        /// </summary>
        private static bool _bootstrapped = false;
        /// <summary>
        /// Created in SetupServerSync; BindConfig throws while it is null, so it must exist before
        /// Configure runs.
        /// </summary>
        private static ConfigSync? ConfigSync;
        private static ConfigEntry<bool>? _serverConfigLocked;

        /// <summary>
        /// Bound in Configure and read statically by the producer and patch classes; they hold
        /// null! until then, so reading them before Awake fails.
        /// </summary>
        internal static ConfigEntry<float> CE_BeeHive_SecPerBatch = null!;
        internal static ConfigEntry<int> CE_BeeHive_ConsumablePerBatch = null!;
        internal static ConfigEntry<string> CE_BeeHive_ConsumablePrefab = null!;
        internal static ConfigEntry<int> CE_BeeHive_HoneyPerBatch = null!;
        internal static ConfigEntry<int> CE_BeeHive_MaxHoney = null!;

        internal static ConfigEntry<float> CE_BirdHouse_SecPerBatch = null!;
        internal static ConfigEntry<int> CE_BirdHouse_ConsumablePerBatch = null!;
        internal static ConfigEntry<int> CE_BirdHouse_FeathersPerBatch = null!;
        internal static ConfigEntry<int> CE_BirdHouse_MaxFeathers = null!;
        internal static ConfigEntry<string> CE_BirdHouse_ConsumablePrefabs = null!;

        internal static ConfigEntry<float> CE_FishTrap_SecPerUnit = null!;
        internal static ConfigEntry<int> CE_FishTrap_MaxFish = null!;
        internal static ConfigEntry<float> CE_FishTrap_ChanceToIncreaseQuality = null!;

        internal static ConfigEntry<float> CE_CompostBin_SecPerCycle = null!;
        internal static ConfigEntry<int> CE_CompostBin_ConsumablePerCycle = null!;
        internal static ConfigEntry<int> CE_CompostBin_MaxBait = null!;
        /// <summary>
        /// Holds one entry per RD_CompostBin.Baits element, at the same index as in that array;
        /// empty until Configure fills it.
        /// </summary>
        internal static ConfigEntry<string>[] CE_CompostBin_Consumables = Array.Empty<ConfigEntry<string>>();

        internal static ConfigEntry<bool> CE_BlockVanillaBeeHive = null!;         

        internal static ConfigEntry<bool> CE_BlockHaldorFishingRod = null!;
        internal static ConfigEntry<bool> CE_BlockHaldorFishingBait = null!;       

        /// <summary>
        /// Binds every tunable through Cfg, so each one is registered with ServerSync and
        /// synchronized; section and key names carry numeric prefixes such as 02.01.
        /// </summary>
        private void Configure()
        {
            CE_BeeHive_SecPerBatch = Cfg("02 - BeeHive", "02.01 - SecondsPerCycle", 600f, "Seconds required to complete one production cycle.");
            CE_BeeHive_HoneyPerBatch = Cfg("02 - BeeHive", "02.02 - HoneyPerCycle", 1, "Honey produced per production cycle.");
            CE_BeeHive_ConsumablePerBatch = Cfg("02 - BeeHive", "02.03 - ConsumablePerCycle", 1, "Amount of the configured consumable prefab consumed per production cycle.");
            CE_BeeHive_MaxHoney = Cfg("02 - BeeHive", "02.04 - MaxHoney", 250, "Maximum honey stored inside the beehive container.");
            CE_BeeHive_ConsumablePrefab = Cfg("02 - BeeHive", "02.05 - ConsumablePrefab", "Dandelion", "Prefab names of valid consumable items for the beehive, separated by commas. Supports up to 10 items.");       
           
            CE_BirdHouse_SecPerBatch = Cfg("03 - BirdHouse", "03.01 - SecondsPerCycle", 300f, "Seconds required to complete one production cycle.");
            CE_BirdHouse_FeathersPerBatch = Cfg("03 - BirdHouse", "03.02 - FeathersPerCycle", 5, "Feathers produced per production cycle.");
            CE_BirdHouse_ConsumablePerBatch = Cfg("03 - BirdHouse", "03.03 - ConsumablePerCycle", 1, "Amount of valid consumable items consumed per production cycle.");
            CE_BirdHouse_MaxFeathers = Cfg("03 - BirdHouse", "03.04 - MaxFeathers", 250, "Maximum feathers stored inside the birdhouse container.");
            CE_BirdHouse_ConsumablePrefabs = Cfg("03 - BirdHouse", "03.05 - ConsumablePrefabs", "TurnipSeeds,CarrotSeeds,OnionSeeds", "Prefab names of valid consumable items for the birdhouse, separated by commas. Supports up to 10 items.");

            CE_FishTrap_SecPerUnit = Cfg("04 - FishTrap", "04.01 - SecondsPerFish", 600f, "Seconds required to produce one fish.");
            CE_FishTrap_MaxFish = Cfg("04 - FishTrap", "04.02 - MaxFish", 100, "Maximum fish stored inside the trap container.");
            CE_FishTrap_ChanceToIncreaseQuality = Cfg("04 - FishTrap", "04.03 - ChanceToIncreaseQuality", 0.2f, "Chance to increase fish quality by one step per roll. Range: 0.0 to 1.0.");

            CE_CompostBin_SecPerCycle = Cfg("05 - CompostBin", "05.01 - SecondsPerCycle", 300f, "Seconds required to complete one production cycle.");
            CE_CompostBin_ConsumablePerCycle = Cfg("05 - CompostBin", "05.02 - ConsumablePerCycle", 1, "Amount of the consumable item consumed per production cycle.");
            CE_CompostBin_MaxBait = Cfg("05 - CompostBin", "05.03 - MaxBait", 250, "Maximum bait (all types combined) stored inside the compost bin container.");

            // Sized from Baits so entry i belongs to bait i. Keys continue the 05.xx numbering
            // after the three fixed entries: i = 0 gives "05.04" and i = 1 gives "05.05", because
            // the :00 format pads single digits.
            CE_CompostBin_Consumables = new ConfigEntry<string>[RD_CompostBin.Baits.Length];
            for (int i = 0; i < RD_CompostBin.Baits.Length; i++)
            {
                RD_CompostBin.BaitDefinition bait = RD_CompostBin.Baits[i];
                CE_CompostBin_Consumables[i] = Cfg(
                    "05 - CompostBin",
                    $"05.{4 + i:00} - {bait.ConfigLabel} Consumable",
                    bait.DefaultConsumable,
                    $"Prefab name of the consumable item that produces {bait.ConfigLabel}. Accepts 1 item."); 
            }

            CE_BlockVanillaBeeHive = Cfg("06 - Vanilla BeeHive", "06.01 - BlockVanillaBeeHive", true, "Disables the vanilla beehive recipe and removes it from the hammer build menu."); 

            CE_BlockHaldorFishingRod = Cfg("07 - FishingItems", "07.01 - BlockHaldorFishingRod", false, "Removes Fishing Rod from Haldor shop.");
            CE_BlockHaldorFishingBait = Cfg("07 - FishingItems", "07.02 - BlockHaldorFishingBait", false, "Removes Fishing Bait from Haldor shop.");
        }
       
        private void Awake()
        {
            // Localization loads on every Awake, before the bootstrap guard.
            LocalizationManager.Localizer.Load();
            if (_bootstrapped) return;

            // Auto-save is turned off so the many Bind calls do not each rewrite the file; the
            // finally restores the previous setting even when setup throws, and the single
            // Config.Save below writes everything.
            bool saveOnConfigSet = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            
            try 
            {
                // Order matters here: SetupServerSync creates ConfigSync, which BindConfig
                // requires, and Configure must fill the static entries before PatchAll lets the
                // patches read them.
                SetupServerSync();
                Configure();
                Pieces_Registry.RegisterPieces();
                Effect_Registry.RegisterEffects();
                _harmony.PatchAll();
                ValheimSfxMixerFix.Initialize(this);
                // Set only after every step succeeded; an exception skips it, and because it
                // propagates past the finally, it also skips Save and the watcher.
                _bootstrapped = true;
            }
            finally
            {
                Config.SaveOnConfigSet = saveOnConfigSet;
            }

            Config.Save();
            // The watcher starts after the save above, so that write cannot trigger a reload.
            SetupConfigWatcher();
        }

          private void OnDestroy()
        {
            // Clearing _watcherReady first turns late watcher events into no-ops and makes a
            // running reload coroutine exit at its next check; the watcher is then stopped and
            // released.
            _watcherReady = false;
            if (_configWatcher != null)
            {
                _configWatcher.EnableRaisingEvents = false;
                _configWatcher.Dispose();
                _configWatcher = null;
            }
            _reloadScheduled = false;
        }

        private void SetupServerSync()
        {
            // Identified by the plugin GUID; setting the minimum required version equal to the
            // current one makes peers need at least this version.
            ConfigSync = new ConfigSync(Info.Metadata.GUID)
            {
                DisplayName = Info.Metadata.Name,
                CurrentVersion = Info.Metadata.Version.ToString(),
                MinimumRequiredVersion = Info.Metadata.Version.ToString()
            };

            // The lock entry is bound with Config.Bind directly, not through BindConfig, and
            // registered as ServerSync's locking entry; Browsable = false hides it from a
            // configuration manager UI.
            _serverConfigLocked = Config.Bind("01 - General", "LockConfiguration", true, new ConfigDescription("If true, the server locks synchronized configs.", null, new ConfigurationManagerAttributes { Browsable = false} ) );
            ConfigSync.AddLockingConfigEntry(_serverConfigLocked);
        }

        /// <summary>
        /// Appends a sync marker to the description, binds the entry, registers it with ServerSync
        /// and sets whether its value is synchronized. For example, "Honey produced per production
        /// cycle." with synced true becomes "Honey produced per production cycle. [Synced with
        /// Server]".
        /// </summary>
        private ConfigEntry<T> BindConfig<T>( string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
        {
            ConfigDescription extendedDescription = new ConfigDescription(
                description.Description +(synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"),
                description.AcceptableValues,
                description.Tags);

            ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);

            // Throws if SetupServerSync has not run; by that point the entry is already bound to
            // the file.
            if (ConfigSync == null)
            {
                throw new InvalidOperationException("ServerSync has not been initialized.");
            }

            SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
            syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

            return configEntry;
        }

        /// <summary>
        /// Wraps the text in a ConfigDescription that has no acceptable-values range and no tags.
        /// </summary>
        private ConfigEntry<T> BindConfig<T>( string group, string name, T value, string description, bool synchronizedSetting = true)
        {
            return BindConfig(
                group,
                name,
                value,
                new ConfigDescription(description),
                synchronizedSetting);
        }

        /// <summary>
        /// Short alias used throughout Configure; synced defaults to true, and every call in this
        /// file keeps that default.
        /// </summary>
        private ConfigEntry<T> Cfg<T>( string section, string key, T defaultValue, string description, bool synced = true)
        {
            return BindConfig(section, key, defaultValue, description, synced);
        }

        /// <summary>
        /// _lastCfgWrite holds the Stopwatch timestamp of the latest change event. _reloadScheduled
        /// keeps at most one reload coroutine alive. _watcherReady gates both the event handler and
        /// the coroutine.
        /// </summary>
        private FileSystemWatcher? _configWatcher;
        private long _lastCfgWrite;
        private bool _reloadScheduled;
        private bool _watcherReady;

        /// <summary>
        /// Replaces any existing watcher and watches only this plugin's config file;
        /// SynchronizingObject delivers events through BepInEx's threading helper, so the handler
        /// can call StartCoroutine on the main thread.
        /// </summary>
        private void SetupConfigWatcher()
        {
            try
            {
                _watcherReady = false;
                _configWatcher?.Dispose();
                _configWatcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), Path.GetFileName(Config.ConfigFilePath))
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    SynchronizingObject = ThreadingHelper.SynchronizingObject
                };
                _configWatcher.Changed += OnConfigFileChanged;
                _configWatcher.Created += OnConfigFileChanged;
                // Renamed events carry RenamedEventArgs, a subtype of FileSystemEventArgs, so they
                // share the handler; this also catches editors that save by renaming a temporary
                // file over the original.
                _configWatcher.Renamed += (_, args) => OnConfigFileChanged(_, args);
                _configWatcher.Error += (_, args) => Logger.LogWarning($"Configuration watcher failed: {args.GetException()}");
                // Ready is set before raising events is enabled, so the first event is not
                // dropped.
                _watcherReady = true;
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // On any setup failure the plugin keeps running, just without automatic reload.
                _watcherReady = false;
                _configWatcher?.Dispose();
                _configWatcher = null;
                Logger.LogWarning($"Automatic configuration reload is unavailable: {ex}");
            }
        }

        /// <summary>
        /// Debounces bursts of change events: each event moves the quiet-period start forward, and
        /// only the first event of a burst starts a coroutine.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs args)
        {
            if (!_watcherReady)
            {
                return;
            }

            _lastCfgWrite = Stopwatch.GetTimestamp();
            if (_reloadScheduled)
            {
                return;
            }

            _reloadScheduled = true;
            StartCoroutine(ReloadConfigAfterQuietPeriod());
        }

        /// <summary>
        /// Waits until no change event has arrived for 0.75 s, then reloads. For example, events at
        /// t = 0 and t = 0.5 s push the reload to about t = 1.25 s. An IOException, such as a
        /// still-locked file, retries after a fresh wait, up to three attempts in total; any other
        /// exception is logged and ends the coroutine.
        /// </summary>
        private IEnumerator ReloadConfigAfterQuietPeriod()
        {
            try
            {
                const int maxAttempts = 3;
                const float debounceSeconds = 0.75f;
                for (int attempt = 0; attempt < maxAttempts && _watcherReady; attempt++)
                {
                    // Elapsed seconds equal the tick difference divided by Stopwatch.Frequency;
                    // yielding null re-checks once per frame.
                    while (_watcherReady && (Stopwatch.GetTimestamp() - _lastCfgWrite) / (double)Stopwatch.Frequency < debounceSeconds)
                    {
                        yield return null;
                    }

                    // The reload is skipped on a connected client, where ZNet is present but not
                    // the server; with no ZNet yet, as in the main menu, it proceeds.
                    if (!_watcherReady || ZNet.instance != null && !ZNet.instance.IsServer())
                    {
                        yield break;
                    }

                    bool saveOnAutoConfigureSet = Config.SaveOnConfigSet;
                    bool retry = false;
                    try
                    {
                        // Auto-save is suspended so values set during Reload are not written back,
                        // which would fire the watcher again.
                        Config.SaveOnConfigSet = false;
                        Config.Reload();
                        Logger.LogInfo("Configuration reloaded.");
                    }
                    catch (IOException error)
                    {
                        retry = true;
                        // Only the last failed attempt logs; earlier ones retry silently.
                        if (attempt == maxAttempts - 1)
                        {
                            Logger.LogWarning($"Configuration could not be read after {maxAttempts} attempts: {error}");
                        }
                    }
                    catch (Exception error)
                    {
                        Logger.LogError($"Configuration reload failed: {error}");
                    }
                    finally
                    {
                        Config.SaveOnConfigSet = saveOnAutoConfigureSet;
                    }

                    // Success and non-I/O errors both end the coroutine here; only an IOException
                    // loops.
                    if (!retry)
                    {
                        yield break;
                    }

                    // Restarts the quiet period so the next attempt waits another 0.75 s.
                    _lastCfgWrite = Stopwatch.GetTimestamp();
                }
            }
            finally
            {
                // Cleared however the coroutine ends, so the next change event can schedule a new
                // reload.
                _reloadScheduled = false;
            }
        }
        
        /// <summary>
        /// The BepInEx configuration manager reads this shape by name from a description's tags;
        /// only Browsable is declared here.
        /// </summary>
        private class ConfigurationManagerAttributes
        {
            public bool? Browsable = false;
        }
    }
}
