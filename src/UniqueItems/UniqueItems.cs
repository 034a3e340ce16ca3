using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;
using UnityEngine;

namespace BrasaVo.UniqueItems
{
    /// <summary>
    /// Makes the pickups and creatures of unique world locations, which vanilla never brings back, come back after a while.
    /// </summary>
    public class UniqueItems
    {
        public const string FeatureName = "UniqueItems";

        public bool Applied { get; private set; }

        /// <summary>Pickup prefab names from the world's own location list, plus whatever the config adds.</summary>
        public IEnumerable<string> Pickups => UniqueTargets.Pickups;

        /// <summary>Creature spawner prefab names from the same list, plus whatever the config adds.</summary>
        public IEnumerable<string> Spawners => UniqueTargets.Spawners;

        // prefab hashes of the pickups, so the background pass can match ZDOs without comparing strings
        private readonly HashSet<int> _pickupPrefabHashes = new HashSet<int>();

        // pickups in those locations that give nothing one of a kind, left alone, named so the log can be checked
        private readonly HashSet<string> _ordinaryPickups = new HashSet<string>();

        private readonly List<string> _locationNames = new List<string>();

        private readonly Setting<string> _extraPrefabs;
        private readonly Setting<bool> _startClockForOldPicks;

        private int _clocksStarted;
        /// <summary>
        /// Reset by Apply, set by EndPass.
        /// </summary>
        private bool _firstPassDone;

        public int UniqueLocations => _locationNames.Count;
        public int ClocksStarted => _clocksStarted;
        public bool StartClockForOldPicks => _startClockForOldPicks.Value;

        public UniqueItems(ConfigFile config)
        {
            UniqueTargets.Enabled = Settings.Register(FeatureName, config.Bind(FeatureName, "Enabled", true,
                "One-of-a-kind pickups and creatures inside unique world locations come back after a while, so every player can have them."));
            UniqueTargets.Minutes = Settings.Register(FeatureName, config.Bind(FeatureName, "RespawnMinutes", 30f,
                "How long, in minutes of in-game time, before one of them comes back. One game day is 30 minutes."));
            UniqueTargets.CoverSpawners = Settings.Register(FeatureName, config.Bind(FeatureName, "CoverSpawners", true,
                "Also bring back the one-off creatures of those locations, such as Lord Reto, and not only the pickups."));

            _extraPrefabs = Settings.Register(FeatureName, config.Bind(FeatureName, "ExtraPrefabs", "",
                "Extra pickup or spawner names to treat as one-of-a-kind, separated by commas. Only needed for something the game's location list does not cover."));
            _startClockForOldPicks = Settings.Register(FeatureName, config.Bind(FeatureName, "StartClockForOldPicks", false,
                "On the machine that owns the world, start the respawn clock for pickups taken before this mod was installed, instead of waiting until a player next visits them. Costs one pass over the world."));
        }

        /// <summary>
        /// Directly from the hook. Reads the world's location list and fills the shared sets; everything it decides is
        /// logged, so a wrong guess is visible rather than hidden.
        /// </summary>
        public void Apply()
        {
            // Apply can run more than once per session, so start from empty sets.
            UniqueTargets.Pickups.Clear();
            UniqueTargets.Spawners.Clear();
            _pickupPrefabHashes.Clear();
            _ordinaryPickups.Clear();
            _locationNames.Clear();
            _clocksStarted = 0;
            _firstPassDone = false;

            // Set even when disabled. It records that Apply ran, not that anything was found.
            Applied = true;

            if (!UniqueTargets.Enabled.Value)
            {
                CorePlugin.Log.LogInfo("UniqueItems: disabled");
                return;
            }

            var watch = Stopwatch.StartNew();

            // Every location registered with the zone system, the game's own and any other mod's.
            foreach (ZoneSystem.ZoneLocation location in ZoneSystem.instance.m_locations)
            {
                // Disabled locations and those without a prefab reference are never loaded.
                if (!location.m_enable || !location.m_prefab.IsValid)
                {
                    continue;
                }

                // unique locations, and those placed only once per world
                if (!location.m_unique && location.m_quantity != 1)
                {
                    continue;
                }

                // The suffix marks locations that qualify by quantity rather than by the unique
                // flag.
                _locationNames.Add(location.m_prefabName + (location.m_unique ? "" : " (quantity 1)"));

                // The zone system only keeps asset references, so each location is loaded here and released again.
                location.m_prefab.Load();
                GameObject asset = location.m_prefab.Asset;
                if (asset == null)
                {
                    CorePlugin.Log.LogWarning("UniqueItems: could not load the prefab for location " + location.m_prefabName);
                }
                else
                {
                    Collect(asset, location.m_prefabName);
                }

                // Runs whether or not the asset loaded, so every Load above is paired with one
                // Release.
                location.m_prefab.Release();
            }

            // An empty setting splits to one empty string, which the length filter drops. Extras
            // go into both sets because the setting does not say which kind a name is. Spawners
            // still depend on CoverSpawners.
            foreach (string extra in _extraPrefabs.Value.Split(',').Select(n => n.Trim()).Where(n => n.Length > 0))
            {
                UniqueTargets.Pickups.Add(extra);
                UniqueTargets.Spawners.Add(extra);
            }

            // Built after the extras are added, so ExtraPrefabs names match in the background pass
            // too.
            foreach (string name in UniqueTargets.Pickups)
            {
                _pickupPrefabHashes.Add(name.GetStableHashCode());
            }

            CorePlugin.Log.LogInfo(
                $"UniqueItems: {_locationNames.Count} one-per-world locations hold {UniqueTargets.Pickups.Count} one-of-a-kind " +
                $"pickups and {UniqueTargets.Spawners.Count} creature spawners that vanilla never brings back; they return after " +
                $"{UniqueTargets.RespawnMinutes:0} minutes of game time (location list read in {watch.ElapsedMilliseconds} ms)");

            // Everything the feature decided, on the record, so a wrong guess is checkable rather than taken on faith.
            CorePlugin.Log.LogInfo("UniqueItems: locations: " + string.Join(", ", _locationNames.OrderBy(n => n, StringComparer.Ordinal).ToArray()));
            CorePlugin.Log.LogInfo("UniqueItems: pickups: " + Join(UniqueTargets.Pickups));
            CorePlugin.Log.LogInfo("UniqueItems: ordinary loot left alone: " + Join(_ordinaryPickups));
            CorePlugin.Log.LogInfo((UniqueTargets.CoverSpawners.Value ? "UniqueItems: spawners: " : "UniqueItems: spawners, left as the game has them because CoverSpawners is off: ") + Join(UniqueTargets.Spawners));
        }

