// Stand-in for the one member of HarmonyX, the Harmony that the plugin loader ships, that the plugins call.
namespace HarmonyLib
{
    public static class HarmonyX
    {
        /// <summary>Removes every patch made under this instance's own id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
