// Stand-in for the BepInEx loader: BepInEx ships HarmonyX, whose Harmony has UnpatchSelf(); Lib.Harmony's equivalent is UnpatchAll(id).
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
