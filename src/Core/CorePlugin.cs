using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BrasaVo.Core
{
    /// <summary>
    /// What this machine is to the world it runs.
    /// </summary>
    public enum Role
    {
        Server,
        Client
    }

    /// <summary>
    /// What every BrasaVo plugin shares: the log, the API handshake, the machine's role and the world scanner.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, ModVersion.Value)]
    public class CorePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.brasavo.core";
        public const string PluginName = "BrasaVo Core";

        /// <summary>
        /// Handshake revision this core offers. Raise it when a plugin may read something an older core lacks.
        /// </summary>
        public const int ApiVersion = 1;

        private Harmony _harmony;

        public static CorePlugin Instance { get; private set; }

        public static ManualLogSource Log { get; private set; }

        /// <summary>
        /// True on the machine that owns the world. Set before Ready fires.
        /// </summary>
        public static bool IsServerSide { get; private set; }

        /// <summary>
        /// Raised with this machine's role each time a world's network starts.
        /// </summary>
        public static event Action<Role> Ready;

        public WorldScanner Scanner { get; } = new WorldScanner();

        /// <summary>
        /// False, with the error logged, when the plugin needs a newer revision than ApiVersion.
        /// </summary>
        public static bool RequireApi(string pluginName, int required)
        {
            if (required <= ApiVersion)
            {
                return true;
            }

            Log.LogError($"{pluginName} needs core API {required}, but {PluginName} {ModVersion.Value} offers {ApiVersion}; it stays off");
            return false;
        }

        internal static void NetworkStarted(bool server)
        {
            IsServerSide = server;
            Ready?.Invoke(server ? Role.Server : Role.Client);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(CorePlugin).Assembly);
        }

        private void Update()
        {
            Scanner.Update();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// A world's network starts on every machine, server and client alike.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix(ZNet __instance)
        {
            CorePlugin.NetworkStarted(__instance.IsServer());
        }
    }
}
