using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using BrasaVo.Core;

namespace BrasaVo.UniqueItems
{
    /// <summary>
    /// Gets the pickups and the creatures of the world's one-per-world locations back after a while, so every player gets
    /// the chance to find them.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(CorePlugin.PluginGuid)]
    public class UniqueItemsPlugin : BaseUnityPlugin, IWorldScanConsumer
    {
        public const string PluginGuid = "com.brasavo.uniqueitems";
        public const string PluginName = "BrasaVo Unique Items";
        /// <summary>
        /// Same value as ModVersion.Value, but the two are not linked, so change both.
        /// </summary>
        public const string PluginVersion = "1.0.12";

        /// <summary>
        /// Handshake revision. CorePlugin.RequireApi stops this plugin rather than running against a core that predates
        /// what it reads.
        /// </summary>
        private const int RequiredCoreApi = 1;

        private Harmony _harmony;

        /// <summary>
        /// Only one instance of this plugin exists per process.
        /// </summary>
        public static UniqueItems Feature { get; private set; }

        private void Awake()
        {
            // Returning here also skips PatchAll, so no patch runs while Feature is unset.
            if (!CorePlugin.RequireApi(PluginName, RequiredCoreApi))
            {
                return;
            }

            // Must exist before PatchAll, because ZoneSystemStartPatch calls Feature.Apply.
            Feature = new UniqueItems(Config);

            // The setting is read when Ready fires. Only then is the scanner registered, and only
            // on the server side with StartClockForOldPicks on.
            CorePlugin.Ready += role =>
            {
                if (CorePlugin.IsServerSide && Feature.StartClockForOldPicks)
                {
                    CorePlugin.Instance.Scanner.Add(this);
                }
            };

            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(UniqueItemsPlugin).Assembly);

            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        private void OnDestroy()
        {
            // Null when Awake returned before creating Harmony.
            _harmony?.UnpatchSelf();
        }

        // IWorldScanConsumer
        public void BeginPass()
        {
            // each ZDO is decided on its own, so there is nothing to set up per pass
        }

        public void Visit(ZDO zdo, int prefabHash)
        {
            Feature.StartClockIfPickedLongAgo(zdo, prefabHash);
        }

        public void EndPass(float realtimeNow)
        {
            Feature.EndPass();
        }
    }
}
