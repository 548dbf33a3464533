using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc;

// Дом варга: кровать (заявка в ZDO кровати, место сна в своём ZDO), знамя поселения, сон, дорога домой
// и жизнь дома по часам.
public partial class VikingNpc
{
    // ---- Сон ----

    private void FallAsleep()
    {
        if (IsSleeping())
        {
            return;
        }
        Zdo.Set(SleepingKey, true);
        m_ai.StopMoving();
        // Kinematic so physics does not push the sleeper off the bed. WakeUp turns it back off.
        m_body.isKinematic = true;
        m_sleepPoseSince = Time.time;
        m_bedPoseLogged = false;
        HoldInBed();
    }

    /// <summary>Будит спящего; не спящего не трогает.</summary>
    private void WakeUp()
    {
        if (!IsSleeping())
        {
            return;
        }
        Zdo.Set(SleepingKey, false);
        m_body.isKinematic = false;
        // Clears the lying-down pose flag so he gets up after waking.
        m_zanim.SetBool(DownedAnimation, false);
    }

    /// <summary>Пора спать: отдых, смена стражника или знахаря, иначе ночь (повар у плиты ещё не ложится).</summary>
    private bool WantsSleep()
    {
        return IsResting() || (GetJob() == VikingJob.Guard ? GuardSleepTime()
            : HasJob(VikingJob.Medic) ? MedicSleepTime() : IsBedTime() && !IsWatchingCook());
    }

    // ---- Кровать ----

    /// <summary>Занявший кровать варг, если он и правда живёт в ней; заявка, оставшаяся от ушедшего
    /// или переселившегося варга, не в счёт.</summary>
    private static ZDO LiveBedClaimant(ZDO bed)
    {
        ZDO viking = GetBedClaimant(bed);
        // A claim counts only if the viking's own home record points back to this same bed. A
        // stale claim whose viking has moved elsewhere returns null.
        return viking != null && viking.GetLong(BedUserKey, 0L) == bed.m_uid.UserID
               && viking.GetLong(BedIdKey, 0L) == (long)bed.m_uid.ID ? viking : null;
    }

    /// <summary>Кровати, которые он может занять: не игрока, не чужие, не лазаретные, своей стороны; сперва в комнате
    /// под его дело (казарма — стража, лавка — торговец, жилой дом — прочие), потом ближние.</summary>
    private IEnumerable<Bed> FreeBeds(Vector3 center, float radius)
    {
        // The layer mask is built lazily on first use and then shared.
        if (s_pieceMask == 0)
        {
            s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
        }
        SettlementRoomType room = IsTrader() ? SettlementRoomType.Shop
            : GetJob() == VikingJob.Guard ? SettlementRoomType.Barracks : SettlementRoomType.Residence;
        return AreaScan.Components<Bed>(center, radius, s_pieceMask, QueryTriggerInteraction.UseGlobal)
            .Where(BedFree)
            .OrderBy(bed => SettlementRooms.FurnitureType(bed) == room ? 0 : 1)
            .ThenBy(bed => Vector3.Distance(bed.transform.position, center));
    }

    private bool BedFree(Bed bed)
    {
        ZNetView view = bed != null ? bed.GetComponent<ZNetView>() : null;
        // A bed without a spawn point gives no place to lie, so it is skipped.
        if (view == null || !view.IsValid() || bed.m_spawnPoint == null)
        {
            return false;
        }
        ZDO zdo = view.GetZDO();
        // A nonzero owner marks a player's bed. Infirmary beds and other factions' beds are never
        // taken.
        if (zdo.GetLong(ZDOVars.s_owner, 0L) != 0L || SettlementRooms.FurnitureType(bed) == SettlementRoomType.Infirmary
            || NpcSettlements.PieceFaction(bed) != Faction())
        {
            return false;
        }
        ZDO holder = LiveBedClaimant(zdo);
        // His own claimed bed still counts as free, so he can re-claim it.
        return holder == null || holder == Zdo;
    }

    private Bed FindFreeBed(Vector3 center, float radius) => FreeBeds(center, radius).FirstOrDefault();

    /// <summary>Пишет в ZDO кровати, что она его.</summary>
    private void MarkBedClaim(ZNetView bed)
    {
        // Takes ownership of the bed ZDO before writing the claim fields.
        bed.ClaimOwnership();
        ZDO zdo = bed.GetZDO();
        zdo.Set(BedClaimUserKey, Zdo.m_uid.UserID);
        zdo.Set(BedClaimIdKey, (long)Zdo.m_uid.ID);
        zdo.Set(BedClaimNameKey, GetNameToken());
    }

