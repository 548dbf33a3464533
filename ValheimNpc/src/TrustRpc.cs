using HarmonyLib;

namespace ValheimNpc;

/// <summary>Доверие, изменённое на чужом клиенте, приходит игроку по VNPC_Trust на его ZNetView (Reputation.Change).</summary>
[HarmonyPatch(typeof(Player), "Awake")]
internal static class TrustRpcPatch
{
    private static void Postfix(Player __instance)
    {
        ZNetView nv = __instance.GetComponent<ZNetView>();
        // Registered on every player object as it wakes, provided its view is valid; the handler
        // applies the change to that player.
        if (nv != null && nv.IsValid())
            nv.Register<int, string>(Reputation.TrustRpc, (sender, delta, reason) => Reputation.ApplyLocal(__instance, delta, reason));
    }
}
