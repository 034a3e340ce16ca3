// The host's part, played here because neither the plugin loader nor the game is on these machines: it loads both
// plugins and starts a small world for them. The tests start the same world.
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVo.Core;
using BrasaVo.UniqueItems;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrasaVo.Example
{
    /// <summary>
    /// Builds the example world from plain GameObjects: Main loads the plugins, starts a server
    /// world from Locations and Zdos, places every location and prints what the feature changed,
    /// and the tests call the same steps one at a time.
    /// </summary>
    public static class Host
    {
        /// <summary>This machine's session; OtherSession owns one ZDO.</summary>
        public const long Session = 1L, OtherSession = 2L;

        /// <summary>As the loader does: the core, then the plugin that depends on it, on one object.</summary>
        public static GameObject LoadPlugins()
        {
            // Both plugins sit on this one object, so destroying it, as Main and the tests do,
            // takes the core and the feature down together.
            var plugins = new GameObject("BepInEx_Manager");
            plugins.AddComponent<CorePlugin>();
            plugins.AddComponent<UniqueItemsPlugin>();
            return plugins;
        }

        /// <summary>
        /// The two shared values set here are the ones the feature's log reports, as in "Coins
        /// (quest item: False, stacks to 50)".
        /// </summary>
        public static GameObject Item(string name, bool questItem, int maxStackSize)
        {
            var item = new GameObject(name);
            ItemDrop.ItemData.SharedData shared = item.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_questItem = questItem;
            shared.m_maxStackSize = maxStackSize;
            return item;
        }

        /// <summary>
        /// item may be null, as for the tests' Pickable_Empty and Pickable_Map; a nonzero respawn
        /// time, such as the herb's 120, marks a pickable the feature leaves as it is.
        /// </summary>
        public static GameObject Pickable(string name, GameObject item, float respawnTimeMinutes = 0f)
        {
            var pickable = new GameObject(name);
            Pickable component = pickable.AddComponent<Pickable>();
            component.m_itemPrefab = item;
            component.m_respawnTimeMinutes = respawnTimeMinutes;
            return pickable;
        }

        /// <summary>
        /// Every content object is parented under one root named after the location, and the root
        /// is wrapped in a soft reference, so the children are only reached once the prefab is
        /// loaded.
        /// </summary>
        public static ZoneSystem.ZoneLocation Location(string name, bool unique, int quantity, params GameObject[] content)
        {
            var root = new GameObject(name);
            foreach (GameObject child in content)
            {
                child.SetParent(root);
            }

            return new ZoneSystem.ZoneLocation { m_prefabName = name, m_prefab = new SoftReference<GameObject>(root), m_unique = unique, m_quantity = quantity };
        }

        /// <summary>The example world's locations, one of each kind the feature tells apart.</summary>
        public static List<ZoneSystem.ZoneLocation> Locations()
        {
            // Warden_Crypt is unique and holds a quest relic, plain coins, a respawning herb and a
            // spawner; Lone_Shrine is not unique but has quantity 1; Camp has quantity 20;
            // Sunken_Vault is unique but disabled, and the tests count only the first two as one
            // per world.
            var spawner = new GameObject("Spawner_Warden");
            spawner.AddComponent<CreatureSpawner>();
            ZoneSystem.ZoneLocation disabled = Location("Sunken_Vault", true, 1, Pickable("Pickable_Crown", Item("Crown", false, 1)));
            disabled.m_enable = false;

            return new List<ZoneSystem.ZoneLocation>
            {
                Location("Warden_Crypt", true, 1,
                    Pickable("Pickable_Relic", Item("Relic", true, 50)),
                    Pickable("Pickable_Coins", Item("Coins", false, 50)),
                    Pickable("Pickable_Herb", Item("Herb", false, 1), 120f),
                    spawner),
                Location("Lone_Shrine", false, 1, Pickable("Pickable_Amulet", Item("Amulet", false, 1))),
                Location("Camp", false, 20, Pickable("Pickable_Torch", Item("Torch", false, 1))),
                disabled,
            };
        }

        /// <summary>Saved pickups: taken with no pick date, taken with one, not taken, owned by another session, and ordinary loot.</summary>
        public static List<ZDO> Zdos()
        {
            // Each ZDO is keyed by the stable hash of the pickable's name, the same hash Main uses
            // to map a ZDO back to a placed pickable.
            ZDO Pickup(string prefab, bool picked, long pickedTime = 0L, long owner = 0L)
            {
                var zdo = new ZDO(prefab.GetStableHashCode());
                zdo.Set(ZDOVars.s_picked, picked);
                zdo.Set(ZDOVars.s_pickedTime, pickedTime);
                zdo.SetOwner(owner);
                return zdo;
            }

            // The tests index this order: with the setting on, only the first entry gets the
            // current time; the second keeps 5000, the third was never taken, the fourth belongs
            // to OtherSession and the coins are ordinary loot.
            return new List<ZDO>
            {
                Pickup("Pickable_Relic", true),
                Pickup("Pickable_Relic", true, 5000L),
                Pickup("Pickable_Amulet", false),
                Pickup("Pickable_Amulet", true, 0L, OtherSession),
                Pickup("Pickable_Coins", true),
            };
        }

        /// <summary>As the game starting a world: the ZDOs, the network, the zone system, then a few frames.</summary>
        public static void StartWorld(bool server, List<ZoneSystem.ZoneLocation> locations, List<ZDO> zdos)
        {
            // The saved objects are in place before the network and zone system exist, and Main
            // reads them back through ZDOMan.instance.
            new ZDOMan(Session).m_objects.AddRange(zdos);
            // On a client the tests show old picks left at pick time 0, so this flag decides
            // whether the first pass starts their clock.
            ZNet.m_isServer = server;
            var world = new GameObject("_NetSceneRoot");
            world.AddComponent<ZNet>();
            world.AddComponent<ZoneSystem>().m_locations.AddRange(locations);
            // Callers read the feature's lists and the ZDOs right after this returns, so the
            // start-up work has to finish within these two frames.
            RunFrames(2);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour.RunFrame();
            }
        }

        /// <summary>As the game does when a player comes near a location.</summary>
        public static GameObject Place(ZoneSystem.ZoneLocation location)
        {
            // Load and Release are paired, so Asset is held only for the copy; the tests check
            // that every location's Asset is null again after the feature has listed them.
            location.m_prefab.Load();
            GameObject placed = Object.Instantiate(location.m_prefab.Asset);
            location.m_prefab.Release();
            return placed;
        }

        public static int Main()
        {
            GameObject plugins = LoadPlugins();
            List<ZoneSystem.ZoneLocation> locations = Locations();
            StartWorld(true, locations, Zdos());

            // Each location is placed once; inactive children are included when the respawn times
            // are printed.
            GameObject[] placedAll = locations.Select(Place).ToArray();
            foreach (GameObject placed in placedAll)
            {
                Console.WriteLine(placed.name);
                foreach (Pickable pickable in placed.GetComponentsInChildren<Pickable>(true))
                {
                    Console.WriteLine($"  {pickable.name}: respawns after {pickable.m_respawnTimeMinutes} minutes");
                }

                foreach (CreatureSpawner spawner in placed.GetComponentsInChildren<CreatureSpawner>(true))
                {
                    Console.WriteLine($"  {spawner.name}: respawns after {spawner.m_respawnTimeMinuts} minutes");
                }
            }

            // Maps each pickable name's hash back to the name; ToDictionary throws if two
            // pickables share a name, and the lookup below throws for a ZDO whose prefab is no
            // placed pickable, so this world keeps both rules.
            Dictionary<int, string> prefabs = placedAll.SelectMany(p => p.GetComponentsInChildren<Pickable>(true)).ToDictionary(p => p.name.GetStableHashCode(), p => p.name);
            foreach (ZDO zdo in ZDOMan.instance.m_objects)
            {
                Console.WriteLine($"ZDO {prefabs[zdo.GetPrefab()]}: picked {zdo.GetBool(ZDOVars.s_picked, false)}, pick time {zdo.GetLong(ZDOVars.s_pickedTime, 0L)}, owner {zdo.GetOwner()}");
            }

            UniqueItems.UniqueItems feature = UniqueItemsPlugin.Feature;
            Console.WriteLine($"UniqueLocations {feature.UniqueLocations}; Pickups {string.Join(", ", feature.Pickups)}; " +
                $"Spawners {string.Join(", ", feature.Spawners)}; ClocksStarted {feature.ClocksStarted}");

            Object.Destroy(plugins);
            return 0;
        }
    }
}