    /// <summary>Его кровать в своём ZDO: чья она и где на ней лежать.</summary>
    private void SetHome(ZDOID bed, Vector3 position, Quaternion rotation)
    {
        Zdo.Set(BedUserKey, bed.UserID);
        Zdo.Set(BedIdKey, (long)bed.ID);
        Zdo.Set(HomeKey, position);
        Zdo.Set(HomeRotKey, rotation);
        Zdo.Set(HasHomeKey, true);
        // Forces CheckHomeLost to run on the next tick.
        m_homeCheckAt = 0f;
    }

    /// <summary>Занимает кровать сам (на владельце варга), прежнюю отпускает.</summary>
    private void ClaimBed(Bed bed)
    {
        // Releases the previous claim first so the old bed does not keep a claim pointing at him.
        ReleaseBedClaim();
        ZNetView view = bed.GetComponent<ZNetView>();
        MarkBedClaim(view);
        SetHome(view.GetZDO().m_uid, bed.m_spawnPoint.position, bed.m_spawnPoint.rotation);
    }

    /// <summary>Свободная кровать в радиусе — теперь его. announce: сказать хозяину.</summary>
    private bool TryClaimBedNear(Vector3 center, float radius, bool announce)
    {
        Bed bed = FindFreeBed(center, radius);
        if (bed == null)
        {
            return false;
        }
        ClaimBed(bed);
        if (announce)
        {
            MessageOwner("$vnpc_reply_found_bed");
        }
        return true;
    }

    /// <summary>Снимает его заявку с его кровати (сам дом в своём ZDO не трогает).</summary>
    private void ReleaseBedClaim()
    {
        if (!m_nview.IsValid() || ZDOMan.instance == null)
        {
            return;
        }
        ZDOID id = new ZDOID(Zdo.GetLong(BedUserKey, 0L), (uint)Zdo.GetLong(BedIdKey, 0L));
        ZDO bed = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        // Only clears a claim that still belongs to him, never another viking's.
        if (bed == null || LiveBedClaimant(bed) != Zdo)
        {
            return;
        }
        GameObject loaded = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
        ZNetView view = loaded != null ? loaded.GetComponent<ZNetView>() : null;
        // A loaded bed takes ownership through its view. An unloaded bed's ZDO is handed to this
        // session directly.
        if (view != null && view.IsValid())
        {
            view.ClaimOwnership();
        }
        else
        {
            bed.SetOwner(ZDOMan.GetSessionID());
        }
        bed.Set(BedClaimUserKey, 0L);
        bed.Set(BedClaimIdKey, 0L);
        bed.Set(BedClaimNameKey, "");
    }

