/*
 * Runs several companion behaviours on one networked NPC. These are mimicking the owner's hits on
 * breakable objects, steering around fires while moving, fishing from scanned shore spots,
 * knockout and burial decisions, per-job mastery and prestige, and guard-duty target picking.
 * Persistent state lives in the ZDO (field kind, centre and radius, the mastery string, prestige,
 * level and XP), while timers and caches are instance or static fields. OnOwnerHit runs where the
 * player swings and sends VNPC_Mimic to each matching companion; RPC_Mimic takes that same player
 * id, target id and point and acts only on the ZDO owner. RegisterGraveRpcs has to run before
 * VNPC_VikingFell broadcasts from Bury can be received.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Entry point for a player's hit on an object. It filters the target, debounces repeated
        /// hits, and then fans the hit out as an RPC to that player's nearby mimicking companions.
        /// </summary>
        internal static void OnOwnerHit(Player player, MonoBehaviour target, Vector3 point)
        {
            // Only breakable targets go further, and not those for which IsPieceOf is true for
            // this player's id.
            if (!VikingNpc.IsBreakableType(target) || VikingNpc.IsPieceOf(target, player.GetPlayerID()))
            {
                return;
            }
            // The target is forwarded by its ZDO id, not by reference, so it needs a valid network
            // view.
            ZNetView targetView = target.GetComponent<ZNetView>();
            if (targetView == null || !targetView.IsValid())
            {
                return;
            }
            ZDOID uid = targetView.GetZDO().m_uid;
            // Debounce on the static last target. Hits on the same object within 1 s of the last
            // forwarded hit are dropped, and the timestamp only moves when a hit is forwarded.
            // Hits at 0, 0.5 and 1.2 s therefore forward at 0 and 1.2.
            if (uid == VikingNpc.s_lastMimicTarget && Time.time < VikingNpc.s_lastMimicAt + 1f)
            {
                return;
            }
            VikingNpc.s_lastMimicTarget = uid;
            VikingNpc.s_lastMimicAt = Time.time;
            // Each companion gets the RPC on its own view only if it is owned by this player, is a
            // companion, is mimicking, is not downed, and stands within MimicRange of the player.
            foreach (VikingNpc npc in VikingNpc.All)
            {
                if (!(npc == null) && npc.m_nview.IsValid() && npc.IsOwnedBy(player) && npc.IsCompanion() && npc.IsMimicking() && !npc.IsDowned() && Vector3.Distance(npc.transform.position, player.transform.position) < MimicRange)
                {
                    npc.m_nview.InvokeRPC("VNPC_Mimic", new object[]
                    {
                        player.GetPlayerID(),
                        uid,
                        point
                    });
                }
            }
        }

        /// <summary>
        /// Applies a mimic request on the ZDO owner only, and only when it comes from this NPC's
        /// owner id while the NPC is idle, mimicking and not downed.
        /// </summary>
        private void RPC_Mimic(long sender, long playerId, ZDOID targetId, Vector3 point)
        {
            if (!this.m_nview.IsOwner() || this.GetOwnerId() != playerId || !this.IsMimicking() || !this.IsCompanion() || this.IsDowned() || this.IsBusy())
            {
                return;
            }
            VikingNpc.FieldKind currentField = this.CurrentField;
            // An active chop or break field, or a mimic field whose task still has a target, is
            // left alone so current work is not overwritten.
            if (currentField == VikingNpc.FieldKind.Chop || currentField == VikingNpc.FieldKind.Break || (currentField == VikingNpc.FieldKind.Mimic && this.m_task != null && this.m_task.Target != null))
            {
                return;
            }
            // Resolves the ZDO id back to an object. A null result, or an object that counts as
            // the player's piece, ends the request.
            MonoBehaviour breakable = FindBreakable(targetId);
            if (breakable == null || VikingNpc.IsPieceOf(breakable, playerId))
            {
                return;
            }
            // Writes the new field into the ZDO so it persists and reaches other peers. The centre
            // is the hit point, and the radius is 8 for wood and 4 for anything else.
            this.Zdo.Set(VikingNpc.FieldKindKey, 3, false);
            this.Zdo.Set(VikingNpc.FieldCenterKey, point);
            this.Zdo.Set(VikingNpc.FieldRadiusKey, (float)(VikingNpc.IsWood(breakable) ? 8 : 4));
            // Dropping the current task and zeroing the update timer discards the previous work so
            // the new field takes over.
            this.m_task = null;
            this.m_updateTimer = 0f;
        }

        /// <summary>Огибает огонь: впереди подходящий костер — идти вбок по касательной.</summary>
        internal void SteerAroundFire(ref Vector3 dir)
        {
            // The fire list is rebuilt at most once per FireScanSeconds; between scans the cached
            // list is reused.
            if (Time.time >= this.m_nextFireScan)
            {
                this.m_nextFireScan = Time.time + FireScanSeconds;
                this.m_fires.Clear();
                foreach (EffectArea effectArea in EffectArea.GetAllAreas())
                {
                    // Keeps only fire or burning areas within FireScanRange horizontally and 4 m
                    // vertically. Areas under a Character are skipped, so burning creatures are
                    // not treated as obstacles.
                    if (effectArea != null && (effectArea.m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) != EffectArea.Type.None && 
                        Utils.DistanceXZ(effectArea.transform.position, base.transform.position) < FireScanRange && 
                        Mathf.Abs(effectArea.transform.position.y - base.transform.position.y) < 4f && 
                        effectArea.GetComponentInParent<Character>() == null)
                    {
                        // The avoid radius is the area radius plus 0.5, capped at 1.7. Area radius
                        // 3 gives 1.7; radius 0.6 gives 1.1.
                        this.m_fires.Add(ValueTuple.Create<EffectArea, float>(effectArea, Mathf.Min(effectArea.GetRadius() + 0.5f, 1.7f)));
                    }
                }
            }
            if (this.m_fires.Count == 0)
            {
                return;
            }
            // Steering works on the horizontal heading only. A near-zero heading means there is
            // nothing to steer.
            Vector3 forward = new Vector3(dir.x, 0f, dir.z);
            if (forward.sqrMagnitude < 0.0001f)
            {
                return;
            }
            forward.Normalize();
            Vector3 position = base.transform.position;
            foreach (ValueTuple<EffectArea, float> entry in this.m_fires)
            {
                EffectArea fire = entry.Item1;
                float fireRadius = entry.Item2;
                // A fire marked as ignored is skipped until m_ignoredFireUntil has passed.
                if (!(fire == null) && (fire != this.m_ignoredFire || Time.time >= this.m_ignoredFireUntil))
                {
                    Vector3 toFire = fire.transform.position - position;
                    toFire.y = 0f;
                    // Already inside 80% of the avoid radius means the NPC is pushed straight away
                    // from the centre. With radius 1.7 this triggers within 1.36 m.
                    if (toFire.magnitude < fireRadius * 0.8f)
                    {
                        dir = -toFire.normalized;
                        return;
                    }
                    // along is the fire's distance along the heading. Only fires ahead and no
                    // farther than FireLookAhead plus their radius can block the path.
                    float along = Vector3.Dot(toFire, forward);
                    if (!(along <= 0f) && along <= FireLookAhead + fireRadius)
                    {
                        // If the move goal was set under 0.3 s ago, the fire is passed over in two
                        // cases. One is when the goal itself lies within radius + 0.6 of the fire.
                        // The other is when the fire's near edge lies beyond the goal, i.e. along
                        // minus radius exceeds goal distance minus 0.2.
                        if (Time.time - this.m_moveGoalAt < 0.3f)
                        {
                            float goalDistance = Utils.DistanceXZ(position, this.m_moveGoal);
                            if (Utils.DistanceXZ(this.m_moveGoal, fire.transform.position) < fireRadius + 0.6f || along - fireRadius > goalDistance - 0.2f)
                            {
                                continue;
                            }
                        }
                        // This is the sideways distance from the fire centre to the heading line.
                        // Less than the radius means the straight path crosses the fire.
                        if ((toFire - forward * along).magnitude < fireRadius)
                        {
                            // The tangent is perpendicular to the fire direction and is flipped to
                            // the side closer to the current heading. The NPC slides around the
                            // fire while dir.y is kept.
                            Vector3 tangent = Vector3.Cross(Vector3.up, toFire).normalized;
                            if (Vector3.Dot(tangent, forward) < 0f)
                            {
                                tangent = -tangent;
                            }
                            // Switching to a new fire restarts the orbit clock. Circling the same
                            // fire longer than FireOrbitGiveUp ignores it for 4 s and leaves dir
                            // unchanged for this call.
                            if (this.m_orbitFire != fire)
                            {
                                this.m_orbitFire = fire;
                                this.m_orbitSince = Time.time;
                            }
                            else if (Time.time - this.m_orbitSince > FireOrbitGiveUp)
                            {
                                this.m_ignoredFire = fire;
                                this.m_ignoredFireUntil = Time.time + 4f;
                                this.m_orbitFire = null;
                                return;
                            }
                            dir = new Vector3(tangent.x, dir.y, tangent.z);
                            return;
                        }
                    }
                }
            }
            // No fire needed steering on this call, so orbit tracking resets.
            this.m_orbitFire = null;
        }
    

        private static bool IsFishingRod(ItemDrop.ItemData item)
        {
            // A rod is recognised either by its drop prefab name or by its shared name token.
            return item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == "FishingRod") || item.m_shared.m_name == "$item_fishingrod");
        }

        private ItemDrop.ItemData FishingRod()
        {
            // Prefers the current work tool when it is a rod. Otherwise BestTool picks among rods,
            // ranked by total damage.
            if (VikingNpc.IsFishingRod(this.m_workTool))
            {
                return this.m_workTool;
            }
            return this.BestTool((ItemDrop.ItemData t) => VikingNpc.IsFishingRod(t), (ItemDrop.ItemData t) => t.GetDamage().GetTotalDamage());
        }

        private VikingNpc.WorkTask FindFishTask()
        {
            // Sets a problem token and returns null when there is no rod or no fishing spot.
            ItemDrop.ItemData rod = this.FishingRod();
            if (rod == null)
            {
                this.m_workProblem = "$vnpc_problem_no_rod";
                return null;
            }
            List<ValueTuple<Vector3, Vector3>> spots = this.FishSpots();
            if (spots.Count == 0)
            {
                this.m_workProblem = "$vnpc_problem_no_water";
                return null;
            }
            // Picks randomly among the first three entries, which FishSpots sorts by distance.
            // With one spot, Range(0, 1) always yields 0.
            ValueTuple<Vector3, Vector3> spot = spots[UnityEngine.Random.Range(0, Mathf.Min(3, spots.Count))];
            Vector3 standPoint = spot.Item1;
            Vector3 waterPoint = spot.Item2;
            // The cast counter restarts for each new spot and is read by CastLine.
            this.m_fishCasts = 0;
            return new VikingNpc.WorkTask
            {
                Kind = VikingNpc.TaskKind.Custom,
                NoTarget = true,
                Point = waterPoint,
                Reach = Utils.DistanceXZ(standPoint, waterPoint) + 0.6f,
                Cooldown = CastSeconds,
                Tool = rod,
                Valid = () => this.FishingRod() != null,
                Act = (VikingNpc.WorkTask task) => this.CastLine(waterPoint)
            };
        }

        private bool CastLine(Vector3 water)
        {
            // Returns true on a catch or when a catch cannot be stored. On a miss it returns true
            // only once m_fishCasts reaches CastsPerSpot.
            this.m_fishCasts++;
            // The biome is taken at the water point, falling back to Meadows when there is no
            // world generator.
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(water) : Heightmap.Biome.Meadows;
            string bait = VikingNpc.BaitFor(biome);
            Inventory inventory = (this.m_backpack != null) ? this.m_backpack.GetInventory() : default(Inventory);
            // Bait is the backpack item whose prefab name matches the biome's bait. Having it adds
            // BaitBonus to CatchChance.
            ItemDrop.ItemData baitItem = inventory?.GetAllItems().Find((ItemDrop.ItemData candidate) => candidate.m_dropPrefab != null && candidate.m_dropPrefab.name == bait);
            float catchChance = CatchChance + ((baitItem != null) ? VikingNpc.BaitBonus : 0f);
            if (UnityEngine.Random.value >= catchChance)
            {
                return this.m_fishCasts >= VikingNpc.CastsPerSpot;
            }
            string fishPrefab = VikingNpc.FishFor(biome);
            // A missing inventory or an unknown fish prefab ends the spot without a catch.
            if (inventory == null || fishPrefab == null || ObjectDB.instance?.GetItemPrefab(fishPrefab) == null)
            {
                return true;
            }
            // A null result from AddItem ends the spot and keeps the bait.
            if (inventory.AddItem(fishPrefab, 1, 1, 0, 0L, "", false, false) == null)
            {
                return true;
            }
            // Bait is consumed only after the fish has been added.
            if (baitItem != null)
            {
                inventory.RemoveItem(baitItem, 1);
            }
            this.m_zanim.SetTrigger("emote_cheer");
            if (UnityEngine.Random.value < 0.35f)
            {
                this.Say(string.Format("$vnpc_say_fish_{0}", UnityEngine.Random.Range(1, 4)));
            }
            return true;
        }

        private static string BaitFor(Heightmap.Biome biome)
        {
            // Maps a biome to a bait prefab name. Meadows and any unlisted biome use the generic
            // bait.
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    return "FishingBaitForest";
                case Heightmap.Biome.Swamp:
                    return "FishingBaitSwamp";
                case Heightmap.Biome.Mountain:
                    return "FishingBaitCave";
                case Heightmap.Biome.Plains:
                    return "FishingBaitPlains";
                case Heightmap.Biome.Ocean:
                    return "FishingBaitOcean";
                case Heightmap.Biome.Mistlands:
                    return "FishingBaitMistlands";
                case Heightmap.Biome.AshLands:
                    return "FishingBaitAshlands";
                case Heightmap.Biome.DeepNorth:
                    return "FishingBaitDeepNorth";
                default:
                    return "FishingBait";
            }
        }

        private static string FishFor(Heightmap.Biome biome)
        {
            // Ocean draws one of four fish uniformly on every call. Meadows and unlisted biomes
            // give Fish1.
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    return "Fish2";
                case Heightmap.Biome.Swamp:
                    return "Fish5";
                case Heightmap.Biome.Mountain:
                    return "Fish4_cave";
                case Heightmap.Biome.Plains:
                    return "Fish7";
                case Heightmap.Biome.Mistlands:
                    return "Fish9";
                case Heightmap.Biome.AshLands:
                    return "Fish11";
                case Heightmap.Biome.DeepNorth:
                    return "Fish10";
                case Heightmap.Biome.Ocean:
                    return new string[]
                    {
                        "Fish3",
                        "Fish6",
                        "Fish8",
                        "Fish12"
                    }[UnityEngine.Random.Range(0, 4)];
                default:
                    return "Fish1";
            }
        }

        private List<ValueTuple<Vector3, Vector3>> FishSpots()
        {
            var center = this.WorkCenter;
            
            // Cache key is the work centre on an 8 m grid, in a static map shared by all NPCs. A
            // centre at (13, y, -5) gives (2, 0, -1), since 1.625 rounds to 2 and -0.625 to -1.
            var cacheKey = new Vector3Int(Mathf.RoundToInt(center.x / 8f), 0, Mathf.RoundToInt(center.z / 8f));
            if (VikingNpc.s_fishSpots.TryGetValue(cacheKey, out var cache))
            {
                // A cached list is reused for FishSpotCacheSeconds when it has spots, and for
                // EmptyFishSpotCacheSeconds when it is empty.
                if (Time.time - cache.Item1 < (cache.Item2.Count > 0 ? VikingNpc.FishSpotCacheSeconds : EmptyFishSpotCacheSeconds))
                {
                    return cache.Item2;
                }
            }

            var spots = new List<ValueTuple<Vector3, Vector3>>();
            var reach = this.FarRadius;
            // Without a zone system, or with FarRadius of 1 or less, an empty list is cached.
            if (ZoneSystem.instance != null && reach > 1f)
            {
                // Two scans fill one list. The first casts 96 rays from the work centre out to
                // FarRadius, and the second 48 rays from the NPC out to min(35, FarRadius). Both
                // accept only banks within reach of the work centre and skip near-duplicates.
                VikingNpc.ScanFishSpots(center, reach, 96, center, reach, spots);
                VikingNpc.ScanFishSpots(base.transform.position, Mathf.Min(35f, reach), 48, center, reach, spots);
                // Sorted by bank distance from this NPC; other NPCs hitting the same cache key get
                // this order.
                spots.Sort((a, b) => Utils.DistanceXZ(a.Item1, base.transform.position).CompareTo(Utils.DistanceXZ(b.Item1, base.transform.position)));
            }

            VikingNpc.s_fishSpots[cacheKey] = ValueTuple.Create<float, List<ValueTuple<Vector3, Vector3>>>(Time.time, spots);
            return spots;
        }

        /// <summary>
        /// Marches each ray outward in 2 m steps, tracking the last dry bank. Each ray yields at
        /// most one spot: the bank paired with the first deep-enough water point.
        /// </summary>
        private static void ScanFishSpots(Vector3 origin, float reach, int rays, Vector3 workCenter, float workReach, List<ValueTuple<Vector3, Vector3>> spots)
        {
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            bool hasGround = Heightmap.FindHeightmap(origin) != null;
            float originHeight = hasGround ? ZoneSystem.instance.GetGroundHeight(origin) : 0f;
            for (int i = 0; i < rays; i++)
            {
                // Rays are evenly spaced by angle; with 96 rays, i = 1 points 3.75 degrees from
                // forward.
                Vector3 rayDir = Quaternion.Euler(0f, 360f * (float)i / (float)rays, 0f) * Vector3.forward;
                Vector3 bank = new Vector3(origin.x, originHeight, origin.z);
                // The origin counts as land only when it has ground higher than 0.15 above water
                // level.
                bool onLand = hasGround && originHeight > waterLevel + 0.15f;
                for (float distance = 2f; distance <= reach; distance += 2f)
                {
                    Vector3 probe = origin + rayDir * distance;
                    // The ray ends where no heightmap is loaded.
                    if (Heightmap.FindHeightmap(probe) == null)
                    {
                        break;
                    }
                    float groundHeight = ZoneSystem.instance.GetGroundHeight(probe);
                    // Dry ground moves the bank forward to the latest probe.
                    if (groundHeight > waterLevel + 0.15f)
                    {
                        bank = new Vector3(probe.x, groundHeight, probe.z);
                        onLand = true;
                    }
                    else
                    {
                        // Water reached before any land, or more than MaxWaterFromBank from the
                        // last bank, ends the ray.
                        if (!onLand || Utils.DistanceXZ(probe, bank) > MaxWaterFromBank)
                        {
                            break;
                        }
                        // A spot needs ground at least MinFishingDepth below water level, and a
                        // bank within workReach + 1 of the work centre. Shallow water lets the
                        // march continue.
                        if (groundHeight <= waterLevel - VikingNpc.MinFishingDepth && Utils.DistanceXZ(bank, workCenter) <= workReach + 1f)
                        {
                            bool taken = false;
                            foreach (ValueTuple<Vector3, Vector3> spot in spots)
                            {
                                // Banks within 3 m of an existing spot are duplicates. Either way
                                // the ray ends at this deep-water probe.
                                if (Utils.DistanceXZ(spot.Item1, bank) < 3f)
                                {
                                    taken = true;
                                    break;
                                }
                            }
                            if (!taken)
                            {
                                // The water point sits on the water surface above the probe.
                                spots.Add(ValueTuple.Create<Vector3, Vector3>(bank, new Vector3(probe.x, waterLevel, probe.z)));
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>Враги поселения дерутся до конца — без тихого нокдауна во время нападения.</summary>
        internal bool ShouldKnockOut(HitData lastHit)
        {
            // Returns false for an invalid view, an unhired, outlaw or hostile NPC, or when
            // MedicalDeathAllowed is true.
            if (!this.m_nview.IsValid() || !this.IsHired() || this.IsOutlaw() || this.MedicalDeathAllowed() || this.IsHostile())
            {
                return false;
            }
            Character attacker = lastHit?.GetAttacker();
            // Also returns false in three cases. One is a freeholder resident hit by a player-led
            // attack. Another is a player who is an enemy or PvP opponent. The last is a
            // player-led attacker who is an enemy.
            if ((this.IsFreeholderResident() && IsPlayerLedAttack(attacker)) || (attacker is Player && (VikingNpc.AreEnemies(attacker, this.m_character) || VikingNpc.ArePvpOpponents(attacker, this.m_character))) || (IsPlayerLedAttack(attacker) && VikingNpc.AreEnemies(attacker, this.m_character)))
            {
                return false;
            }
            return true;
        }

        internal void Bury()
        {
            // Only the ZDO owner buries, so the grave and the notice happen once.
            if (!this.m_nview.IsOwner())
            {
                return;
            }
            Vector3 gravePos = base.transform.position;
            Inventory inventory = (this.m_backpack != null) ? this.m_backpack.GetInventory() : default(Inventory);
            GameObject tombstonePrefab = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab("Player_tombstone") : default(GameObject);
            // A tombstone is made only when the backpack holds items and the prefab exists.
            if (inventory != null && inventory.NrOfItems() > 0 && tombstonePrefab != null)
            {
                // Spawned 0.5 m above the death point with the NPC's rotation.
                GameObject grave = UnityEngine.Object.Instantiate<GameObject>(tombstonePrefab, gravePos + Vector3.up * 0.5f, base.transform.rotation);
                Container container = grave.GetComponent<Container>();
                TombStone tombStone = grave.GetComponent<TombStone>();
                if (container != null && tombStone != null)
                {
                    // Items move into the grave container before DropBackpack runs below.
                    container.GetInventory().MoveAll(inventory);
                    tombStone.Setup(this.GetDisplayName(), 0L);
                }
            }
            this.DropBackpack();
            long ownerId = this.GetOwnerId();
            // Unowned NPCs (owner 0) send no notice. Target 0 addresses every peer, and each
            // receiver filters by owner id.
            if (ownerId != 0L && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_VikingFell", new object[]
                {
                    ownerId,
                    this.GetDisplayName(),
                    gravePos
                });
            }
            Plugin.Log.LogInfo(string.Format("{0}: погиб у ({1:0}, {2:0.0}, {3:0}) — могилка с сумкой", new object[]
            {
                this.GetDisplayName(),
                gravePos.x,
                gravePos.y,
                gravePos.z
            }));
        }

        internal static void RegisterGraveRpcs()
        {
            // Needs ZRoutedRpc.instance to exist. The payload is owner id, display name and grave
            // position, in that order.
            ZRoutedRpc.instance.Register<long, string, Vector3>("VNPC_VikingFell", new Action<long, long, string, Vector3>(VikingNpc.RPC_VikingFell));
        }

        private static void RPC_VikingFell(long sender, long owner, string name, Vector3 position)
        {
            Player localPlayer = Player.m_localPlayer;
            // Only the owner's client, with a minimap, reacts by adding a death pin and showing a
            // centred message.
            if (localPlayer == null || localPlayer.GetPlayerID() != owner || Minimap.instance == null)
            {
                return;
            }
            Minimap.instance.AddPin(position, Minimap.PinType.Death, name, true, false, 0L, default(Splatform.PlatformUserID));
            localPlayer.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$vnpc_msg_viking_fell"), name), 0, null);
        }



        private Dictionary<int, int> Mastery()
        {
            // Parses the ZDO string "job=points;job=points" into a cached map and re-parses only
            // when the raw string changes. Malformed entries are skipped, and a repeated job keeps
            // its last value. "2=15;5=40" gives {2: 15, 5: 40}, and an empty string gives an empty
            // map.
            string raw = (this.m_nview.IsValid() ? this.Zdo.GetString(VikingNpc.MasteryKey, "") : "");
            if (raw != this.m_masteryRaw)
            {
                this.m_masteryRaw = raw;
                this.m_mastery.Clear();
                foreach (string entry in raw.Split(new char[]
                {
                    ';'
                }))
                {
                    string[] parts = entry.Split(new char[]
                    {
                        '='
                    });
                    int jobId;
                    int points;
                    if (parts.Length == 2 && int.TryParse(parts[0], out jobId) && int.TryParse(parts[1], out points))
                    {
                        this.m_mastery[jobId] = points;
                    }
                }
            }
            return this.m_mastery;
        }

        private int MasteryPoints(VikingJob job)
        {
            int points;
            // A job with no entry has 0 points.
            if (!this.Mastery().TryGetValue((int)job, out points))
            {
                return 0;
            }
            return points;
        }

        private static int MasteryRank(int points)
        {
            int rank = 0;
            // Scans thresholds from the top and returns the highest index whose threshold is met,
            // or 0 if none is. Points meeting thresholds 0 to 2 but not 3 give rank 2.
            for (int i = VikingNpc.MasteryThresholds.Length - 1; i >= 0; i--)
            {
                if (points >= VikingNpc.MasteryThresholds[i])
                {
                    rank = i;
                    break;
                }
            }
            return rank;
        }

        internal static string MasteryToken(int rank)
        {
            return string.Format("$vnpc_mastery_{0}", rank);
        }

        private bool IsMasterOf(VikingJob job)
        {
            // Rank 3 or above counts as mastery.
            return VikingNpc.MasteryRank(this.MasteryPoints(job)) >= 3;
        }

        private float MasteryPace()
        {
            if (this.m_activeJob == VikingJob.None)
            {
                return 1f;
            }
            // Each rank cuts the pace factor by 5%: rank 2 gives 0.9. No active job gives 1.
            return 1f - 0.05f * (float)VikingNpc.MasteryRank(this.MasteryPoints(this.m_activeJob));
        }

        private void NoteMastery()
        {
            // Owner only, and only with an active job. Each call adds one point to that job.
            if (!this.m_nview.IsOwner() || this.m_activeJob == VikingJob.None)
            {
                return;
            }
            // Copies the cached map so the cache is not edited in place. Writing the new string
            // makes the next Mastery() call re-parse it.
            Dictionary<int, int> updated = new Dictionary<int, int>(this.Mastery());
            int stored;
            int oldPoints = updated.TryGetValue((int)this.m_activeJob, out stored) ? stored : 0;
            updated[(int)this.m_activeJob] = oldPoints + 1;
            // Invariant-culture numbers keep the string parseable by Mastery on any locale.
            this.Zdo.Set(VikingNpc.MasteryKey, string.Join(";", updated.Select((KeyValuePair<int, int> e) => e.Key.ToString(CultureInfo.InvariantCulture) + "=" + e.Value.ToString(CultureInfo.InvariantCulture))));
            int oldRank = VikingNpc.MasteryRank(oldPoints);
            int newRank = VikingNpc.MasteryRank(oldPoints + 1);
            if (newRank > oldRank)
            {
                this.MessageOwner(VikingNpc.JobToken(this.m_activeJob) + ": " + VikingNpc.MasteryToken(newRank), false, true);
                this.Say(string.Format("$vnpc_say_mastery_{0}", UnityEngine.Random.Range(1, 3)));
            }
            int workCount;
            // Every 20th call sends VNPC_AddXp with 1. The counter is an instance field, not
            // stored in the ZDO.
            this.m_workXpCounter = (workCount = this.m_workXpCounter + 1);
            if (workCount >= 20)
            {
                this.m_workXpCounter = 0;
                this.m_nview.InvokeRPC("VNPC_AddXp", new object[]
                {
                    1
                });
            }
        }

        private string MasteryLine()
        {
            // One entry per job as "job — rank (points)". Null is returned when the NPC has no
            // jobs.
            List<string> lines = (from job in this.GetJobs()
                                 select string.Format("{0} — {1} ({2})", VikingNpc.JobToken(job), VikingNpc.MasteryToken(VikingNpc.MasteryRank(this.MasteryPoints(job))), this.MasteryPoints(job))).ToList<string>();
            if (lines.Count <= 0)
            {
                return null;
            }
            return "$vnpc_mastery: " + string.Join(", ", lines);
        }

        private int Prestige()
        {
            if (!this.m_nview.IsValid())
            {
                return 0;
            }
            // Prestige is read from the ZDO and is 0 while the view is invalid.
            return this.Zdo.GetInt(VikingNpc.PrestigeKey, 0);
        }

        internal float PrestigeFactor()
        {
            // +5% per prestige level: prestige 3 gives 1.15.
            return 1f + 0.05f * (float)this.Prestige();
        }

        private float PrestigePace()
        {
            // -3% per prestige level: prestige 5 gives 0.85.
            return 1f - 0.03f * (float)this.Prestige();
        }

        private VikingDialog.Option PrestigeOption(Player player)
        {
            // Enabled only at Plugin.MaxLevel and below the cap of 5. The cap reason takes
            // precedence over the level reason in the label.
            bool nextUnlocked = this.GetLevel() >= Plugin.MaxLevel.Value;
            bool atCap = this.Prestige() >= 5;
            string reason = atCap ? " ($vnpc_reason_prestige_max)" : (!nextUnlocked ? string.Format(" ($vnpc_reason_prestige_level {0})", Plugin.MaxLevel.Value) : "");
            VikingDialog.Option option;
            option = new VikingDialog.Option(string.Format("$vnpc_opt_prestige ({0}/5){1}", this.Prestige(), reason), nextUnlocked && !atCap, delegate ()
            {
                // The click only sends the player's id; the owner re-checks everything in
                // RPC_Prestige.
                this.m_nview.InvokeRPC("VNPC_Prestige", new object[]
                {
                    player.GetPlayerID()
                });
            }).WithIcon("Crown|TrophyEikthyr|Thunderstone");
            return option;
        }

        private void RPC_Prestige(long sender, long playerId)
        {
            // Repeats the option's checks on the owner, since the request can arrive from any
            // client.
            if (!this.m_nview.IsOwner() || this.GetOwnerId() != playerId || this.GetLevel() < Plugin.MaxLevel.Value || this.Prestige() >= 5)
            {
                return;
            }
            // Prestige rises by one while level resets to 1 and XP to 0. UpdateMaxHealth runs
            // before the heal so full health uses the new maximum.
            this.Zdo.Set(VikingNpc.PrestigeKey, this.Prestige() + 1, false);
            this.Zdo.Set(VikingNpc.LevelKey, 1, false);
            this.Zdo.Set(VikingNpc.XpKey, 0, false);
            this.UpdateMaxHealth();
            this.m_character.SetHealth(this.m_character.GetMaxHealth());
            this.MessageOwner(string.Format("$vnpc_msg_prestige {0}", this.Prestige()), false, false);
            this.m_zanim.SetTrigger("emote_cheer");
            // The line is broadcast so every client shows it.
            this.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[]
            {
                string.Format("$vnpc_say_prestige_{0}", UnityEngine.Random.Range(1, 3))
            });
        }

        private bool IsOnGuardDuty()
        {
            // On duty means hired, a guard with a destination, awake, not downed and not on
            // strike.
            return this.HasJob(VikingJob.Guard) && this.HasDestination() && !this.IsSleeping() && !this.IsDowned() && this.IsHired() && !this.OnStrike();
        }

        private List<VikingNpc> SettlementGuards()
        {
            // Ordered by Uid so every caller sees the guards in the same order.
            return (from npc in VikingNpc.All
                    where this.IsFellowGuard(npc)
                    orderby npc.Uid
                    select npc).ToList<VikingNpc>();
        }

        private bool GuardsOnDuty()
        {
            // Cached for 2 s. True when this NPC has a destination and another fellow guard is
            // awake and not downed.
            if (Time.time >= this.m_guardsOnDutyAt)
            {
                this.m_guardsOnDutyAt = Time.time + 2f;
                this.m_guardsOnDuty = (this.HasDestination() && SettlementGuards().Any((VikingNpc guard) => guard != this && !guard.IsSleeping() && !guard.IsDowned()));
            }
            return this.m_guardsOnDuty;
        }

        private bool SleepThroughDanger()
        {
            // Non-guard workers in shelter keep sleeping while another guard is on duty.
            return this.IsWorker() && !this.HasJob(VikingJob.Guard) && this.InShelter() && this.GuardsOnDuty();
        }

        private float GuardAlertRange()
        {
            // An active alarm can only widen the alert range, never shrink it.
            float range = this.m_guardAlert;
            if (Time.time < this.m_alarmUntil)
            {
                range = Mathf.Max(range, this.m_alarmChase);
            }
            return range;
        }

        /// <summary>Общая тревога: страж гонится за угрозой поселения дальше обычного, на время.</summary>
        private void AllowAlarmChase(Character threat)
        {
            // Leashed guards get no alarm extension.
            if (this.GuardLeashed())
            {
                return;
            }
            // Chase range is the threat's distance from the patrol point (or from the NPC, if none
            // is stored) plus GuardChaseMargin. A threat 20 m away gives 20 + GuardChaseMargin for
            // AlarmChaseSeconds.
            Vector3 patrolPoint = this.Zdo.GetVec3(ZDOVars.s_patrolPoint, base.transform.position);
            this.m_alarmChase = Utils.DistanceXZ(patrolPoint, threat.transform.position) + GuardChaseMargin;
            this.m_alarmUntil = Time.time + AlarmChaseSeconds;
            this.ApplySenseRanges();
        }

        /// <summary>Стража: держать предел чувств — маршрута поста, если есть, иначе тропы и поста.</summary>
        private void UpdateGuardDuty()
        {
            // Duty counts only in Home mode. Leashed guards use LeashedAlertRange, others use
            // patrol reach plus margin, and off duty gives 0.
            bool onDuty = this.IsOnGuardDuty() && this.m_modeCache == VikingMode.Home;
            bool leashed = onDuty && this.AssignedGuardPoints() != null;
            float alertRange = onDuty ? (leashed ? this.LeashedAlertRange() : (this.PatrolReach() + GuardChaseMargin)) : 0f;
            // Sense ranges are reapplied only on a change over 1 m or when an alarm has expired,
            // and an expired alarm is cleared to 0.
            if (Mathf.Abs(alertRange - this.m_guardAlert) > 1f || (this.m_alarmUntil > 0f && Time.time >= this.m_alarmUntil))
            {
                this.m_guardAlert = alertRange;
                if (Time.time >= this.m_alarmUntil)
                {
                    this.m_alarmUntil = 0f;
                }
                this.ApplySenseRanges();
            }
            // While on duty, targets are rescanned once per second.
            if (!onDuty || Time.time < this.m_guardWatchAt)
            {
                return;
            }
            this.m_guardWatchAt = Time.time + 1;
            Vector3 workCenter = this.WorkCenter;
            float guardRadius = this.MyRadius + 5f;
            Character creature = this.m_ai.GetTargetCreature();
            // A leashed guard that is not defending drops a target more than GuardLeash + 3 from
            // its guard line.
            if (leashed && !this.m_defending && creature != null && this.DistanceToGuardLine(creature.transform.position) > GuardLeash + 3f)
            {
                this.DropTarget();
                creature = null;
            }
            Character intruder = null;
            Character threat = null;
            float intruderDist = float.MaxValue;
            float threatDist = float.MaxValue;
            foreach (Character other in global::Character.GetAllCharacters())
            {
                // Candidates are living enemies that are not players, vikings or dummies. They
                // need a valid view and must be within guardRadius + 8 of the work centre, and for
                // leashed guards within GuardLeash of the guard line.
                if (!(other == null) && !other.IsDead() && !other.IsPlayer() && !VikingNpc.IsViking(other) && BaseAI.IsEnemy(this.m_character, other) && !VikingNpc.IsDummy(other))
                {
                    ZNetView otherView = other.GetComponent<ZNetView>();
                    if (otherView != null && otherView.IsValid() && Utils.DistanceXZ(other.transform.position, workCenter) <= guardRadius + 8f)
                    {
                        if (!leashed || this.DistanceToGuardLine(other.transform.position) <= VikingNpc.GuardLeash)
                        {
                            float distance = Vector3.Distance(other.transform.position, base.transform.position);
                            // A candidate under a roof inside guardRadius is an intruder.
                            // Otherwise it is a threat if it is within GuardSpotRange and is a
                            // territory threat; the nearest of each kind wins.
                            if (UnderRoof(other.transform.position) && Utils.DistanceXZ(other.transform.position, workCenter) <= guardRadius)
                            {
                                if (distance < intruderDist)
                                {
                                    intruderDist = distance;
                                    intruder = other;
                                }
                            }
                            else if (distance < threatDist && distance < GuardSpotRange && this.IsTerritoryThreat(other))
                            {
                                threatDist = distance;
                                threat = other;
                            }
                        }
                    }
                }
            }
            // An intruder takes the target unless the current target is a different creature also
            // under a roof.
            if (intruder != null)
            {
                if (creature == null || creature == intruder || !UnderRoof(creature.transform.position))
                {
                    this.AimAiAt(intruder);
                    return;
                }
            }
            // A threat only replaces a missing or dead target.
            if (threat != null && (creature == null || creature.IsDead() || creature == threat))
            {
                this.AimAiAt(threat);
            }
        }

        /// <summary>Угрозу поселения можно гнать за деревню, но только не к воде и не через обрыв —
        /// чтобы стража не кидалась по берегу и не сыпалась в море за селедкой.</summary>
        private bool IsTerritoryThreat(Character enemy)
        {
            // Swimming, in-water, or more than 8 m higher or lower enemies are never chased.
            // Non-animal factions always count, and AnimalsVeg counts only while its MonsterAI has
            // a target.
            if (enemy.IsSwimming() || enemy.InWater() || Mathf.Abs(enemy.transform.position.y - base.transform.position.y) > 8f)
            {
                return false;
            }
            if (enemy.m_faction != global::Character.Faction.AnimalsVeg)
            {
                return true;
            }
            MonsterAI monsterAI = enemy.GetBaseAI() as MonsterAI;
            return monsterAI != null && monsterAI.GetTargetCreature() != null;
        }
    }
}
