using UnityEngine;

namespace ValheimNpc;

// This file contains console tools for testing the Valheim NPC mod.
internal static class TestTools
{
    public static string SpawnWanderer()
    {
        // Spawns exactly one NPC in front of the local player.
        int count = VikingSpawner.SpawnInFront(Player.m_localPlayer, 1);
        return count > 0 ? "$vnpc_msg_spawned" : "$vnpc_test_failed";
    }

    // Spawns a trader NPC 3 m in front of the player.
    public static string SpawnTrader()
    {
        Player player = Player.m_localPlayer;
        if (player == null || NpcPrefab.Prefab == null) return "$vnpc_test_failed";
        Vector3 spawnPosition = player.transform.position + player.transform.forward * 3f + Vector3.up * 0.5f;
        // Facing the reverse of the player's forward turns the trader toward the player.
        Quaternion spawnRotation = Quaternion.LookRotation(-player.transform.forward);
        GameObject go = Object.Instantiate(NpcPrefab.Prefab, spawnPosition, spawnRotation);
        // If the prefab has no VikingNpc, MakeTrader is skipped but the "done" message is still
        // returned.
        go.GetComponent<VikingNpc>()?.MakeTrader();
        return "$vnpc_test_trader_done";
    }

    // Sends the bounty-hunter party after the local player right now, scaled by
    // their trust.
    public static string SendBounty()
    {
        Player player = Player.m_localPlayer;
        // Trust is capped at the bounty threshold, e.g. trust 80 with threshold 50 sends a party
        // sized for 50.
        int trust = System.Math.Min(Reputation.Get(player), Plugin.BountyTrustThreshold.Value);
        int count = BountyHunters.Spawn(player, trust);
        return count > 0
            ? string.Format(Localization.instance.Localize("$vnpc_test_bounty_done"), count)
            : "$vnpc_test_bounty_no_room";
    }

    // Sets the local player's trust to an exact value (for testing the
    // bounty hunters).
    public static string SetTrust(int value)
    {
        Player player = Player.m_localPlayer;
        // Applied as a difference from the current value so it goes through the usual path with a
        // reason, e.g. from 30 to 10 applies -20.
        Reputation.ApplyLocal(player, value - Reputation.Get(player), "$vnpc_reason_console");
        int now = Reputation.Get(player);
        return $"$vnpc_trust_label: {now} ({Reputation.Title(now)})";
    }

    // Forgets learned stairs within 5 m of the player.
    public static string ForgetStairsNear()
    {
        int removed = NavMemory.ForgetLinksNear(Player.m_localPlayer.transform.position, 5f);
        return string.Format(Localization.instance.Localize("$vnpc_test_forget_stairs_done"), removed);
    }

    // Resets the whole nav map.
    public static string ResetNavMap()
    {
        NavMap.ResetAll();
        return "$vnpc_test_navmap_reset_done";
    }

    // Marks the nav map within 50 m of the player dirty so its trails regenerate.
    public static string ForgetTrailsNear()
    {
        NavMap.Dirty(Player.m_localPlayer.transform.position, 50f, true);
        return "$vnpc_test_navmap_trails_done";
    }

    /// <summary>
    /// Forgets navigation memory within 20 m of the player.
    /// </summary>
    public static string ForgetMapNear()
    {
        NavMemory.ForgetAllNear(Player.m_localPlayer.transform.position, 20f);
        return "$vnpc_test_forget_map_done";
    }

    public static string ForgetWholeMap()
    {
        NavMemory.ForgetEverything();
        return "$vnpc_test_forget_all_done";
    }

    // Sets the shop debt of the local player's traders to a number of days,
    // optionally expired, for testing the forgive branches.
    public static string TraderDebt(int days, bool expire = false)
    {
        Player player = Player.m_localPlayer;
        int count = 0;
        foreach (VikingNpc viking in VikingNpc.All)
        {
            // Only traders owned by the local player are changed and counted.
            if (!viking.IsOwnedBy(player) || !viking.IsTrader()) continue;
            viking.DebugTraderDebt(player, days, expire);
            count++;
        }
        return count > 0
            ? string.Format(Localization.instance.Localize("$vnpc_test_trader_debt_done"), count)
            : "$vnpc_test_no_trader";
    }

    public static string SetSleepless(int nights)
    {
        Player player = Player.m_localPlayer;
        // Nights are clamped to 0–3, e.g. 5 becomes 3, and the message reports the clamped value.
        nights = Mathf.Clamp(nights, 0, 3);
        int count = 0;
        foreach (VikingNpc viking in VikingNpc.All)
        {
            if (!viking.IsOwnedBy(player) || !viking.IsWorker()) continue;
            // Only workers closer than 20 m are affected.
            if (Vector3.Distance(viking.transform.position, player.transform.position) >= 20f) continue;
            viking.DebugSetSleepless(player, nights);
            count++;
        }
        return string.Format(Localization.instance.Localize("$vnpc_test_sleepless_done"), nights, count);
    }
}
