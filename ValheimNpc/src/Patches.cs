using HarmonyLib;
using UnityEngine;

namespace ValheimNpc
{
    [HarmonyPatch(typeof(Game), "Start")]
    static class NavMemoryResetPatch
    {
        /// <summary>
        /// Runs on each game start, so no notebook carries over between worlds.
        /// </summary>
        static void Postfix()
        {
            // One world's answers about where it is possible to stand do not stand in
            // the next.
            NavMemory.Unbind();
        }
    }

    [HarmonyPatch(typeof(Game), "Shutdown")]
    static class NavMemoryShutdownPatch
    {
        /// <summary>
        /// Runs before shutdown, while the notebook can still be written to its own world's file.
        /// </summary>
        static void Prefix()
        {
            NavMemory.Unbind();
        }
    }

    [HarmonyPatch(typeof(ZNet), "Save")]
    static class NavMemoryWorldSavePatch
    {
        /// <summary>
        /// Saves the notebook together with each world save.
        /// </summary>
        static void Postfix()
        {
            NavMemory.Save();
        }
    }

    [HarmonyPatch(typeof(WearNTear), "OnPlaced")]
    static class NavMemoryPlacedPatch
    {
        static void Postfix(WearNTear __instance)
        {
            // What was learned at this spot is no longer about the thing standing there
            // now, and has to go.
            NavMemory.Forget(__instance.transform.position, 2.5f);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Destroy")]
    static class NavMemoryDestroyedPatch
    {
        /// <summary>
        /// A prefix, so the position is read before the piece is destroyed.
        /// </summary>
        static void Prefix(WearNTear __instance)
        {
            NavMemory.Forget(__instance.transform.position, 2.5f);
        }
    }
}