    /// <summary>Из диалога: ближняя свободная кровать (не та, где он уже спит).</summary>
    private void ClaimNearestBed(Player player)
    {
        // Skips the bed he already lives in, so the order moves him to a different one.
        Bed bed = FreeBeds(transform.position, BedSearchRadius).FirstOrDefault(candidate => !IsMyHomeBed(candidate));
        if (bed == null)
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_no_bed");
            return;
        }
        ReleaseBedClaim();
        ZNetView view = bed.GetComponent<ZNetView>();
        MarkBedClaim(view);
        // The claim is written here on the player's side. The home record is written by the owner
        // in RPC_SetBed.
        m_nview.InvokeRPC("VNPC_SetBed", player.GetPlayerID(), view.GetZDO().m_uid, bed.m_spawnPoint.position, bed.m_spawnPoint.rotation);
        player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_reply_bed");
    }

    private void RPC_SetBed(long sender, long playerId, ZDOID bed, Vector3 position, Quaternion rotation)
    {
        if (!m_nview.IsOwner() || GetOwnerId() != playerId)
        {
            return;
        }
        // Wakes first so a sleeper does not stay posed in the old bed.
        WakeUp();
        SetHome(bed, position, rotation);
    }

    /// <summary>Чья-то (другого варга) кровать на этом месте.</summary>
    private bool IsSomeonesHome(Vector3 point)
    {
        // Counts another viking's home within 0.6 m of the point.
        return All.Any(npc => npc != this && npc.m_nview != null && npc.m_nview.IsValid() && npc.HasHome()
                              && Vector3.Distance(npc.HomePosition, point) < 0.6f);
    }

    /// <summary>Раз в две секунды: цела ли его кровать (и не занял ли её другой варг), цело ли знамя.</summary>
    private void CheckHomeLost()
    {
        if (Time.time < m_homeCheckAt || ZDOMan.instance == null)
        {
            return;
        }
        m_homeCheckAt = Time.time + 2f;
        bool bedLost = false;
        if (HasHome())
        {
            // Bed is lost if its ZDO is gone or another viking now holds it; an unclaimed bed is
            // not lost.
            ZDO bed = ZDOMan.instance.GetZDO(new ZDOID(Zdo.GetLong(BedUserKey, 0L), (uint)Zdo.GetLong(BedIdKey, 0L)));
            ZDO holder = bed != null ? LiveBedClaimant(bed) : null;
            bedLost = bed == null || (holder != null && holder != Zdo);
        }
        m_bedLostCache = bedLost;
        m_bannerLostCache = HasBase() && !Settlements.IsBanner(ZDOMan.instance.GetZDO(GetSettlementId()));
    }

    /// <summary>Ид знамени и кровати могут смениться (перезагрузка мира): пропавшие ищутся по месту, ид переписываются.</summary>
    private void RelinkHome()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        if (HasBase() && !Settlements.IsBanner(ZDOMan.instance.GetZDO(GetSettlementId())))
        {
            // Looks for a banner within 4 m of the stored base point and rewrites its id.
            ZDO banner = Settlements.FindBannerZdo(BasePosition, 4f);
            if (banner != null)
            {
                Zdo.Set(BaseUserKey, banner.m_uid.UserID);
                Zdo.Set(BaseIdKey, (long)banner.m_uid.ID);
                m_homeCheckAt = 0f;
            }
        }
        if (HasHome() && ZDOMan.instance.GetZDO(new ZDOID(Zdo.GetLong(BedUserKey, 0L), (uint)Zdo.GetLong(BedIdKey, 0L))) == null)
        {
            if (s_pieceMask == 0)
            {
                s_pieceMask = LayerMask.GetMask("piece", "piece_nonsolid");
            }
            // Re-links only a bed within 3 m of the old home that is his and still free.
            Bed bed = AreaScan.Components<Bed>(HomePosition, 3f, s_pieceMask, QueryTriggerInteraction.UseGlobal)
                .FirstOrDefault(candidate => candidate != null && candidate.m_spawnPoint != null && IsMyHomeBed(candidate) && BedFree(candidate));
            if (bed != null)
            {
                ClaimBed(bed);
            }
        }
    }

    // ---- Знамя ----

    /// <summary>Выбор поселения для работника.</summary>
    internal void OpenSettlementDialog(Player player)
    {
        Settlements.Request(list =>
        {
            // The list arrives later; by then the viking may be destroyed or the player gone.
            if (!this || !m_nview.IsValid() || player == null)
            {
                return;
            }
            if (list.Count == 0)
            {
                player.Message(MessageHud.MessageType.Center, "$vnpc_msg_no_settlements");
                return;
            }
            List<VikingDialog.Option> options = new List<VikingDialog.Option>();
            foreach (Settlements.Info info in list)
            {
                // A settlement within 4 m of his current base is marked as current and cannot be
                // picked again.
                bool current = HasBase() && Vector3.Distance(info.Position, BasePosition) < 4f;
                Settlements.Info chosen = info;
                options.Add(new VikingDialog.Option(
                    string.Format("{0} — {1} $vnpc_meters", info.Name, Meters(info.Position)) + (current ? " ($vnpc_current)" : ""),
                    !current, () => m_nview.InvokeRPC("VNPC_SetBase", player.GetPlayerID(), chosen.Id, chosen.Position, chosen.Name)));
            }
            options.Add(new VikingDialog.Option("$vnpc_opt_back", true, () => OpenCompanionDialog(player)));
            VikingDialog.Open(this, GetNameToken() + " — $vnpc_opt_settlement", "$vnpc_settlement_hint", options, null);
        }, 10, false);
    }

    /// <summary>Новое поселение: знамя в ZDO, кровать вне его радиуса отпускается, житель идёт туда.</summary>
    private void RPC_SetBase(long sender, long playerId, ZDOID banner, Vector3 position, string name)
    {
        if (!m_nview.IsOwner() || GetOwnerId() != playerId)
        {
            return;
        }
        Zdo.Set(HasBaseKey, true);
        Zdo.Set(BaseKey, position);
        Zdo.Set(BaseUserKey, banner.UserID);
        Zdo.Set(BaseIdKey, (long)banner.ID);
        Zdo.Set(BaseNameKey, name);
        if (!IsTrader())
        {
            Zdo.Set(WorkerKey, true); // житель поселения — работник (и пришедший туда новичок)
        }
        m_myRadiusAt = 0f;
        m_homeCheckAt = 0f;
        float radius = Settlements.RadiusOf(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(banner) : null);
        // A bed outside the new settlement's radius is released, and his home is cleared.
        if (HasHome() && Utils.DistanceXZ(HomePosition, position) > radius)
        {
            ReleaseBedClaim();
            ClearHome();
        }
        string reply = OrderGoHome(Player.GetPlayer(playerId));
        // Caches are refreshed after the go-home order so they see the new base and anchor.
        RefreshCache();
        if (!IsTrader())
        {
            MessageOwner(reply);
        }
    }

    // ---- Домой ----

    /// <summary>Приказ «домой»: к кровати, без неё — к знамени; издалека переносится сразу. Возвращает ответ хозяину.</summary>
    private string OrderGoHome(Player player)
    {
        if (!HasDestination())
        {
            return "$vnpc_home_none";
        }
        EndBaseRest(player);
        HoldAt(VikingMode.Home, DestinationPosition);
        Zdo.Set(GoingHomeKey, true);
        // Beyond HomeWalkDistance he is moved at once instead of walking.
        if (Vector3.Distance(transform.position, DestinationPosition) > HomeWalkDistance)
        {
            TeleportHome();
        }
        return HasHome() ? "$vnpc_reply_gohome" : "$vnpc_reply_gosettlement";
    }

    /// <summary>Сразу домой: застрял в пути или бежит от босса.</summary>
    private void TeleportHome()
    {
        Vector3 home = DestinationPosition;
        // Lifted 0.3 m so he does not land inside the ground.
        MoveTo(home + Vector3.up * 0.3f);
        SetAnchor(home);
        // Already there, so the walk-home phase ends.
        Zdo.Set(GoingHomeKey, false);
    }

    /// <summary>Живущий в поселении без кровати (или с потерянной) сам ищет свободную в радиусе поселения.</summary>
    private void UpdateBedSearch()
    {
        if (!HasBase() || (HasHome() && !BedLost()) || Time.time < m_bedSearchTimer)
        {
            return;
        }
        m_bedSearchTimer = Time.time + 10f;
        // Retries every 10 s within his settlement radius around the banner.
        TryClaimBedNear(BasePosition, MyRadius, true);
    }

    /// <summary>Жизнь дома (режим «дом»), раз в тик: дорога домой, поиск кровати, сон, пир и посиделки,
    /// место торговца, стража, работа, досуг.</summary>
    private void UpdateHome()
    {
        // Outside home mode, or with nowhere to go, a sleeper is woken and nothing else runs.
        if (m_modeCache != VikingMode.Home || !HasDestination())
        {
            WakeUp();
            return;
        }
        UpdateBedSearch();
        if (HasMedicalNeed() || IsSurrendered())
        {
            WakeUp(); // место и позу задают лечение или сдача в плен
            return;
        }
        // While walking home, nothing else runs until he is within 3 m on the ground plane.
        if (IsGoingHome())
        {
            SetAnchor(DestinationPosition);
            if (Utils.DistanceXZ(transform.position, DestinationPosition) > 3f)
            {
                return;
            }
            Zdo.Set(GoingHomeKey, false);
        }

        // Danger means defending or an enemy within 12 m. It blocks sleep unless he sleeps through
        // danger.
        bool danger = IsDefending() || BaseAI.HaveEnemyInRange(m_character, transform.position, 12f);
        // спутник спит, только когда спит хозяин (UpdateCompanionRest); остальные — по своим часам
        if (!IsCompanion() && WantsSleep() && BedUsable() && (!danger || SleepThroughDanger()))
        {
            // Walks to the bed and lies down only within 1.5 m. Returning each tick keeps the
            // branches below from running.
            if (!IsSleeping())
            {
                StopWork();
                SetAnchor(HomePosition);
                if (Utils.DistanceXZ(transform.position, HomePosition) <= 1.5f)
                {
                    FallAsleep();
                }
            }
            return;
        }
        WakeUp();

        if (IsFeasting())
        {
            UpdateFeastBehaviour();
            return;
        }
        if (IsTaverning())
        {
            UpdateTavernBehaviour();
            return;
        }
        if (IsTrader())
        {
            if (!UpdateTraderSeat(danger))
            {
                SetAnchor(WorkCenter);
            }
            return;
        }
        // A guard on strike skips guarding and falls through to work and leisure.
        if (GetJob() == VikingJob.Guard && !OnStrike())
        {
            SetAnchor(GuardAnchor(out Vector3 post) ? post : WorkCenter);
            UpdateGuardPatrol();
            return;
        }
        if (IsWorking())
        {
            SetAnchor(WorkCenter);
            UpdateWork();
            return;
        }
        if (m_trainingDummy != null || m_practiceTarget != null)
        {
            return; // тренируется: место задаёт тренировка
        }
        SetAnchor(TownAnchor(out Vector3 stroll) ? stroll : WorkCenter);
        if (EnvMan.IsWet() && HasHome())
        {
            ShelterFromRain();
            return;
        }
        UpdateJoblessSeat();
    }
}
