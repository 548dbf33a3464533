/*
 * Decides at startup which parts of the mod are active, based on the module plugins BepInEx has
 * loaded. Every flag starts true and Detect sets each one from the loaded plugin table; if none is
 * found, all flags go back to true. Hiring requires either companions or settlement to be on.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace ValheimNpc;

// Модули-части мода. Если рядом нет ни одного модуля, работает всё, как в одной DLL;
// иначе включено только то, чей модуль загружен.
public static class VikingModules
{
    public const string CompanionsGuid = "com.valheimnpc.vikings.companions";
    public const string SettlementGuid = "com.valheimnpc.vikings.settlement";
    public const string FactionsGuid = "com.valheimnpc.vikings.factions";
    public const string TradersGuid = "com.valheimnpc.vikings.traders";
    public const string WorldGuid = "com.valheimnpc.vikings.world";
    /// <summary>
    /// This is computed on every read, so it always follows the flags Detect last set.
    /// </summary>
    public static bool CanHire => Companions || Settlement;

    public static bool Companions { get; private set; } = true;
    public static bool Settlement { get; private set; } = true;
    public static bool Factions { get; private set; } = true;
    public static bool Traders { get; private set; } = true;
    public static bool World { get; private set; } = true;

    internal static void Detect()
    {
        Companions = Has(CompanionsGuid);
        Settlement = Has(SettlementGuid);
        Factions = Has(FactionsGuid);
        Traders = Has(TradersGuid);
        World = Has(WorldGuid);
        // Finding no module at all is treated as the single-DLL install, so every feature stays on
        // instead of all being off.
        if (!(Companions || Settlement || Factions || Traders || World))
        {
            World = Traders = Factions = Settlement = Companions = true;
            Plugin.Log.LogInfo("Модулей рядом нет — работает всё, как в одной DLL. "
                + "Чтобы убрать часть, положи рядом только нужные модули");
            return;
        }
        var on = new List<string>();
        var off = new List<string>();
        (Companions ? on : off).Add("спутники");
        (Settlement ? on : off).Add("поселение");
        (Factions ? on : off).Add("чужие поселения");
        (Traders ? on : off).Add("торговцы");
        (World ? on : off).Add("события мира");
        Plugin.Log.LogInfo($"Модули: включены — {(on.Count > 0 ? string.Join(", ", on) : "нет")}; "
            + $"нет DLL — {(off.Count > 0 ? string.Join(", ", off) : "нет")}");
        // If, for example, only traders and world are loaded, CanHire is false and a warning says
        // hiring is off.
        if (!CanHire)
            Plugin.Log.LogWarning("Нет ни модуля «Спутники», ни модуля «Поселение»: нанимать викингов незачем, найм выключен");
    }

    /// <summary>
    /// Matches by exact GUID against the plugin table filled by the chainloader.
    /// </summary>
    private static bool Has(string guid) => Chainloader.PluginInfos.ContainsKey(guid);
}
