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
        internal static void OnOwnerHit(Player player, MonoBehaviour target, Vector3 point)
        {
            if (!VikingNpc.IsBreakableType(target) || VikingNpc.IsPieceOf(target, player.GetPlayerID()))
            {
                return;
            }
            ZNetView component = target.GetComponent<ZNetView>();
            if (component == null || !component.IsValid())
            {
                return;
            }
            ZDOID uid = component.GetZDO().m_uid;
            if (uid == VikingNpc.s_lastMimicTarget && Time.time < VikingNpc.s_lastMimicAt + 1f)
            {
                return;
            }
            VikingNpc.s_lastMimicTarget = uid;
            VikingNpc.s_lastMimicAt = Time.time;
            foreach (VikingNpc vikingNpc in VikingNpc.All)
            {
                if (!(vikingNpc == null) && vikingNpc.m_nview.IsValid() && vikingNpc.IsOwnedBy(player) && vikingNpc.IsCompanion() && vikingNpc.IsMimicking() && !vikingNpc.IsDowned() && Vector3.Distance(vikingNpc.transform.position, player.transform.position) < MimicRange)
                {
                    vikingNpc.m_nview.InvokeRPC("VNPC_Mimic", new object[]
                    {
                        player.GetPlayerID(),
                        uid,
                        point
                    });
                }
            }
        }

        private void RPC_Mimic(long sender, long playerId, ZDOID targetId, Vector3 point)
        {
            if (!this.m_nview.IsOwner() || this.GetOwnerId() != playerId || !this.IsMimicking() || !this.IsCompanion() || this.IsDowned() || this.IsBusy())
            {
                return;
            }
            VikingNpc.FieldKind currentField = this.CurrentField;
            if (currentField == VikingNpc.FieldKind.Chop || currentField == VikingNpc.FieldKind.Break || (currentField == VikingNpc.FieldKind.Mimic && this.m_task != null && this.m_task.Target != null))
            {
                return;
            }
            MonoBehaviour monoBehaviour = FindBreakable(targetId);
            if (monoBehaviour == null || VikingNpc.IsPieceOf(monoBehaviour, playerId))
            {
                return;
            }
            this.Zdo.Set(VikingNpc.FieldKindKey, 3, false);
            this.Zdo.Set(VikingNpc.FieldCenterKey, point);
            this.Zdo.Set(VikingNpc.FieldRadiusKey, (float)(VikingNpc.IsWood(monoBehaviour) ? 8 : 4));
            this.m_task = null;
            this.m_updateTimer = 0f;
        }

        /// <summary>Огибает огонь: впереди подходящий костер — идти вбок по касательной.</summary>
        internal void SteerAroundFire(ref Vector3 dir)
        {
            if (Time.time >= this.m_nextFireScan)
            {
                this.m_nextFireScan = Time.time + FireScanSeconds;
                this.m_fires.Clear();
                foreach (EffectArea effectArea in EffectArea.GetAllAreas())
                {
                    if (effectArea != null && (effectArea.m_type & (EffectArea.Type.Fire | EffectArea.Type.Burning)) != EffectArea.Type.None && 
                        Utils.DistanceXZ(effectArea.transform.position, base.transform.position) < FireScanRange && 
                        Mathf.Abs(effectArea.transform.position.y - base.transform.position.y) < 4f && 
                        effectArea.GetComponentInParent<Character>() == null)
                    {
                        this.m_fires.Add(ValueTuple.Create<EffectArea, float>(effectArea, Mathf.Min(effectArea.GetRadius() + 0.5f, 1.7f)));
                    }
                }
            }
            if (this.m_fires.Count == 0)
            {
                return;
            }
            Vector3 normalized = new Vector3(dir.x, 0f, dir.z);
            if (normalized.sqrMagnitude < 0.0001f)
            {
                return;
            }
            normalized.Normalize();
            Vector3 position = base.transform.position;
            foreach (ValueTuple<EffectArea, float> valueTuple in this.m_fires)
            {
                EffectArea item = valueTuple.Item1;
                float item2 = valueTuple.Item2;
                if (!(item == null) && (item != this.m_ignoredFire || Time.time >= this.m_ignoredFireUntil))
                {
                    Vector3 vector = item.transform.position - position;
                    vector.y = 0f;
                    if (vector.magnitude < item2 * 0.8f)
                    {
                        dir = -vector.normalized;
                        return;
                    }
                    float num = Vector3.Dot(vector, normalized);
                    if (!(num <= 0f) && num <= FireLookAhead + item2)
                    {
                        if (Time.time - this.m_moveGoalAt < 0.3f)
                        {
                            float num2 = Utils.DistanceXZ(position, this.m_moveGoal);
                            if (Utils.DistanceXZ(this.m_moveGoal, item.transform.position) < item2 + 0.6f || num - item2 > num2 - 0.2f)
                            {
                                continue;
                            }
                        }
                        if ((vector - normalized * num).magnitude < item2)
                        {
                            Vector3 normalized2 = Vector3.Cross(Vector3.up, vector).normalized;
                            if (Vector3.Dot(normalized2, normalized) < 0f)
                            {
                                normalized2 = -normalized2;
                            }
                            if (this.m_orbitFire != item)
                            {
                                this.m_orbitFire = item;
                                this.m_orbitSince = Time.time;
                            }
                            else if (Time.time - this.m_orbitSince > FireOrbitGiveUp)
                            {
                                this.m_ignoredFire = item;
                                this.m_ignoredFireUntil = Time.time + 4f;
                                this.m_orbitFire = null;
                                return;
                            }
                            dir = new Vector3(normalized2.x, dir.y, normalized2.z);
                            return;
                        }
                    }
                }
            }
            this.m_orbitFire = null;
        }
    

        private static bool IsFishingRod(ItemDrop.ItemData item)
        {
            return item != null && ((item.m_dropPrefab != null && item.m_dropPrefab.name == "FishingRod") || item.m_shared.m_name == "$item_fishingrod");
        }

        private ItemDrop.ItemData FishingRod()
        {
            if (VikingNpc.IsFishingRod(this.m_workTool))
            {
                return this.m_workTool;
            }
            return this.BestTool((ItemDrop.ItemData t) => VikingNpc.IsFishingRod(t), (ItemDrop.ItemData t) => t.GetDamage().GetTotalDamage());
        }

        private VikingNpc.WorkTask FindFishTask()
        {
            ItemDrop.ItemData itemData = this.FishingRod();
            if (itemData == null)
            {
                this.m_workProblem = "$vnpc_problem_no_rod";
                return null;
            }
            List<ValueTuple<Vector3, Vector3>> list = this.FishSpots();
            if (list.Count == 0)
            {
                this.m_workProblem = "$vnpc_problem_no_water";
                return null;
            }
            ValueTuple<Vector3, Vector3> valueTuple = list[UnityEngine.Random.Range(0, Mathf.Min(3, list.Count))];
            Vector3 item = valueTuple.Item1;
            Vector3 item2 = valueTuple.Item2;
            this.m_fishCasts = 0;
            return new VikingNpc.WorkTask
            {
                Kind = VikingNpc.TaskKind.Custom,
                NoTarget = true,
                Point = item2,
                Reach = Utils.DistanceXZ(item, item2) + 0.6f,
                Cooldown = CastSeconds,
                Tool = itemData,
                Valid = () => this.FishingRod() != null,
                Act = (VikingNpc.WorkTask task) => this.CastLine(item2)
            };
        }

        private bool CastLine(Vector3 water)
        {
            this.m_fishCasts++;
            Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(water) : Heightmap.Biome.Meadows;
            string bait = VikingNpc.BaitFor(biome);
            Inventory inventory = (this.m_backpack != null) ? this.m_backpack.GetInventory() : default(Inventory);
            ItemDrop.ItemData itemData = inventory?.GetAllItems().Find((ItemDrop.ItemData item) => item.m_dropPrefab != null && item.m_dropPrefab.name == bait);
            float num = CatchChance + ((itemData != null) ? VikingNpc.BaitBonus : 0f);
            if (UnityEngine.Random.value >= num)
            {
                return this.m_fishCasts >= VikingNpc.CastsPerSpot;
            }
            string text = VikingNpc.FishFor(biome);
            if (inventory == null || text == null || ObjectDB.instance?.GetItemPrefab(text) == null)
            {
                return true;
            }
            if (inventory.AddItem(text, 1, 1, 0, 0L, "", false, false) == null)
            {
                return true;
            }
            if (itemData != null)
            {
                inventory.RemoveItem(itemData, 1);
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
            
            var cacheKey = new Vector3Int(Mathf.RoundToInt(center.x / 8f), 0, Mathf.RoundToInt(center.z / 8f));
            if (VikingNpc.s_fishSpots.TryGetValue(cacheKey, out var cache))
            {
                if (Time.time - cache.Item1 < (cache.Item2.Count > 0 ? VikingNpc.FishSpotCacheSeconds : EmptyFishSpotCacheSeconds))
                {
                    return cache.Item2;
                }
            }

            var list = new List<ValueTuple<Vector3, Vector3>>();
            var reach = this.FarRadius;
            if (ZoneSystem.instance != null && reach > 1f)
            {
                VikingNpc.ScanFishSpots(center, reach, 96, center, reach, list);
                VikingNpc.ScanFishSpots(base.transform.position, Mathf.Min(35f, reach), 48, center, reach, list);
                list.Sort((a, b) => Utils.DistanceXZ(a.Item1, base.transform.position).CompareTo(Utils.DistanceXZ(b.Item1, base.transform.position)));
            }

            VikingNpc.s_fishSpots[cacheKey] = ValueTuple.Create<float, List<ValueTuple<Vector3, Vector3>>>(Time.time, list);
            return list;
        }

        private static void ScanFishSpots(Vector3 origin, float reach, int rays, Vector3 workCenter, float workReach, List<ValueTuple<Vector3, Vector3>> spots)
        {
            float waterLevel = ZoneSystem.instance.m_waterLevel;
            bool flag = Heightmap.FindHeightmap(origin) != null;
            float num = flag ? ZoneSystem.instance.GetGroundHeight(origin) : 0f;
            for (int i = 0; i < rays; i++)
            {
                Vector3 vector = Quaternion.Euler(0f, 360f * (float)i / (float)rays, 0f) * Vector3.forward;
                Vector3 vector2 = new Vector3(origin.x, num, origin.z);
                bool onLand = flag && num > waterLevel + 0.15f;
                for (float num2 = 2f; num2 <= reach; num2 += 2f)
                {
                    Vector3 vector3 = origin + vector * num2;
                    if (Heightmap.FindHeightmap(vector3) == null)
                    {
                        break;
                    }
                    float groundHeight = ZoneSystem.instance.GetGroundHeight(vector3);
                    if (groundHeight > waterLevel + 0.15f)
                    {
                        vector2 = new Vector3(vector3.x, groundHeight, vector3.z);
                        onLand = true;
                    }
                    else
                    {
                        if (!onLand || Utils.DistanceXZ(vector3, vector2) > MaxWaterFromBank)
                        {
                            break;
                        }
                        if (groundHeight <= waterLevel - VikingNpc.MinFishingDepth && Utils.DistanceXZ(vector2, workCenter) <= workReach + 1f)
                        {
                            bool taken = false;
                            foreach (ValueTuple<Vector3, Vector3> valueTuple in spots)
                            {
                                if (Utils.DistanceXZ(valueTuple.Item1, vector2) < 3f)
                                {
                                    taken = true;
                                    break;
                                }
                            }
                            if (!taken)
                            {
                                spots.Add(ValueTuple.Create<Vector3, Vector3>(vector2, new Vector3(vector3.x, waterLevel, vector3.z)));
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
            if (!this.m_nview.IsValid() || !this.IsHired() || this.IsOutlaw() || this.MedicalDeathAllowed() || this.IsHostile())
            {
                return false;
            }
            Character attacker = lastHit?.GetAttacker();
            if ((this.IsFreeholderResident() && IsPlayerLedAttack(attacker)) || (attacker is Player && (VikingNpc.AreEnemies(attacker, this.m_character) || VikingNpc.ArePvpOpponents(attacker, this.m_character))) || (IsPlayerLedAttack(attacker) && VikingNpc.AreEnemies(attacker, this.m_character)))
            {
                return false;
            }
            return true;
        }

        internal void Bury()
        {
            if (!this.m_nview.IsOwner())
            {
                return;
            }
            Vector3 vector = base.transform.position;
            Inventory inventory = (this.m_backpack != null) ? this.m_backpack.GetInventory() : default(Inventory);
            GameObject gameObject = (ZNetScene.instance != null) ? ZNetScene.instance.GetPrefab("Player_tombstone") : default(GameObject);
            if (inventory != null && inventory.NrOfItems() > 0 && gameObject != null)
            {
                GameObject gameObject2 = UnityEngine.Object.Instantiate<GameObject>(gameObject, vector + Vector3.up * 0.5f, base.transform.rotation);
                Container component = gameObject2.GetComponent<Container>();
                TombStone component2 = gameObject2.GetComponent<TombStone>();
                if (component != null && component2 != null)
                {
                    component.GetInventory().MoveAll(inventory);
                    component2.Setup(this.GetDisplayName(), 0L);
                }
            }
            this.DropBackpack();
            long ownerId = this.GetOwnerId();
            if (ownerId != 0L && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "VNPC_VikingFell", new object[]
                {
                    ownerId,
                    this.GetDisplayName(),
                    vector
                });
            }
            Plugin.Log.LogInfo(string.Format("{0}: погиб у ({1:0}, {2:0.0}, {3:0}) — могилка с сумкой", new object[]
            {
                this.GetDisplayName(),
                vector.x,
                vector.y,
                vector.z
            }));
        }

        internal static void RegisterGraveRpcs()
        {
            ZRoutedRpc.instance.Register<long, string, Vector3>("VNPC_VikingFell", new Action<long, long, string, Vector3>(VikingNpc.RPC_VikingFell));
        }

        private static void RPC_VikingFell(long sender, long owner, string name, Vector3 position)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.GetPlayerID() != owner || Minimap.instance == null)
            {
                return;
            }
            Minimap.instance.AddPin(position, Minimap.PinType.Death, name, true, false, 0L, default(Splatform.PlatformUserID));
            localPlayer.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$vnpc_msg_viking_fell"), name), 0, null);
        }



        private Dictionary<int, int> Mastery()
        {
            string text = (this.m_nview.IsValid() ? this.Zdo.GetString(VikingNpc.MasteryKey, "") : "");
            if (text != this.m_masteryRaw)
            {
                this.m_masteryRaw = text;
                this.m_mastery.Clear();
                foreach (string text2 in text.Split(new char[]
                {
                    ';'
                }))
                {
                    string[] array2 = text2.Split(new char[]
                    {
                        '='
                    });
                    int num;
                    int value;
                    if (array2.Length == 2 && int.TryParse(array2[0], out num) && int.TryParse(array2[1], out value))
                    {
                        this.m_mastery[num] = value;
                    }
                }
            }
            return this.m_mastery;
        }

        private int MasteryPoints(VikingJob job)
        {
            int result;
            if (!this.Mastery().TryGetValue((int)job, out result))
            {
                return 0;
            }
            return result;
        }

        private static int MasteryRank(int points)
        {
            int num = 0;
            for (int i = VikingNpc.MasteryThresholds.Length - 1; i >= 0; i--)
            {
                if (points >= VikingNpc.MasteryThresholds[i])
                {
                    num = i;
                    break;
                }
            }
            return num;
        }

        internal static string MasteryToken(int rank)
        {
            return string.Format("$vnpc_mastery_{0}", rank);
        }

        private bool IsMasterOf(VikingJob job)
        {
            return VikingNpc.MasteryRank(this.MasteryPoints(job)) >= 3;
        }

        private float MasteryPace()
        {
            if (this.m_activeJob == VikingJob.None)
            {
                return 1f;
            }
            return 1f - 0.05f * (float)VikingNpc.MasteryRank(this.MasteryPoints(this.m_activeJob));
        }

        private void NoteMastery()
        {
            if (!this.m_nview.IsOwner() || this.m_activeJob == VikingJob.None)
            {
                return;
            }
            Dictionary<int, int> dictionary = new Dictionary<int, int>(this.Mastery());
            int num2;
            int num = dictionary.TryGetValue((int)this.m_activeJob, out num2) ? num2 : 0;
            dictionary[(int)this.m_activeJob] = num + 1;
            this.Zdo.Set(VikingNpc.MasteryKey, string.Join(";", dictionary.Select((KeyValuePair<int, int> e) => e.Key.ToString(CultureInfo.InvariantCulture) + "=" + e.Value.ToString(CultureInfo.InvariantCulture))));
            int num3 = VikingNpc.MasteryRank(num);
            int num4 = VikingNpc.MasteryRank(num + 1);
            if (num4 > num3)
            {
                this.MessageOwner(VikingNpc.JobToken(this.m_activeJob) + ": " + VikingNpc.MasteryToken(num4), false, true);
                this.Say(string.Format("$vnpc_say_mastery_{0}", UnityEngine.Random.Range(1, 3)));
            }
            int num5;
            this.m_workXpCounter = (num5 = this.m_workXpCounter + 1);
            if (num5 >= 20)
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
            List<string> list = (from job in this.GetJobs()
                                 select string.Format("{0} — {1} ({2})", VikingNpc.JobToken(job), VikingNpc.MasteryToken(VikingNpc.MasteryRank(this.MasteryPoints(job))), this.MasteryPoints(job))).ToList<string>();
            if (list.Count <= 0)
            {
                return null;
            }
            return "$vnpc_mastery: " + string.Join(", ", list);
        }

        private int Prestige()
        {
            if (!this.m_nview.IsValid())
            {
                return 0;
            }
            return this.Zdo.GetInt(VikingNpc.PrestigeKey, 0);
        }

        internal float PrestigeFactor()
        {
            return 1f + 0.05f * (float)this.Prestige();
        }

        private float PrestigePace()
        {
            return 1f - 0.03f * (float)this.Prestige();
        }

        private VikingDialog.Option PrestigeOption(Player player)
        {
            bool nextUnlocked = this.GetLevel() >= Plugin.MaxLevel.Value;
            bool atCap = this.Prestige() >= 5;
            string reason = atCap ? " ($vnpc_reason_prestige_max)" : (!nextUnlocked ? string.Format(" ($vnpc_reason_prestige_level {0})", Plugin.MaxLevel.Value) : "");
            VikingDialog.Option result;
            result = new VikingDialog.Option(string.Format("$vnpc_opt_prestige ({0}/5){1}", this.Prestige(), reason), nextUnlocked && !atCap, delegate ()
            {
                this.m_nview.InvokeRPC("VNPC_Prestige", new object[]
                {
                    player.GetPlayerID()
                });
            }).WithIcon("Crown|TrophyEikthyr|Thunderstone");
            return result;
        }

        private void RPC_Prestige(long sender, long playerId)
        {
            if (!this.m_nview.IsOwner() || this.GetOwnerId() != playerId || this.GetLevel() < Plugin.MaxLevel.Value || this.Prestige() >= 5)
            {
                return;
            }
            this.Zdo.Set(VikingNpc.PrestigeKey, this.Prestige() + 1, false);
            this.Zdo.Set(VikingNpc.LevelKey, 1, false);
            this.Zdo.Set(VikingNpc.XpKey, 0, false);
            this.UpdateMaxHealth();
            this.m_character.SetHealth(this.m_character.GetMaxHealth());
            this.MessageOwner(string.Format("$vnpc_msg_prestige {0}", this.Prestige()), false, false);
            this.m_zanim.SetTrigger("emote_cheer");
            this.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", new object[]
            {
                string.Format("$vnpc_say_prestige_{0}", UnityEngine.Random.Range(1, 3))
            });
        }

        private bool IsOnGuardDuty()
        {
            return this.HasJob(VikingJob.Guard) && this.HasDestination() && !this.IsSleeping() && !this.IsDowned() && this.IsHired() && !this.OnStrike();
        }

        private List<VikingNpc> SettlementGuards()
        {
            return (from npc in VikingNpc.All
                    where this.IsFellowGuard(npc)
                    orderby npc.Uid
                    select npc).ToList<VikingNpc>();
        }

        private bool GuardsOnDuty()
        {
            if (Time.time >= this.m_guardsOnDutyAt)
            {
                this.m_guardsOnDutyAt = Time.time + 2f;
                this.m_guardsOnDuty = (this.HasDestination() && SettlementGuards().Any((VikingNpc guard) => guard != this && !guard.IsSleeping() && !guard.IsDowned()));
            }
            return this.m_guardsOnDuty;
        }

        private bool SleepThroughDanger()
        {
            return this.IsWorker() && !this.HasJob(VikingJob.Guard) && this.InShelter() && this.GuardsOnDuty();
        }

        private float GuardAlertRange()
        {
            float num = this.m_guardAlert;
            if (Time.time < this.m_alarmUntil)
            {
                num = Mathf.Max(num, this.m_alarmChase);
            }
            return num;
        }

        /// <summary>Общая тревога: страж гонится за угрозой поселения дальше обычного, на время.</summary>
        private void AllowAlarmChase(Character threat)
        {
            if (this.GuardLeashed())
            {
                return;
            }
            Vector3 vec = this.Zdo.GetVec3(ZDOVars.s_patrolPoint, base.transform.position);
            this.m_alarmChase = Utils.DistanceXZ(vec, threat.transform.position) + GuardChaseMargin;
            this.m_alarmUntil = Time.time + AlarmChaseSeconds;
            this.ApplySenseRanges();
        }

        /// <summary>Стража: держать предел чувств — маршрута поста, если есть, иначе тропы и поста.</summary>
        private void UpdateGuardDuty()
        {
            bool flag = this.IsOnGuardDuty() && this.m_modeCache == VikingMode.Home;
            bool leashed = flag && this.AssignedGuardPoints() != null;
            float num = flag ? (leashed ? this.LeashedAlertRange() : (this.PatrolReach() + GuardChaseMargin)) : 0f;
            if (Mathf.Abs(num - this.m_guardAlert) > 1f || (this.m_alarmUntil > 0f && Time.time >= this.m_alarmUntil))
            {
                this.m_guardAlert = num;
                if (Time.time >= this.m_alarmUntil)
                {
                    this.m_alarmUntil = 0f;
                }
                this.ApplySenseRanges();
            }
            if (!flag || Time.time < this.m_guardWatchAt)
            {
                return;
            }
            this.m_guardWatchAt = Time.time + 1;
            Vector3 workCenter = this.WorkCenter;
            float num2 = this.MyRadius + 5f;
            Character creature = this.m_ai.GetTargetCreature();
            if (leashed && !this.m_defending && creature != null && this.DistanceToGuardLine(creature.transform.position) > GuardLeash + 3f)
            {
                this.DropTarget();
                creature = null;
            }
            Character character = null;
            Character character2 = null;
            float num3 = float.MaxValue;
            float num4 = float.MaxValue;
            foreach (Character character3 in global::Character.GetAllCharacters())
            {
                if (!(character3 == null) && !character3.IsDead() && !character3.IsPlayer() && !VikingNpc.IsViking(character3) && BaseAI.IsEnemy(this.m_character, character3) && !VikingNpc.IsDummy(character3))
                {
                    ZNetView component = character3.GetComponent<ZNetView>();
                    if (component != null && component.IsValid() && Utils.DistanceXZ(character3.transform.position, workCenter) <= num2 + 8f)
                    {
                        if (!leashed || this.DistanceToGuardLine(character3.transform.position) <= VikingNpc.GuardLeash)
                        {
                            float num5 = Vector3.Distance(character3.transform.position, base.transform.position);
                            if (UnderRoof(character3.transform.position) && Utils.DistanceXZ(character3.transform.position, workCenter) <= num2)
                            {
                                if (num5 < num3)
                                {
                                    num3 = num5;
                                    character = character3;
                                }
                            }
                            else if (num5 < num4 && num5 < GuardSpotRange && this.IsTerritoryThreat(character3))
                            {
                                num4 = num5;
                                character2 = character3;
                            }
                        }
                    }
                }
            }
            if (character != null)
            {
                if (creature == null || creature == character || !UnderRoof(creature.transform.position))
                {
                    this.AimAiAt(character);
                    return;
                }
            }
            if (character2 != null && (creature == null || creature.IsDead() || creature == character2))
            {
                this.AimAiAt(character2);
            }
        }

        /// <summary>Угрозу поселения можно гнать за деревню, но только не к воде и не через обрыв —
        /// чтобы стража не кидалась по берегу и не сыпалась в море за селедкой.</summary>
        private bool IsTerritoryThreat(Character enemy)
        {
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
