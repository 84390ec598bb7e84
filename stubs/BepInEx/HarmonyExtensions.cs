// Stand-in for BepInEx: its own Harmony build has UnpatchSelf, which Lib.Harmony lacks; this hands on to UnpatchAll.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
