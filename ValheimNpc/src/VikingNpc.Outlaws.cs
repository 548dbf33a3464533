/*
 * Outlaw and resident behaviour for a Viking NPC: a badly hurt outlaw may surrender, and a player
 * can then hire, release or execute it. Some hired outlaws later turn on their owner and steal
 * from nearby chests. Residents offer chat, peace with a feuding settlement, or hiring away a
 * farmer once a day for a price. Dialog options check conditions on the clicking client, then send
 * RPCs that only the ZDO owner applies. The file also finds a farmer's tilled field around the
 * settlement banner and reads the crop and tree skip lists stored on the banner's ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        private void HoldSurrender()
        {
            // A surrendered NPC cannot target anyone, and the kneel emote is re-triggered at most
            // once every 8 seconds of game time.
            m_character.m_aiCannotTargetOthers = true;
            DropTarget();
            if (Time.time >= m_kneelAt)
            {
                m_kneelAt = Time.time + 8f;
                m_zanim.SetTrigger("emote_kneel");
            }
            // Пленника отпускают, когда он больше не попадается на глаза.
            if (TimeSpan.FromTicks(Now - Zdo.GetLong(SurrenderedAtKey, Now)).TotalSeconds > 600.0 &&
                !Player.IsPlayerInRange(transform.position, WandererLeaveDistance))
            {
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        // Диалог с жителем: сдавшийся разбойник ждёт решения своей судьбы, поселенец — беседы или мира.
        private void OpenNpcResidentDialog(Player player)
        {
            m_ai.LookTowards(player.transform.position - transform.position);
            // Outlaws get fate choices plus a warning. Other NPCs get either a peace offer, when
            // their home banner holds a grudge against this player, or chat and, for farmers, a
            // hiring offer.
            VikingFaction faction = Faction();
            NpcRole role = NpcRoleOf();
            var options = new List<VikingDialog.Option>();
            string text;
            var extras = new VikingDialog.Extras
            {
                Subtitle = FactionToken(faction) + " · " + NpcRoleToken(role) + " · " + Zdo.GetString(OwnerNameKey, ""),
            };
            if (faction == VikingFaction.Outlaws)
            {
                text = "<i>$vnpc_outlaw_surrendered_greet</i>\n$vnpc_factiondesc_outlaws";
                // Hiring a surrendered outlaw needs a companion slot and a hired count below the
                // per-player limit. When hiring is blocked, the option is still shown, but
                // disabled and labelled with the reason.
                bool hireOutlaw = HasCompanionSlot(player) && CountHired(player) < Plugin.MaxHiredPerPlayer.Value;
                options.Add(new VikingDialog.Option("$vnpc_opt_take_outlaw" + (hireOutlaw ? "" : " ($vnpc_reason_too_many)"), hireOutlaw,
                    () => m_nview.InvokeRPC("VNPC_TakeOutlaw", player.GetPlayerID(), player.GetPlayerName()))
                    .WithIcon("TrophySkeleton|Coins"));
                options.Add(new VikingDialog.Option("$vnpc_opt_release_outlaw", true,
                    () => m_nview.InvokeRPC("VNPC_ReleaseOutlaw", player.GetPlayerID()))
                    .WithIcon("Feathers"));
                options.Add(new VikingDialog.Option("$vnpc_opt_execute_outlaw", true,
                    () => m_nview.InvokeRPC("VNPC_ExecuteOutlaw", player.GetPlayerID()))
                    .WithIcon("AxeBronze|SwordBronze"));
                extras.Warning = "$vnpc_outlaw_warning";
            }
            else
            {
                // A grudge exists only when the home banner's ZDO is reachable and its
                // HostileToKey equals this player's ID; with no reachable banner there is no
                // grudge.
                var home = SettlementBanner.FindNpcSettlement(GetOwnerId());
                ZDO homeZdo = home != null && home.NetView != null && home.NetView.IsValid() ? home.NetView.GetZDO() : null;
                bool grudge = homeZdo != null && homeZdo.GetLong(HostileToKey, 0L) == player.GetPlayerID();
                text = grudge
                    ? "$vnpc_feud_appease"
                    : string.Format("<i>$vnpc_npc_greet_{0}</i>\n$vnpc_factiondesc_freeholders", UnityEngine.Random.Range(1, 6));
                if (!grudge)
                {
                    // The traits line is appended only to the normal greeting, never to the feud
                    // text, and it is skipped when TraitsLine returns null.
                    string letters = TraitsLine(true);
                    if (letters != null)
                    {
                        text += "\n" + letters;
                    }
                }
                if (grudge)
                {
                    int peaceCost = SettlementPeace.Cost(homeZdo);
                    bool canPeace = CountCoins(player) >= peaceCost;
                    options.Add(new VikingDialog.Option(string.Format("$vnpc_opt_make_peace — {0} $vnpc_coins", peaceCost) + (canPeace ? "" : " ($vnpc_reason_no_coins)"), canPeace,
                        () => TryMakePeace(player, home))
                        .WithIcon("Coins"));
                }
                else
                {
                    options.Add(new VikingDialog.Option("$vnpc_opt_npc_chat", true,
                        () => m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                            string.Format("$vnpc_npc_chat_{0}", UnityEngine.Random.Range(1, 9))))
                        .WithIcon("Tankard|MeadTasty"));
                    if (role == NpcRole.Farmer)
                    {
                        options.Add(PoachOption(player));
                    }
                }
            }
            // The leave option has no action and is always added last, whichever branch built the
            // list.
            options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
            VikingDialog.Open(this, GetNameToken() + " — " + FactionToken(faction), text, options, extras);
        }

        // Мир с поселением за монеты; остальное решает знамя поселения.
        private void TryMakePeace(Player player, SettlementBanner home)
        {
            // Every condition is checked again at click time, because the grudge or the player's
            // coins may have changed since the dialog was opened.
            if (player == null || home == null || home.NetView == null || !home.NetView.IsValid())
            {
                return;
            }
            ZDO homeZdo = home.NetView.GetZDO();
            if (homeZdo.GetLong(HostileToKey, 0L) != player.GetPlayerID())
            {
                return;
            }
            int peaceCost = SettlementPeace.Cost(homeZdo);
            if (CountCoins(player) < peaceCost)
            {
                return;
            }
            // The coins are removed on this client before the banner is asked to apply peace; the
            // banner RPC receives the amount that was paid.
            player.GetInventory().RemoveItem("$item_coins", peaceCost);
            home.NetView.InvokeRPC("VNPC_FreeholderPeace", player.GetPlayerID(), peaceCost);
        }

        // Переманить мирного поселенца стоит вдвое дороже найма; шанс растёт с репутацией,
        // пробовать можно раз в день. Записи о прошлых днях из списка выбрасываются.
        private int PoachCost()
        {
            // Hiring a resident away costs twice the normal hire, so a hire cost of 50 becomes
            // 100.
            return GetHireCost() * 2;
        }

        private float PoachChance(Player player)
        {
            // The chance is 3% plus reputation/1000, clamped to 3–13%. A reputation of 50 gives
            // 8%, 200 gives 13%, and a negative reputation gives the 3% floor.
            return Mathf.Clamp(0.03f + Mathf.Max(0, Reputation.Get(player)) / 1000f, 0.03f, 0.13f);
        }

        private bool PoachedToday(Player player)
        {
            // Each entry is "playerId:day". The stored list is comma-joined, so one NPC can record
            // several players trying on the same day.
            string poachEntry = player.GetPlayerID() + ":" + Today();
            return Zdo.GetString(PoachTriedKey, "").Split(',').Contains(poachEntry);
        }

        private VikingDialog.Option PoachOption(Player player)
        {
            int cost = PoachCost();
            bool alreadyTried = PoachedToday(player);
            bool afford = CountCoins(player) >= cost;
            bool roomForOne = CountHired(player) < Plugin.MaxHiredPerPlayer.Value;
            // The first failed check, in the order tried today, no room, no coins, picks the
            // suffix. The option is enabled only when no suffix applies. Unlike outlaw hiring,
            // this does not check HasCompanionSlot.
            string reason = alreadyTried ? " ($vnpc_reason_poach_tried)"
                : !roomForOne ? " ($vnpc_reason_too_many)"
                : !afford ? " ($vnpc_reason_no_coins)"
                : "";
            return new VikingDialog.Option(
                string.Format("$vnpc_opt_poach — {0} $vnpc_coins, $vnpc_poach_chance {1}%", cost, Mathf.RoundToInt(PoachChance(player) * 100f)) + reason,
                reason.Length == 0,
                () => TryPoach(player)).WithIcon("Coins");
        }

        private void TryPoach(Player player)
        {
            int cost = PoachCost();
            // Checks are repeated here because the option may be clicked after conditions change.
            if (PoachedToday(player) || CountCoins(player) < cost)
            {
                return;
            }
            // Попытка засчитывается и при отказе.
            m_nview.InvokeRPC("VNPC_PoachTried", player.GetPlayerID(), Today());
            if (UnityEngine.Random.value > PoachChance(player))
            {
                m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                    string.Format("$vnpc_say_poach_no_{0}", UnityEngine.Random.Range(1, 5)));
                return;
            }
            // Coins are taken on this client only after a successful roll. RPC_Poach then applies
            // the change on the owner, which checks again that the NPC is a non-outlaw resident.
            player.GetInventory().RemoveItem("$item_coins", cost);
            m_nview.InvokeRPC("VNPC_Poach", player.GetPlayerID(), player.GetPlayerName());
            player.Message(MessageHud.MessageType.Center, GetNameToken() + ": $vnpc_msg_poached");
        }

        private void RPC_PoachTried(long sender, long playerId, int day)
        {
            if (!m_nview.IsOwner())
            {
                return;
            }
            string today = ":" + day;
            // Only entries ending in ":day" survive, so entries from past days are dropped on each
            // write. An empty stored string splits into one empty entry, which is dropped as well.
            var list = Zdo.GetString(PoachTriedKey, "").Split(',').Where(entry => entry.EndsWith(today)).ToList();
            list.Add(playerId + today);
            Zdo.Set(PoachTriedKey, string.Join(",", list));
        }

        private void RPC_Poach(long sender, long playerId, string playerName)
        {
            if (!m_nview.IsOwner() || !IsNpcResident() || IsOutlaw())
            {
                return;
            }
            // The join is applied only by the ZDO owner, and only if the NPC is still a resident
            // and not an outlaw, so a stale request from another client changes nothing.
            JoinPlayer(playerId, playerName);
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                string.Format("$vnpc_say_poached_{0}", UnityEngine.Random.Range(1, 3)));
        }

        private void JoinPlayer(long playerId, string playerName)
        {
            // Converts any NPC into the player's follower. It drops the bed and orders, zeroes
            // faction and role, clears the trader and surrendered flags, records the owner ID and
            // name, follows that name, and tames the character.
            ReleaseBedClaim();
            ClearOrders();
            Zdo.Set(FactionKey, 0);
            Zdo.Set(NpcRoleKey, 0);
            Zdo.Set(VikingNpc.TraderKey, false);
            Zdo.Set(SurrenderedKey, false);
            Zdo.Set(OwnerIdKey, playerId);
            Zdo.Set(OwnerNameKey, playerName);
            Zdo.Set(FollowKey, playerName);
            // This undoes the targeting block that HoldSurrender sets on surrendered outlaws.
            m_character.m_aiCannotTargetOthers = false;
            m_character.SetTamed(true);
            StartLoyalty();
            m_updateTimer = 0f;
            RefreshCache();
        }

        private void RPC_TakeOutlaw(long sender, long playerId, string playerName)
        {
            if (!m_nview.IsOwner() || !IsOutlaw() || !IsSurrendered())
            {
                return;
            }
            JoinPlayer(playerId, playerName);
            // FormerOutlawKey marks the companion's past, while BetrayAtKey, set only on a 35%
            // roll, schedules the betrayal that UpdateFormerOutlaw carries out.
            Zdo.Set(FormerOutlawKey, true);
            // Часть разбойников — настоящие перебежчики: через пару дней-срока предают хозяина.
            if (UnityEngine.Random.value < 0.35f)
            {
                // The delay is between 1 and 4 day lengths, converted to ticks so it can be
                // compared with Now. A roll of 2.5 schedules the betrayal two and a half in-game
                // days ahead.
                Zdo.Set(BetrayAtKey, Now + TimeSpan.FromSeconds(UnityEngine.Random.Range(1f, 4f) * DayLengthSeconds).Ticks);
            }
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                string.Format("$vnpc_say_outlaw_joined_{0}", UnityEngine.Random.Range(1, 3)));
        }

        private void RPC_ReleaseOutlaw(long sender, long playerId)
        {
            if (!m_nview.IsOwner() || !IsOutlaw() || !IsSurrendered())
            {
                return;
            }
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                string.Format("$vnpc_say_outlaw_released_{0}", UnityEngine.Random.Range(1, 3)));
            // The released outlaw stops serving and joins faction 0. It then flees from the
            // releasing player for 8 seconds, or from its own position if that player is not
            // found.
            ReleaseBedClaim();
            LeaveService();
            Zdo.Set(FactionKey, 0);
            Zdo.Set(SurrenderedKey, false);
            // BornKey is moved 10 days into the past, so any age check based on BornKey treats
            // this NPC as long past the two-day limit.
            Zdo.Set(BornKey, Now - TimeSpan.FromDays(10).Ticks);
            m_fleeFrom = Player.GetPlayer(playerId) != null ? Player.GetPlayer(playerId).transform.position : transform.position;
            m_fleeUntil = Time.time + 8f;
        }

        private void RPC_ExecuteOutlaw(long sender, long playerId)
        {
            if (!m_nview.IsOwner() || !IsOutlaw() || !IsSurrendered())
            {
                return;
            }
            // Surrender is cleared before the damage is dealt.
            Zdo.Set(SurrenderedKey, false);
            var hit = new HitData();
            // Slash damage of ten times max health plus 1000 is far above the character's health;
            // for example, a max health of 200 gives 3000. The attacker is credited only if that
            // player is found.
            hit.m_damage.m_slash = m_character.GetMaxHealth() * 10f + 1000f;
            hit.m_point = m_character.GetCenterPoint();
            var attacker = Player.GetPlayer(playerId);
            if (attacker != null)
            {
                hit.SetAttacker(attacker);
            }
            m_character.Damage(hit);
        }

        private void UpdateFormerOutlaw()
        {
            long betrayAt = Zdo.GetLong(BetrayAtKey);
            // A BetrayAtKey of 0 means no betrayal is scheduled. Betrayal also waits while the NPC
            // is not hired or is downed, and then fires on the first update after those conditions
            // clear.
            if (betrayAt == 0 || Now < betrayAt || !IsHired() || IsDowned())
            {
                return;
            }
            // Both keys are cleared first, so the betrayal happens only once.
            Zdo.Set(BetrayAtKey, 0L);
            Zdo.Set(FormerOutlawKey, false);
            var owner = Player.GetPlayer(GetOwnerId());
            // The NPC attacks only when the owner is found within 30 m and a 50% roll succeeds.
            // Otherwise it robs nearby chests and flees.
            bool attackOwner = owner != null && Vector3.Distance(owner.transform.position, transform.position) < 30f && UnityEngine.Random.value < 0.5f;
            if (!attackOwner)
            {
                StealFromChests();
            }
            MessageOwner(attackOwner ? "$vnpc_msg_outlaw_attacks" : "$vnpc_msg_outlaw_fled", true, false);
            m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say",
                attackOwner
                    ? string.Format("$vnpc_say_betray_attack_{0}", UnityEngine.Random.Range(1, 3))
                    : string.Format("$vnpc_say_betray_flee_{0}", UnityEngine.Random.Range(1, 3)));
            ReleaseBedClaim();
            LeaveService();
            // The NPC becomes an outlaw again, and BornKey restarts the two-day clock that
            // ShouldLeaveWorldOutlaw measures.
            Zdo.Set(FactionKey, (int)VikingFaction.Outlaws);
            Zdo.Set(BornKey, Now);
            if (attackOwner)
            {
                m_character.m_aiCannotTargetOthers = false;
                AimAiAt(owner);
            }
            else
            {
                // The fleeing NPC runs from the owner for 12 seconds, or from its own spot if the
                // owner is not loaded.
                m_fleeFrom = owner != null ? owner.transform.position : transform.position;
                m_fleeUntil = Time.time + 12f;
            }
        }

        private void StealFromChests()
        {
            // Loot goes into the NPC's backpack inventory; without a backpack, nothing is taken.
            var bagInventory = m_backpack != null ? m_backpack.GetInventory() : null;
            if (bagInventory == null)
            {
                return;
            }
            // At most four containers within 20 m that pass IsChestPiece are robbed, and only
            // items with a positive value, or coins, are taken.
            foreach (var chest in this.FindInRadius<Container>(transform.position, 20f).Where(IsChestPiece).Take(4))
            {
                // ToList takes a snapshot, because items are removed from the chest while the loop
                // runs.
                foreach (var item in chest.GetInventory().GetAllItems().Where(i => i.m_shared.m_value > 0 || i.m_shared.m_name == "$item_coins").ToList())
                {
                    chest.GetComponent<ZNetView>()?.ClaimOwnership();
                    // The chest's net view is claimed first. A clone is added to the bag, and the
                    // original is removed only if the add succeeded, so items the bag cannot hold
                    // stay in the chest.
                    if (bagInventory.AddItem(item.Clone()))
                    {
                        chest.GetInventory().RemoveItem(item);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for non-outlaws so that other update paths handle them; any outlaw is
        /// fully handled here.
        /// </summary>
        private bool UpdateOutlawWanderer()
        {
            if (!IsOutlaw())
            {
                return false;
            }
            BalanceOutlawProgression();
            if (IsSurrendered())
            {
                HoldSurrender();
                return true;
            }
            // The surrender roll happens once, the first time health falls below 25%, and succeeds
            // 45% of the time. After a failed roll the outlaw fights on.
            if (!m_surrenderRolled && m_character.GetHealthPercentage() < 0.25f)
            {
                m_surrenderRolled = true;
                if (UnityEngine.Random.value < 0.45f)
                {
                    Surrender();
                    return true;
                }
            }
            m_character.m_aiCannotTargetOthers = false;
            if (ShouldLeaveWorldOutlaw())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return true;
        }

        private bool ShouldLeaveWorldOutlaw()
        {
            // The variable holds one day length in ticks. The outlaw leaves once more than two day
            // lengths have passed since BornKey, and only while no player is within
            // WandererLeaveDistance.
            double days = TimeSpan.FromSeconds(DayLengthSeconds).Ticks;
            return Now - Zdo.GetLong(BornKey, Now) > 2 * days
                && !Player.IsPlayerInRange(transform.position, WandererLeaveDistance);
        }

        // Делает из заспавненного жителя дорожного разбойника: без торговли и ремесла,
        // с ограниченными тиром и уровнем.
        internal static void ConfigureRoadBandit(GameObject instance, int maxTier, int level)
        {
            VikingNpc npc = instance != null ? instance.GetComponent<VikingNpc>() : null;
            // Only the owner of a valid network view applies the changes, because they are written
            // into the ZDO.
            if (npc == null || !npc.m_nview.IsValid() || !npc.m_nview.IsOwner())
            {
                return;
            }
            npc.Zdo.Set(VikingNpc.TraderKey, false);
            npc.Zdo.Set(VikingNpc.HermitKey, false);
            npc.Zdo.Set(VikingNpc.SmithKey, false);
            npc.Zdo.Set(VikingNpc.FactionKey, (int)VikingFaction.Outlaws);
            // The existing tier is kept but capped at maxTier; the level is clamped to 1–20
            // whatever the caller passes.
            npc.Zdo.Set(VikingNpc.TierKey, Mathf.Clamp(npc.GetTier(), 0, maxTier));
            npc.Zdo.Set(VikingNpc.LevelKey, Mathf.Clamp(level, 1, 20));
            // Сбрасываем сигнатуру, чтобы снаряжение выдалось заново.
            npc.m_gearSignature = null;
            // Max health is recalculated for the new level before the character is healed to that
            // full value, so the bandit spawns at full health.
            npc.UpdateMaxHealth();
            npc.m_character.SetHealth(npc.m_character.GetMaxHealth());
            npc.UpdateGear();
        }

        private string NpcHoverText(string name, string use)
        {
            VikingFaction faction = Faction();
            // Outlaws that have not surrendered are shown in red, and everyone else in green. The
            // talk prompt is offered only to freeholders and surrendered outlaws.
            string color = faction == VikingFaction.Outlaws && !IsSurrendered() ? "#ff5050" : "#a8e090";
            string hover = "<color=" + color + ">" + name + "</color> (" + FactionToken(faction) + ", " + NpcRoleToken(NpcRoleOf()) + ")\n" + Zdo.GetString(OwnerNameKey);
            if (faction == VikingFaction.Outlaws)
            {
                hover += IsSurrendered() ? "\n<color=#ffd070>$vnpc_status_surrendered</color>\n" + use + " $vnpc_talk" : "\n$vnpc_factionhint_outlaws";
            }
            else
            {
                hover += "\n$vnpc_factionhint_freeholders\n" + use + " $vnpc_talk";
            }
            return hover;
        }

        // Вскопанные клетки урожая: ищем поле в окрестности и идём от знамени BFS'ом по 8 соседям.
        // Результат кэшируется на 30 с.
        private List<Vector3> TilledCells()
        {
            Vector3 center = WorkCenter;
            // The cache key is the banner position snapped to an 8 m grid: x=100.2 gives 12.525,
            // which rounds to 13. FarmReach uses the same key.
            var gridKey = new Vector3Int(Mathf.RoundToInt(center.x / 8f), 0, Mathf.RoundToInt(center.z / 8f));
            // A cached field younger than TilledCacheSeconds is returned as is, without rescanning
            // any heightmap.
            if (s_tilledCells.TryGetValue(gridKey, out var cached) && Time.time - cached.Item1 < TilledCacheSeconds)
            {
                return cached.Item2;
            }
            float radius = FieldRadius();
            // Ищем вскопанное с запасом в 20 м за кругом поля.
            var tilled = new Dictionary<Vector2Int, Vector3>();
            s_heightmapBuffer.Clear();
            Heightmap.FindHeightmap(center, radius + BeyondRingMeters, s_heightmapBuffer);
            foreach (var heightmap in s_heightmapBuffer)
            {
                var mask = heightmap.GetPaintMask();
                if (mask == null)
                {
                    continue;
                }
                Color[] pixels = mask.GetPixels();
                int width = mask.width;
                for (int py = 0; py < mask.height; py++)
                {
                    for (int px = 0; px < width; px++)
                    {
                        // A paint-mask pixel counts as tilled when its green channel is above 0.5.
                        // Only pixels within radius plus BeyondRingMeters of the banner are kept.
                        if (pixels[py * width + px].g <= 0.5f)
                        {
                            continue;
                        }
                        Vector3 at = heightmap.VertexMaskToWorld(px, py);
                        if (Utils.DistanceXZ(at, center) <= radius + BeyondRingMeters)
                        {
                            // Cells are keyed by floor(x+0.25), floor(z+0.25), and later pixels
                            // overwrite earlier ones that share a key. For example, x=3.8 gives
                            // key 4.
                            tilled[new Vector2Int(Mathf.FloorToInt(at.x + 0.25f), Mathf.FloorToInt(at.z + 0.25f))] = at;
                        }
                    }
                }
            }
            // Полем считается только то, что через соседние клетки связано с клетками внутри круга.
            var cells = new List<Vector3>();
            var queue = new Queue<Vector2Int>();
            var taken = new HashSet<Vector2Int>();
            foreach (var cell in tilled)
            {
                // Only cells inside the field radius seed the search. Cells in the outer band are
                // accepted only when they connect, through the eight neighbouring keys, to a
                // seeded cell.
                if (Utils.DistanceXZ(cell.Value, center) <= radius && taken.Add(cell.Key))
                {
                    queue.Enqueue(cell.Key);
                }
            }
            int offRing = 0;
            float reach = 0f;
            while (queue.Count > 0)
            {
                var key = queue.Dequeue();
                Vector3 at = tilled[key];
                cells.Add(at);
                float offset = Utils.DistanceXZ(at, center);
                // The reach is the distance from the banner to the farthest connected cell. The
                // cell count and the outer-band count are kept for the log.
                reach = Mathf.Max(reach, offset);
                if (offset > radius)
                {
                    offRing++;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        var neighbour = new Vector2Int(key.x + dx, key.y + dz);
                        if (tilled.ContainsKey(neighbour) && taken.Add(neighbour))
                        {
                            queue.Enqueue(neighbour);
                        }
                    }
                }
            }
            s_tilledCells[gridKey] = new ValueTuple<float, List<Vector3>>(Time.time, cells);
            // The farthest cell's distance plus 1.5 m is stored for FarmReach.
            s_fieldReach[gridKey] = reach + 1.5f;
            // Logging runs only when this grid key's cell count differs from the last one logged,
            // so a field that has not changed is not logged again.
            if (!s_tilledLogged.TryGetValue(gridKey, out int seen) || seen != cells.Count)
            {
                s_tilledLogged[gridKey] = cells.Count;
                // Вскопанное, не связанное с полем, пишем в лог отдельно.
                var apart = tilled.Where(cell => !taken.Contains(cell.Key)).Select(cell => cell.Key).ToList();
                LogTilledCoverage(center, radius, cells, offRing, apart.Count, s_heightmapBuffer.Count);
                LogApartPlots(center, cells, tilled.Where(cell => !taken.Contains(cell.Key)).ToDictionary(cell => cell.Key, cell => cell.Value));
            }
            return cells;
        }

        // Участки вскопанной земли, отделённые от поля: размер, где лежат, как далеко от знамени
        // и от ближайшей клетки поля.
        private static void LogApartPlots(Vector3 center, List<Vector3> field, Dictionary<Vector2Int, Vector3> apart)
        {
            // Apart cells are grouped into plots by the same eight-neighbour flood fill used for
            // the field. Each plot records its size, its mean position, and its nearest distances
            // to the banner and to any field cell.
            if (apart.Count == 0)
            {
                return;
            }
            var plots = new List<ValueTuple<int, Vector3, float, float>>();
            var taken = new HashSet<Vector2Int>();
            foreach (var first in apart.Keys)
            {
                if (!taken.Add(first))
                {
                    continue;
                }
                var queue = new Queue<Vector2Int>();
                queue.Enqueue(first);
                int size = 0;
                Vector3 sum = Vector3.zero;
                float fromCenter = float.MaxValue;
                float fromField = float.MaxValue;
                while (queue.Count > 0)
                {
                    var key = queue.Dequeue();
                    Vector3 at = apart[key];
                    size++;
                    sum += at;
                    fromCenter = Mathf.Min(fromCenter, Utils.DistanceXZ(at, center));
                    // Distance to the field is checked against every field cell for every apart
                    // cell.
                    foreach (Vector3 cell in field)
                    {
                        fromField = Mathf.Min(fromField, Utils.DistanceXZ(cell, at));
                    }
                    for (int dx = -1; dx <= 1; dx++)
                    {
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            var neighbour = new Vector2Int(key.x + dx, key.y + dz);
                            if (apart.ContainsKey(neighbour) && taken.Add(neighbour))
                            {
                                queue.Enqueue(neighbour);
                            }
                        }
                    }
                }
                plots.Add(new ValueTuple<int, Vector3, float, float>(size, sum / size, fromCenter, fromField));
            }
            // Only the six largest plots are listed, largest first.
            Plugin.Log.LogInfo("Фермер: вскопано за кругом отдельно — " + string.Join(", ",
                plots.OrderByDescending(plot => plot.Item1).Take(6)
                .Select(plot => string.Format("{0} клеток у ({1:0}, {2:0}), от знамени {3:0} м, от поля {4:0.0} м",
                    plot.Item1, plot.Item2.x, plot.Item2.z, plot.Item3, plot.Item4))));
        }

        // Дальность работы на поле: не меньше жилой зоны и до самой дальней клетки поля.
        private float FarmReach()
        {
            Vector3 center = WorkCenter;
            var key = new Vector3Int(Mathf.RoundToInt(center.x / 8f), 0, Mathf.RoundToInt(center.z / 8f));
            // Before TilledCells has cached a reach for this grid key, only ZoneRadius is
            // returned.
            return s_fieldReach.TryGetValue(key, out float reach) ? Mathf.Max(ZoneRadius, reach) : ZoneRadius;
        }

        // Радиус поля: жилая зона, расширенная до радиуса фундамента знамени, но не дальше
        // предела удержания.
        private float FieldRadius()
        {
            float radius = ZoneRadius;
            var home = HasBase() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(GetSettlementId()) : null;
            if (home != null && Settlements.IsBanner(home))
            {
                int foundation = home.GetInt(KeepLoaded.RadiusKey);
                if (foundation > 0)
                {
                    // The foundation radius is capped at the larger of the KeepLoaded limit and
                    // MyRadius. For example, with ZoneRadius 20, foundation 50 and caps 40 and 30,
                    // the result is 40.
                    radius = Mathf.Max(radius, Mathf.Min((float)foundation, Mathf.Max(Plugin.KeepLoadedMaxRadius.Value, MyRadius)));
                }
            }
            return radius;
        }

        // Сколько вскопанных клеток и сколько из них пригодно под посев, по кольцам в 10 м от знамени.
        private static void LogTilledCoverage(Vector3 center, float radius, List<Vector3> cells, int outside, int apart, int heightmaps)
        {
            // Cells are counted in 10 m rings out to radius plus BeyondRingMeters. A radius of 25
            // with a 20 m band gives five rings, and the clamp puts any farther cell into the last
            // ring.
            int rings = Mathf.CeilToInt((radius + BeyondRingMeters) / 10f);
            var held = new int[rings];
            var seeded = new int[rings];
            foreach (Vector3 cell in cells)
            {
                int ring = Mathf.Clamp((int)(Utils.DistanceXZ(cell, center) / 10f), 0, rings - 1);
                held[ring]++;
                // Sowing is tested at the cell's centre, half a metre in from its key corner. The
                // height comes from the ground when ZoneSystem is available.
                Vector3 at = cell + new Vector3(0.5f, 0f, 0.5f);
                at.y = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y;
                if (CanSowAt(at, 0.5f))
                {
                    seeded[ring]++;
                }
            }
            var parts = new List<string>();
            for (int i = 0; i < rings; i++)
            {
                if (held[i] > 0)
                {
                    parts.Add(string.Format("{0:0}–{1:0} м: {2} из {3}", i * 10f, (i + 1) * 10f, seeded[i], held[i]));
                }
            }
            Plugin.Log.LogInfo(string.Format("Фермер: поле у знамени ({0:0}, {1:0}), радиус {2:0} м, участков земли {3} — вскопанных клеток {4}",
                center.x, center.z, radius, heightmaps, cells.Count)
                + (outside > 0 ? string.Format(", из них за кругом знамени {0} (поле продолжается — засевает и их)", outside) : "")
                + (parts.Count > 0 ? "; свободно по удалению: " + string.Join(", ", parts) : "")
                + (apart > 0 ? string.Format("; ещё {0} клеток за кругом отдельно от поля (не его)", apart) : ""));
        }

        // Сорта, которые не сеять, хранятся в ZDO знамени через «|».
        internal static HashSet<string> ParseFarmSkip(string value)
        {
            // Null becomes an empty set and empty entries are dropped, so "A||B" yields A and B.
            // Names are compared case-sensitively.
            return new HashSet<string>((value ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
        }

        private HashSet<string> FarmSkipped()
        {
            var home = GetSettlementId();
            // Without a settlement or a ZDO manager, the skip set is empty and nothing is skipped.
            var zdo = home.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(home);
            return ParseFarmSkip(zdo?.GetString(FarmSkipKey));
        }

        // Для деревьев — свой список пропусков.
        private HashSet<string> TreeSkipped()
        {
            var home = GetSettlementId();
            var zdo = home.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(home);
            return ParseFarmSkip(zdo?.GetString(TreeSkipKey));
        }

        private List<KeyValuePair<string, Crop>> AllowedTrees()
        {
            var skipped = TreeSkipped();
            // A tree is skipped when its seed name is in the banner's tree skip list.
            return Trees.Where(entry => !skipped.Contains(entry.Value.Seed)).ToList();
        }
    }
}
