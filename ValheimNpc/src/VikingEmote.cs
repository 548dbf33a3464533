using HarmonyLib;

namespace ValheimNpc;

// Эмоция локального игрока передаётся викингам, пока он не повержен.
[HarmonyPatch(typeof(Player), "StartEmote")]
internal static class PlayerEmotePatch
{
    private static void Postfix(Player __instance, string emote, bool __result)
    {
        // Only an emote the game actually started, by the local player, reaches the vikings, and
        // never while that player is downed.
        if (__result && __instance == Player.m_localPlayer && !PlayerDowned.LocalDowned)
            VikingNpc.OnPlayerEmote(__instance, emote);
    }
}
