using UnityEngine;

namespace ValheimNpc;

public partial class VikingNpc
{
    private void UpdateWandererExtras()
    {
        UpdateGuestHouse();
        UpdateNewcomerWait();
        UpdateEscortWanderer();
        UpdateHermit();
    }

    // Runs before the herd AI: a hired viking who hasn't joined a settlement yet waits by its boundary stone
    // for someone to come looking, and turns to the nearest man who approaches (roaming off while nobody does).
    private void UpdateNewcomerWait()
    {
        if (!IsNewcomer()) return;
        if (IsGuestSleeping() || HasGuestBed()) return;       // evening has taken priority (it's in the guest route)
        Vector3 seat = Zdo.GetVec3(NewcomerPosKey, transform.position);
        SetAnchor(seat);
        m_ai.m_randomMoveRange = 5f;                           // spread out near the banner instead of queueing on its tile
        if (Time.time < m_newcomerGreetAt) return;
        Player near = Player.GetClosestPlayer(transform.position, 8f);
        if (near == null) return;
        // The cooldown starts only once someone is in range, so until then the check runs every
        // frame.
        m_newcomerGreetAt = Time.time + 90f;
        m_ai.LookTowards(near.transform.position - transform.position);
        Say(IsRefugee() ? $"$vnpc_say_refugee_{Random.Range(1, 4)}" : $"$vnpc_say_newcomer_{Random.Range(1, 5)}");
    }

    // ---- guest house: a passer-by asks once (at night) to sleep in an empty bed of the settlement it stopped near ----

    private bool HasGuestBed()
        => m_nview.IsValid() && Zdo.GetVec3(GuestBedKey, Vector3.zero) != Vector3.zero;

    internal bool IsGuestSleeping() => m_nview.IsValid() && !IsHired() && Zdo.GetBool(GuestSleepKey, false);

    /// <summary>
    /// Doubling then rounding snaps positions to a half-unit grid, so small drift maps to one key:
    /// x = 10.26 gives 20.52, which rounds to 21, and x = 10.74 gives 21.48, which also rounds to
    /// 21.
    /// </summary>
    private static Vector3Int BedCell(Vector3 point)
        => new(Mathf.RoundToInt(point.x * 2f), Mathf.RoundToInt(point.y * 2f), Mathf.RoundToInt(point.z * 2f));
    
    private void UpdateGuestHouse()
    {
        bool sleeping = IsGuestSleeping();
        // Danger wakes the guest at once, ahead of the 3-second throttle below.
        if (sleeping && (IsFleeing() || m_ai.GetTargetCreature() != null)) { WakeGuest(thank: false); return; }

        if (Time.time < m_guestCheckAt) return;
        m_guestCheckAt = Time.time + 3f;
        bool night = EnvMan.IsNight();

        if (sleeping) { if (!night) WakeGuest(thank: true); return; }

        // Outside night, or while trading, waiting on a quest or escorted, a guest gives up any
        // bed it was heading for.
        if (!night || IsTrader() || Zdo.GetLong(QuestWaitUntilKey, 0) > Now || IsEscorted())
        {
            if (HasGuestBed()) ClearGuestBed();   // evening is over (or they up and went off): clear the waiting bed
            return;
        }
        if (HasGuestBed())
        {
            Vector3 guestBed = Zdo.GetVec3(GuestBedKey, transform.position);
            // The 1.3 XZ radius is wider than the 0.8 that WandererTravel stops at, so walking
            // ends inside the sleep zone.
            if (Utils.DistanceXZ(guestBed, transform.position) < 1.3f
                && Mathf.Abs(guestBed.y - transform.position.y) < 1.5f) { GuestFallAsleep(); return; }
            if (IsStuck()) TeleportNear(guestBed, 0.8f, this);
            return;
        }
        SettlementBanner settlement = SettlementBanner.FindNear(transform.position, Settlements.SearchRadius + 30f);
        if (settlement == null || settlement.NetView == null || !settlement.NetView.IsValid()) return;
        Bed bed = FindGuestBed(Settlements.StandPoint(settlement.NetView.GetZDO()));
        if (bed == null) return;
        Zdo.Set(GuestBedKey, bed.m_spawnPoint.position);
        Zdo.Set(GuestBedRotKey, bed.m_spawnPoint.rotation);
        // Registering the cell makes FindGuestBed skip this bed for other guests.
        s_guestBeds[BedCell(bed.m_spawnPoint.position)] = this;
        Say($"$vnpc_say_guest_ask_{Random.Range(1, 4)}");
    }

