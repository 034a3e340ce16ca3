/*
 * Checks the UniqueItems feature against Host's example world. Each test may first add locations
 * or items to the base class's Locations. It then passes config lines to Start, which returns the
 * feature, and checks the feature's lists, the log lines, the ZDOs or the respawn times of a
 * freshly placed location. Zdos keeps Host's order, which the assertions index by position. The
 * feature's messages are logged under the core's source name, so they carry the Core prefix.
 */
using System.IO;
using System.Linq;
using BrasaVo.Core;
using BrasaVo.Example;
using BrasaVo.UniqueItems;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BrasaVo.Tests
{
    public class UniqueItemsTests : HostTest
    {
        private const string Core = "[Info:BrasaVo Core] UniqueItems: ";

        /// <summary>
        /// Only "key = value" lines are compared, which skips the description comments and the
        /// section header; ExtraPrefabs defaults to an empty value.
        /// </summary>
        [Fact]
        public void LoadingWritesTheDefaultConfigAndLogsTheVersion()
        {
            Plugins = Host.LoadPlugins();

            string[] config = File.ReadAllLines(ConfigPath);
            Assert.Equal(new[] { "Enabled = True", "RespawnMinutes = 30", "CoverSpawners = True", "ExtraPrefabs = ", "StartClockForOldPicks = False" },
                config.Where(l => l.Contains(" = ")));
            Assert.Contains("[Info:BrasaVo Unique Items] BrasaVo Unique Items 1.0.12 loaded", LogLines);
        }

        /// <summary>
        /// ApiVersion is 1 here, so asking for 2 must be refused and logged.
        /// </summary>
        [Fact]
        public void RequireApiRefusesAPluginThatNeedsANewerCore()
        {
            Plugins = Host.LoadPlugins();

            Assert.False(CorePlugin.RequireApi("Later Plugin", CorePlugin.ApiVersion + 1));
            Assert.Contains("[Error:BrasaVo Core] Later Plugin needs core API 2, but BrasaVo Core 1.0.12 offers 1; it stays off", LogLines);
        }

        /// <summary>
        /// Watchtower's map pickable has no item of its own but counts through its extra drop. The
        /// wolf spawner already respawns after 10 minutes and is not listed. Unbuilt has no prefab
        /// and is not counted, and Camp's quantity of 20 keeps it out, which leaves 3 locations.
        /// Every ExtraPrefabs name joins both the pickups and the spawners.
        /// </summary>
        [Fact]
        public void ApplyListsTheOneOfAKindPickupsAndSpawnersOfOnePerWorldLocations()
        {
            GameObject map = Host.Pickable("Pickable_Map", null);
            map.GetComponent<Pickable>().m_extraDrops = new DropTable();
            map.GetComponent<Pickable>().m_extraDrops.m_drops.Add(new DropTable.DropData { m_item = Host.Item("Map", false, 1) });
            var wolves = new GameObject("Spawner_Wolf");
            wolves.AddComponent<CreatureSpawner>().m_respawnTimeMinuts = 10f;
            Locations.Add(Host.Location("Watchtower", true, 1, map, wolves));
            Locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = "Unbuilt", m_unique = true });

            UniqueItems.UniqueItems feature = Start("ExtraPrefabs = Pickable_Egg, Spawner_Drake");

            Assert.Equal(3, feature.UniqueLocations);
            Assert.Equal(new[] { "Pickable_Amulet", "Pickable_Egg", "Pickable_Map", "Pickable_Relic", "Spawner_Drake" }, feature.Pickups.OrderBy(n => n));
            Assert.Equal(new[] { "Pickable_Egg", "Spawner_Drake", "Spawner_Warden" }, feature.Spawners.OrderBy(n => n));
            Assert.Contains(Core + "locations: Lone_Shrine (quantity 1), Warden_Crypt, Watchtower", LogLines);
            Assert.Contains(Core + "pickups: Pickable_Amulet, Pickable_Egg, Pickable_Map, Pickable_Relic, Spawner_Drake", LogLines);
            Assert.Contains(Core + "ordinary loot left alone: Pickable_Coins", LogLines);
            Assert.Contains(Core + "spawners: Pickable_Egg, Spawner_Drake, Spawner_Warden", LogLines);
            Assert.All(Locations, l => Assert.Null(l.m_prefab.Asset));
        }

        /// <summary>
        /// 0, 0 and 120 are the times Host gave the relic, coins and herb, so nothing was
        /// rewritten.
        /// </summary>
        [Fact]
        public void DisabledListsNothingAndChangesNothing()
        {
            UniqueItems.UniqueItems feature = Start("Enabled = false");

            Assert.Contains(Core + "disabled", LogLines);
            Assert.Empty(feature.Pickups.Concat(feature.Spawners));
            GameObject placed = Host.Place(Locations[0]);
            Assert.Equal(new[] { 0f, 0f, 120f }, placed.GetComponentsInChildren<Pickable>(true).Select(p => p.m_respawnTimeMinutes));
            Assert.Equal(0f, placed.GetComponentsInChildren<CreatureSpawner>(true).Single().m_respawnTimeMinuts);
        }

        /// <summary>
        /// A negative setting is raised to the one-minute floor, so -5 gives the relic 1.
        /// </summary>
        [Fact]
        public void ListedPickablesWakeWithTheRespawnTimeOfAtLeastOneMinute()
        {
            Start("RespawnMinutes = -5");

            // the relic is listed, the coins are not, the herb already respawns
            Assert.Equal(new[] { 1f, 0f, 120f }, Host.Place(Locations[0]).GetComponentsInChildren<Pickable>(true).Select(p => p.m_respawnTimeMinutes));
        }

        /// <summary>
        /// 30 is the default RespawnMinutes, which the spawner receives only while the cover
        /// setting is on.
        /// </summary>
        [Theory]
        [InlineData("CoverSpawners = true", 30f)]
        [InlineData("CoverSpawners = false", 0f)]
        public void ListedSpawnersWakeWithTheRespawnTimeWhileCoverSpawnersIsOn(string config, float minutes)
        {
            Start(config);

            Assert.Equal(minutes, Host.Place(Locations[0]).GetComponentsInChildren<CreatureSpawner>(true).Single().m_respawnTimeMinuts);
        }

        /// <summary>
        /// The first ZDO gets the server's current time in ticks and the others keep their values.
        /// No owner changes, so the entry owned by OtherSession stays with it.
        /// </summary>
        [Fact]
        public void TheServerStartsTheClockOfOldPicksInItsFirstPass()
        {
            UniqueItems.UniqueItems feature = Start("StartClockForOldPicks = true");

            // taken without a date, taken with one, not taken, owned by another session, ordinary loot
            Assert.Equal(new[] { ZNet.instance.GetTime().Ticks, 5000L, 0L, 0L, 0L }, Zdos.Select(z => z.GetLong(ZDOVars.s_pickedTime, 0L)));
            Assert.Equal(new[] { 0L, 0L, 0L, Host.OtherSession, 0L }, Zdos.Select(z => z.GetOwner()));
            Assert.Equal(1, feature.ClocksStarted);
            Assert.Contains(Core + "started the respawn clock on 1 pickup(s) taken before this mod was installed", LogLines);

            // A pick made after the first pass is not stamped, and the count stays 1, even after
            // two more frames.
            Zdos[2].Set(ZDOVars.s_picked, true);
            Host.RunFrames(2);
            Assert.Equal(0L, Zdos[2].GetLong(ZDOVars.s_pickedTime, 0L));
            Assert.Equal(1, feature.ClocksStarted);
        }

        /// <summary>
        /// Both a client with the setting on and a server with it off leave the undated pick at 0.
        /// </summary>
        [Theory]
        [InlineData(false, "StartClockForOldPicks = true")]
        [InlineData(true, "StartClockForOldPicks = false")]
        public void OldPicksWaitForTheirVisitOnAClientOrWithTheSettingOff(bool server, string config)
        {
            UniqueItems.UniqueItems feature = Start(config, server);

            Assert.Equal(0L, Zdos[0].GetLong(ZDOVars.s_pickedTime, 0L));
            Assert.Equal(0, feature.ClocksStarted);
        }

        /// <summary>
        /// No Harmony owner may remain, and a newly placed relic is back at Host's 0 minutes.
        /// </summary>
        [Fact]
        public void DestroyingThePluginsRemovesTheirPatches()
        {
            Start();
            Object.Destroy(Plugins);
            Plugins = null;

            Assert.Empty(Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
            Assert.Equal(0f, Host.Place(Locations[0]).GetComponentsInChildren<Pickable>(true)[0].m_respawnTimeMinutes);
        }

        /// <summary>
        /// Lost_Tower's null asset gives a warning, but the other locations are still read, so the
        /// relic is listed. A missing item and a null drop list both count as giving no readable
        /// item.
        /// </summary>
        [Fact]
        public void UnreadableLocationsAndItemsAreWarnedAboutOrCountAsOrdinary()
        {
            GameObject hollow = Host.Pickable("Pickable_Hollow", null);
            hollow.GetComponent<Pickable>().m_extraDrops = new DropTable { m_drops = null };
            Locations.Insert(0, new ZoneSystem.ZoneLocation { m_prefabName = "Lost_Tower", m_prefab = new SoftReference<GameObject>(null), m_unique = true });
            Locations.Add(Host.Location("Ghost_Tower", true, 1, Host.Pickable("Pickable_Empty", null), hollow));

            UniqueItems.UniqueItems feature = Start();

            Assert.Contains("[Warning:BrasaVo Core] UniqueItems: could not load the prefab for location Lost_Tower", LogLines);
            Assert.Contains("Pickable_Relic", feature.Pickups);
            Assert.Contains(Core + "Pickable_Coins in Warden_Crypt left as the game has it; it gives Coins (quest item: False, stacks to 50)", LogLines);
            Assert.Contains(Core + "Pickable_Empty in Ghost_Tower left as the game has it; it gives no item this mod can read", LogLines);
            Assert.Contains(Core + "Pickable_Hollow in Ghost_Tower left as the game has it; it gives no item this mod can read", LogLines);
        }
    }
}