        /// <summary>
        /// One location's worth: the whole tree under the location's root.
        /// </summary>
        private void Collect(GameObject locationAsset, string locationName)
        {
            foreach (Pickable pickup in locationAsset.GetComponentsInChildren<Pickable>(true))
            {
                // already respawns: leave the author's own answer alone
                if (pickup.m_respawnTimeMinutes > 0f)
                {
                    continue;
                }

                string prefab = Utils.GetPrefabName(pickup.gameObject);
                if (IsOneOfAKind(pickup, out string items))
                {
                    // Add is false for a prefab already seen in an earlier location, so each name
                    // is logged once.
                    if (UniqueTargets.Pickups.Add(prefab))
                    {
                        CorePlugin.Log.LogInfo($"UniqueItems: {prefab} in {locationName} gives {items} and never comes back in vanilla");
                    }
                }
                else if (_ordinaryPickups.Add(prefab))
                {
                    CorePlugin.Log.LogInfo($"UniqueItems: {prefab} in {locationName} left as the game has it; it gives {items}");
                }
            }

            foreach (CreatureSpawner spawner in locationAsset.GetComponentsInChildren<CreatureSpawner>(true))
            {
                string prefab = Utils.GetPrefabName(spawner.gameObject);
                if (spawner.m_respawnTimeMinuts > 0f)
                {
                    continue;
                }

                // CoverSpawners decides later whether these are touched at all.
                if (UniqueTargets.Spawners.Add(prefab))
                {
                    CorePlugin.Log.LogInfo($"UniqueItems: {prefab} in {locationName} never spawns twice in vanilla");
                }
            }
        }

        /// <summary>
        /// Decides whether a pickable gives one of a kind, from the loot table rather than a prefab list this file would
        /// have to be updated for: quest items, and anything that does not stack.
        /// </summary>
        private static bool IsOneOfAKind(Pickable pickup, out string items)
        {
            var seen = new List<string>();
            bool unique = false;

            foreach (GameObject item in ItemsGiven(pickup))
            {
                ItemDrop drop = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = drop == null ? null : drop.m_itemData.m_shared;
                if (shared == null)
                {
                    continue;
                }

                seen.Add($"{Utils.GetPrefabName(item)} (quest item: {shared.m_questItem}, stacks to {shared.m_maxStackSize})");
                // One qualifying item is enough. A quest item plus a stack-50 item makes the
                // pickup one of a kind. A pickup with no readable item stays false and counts as
                // ordinary.
                unique |= shared.m_questItem || shared.m_maxStackSize <= 1;
            }

            items = seen.Count > 0 ? string.Join(" + ", seen.ToArray()) : "no item this mod can read";
            return unique;
        }

        private static IEnumerable<GameObject> ItemsGiven(Pickable pickup)
        {
            if (pickup.m_itemPrefab != null)
            {
                yield return pickup.m_itemPrefab;
            }

            // Extra drops may be null, and so may their list. Entries without an item are skipped.
            if (pickup.m_extraDrops?.m_drops != null)
            {
                foreach (DropTable.DropData drop in pickup.m_extraDrops.m_drops)
                {
                    if (drop.m_item != null)
                    {
                        yield return drop.m_item;
                    }
                }
            }
        }