    private Bed FindGuestBed(Vector3 standPoint)
    {
        Bed best = null;
        float bestDist = float.MaxValue;
        // Zero means the mask has not been built yet.
        if (s_pieceMask == 0) s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        foreach (Collider collider in Physics.OverlapSphere(standPoint, Settlements.Radius, s_pieceMask))
        {
            Bed candidate = collider.GetComponentInParent<Bed>();
            ZNetView view = candidate != null ? candidate.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || candidate.m_spawnPoint == null) continue;
            if (view.GetZDO().GetLong(ZDOVars.s_owner, 0) != 0) continue;   // a player's own bed
            if (GetBedClaimant(view.GetZDO()) != null) continue;            // a viking already lives in it
            // Entries are not pruned when a guest leaves, so only a guest that still holds a bed
            // blocks the cell.
            if (s_guestBeds.TryGetValue(BedCell(candidate.m_spawnPoint.position), out VikingNpc taken)
                && taken != null && taken != this && taken.HasGuestBed()) continue;   // a guest already waiting to sleep in it
            // The search is centred on the stand point, but the nearest bed is judged from the
            // viking's own position.
            float dist = Vector3.Distance(candidate.transform.position, transform.position);
            if (dist < bestDist) { best = candidate; bestDist = dist; }
        }
        return best;
    }

    private void GuestFallAsleep()
    {
        Zdo.Set(GuestSleepKey, true);
        m_ai.StopMoving();
        // Kinematic keeps physics from pushing the sleeper off the spawn point it is held at.
        m_body.isKinematic = true;
        HoldGuestBed();
        m_zanim.SetBool(DownedAnimation, true);
    }

    private void HoldGuestBed()
    {
        transform.SetPositionAndRotation(Zdo.GetVec3(GuestBedKey, transform.position),
            Zdo.GetQuaternion(GuestBedRotKey, transform.rotation));
        StopBody();
    }

    private void WakeGuest(bool thank)
    {
        Zdo.Set(GuestSleepKey, false);
        m_body.isKinematic = false;
        m_zanim.SetBool(DownedAnimation, false);
        ClearGuestBed();
        if (thank)
        {
            Zdo.Set(GuestedKey, true);
            Say($"$vnpc_say_guest_thanks_{Random.Range(1, 4)}");
        }
    }

    private void ClearGuestBed()
    {
        Vector3 bed = Zdo.GetVec3(GuestBedKey, Vector3.zero);
        // Only drop the entry if it is ours, so another guest's claim on the same cell survives.
        if (bed != Vector3.zero && s_guestBeds.TryGetValue(BedCell(bed), out VikingNpc taken) && taken == this)
            s_guestBeds.Remove(BedCell(bed));
        // A zero vector means no bed; HasGuestBed and ClearGuestBed both read it that way.
        Zdo.Set(GuestBedKey, Vector3.zero);
    }

    // The planning layer calls this before the herd AI: who is walking to a guest bed right now, and how close counts as arrived.
    private bool WandererTravel(out Vector3 anchor, out float arrive)
    {
        anchor = Vector3.zero;
        arrive = 1f;
        if (!m_nview.IsValid() || IsHired()) return false;
        // An escort takes precedence over walking to a guest bed.
        if (EscortTravel(out anchor, out arrive)) return true;
        if (HasGuestBed() && !IsGuestSleeping())
        {
            anchor = Zdo.GetVec3(GuestBedKey, transform.position);
            arrive = 0.8f;
            return Utils.DistanceXZ(anchor, transform.position) > arrive;
        }
        return false;
    }

    private string WandererExtraLines(Player player)
    {
        string lines = "";
        if (IsRefugee())
            lines += $"\n<color=#ffb070>$vnpc_refugee_line (-{Zdo.GetInt(NewcomerKey, 0)}%)</color>";
        else if (IsNewcomer())
            lines += $"\n<color=#90ff90>$vnpc_newcomer_line (-{Zdo.GetInt(NewcomerKey, 0)}%)</color>";
        if (Zdo.GetBool(GuestedKey, false)) lines += "\n<color=#90ff90>$vnpc_guest_line (-20%)</color>";
        if (player != null && Zdo.GetLong(DuelWonByKey, 0) == player.GetPlayerID())
            lines += "\n<color=#90ff90>$vnpc_duel_discount_line (-25%)</color>";
        return lines + EscortLine(player);
    }

    // Once we've met the host: claim the banner near the place we arrived at as our base.
    private void JoinNewcomerSettlement(Player player)
    {
        if (!CameAsNewcomer() || player == null) return;
        // Only a banner within 4 units of the arrival point counts.
        ZDO banner = Settlements.FindBannerZdo(Zdo.GetVec3(NewcomerPosKey, transform.position), 4f);
        if (banner == null) return;
        m_nview.InvokeRPC("VNPC_SetBase", player.GetPlayerID(), banner.m_uid, Settlements.StandPoint(banner),
            Settlements.NameOf(banner));
    }
}
