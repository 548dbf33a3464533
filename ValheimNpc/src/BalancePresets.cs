/*
 * Maps a preset name to one fixed set of balance numbers and writes every number into the plugin's
 * config entries in a single call, so one call switches the whole balance at once.
 */
namespace ValheimNpc;

// Готовые схемы денег, здоровья и привязанности: один вызов перевешивает весь баланс.
internal static class BalancePresets
{
    private static Values For(string preset)
    {
        // The match is exact and case-sensitive, so "easy" or " Easy" falls through to the default
        // branch.
        switch (preset)
        {
            case "Easy": return new Values { HireCost = 150, Health = 70f, Damage = 0.9f, AutoRevive = 30f, ReviveHealth = 0.5f, Xp = 1.5f, TrustKill = -5, BaseCompanions = 1, BountyChance = 20f, HealthPerLevel = 0.03f, DamagePerLevel = 0.02f, BoardReward = 100, BoardLimit = 0, SellPrice = 100 };
            case "Normal": return new Values { HireCost = 300, Health = 50f, Damage = 0.65f, AutoRevive = 90f, ReviveHealth = 0.3f, Xp = 1f, TrustKill = -10, BaseCompanions = 0, BountyChance = 35f, HealthPerLevel = 0.02f, DamagePerLevel = 0.015f, BoardReward = 70, BoardLimit = 4, SellPrice = 100 };
            case "Hard": return new Values { HireCost = 500, Health = 40f, Damage = 0.55f, AutoRevive = 150f, ReviveHealth = 0.2f, Xp = 0.7f, TrustKill = -15, BaseCompanions = 0, BountyChance = 50f, HealthPerLevel = 0.015f, DamagePerLevel = 0.01f, BoardReward = 50, BoardLimit = 2, SellPrice = 80 };
            case "Classic": return new Values { HireCost = 300, Health = 50f, Damage = 0.75f, AutoRevive = 60f, ReviveHealth = 0.3f, Xp = 1f, TrustKill = -10, BaseCompanions = 0, BountyChance = 35f, HealthPerLevel = 0.03f, DamagePerLevel = 0.02f, BoardReward = 100, BoardLimit = 0, SellPrice = 100 };
            // An unknown name yields null, and Apply treats that as a request to do nothing.
            default: return null;
        }
    }

    internal static void Apply(string preset)
    {
        Values v = For(preset);
        // Returning here leaves every config entry as it was and writes no log line.
        if (v == null) return;
        // The assignments only copy fields one to one, so a new Values field takes effect only
        // once a matching line is added here.
        Plugin.HireCost.Value = v.HireCost;
        Plugin.Health.Value = v.Health;
        Plugin.DamageMultiplier.Value = v.Damage;
        Plugin.AutoReviveSeconds.Value = v.AutoRevive;
        Plugin.ReviveHealthPercent.Value = v.ReviveHealth;
        Plugin.XpMultiplier.Value = v.Xp;
        Plugin.TrustKill.Value = v.TrustKill;
        Plugin.BaseCompanions.Value = v.BaseCompanions;
        Plugin.BountyChance.Value = v.BountyChance;
        Plugin.HealthPerLevel.Value = v.HealthPerLevel;
        Plugin.DamagePerLevel.Value = v.DamagePerLevel;
        Plugin.BoardRewardPercent.Value = v.BoardReward;
        Plugin.BoardDailyLimit.Value = v.BoardLimit;
        Plugin.SellPricePercent.Value = v.SellPrice;
        Plugin.Log.LogInfo("Пресет баланса: " + preset);
    }

    /// <summary>
    /// Holds one preset's numbers; For builds a fresh instance on each call.
    /// </summary>
    private sealed class Values
    {
        public int HireCost, TrustKill, BaseCompanions, BoardReward, BoardLimit, SellPrice;
        public float Health, Damage, AutoRevive, ReviveHealth, Xp, BountyChance, HealthPerLevel, DamagePerLevel;
    }
}