        /// <summary>
        /// Called by the core's background pass for every ZDO it finds. A pickup taken before this mod was installed has
        /// no pick date, so its respawn clock would not start until somebody next walks up to it. For those, this starts
        /// the clock itself and gives the ownership back, so Valheim's own sync carries the change out. A pickup that
        /// already has a date is left alone.
        /// </summary>
        public void StartClockIfPickedLongAgo(ZDO zdo, int prefabHash)
        {
            // After the first finished pass this does nothing until Apply runs again. With the
            // feature disabled the hash set is empty, so nothing matches either.
            if (_firstPassDone || !_pickupPrefabHashes.Contains(prefabHash))
            {
                return;
            }

            // Both conditions must hold to go on: the pickup is picked, and its pick time is 0 or
            // 1, which counts as no date. A later date means the clock already runs.
            if (!zdo.GetBool(ZDOVars.s_picked, false) || zdo.GetLong(ZDOVars.s_pickedTime, 0L) > 1L)
            {
                return;
            }

            // One another machine owns is left to that machine.
            if (zdo.HasOwner() && !zdo.IsOwner())
            {
                return;
            }

            // A pickup whose ownership could not be taken waits for its next visit instead.
            if (!Compat.TakeOwnership(zdo))
            {
                return;
            }

            // The stored value is the tick count of ZNet's network time at this moment.
            zdo.Set(ZDOVars.s_pickedTime, ZNet.instance.GetTime().Ticks);
            // The claim goes back, so Valheim's ordinary ZDO sync carries the new date out.
            zdo.SetOwner(0L);
            _clocksStarted++;
        }

        /// <summary>Once the background pass is finished for this world.</summary>
        public void EndPass()
        {
            if (_firstPassDone)
            {
                return;
            }

            _firstPassDone = true;
            // Nothing is logged when no clock was started.
            if (_clocksStarted > 0)
            {
                CorePlugin.Log.LogInfo($"UniqueItems: started the respawn clock on {_clocksStarted} pickup(s) taken before this mod was installed");
            }
        }

        private static string Join(IEnumerable<string> names)
        {
            // sorted, so the log is the same every time and a diff between two runs reads like one
            return string.Join(", ", names.OrderBy(n => n, StringComparer.Ordinal).ToArray());
        }
    }

    /// <summary>
    /// The names the location list put on the list, with the switches the config has.
    /// </summary>
    internal static class UniqueTargets
    {
        internal static Setting<bool> Enabled;
        internal static Setting<float> Minutes;
        internal static Setting<bool> CoverSpawners;

        internal static readonly HashSet<string> Pickups = new HashSet<string>();
        internal static readonly HashSet<string> Spawners = new HashSet<string>();

        /// <summary>
        /// Config values under one minute become 1. For example, 0 or -5 gives 1 and 30 stays 30.
        /// </summary>
        internal static float RespawnMinutes => Math.Max(1f, Minutes.Value);

        /// <summary>
        /// The instance name goes through the same Utils.GetPrefabName the collection used, so both
        /// sides compare alike.
        /// </summary>
        internal static bool IsUniquePickup(string objectName) => Enabled.Value && Pickups.Contains(Utils.GetPrefabName(objectName));

        internal static bool IsUniqueSpawner(string objectName) => Enabled.Value && CoverSpawners.Value && Spawners.Contains(Utils.GetPrefabName(objectName));
    }

    /// <summary>
    /// Gives the listed pickables a respawn time before they wake, unless they already have one.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "Awake")]
    internal static class PickableAwakePatch
    {
        private static void Prefix(Pickable __instance)
        {
            // A positive respawn time is left as set. This mirrors the skip in Collect, so only
            // entries that were collected change.
            if (__instance.m_respawnTimeMinutes <= 0f && UniqueTargets.IsUniquePickup(__instance.name))
            {
                __instance.m_respawnTimeMinutes = UniqueTargets.RespawnMinutes;
            }
        }
    }

    /// <summary>
    /// The creature spawners of the one-per-world locations, the ones vanilla never lets spawn twice.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), "Awake")]
    internal static class CreatureSpawnerAwakePatch
    {
        private static void Prefix(CreatureSpawner __instance)
        {
            // As with pickables, only a zero or negative time is replaced, and only while
            // CoverSpawners is on.
            if (__instance.m_respawnTimeMinuts <= 0f && UniqueTargets.IsUniqueSpawner(__instance.name))
            {
                __instance.m_respawnTimeMinuts = UniqueTargets.RespawnMinutes;
            }
        }
    }

    /// <summary>
    /// Reads the location list once the zone system has started.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), "Start")]
    internal static class ZoneSystemStartPatch
    {
        private static void Postfix()
        {
            UniqueItemsPlugin.Feature.Apply();
        }
    }
}
