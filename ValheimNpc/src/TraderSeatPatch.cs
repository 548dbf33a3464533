using HarmonyLib;

namespace ValheimNpc;

/// <summary>Пока игрок выбирает место торговцу, стул под рукой становится его местом, а не садит игрока.</summary>
[HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
internal static class TraderSeatPickPatch
{
    /// <summary>
    /// A held interaction always sits normally. Otherwise the original Interact is skipped when the
    /// chair is taken as the trader's seat.
    /// </summary>
    private static bool Prefix(Chair __instance, Humanoid human, bool hold) => hold || !VikingNpc.TryChooseTraderSeat(__instance, human as Player);
}
