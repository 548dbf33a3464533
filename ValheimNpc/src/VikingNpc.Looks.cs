/*
 * Gives the villagers their looks, body proportions and peaceful outfits, and stores them in the
 * networked ZDO behind a look-version key, so each NPC is rolled or backfilled once and then only
 * read. RollLook rolls a full look with Unity's random source. InitLook fills in age, origin, body
 * and outfit for NPCs whose ZDO lacks the current version, drawing from a generator seeded with
 * the ZDO id. Periodic updates rescale the "Visual" child and rerun equipment setup when
 * look-relevant state changes, and ApplyLookOverrides chooses the chest, legs, helmet, cape and
 * shield variant for each faction and job. Owners edit looks through RequestSetLook, whose RPC
 * clamps and validates every field. The class also moves NPCs out of lava, stops looping attacks
 * that run too long, and exposes navigation data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    // Looks, body scale, lava rescue and looping-attack handling of the villagers.
    public partial class VikingNpc
    {
        /// <summary>
        /// Returns true when lava handling applies this frame, so other movement should be skipped,
        /// and false otherwise. Only the owner acts, and only for a living, non-hostile NPC
        /// standing in lava that LavaDangerAt reports as dangerous.
        /// </summary>
        internal bool TryEscapeLava()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || IsHostile() || m_character.IsDead() || ZoneSystem.instance == null || !m_character.InLava() || !LavaDangerAt(transform.position))
                return false;
            m_ai.StopMoving();
            // A rescue move issued less than a second ago is still running, so the NPC stays
            // stopped and no new point is picked.
            if (Time.time < m_lavaRescueUntil) return true;
            Vector3 safe;
            // With no safe point the NPC stays stopped and the call still reports that lava was
            // handled.
            if (!TryLavaSafePoint(out safe)) return true;
            m_lavaRescueUntil = Time.time + 1f;
            // Stored map, memory and stair routes, the map job and approach state are all dropped,
            // so none of them can steer the NPC back over the lava after the rescue move.
            m_mapPath.Clear();
            m_memoryPath.Clear();
            m_stairRoute.Clear();
            m_mapJob = null;
            m_directUntil = 0f;
            m_lineCheckAt = 0f;
            m_approachKey = null;
            // The target is lifted slightly above the sampled ground height.
            MoveTo(safe + Vector3.up * 0.08f);
            // The point is remembered and reused first on the next rescue, if it is within 25 m.
            m_lastLavaSafe = safe;
            m_haveLavaSafe = true;
            // The info log is written at most once every 30 seconds for each NPC.
            if (Time.time >= m_lavaLogAt)
            {
                m_lavaLogAt = Time.time + 30f;
                Plugin.Log.LogInfo(GetDisplayName() + ": вышел из лавы на безопасную землю");
            }
            return true;
        }

        /// <summary>
        /// Candidates are tried in this order: the last safe point if it is within 25 m
        /// horizontally, then rings around the NPC from LavaEscapeRings, then the position of the
        /// hiring player. The first candidate that passes SafeRescuePoint wins.
        /// </summary>
        private bool TryLavaSafePoint(out Vector3 safe)
        {
            Vector3 from = transform.position;
            if (m_haveLavaSafe && Utils.DistanceXZ(from, m_lastLavaSafe) <= 25f && SafeRescuePoint(m_lastLavaSafe, out safe))
                return true;
            Vector3 back = -transform.forward;
            back.y = 0f;
            // If forward points almost straight up or down, its flattened reverse is near zero, so
            // world forward is used instead.
            if (back.sqrMagnitude < 0.01f) back = Vector3.forward;
            foreach (float ring in LavaEscapeRings)
            {
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen directions, 22.5° apart, starting straight behind the NPC. i = 8 is
                    // straight ahead, and for a 4 m ring i = 4 gives a point 4 m to one side.
                    Vector3 point = from + Quaternion.Euler(0f, i * 22.5f, 0f) * back * ring;
                    if (SafeRescuePoint(point, out safe)) return true;
                }
            }
            Player owner = IsHired() ? Player.GetPlayer(GetOwnerId()) : null;
            if (owner != null && SafeRescuePoint(owner.transform.position, out safe))
                return true;
            // Nothing passed the test, so the output is zeroed and the caller must ignore it.
            safe = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Writes the candidate with its height corrected for standing. Lava points take the height
        /// from TrySafeLavaSupport and other points take the terrain ground height. A point fails
        /// if its area is not loaded, it is within 0.2 m above water level, or a capsule of radius
        /// 0.35 with sphere centres 0.5 m and 1.5 m up touches an obstacle.
        /// </summary>
        private bool SafeRescuePoint(Vector3 point, out Vector3 safe)
        {
            safe = point;
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(point)) return false;
            if (ZoneSystem.instance.IsLava(point, false))
            {
                float support;
                if (!TrySafeLavaSupport(point, out support)) return false;
                safe.y = support;
            }
            else
            {
                safe.y = ZoneSystem.instance.GetGroundHeight(point);
            }
            if (safe.y < ZoneSystem.instance.m_waterLevel + 0.2f) return false;
            return !Physics.CheckCapsule(safe + Vector3.up * 0.5f, safe + Vector3.up * 1.5f, 0.35f, ObstacleMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Picks two palette entries, moves up to 35% from the first toward the second, then scales
        /// brightness by 0.93–1.05. It draws exactly four values from next, so a seeded generator
        /// stays in step. Min keeps a draw of 1.0 in range; with length 4, a draw of 0.6 gives
        /// index 2.
        /// </summary>
        private static Vector3 Blend(Vector3[] palette, Func<float> next)
        {
            Vector3 first = palette[Mathf.Min((int)(next() * palette.Length), palette.Length - 1)];
            Vector3 second = palette[Mathf.Min((int)(next() * palette.Length), palette.Length - 1)];
            return Vector3.Lerp(first, second, next() * 0.35f) * Mathf.Lerp(0.93f, 1.05f, next());
        }

        /// <summary>
        /// Adding two uniform draws gives a triangular spread centred on 1 and bounded by 1 ±
        /// amount. With amount 0.06 and draws 0.2 and 0.3 the result is 1 + (−0.5 × 0.06) = 0.97.
        /// </summary>
        private static float Spread(Func<float> next, float amount)
        {
            return 1f + (next() + next() - 1f) * amount;
        }

        internal static int HairCount => HairNames().Count;

        internal static int BeardCount => BeardNames().Count;

        internal static List<string> HairNames() => StyleNames("Hair", ref s_hairNames);

        internal static List<string> BeardNames() => StyleNames("Beard", ref s_beardNames);

        /// <summary>
        /// Both style lists are cached and tied to the ObjectDB item count, so a change in that
        /// count rebuilds them. Numbered names such as Hair1, Hair2 … come first and stop at the
        /// first gap, so position i − 1 holds prefix + i, which RollLook depends on for beards.
        /// Other Customization items whose name contains the prefix, in any case, are added after
        /// them without duplicates.
        /// </summary>
        private static List<string> StyleNames(string prefix, ref List<string> cache)
        {
            // Before ObjectDB exists, any earlier list is returned, or else a new empty list that
            // is not cached.
            if (ObjectDB.instance == null) return cache ?? new List<string>();
            if (cache != null && s_styleItems == ObjectDB.instance.m_items.Count) return cache;
            // One count change clears both caches, so hair and beard lists always come from the
            // same item set.
            if (s_styleItems != ObjectDB.instance.m_items.Count)
            {
                s_styleItems = ObjectDB.instance.m_items.Count;
                s_hairNames = null;
                s_beardNames = null;
            }
            List<string> names = new List<string>();
            for (int i = 1; ObjectDB.instance.GetItemPrefab(prefix + i.ToString()) != null; i++)
                names.Add(prefix + i.ToString());
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization
                    && prefab.name.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0 && !names.Contains(prefab.name))
                    names.Add(prefab.name);
            }
            cache = names;
            return names;
        }

        /// <summary>
        /// Rolls a complete new look with Unity's random source, so the result cannot be
        /// reproduced. Origin comes from the tier at the NPC's position. Age is Young 25%, Adult
        /// 55% and Elder 20%. Writing LookVersionKey last marks the look as done, so InitLook skips
        /// this NPC afterwards.
        /// </summary>
        private void RollLook(bool female)
        {
            Func<float> next = () => UnityEngine.Random.value;
            int origin = Mathf.Clamp(Tiers.AtPosition(transform.position), 0, HairByOrigin.Length - 1);
            float roll = UnityEngine.Random.value;
            VikingAge age = roll < 0.25f ? VikingAge.Young : roll < 0.8f ? VikingAge.Adult : VikingAge.Elder;
            Vector3 hair = Blend(HairByOrigin[origin], next);
            // Elder hair is pulled 55–100% toward grey or white, chosen with equal odds.
            if (age == VikingAge.Elder)
                hair = Vector3.Lerp(hair, UnityEngine.Random.value < 0.5f ? GreyHair : WhiteHair, UnityEngine.Random.Range(0.55f, 1f));
            m_visEquipment.SetHairColor(hair);
            m_visEquipment.SetSkinColor(Blend(SkinByOrigin[origin], next));
            float beardChance = age == VikingAge.Elder ? 0.95f : age == VikingAge.Young ? 0.3f : 0.85f;
            int beards = BeardCount;
            // Beards apply only to male models; the chance is 95% for elders, 85% for adults and
            // 30% for the young.
            if (!female && beards > 0 && UnityEngine.Random.value < beardChance)
                m_visEquipment.SetBeardItem(("Beard" + UnityEngine.Random.Range(1, beards + 1).ToString()).GetStableHashCode());
            Zdo.Set(AgeKey, (int)age, false);
            // Origin is stored plus one, so 0 can mean "never set" in GetOrigin.
            Zdo.Set(OriginKey, origin + 1, false);
            RollBody(female, age, next);
            RollOutfit(female, next);
            Zdo.Set(LookVersionKey, LookVersion, false);
        }

        /// <summary>
        /// Non-adults are 1.5% shorter, women 3.5% shorter and 5% slimmer, and elders 0.02 broader.
        /// A woman with a spread of 1.0 gets a height of 0.965, or 0.965 × 0.985 ≈ 0.951 if she is
        /// an elder. Both values are clamped to the same ranges RPC_SetLook uses.
        /// </summary>
        private void RollBody(bool female, VikingAge age, Func<float> next)
        {
            float height = Spread(next, 0.06f) * (female ? 0.965f : 1f) * (age == VikingAge.Adult ? 1f : 0.985f);
            float build = Spread(next, 0.08f) * (female ? 0.95f : 1f) + (age == VikingAge.Elder ? 0.02f : 0f);
            Zdo.Set(HeightKey, Mathf.Clamp(height, 0.9f, 1.1f));
            Zdo.Set(BuildKey, Mathf.Clamp(build, 0.88f, 1.12f));
        }

        /// <summary>
        /// Outfits is read as two blocks of ten: 0–9 for tunics and 10–19 for dresses, with women
        /// wearing a dress 65% of the time. In 35% of cases the hat stores the chosen entry of
        /// HeadscarfHats or CapHats plus one, and CivilianHat reads that as a 1-based Hats index.
        /// Otherwise the hat is 0, meaning none.
        /// </summary>
        private void RollOutfit(bool female, Func<float> next)
        {
            bool dress = female && next() < 0.65f;
            Zdo.Set(OutfitKey, Outfits[(dress ? 10 : 0) + Mathf.Min((int)(next() * 10f), 9)]);
            int[] hats = female ? HeadscarfHats : CapHats;
            // When no hat is rolled, next is called once here instead of twice.
            Zdo.Set(HatDefaultKey, next() < 0.35f ? hats[Mathf.Min((int)(next() * hats.Length), hats.Length - 1)] + 1 : 0, false);
        }

        /// <summary>
        /// Backfills NPCs whose ZDO lacks the current look version, keeping their existing hair,
        /// skin and beard. Its generator is seeded with the ZDO id's hash, so the same id draws the
        /// same sequence of numbers. Age is inferred from what is already stored.
        /// </summary>
        private void InitLook()
        {
            if (!m_nview.IsValid() || Zdo.GetInt(LookVersionKey, 0) >= LookVersion) return;
            System.Random rng = new System.Random(Zdo.m_uid.GetHashCode());
            Func<float> next = () => (float)rng.NextDouble();
            bool female = m_visEquipment.GetModelIndex() == 1;
            Vector3 hair = Zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one);
            // Hair that is nearly grey and bright means Elder; for example (0.8, 0.79, 0.81) has
            // channel differences under 0.04 and x above 0.6. A male without a beard means Young,
            // and anything else is Adult.
            VikingAge age = Mathf.Abs(hair.x - hair.y) < 0.04f && Mathf.Abs(hair.y - hair.z) < 0.04f && hair.x > 0.6f
                ? VikingAge.Elder
                : !female && Zdo.GetInt(ZDOVars.s_beardItem, 0) == 0 ? VikingAge.Young : VikingAge.Adult;
            Zdo.Set(AgeKey, (int)age, false);
            // Origin here comes from GetTier instead of the position tier used by RollLook, and is
            // stored plus one as well.
            Zdo.Set(OriginKey, Mathf.Clamp(GetTier(), 0, HairByOrigin.Length - 1) + 1, false);
            RollBody(female, age, next);
            RollOutfit(female, next);
            Zdo.Set(LookVersionKey, LookVersion, false);
            Plugin.Log.LogInfo(string.Format("{0}: внешность — {1}, рост {2:0.00}, сложение {3:0.00}, мирная одежда {4}{5}",
                GetDisplayName(), age, Zdo.GetFloat(HeightKey, 0f), Zdo.GetFloat(BuildKey, 0f), Zdo.GetString(OutfitKey, ""),
                IsCivilianLook() ? " (носит: " + CivilianChest() + ", шапка " + CivilianHat() + ")" : ""));
        }

        /// <summary>
        /// Falls back to Adult when the view is invalid or no age has been stored.
        /// </summary>
        internal VikingAge GetAge()
        {
            if (!m_nview.IsValid()) return VikingAge.Adult;
            return (VikingAge)Zdo.GetInt(AgeKey, (int)VikingAge.Adult);
        }

        internal int GetOrigin()
        {
            // A stored value of 0 means "unset", so the tier stands in; otherwise the plus-one
            // encoding is undone.
            if (!m_nview.IsValid() || Zdo.GetInt(OriginKey, 0) <= 0) return GetTier();
            return Zdo.GetInt(OriginKey, 0) - 1;
        }

        /// <summary>
        /// Runs at most once a second. Unless other mods control size, the root is forced to the
        /// configured uniform scale. Stored proportions of 0.5 or less are treated as missing and
        /// replaced by 1.
        /// </summary>
        private void UpdateBodyScale()
        {
            if (Time.time < m_scaleCheckAt) return;
            m_scaleCheckAt = Time.time + 1f;
            float scale = Plugin.Scale.Value;
            if (!Plugin.SizeFromOtherMods.Value && Mathf.Abs(transform.localScale.x - scale) > 0.01f)
                transform.localScale = Vector3.one * scale;
            float height = Zdo.GetFloat(HeightKey, 1f);
            float build = Zdo.GetFloat(BuildKey, 1f);
            SetBodyScale(height > 0.5f ? height : 1f, build > 0.5f ? build : 1f);
        }

        /// <summary>
        /// Scales the "Visual" child, with build on x and z and height on y, so the root scale
        /// stays free for the plugin setting. m_appliedScale changes only after a successful apply,
        /// so a missing child is looked up again next call.
        /// </summary>
        internal void SetBodyScale(float height, float build)
        {
            Vector2 wanted = new Vector2(height, build);
            if (wanted == m_appliedScale) return;
            if (m_visualRoot == null) m_visualRoot = transform.Find("Visual");
            if (m_visualRoot != null)
            {
                m_visualRoot.localScale = new Vector3(build, height, build);
                m_appliedScale = wanted;
            }
        }

        /// <summary>
        /// Every two seconds, builds a string from all the state that changes which clothes
        /// ApplyLookOverrides picks, and reruns equipment setup only when that string differs from
        /// the last one. RPC_SetLook refreshes directly instead of waiting for this check.
        /// </summary>
        private void UpdateLookOutfit()
        {
            if (Time.time < m_lookCheckAt) return;
            m_lookCheckAt = Time.time + 2f;
            string signature = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}",
                IsCivilianLook(), GetJob(), Faction(), NpcRoleOf(), IsBountyHunter(), GetSettlementId(),
                Zdo.GetInt(OutfitChoiceKey, 0), Zdo.GetInt(HatChoiceKey, 0), Zdo.GetInt(ShieldStyleKey, 0));
            if (signature != m_lookSignature)
            {
                m_lookSignature = signature;
                RefreshVisEquipment();
            }
        }

        private void RefreshVisEquipment()
        {
            // Only the owner calls the s_setupVis delegate, passing the character and its
            // VisEquipment.
            if (m_visEquipment != null && m_nview.IsOwner())
                s_setupVis(m_character, m_visEquipment, false);
        }

        /// <summary>
        /// Traders always look civilian. Freeholders do when they have no role or the Trader role,
        /// and Outlaws never do. Anyone else needs to be a hired worker whose job is not Guard,
        /// Hunter or Trainer.
        /// </summary>
        internal bool IsCivilianLook()
        {
            if (!m_nview.IsValid()) return false;
            if (IsTrader()) return true;
            VikingFaction faction = Faction();
            if (faction == VikingFaction.Freeholders)
            {
                NpcRole role = NpcRoleOf();
                return role == default(NpcRole) || role == NpcRole.Trader;
            }
            if (faction == VikingFaction.Outlaws) return false;
            if (!IsHired() || !IsWorker()) return false;
            VikingJob job = GetJob();
            return job != VikingJob.Guard && job != VikingJob.Hunter && job != VikingJob.Trainer;
        }

        /// <summary>
        /// Returns a "|" separated list of prefab candidates for ResolveItem, or null when the job
        /// has no hat of its own.
        /// </summary>
        private static string JobHat(VikingJob job)
        {
            switch (job)
            {
                case VikingJob.Farmer:
                case VikingJob.Keeper:
                    return "HelmetStrawHat|HelmetStrawhat";
                case VikingJob.Fisher:
                    return "HelmetFishingHat";
                case VikingJob.Gatherer:
                case VikingJob.Stoker:
                    return "HelmetSweatBand";
                case VikingJob.Miner:
                    return "HelmetLeather";
                case VikingJob.Woodcutter:
                    return "HelmetHat8";
                case VikingJob.Repairer:
                    return "HelmetHat3";
                case VikingJob.Medic:
                    return "HelmetPointyHat";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null result lets CivilianChest fall back to the player's choice or the rolled outfit.
        /// </summary>
        private static string JobChest(VikingJob job, bool female)
        {
            switch (job)
            {
                case VikingJob.Woodcutter:
                case VikingJob.Miner:
                    return "ArmorLeatherChest";
                case VikingJob.Cook:
                case VikingJob.Brewer:
                case VikingJob.Miller:
                    return female ? "ArmorDress10" : "ArmorTunic10";
                default:
                    return null;
            }
        }

        // Picks the first existing prefab from a "|"-separated list of candidates.
        internal static string ResolveItem(string spec)
        {
            // Null and empty strings are returned as they are and never cached. An empty string
            // later becomes hash 0, which clears the slot.
            if (spec == null || spec.Length == 0) return spec;
            string cached;
            // Misses are cached as null as well, but only when ObjectDB exists, so lookups made
            // before it loads are retried later.
            if (s_itemNames.TryGetValue(spec, out cached)) return cached;
            string found = null;
            if (ObjectDB.instance != null)
            {
                // For "HelmetStrawHat|HelmetStrawhat" the first name that has a prefab is
                // returned.
                foreach (string name in spec.Split(new[] { '|' }))
                {
                    if (ObjectDB.instance.GetItemPrefab(name) != null)
                    {
                        found = name;
                        break;
                    }
                }
                s_itemNames[spec] = found;
            }
            return found;
        }

        private static int ItemHash(string name)
        {
            // Null or empty gives 0, which the VisEquipment setters receive as an empty slot.
            return !string.IsNullOrEmpty(name) ? name.GetStableHashCode() : 0;
        }

        /// <summary>
        /// The player's outfit choice, 1-based into Outfits, wins first. Next comes the job's
        /// chest, and last the rolled outfit, with Outfits[9] used if none was stored.
        /// </summary>
        internal string CivilianChest()
        {
            int choice = Zdo.GetInt(OutfitChoiceKey, 0);
            if (choice > 0 && choice <= Outfits.Length) return Outfits[choice - 1];
            return JobChest(GetJob(), m_visEquipment.GetModelIndex() == 1) ?? Zdo.GetString(OutfitKey, Outfits[9]);
        }

        /// <summary>
        /// Hat choice encoding: 1 means no hat, and n ≥ 2 means Hats[n − 2], so 3 gives Hats[1].
        /// With 0, the job's hat comes before the rolled default.
        /// </summary>
        internal string CivilianHat()
        {
            int choice = Zdo.GetInt(HatChoiceKey, 0);
            if (choice == 1) return "";
            if (choice >= 2 && choice - 2 < Hats.Length) return Hats[choice - 2];
            int rolled = Zdo.GetInt(HatDefaultKey, 0);
            string hat = JobHat(GetJob());
            if (hat == null)
            {
                if (rolled <= 0 || rolled > Hats.Length) return "";
                hat = Hats[rolled - 1];
            }
            return hat;
        }

        /// <summary>
        /// A null slot is left untouched, while an empty string clears it. Seed starts as the NPC's
        /// own ZDO hash and sets the cape and shield variants. It becomes shared for Freeholder
        /// guards and chiefs through the owner id, and for hired guards through the settlement id,
        /// so such groups match.
        /// </summary>
        internal void ApplyLookOverrides(VisEquipment visEq, bool isRagdoll)
        {
            if (!m_nview.IsValid()) return;
            string chest = null;
            string legs = null;
            string helmet = null;
            string cape = null;
            int seed = Zdo.m_uid.GetHashCode();
            bool sharedSeed = false;
            // The generator is created before seed can change, so outlaw clothing always depends
            // on this NPC's id and comes out the same on every call.
            System.Random rng = new System.Random(seed);
            if (IsCivilianLook())
            {
                chest = CivilianChest();
                // Legs follow the chest: leather with leather, rags with anything else.
                legs = chest == "ArmorLeatherChest" ? "ArmorLeatherLegs" : "ArmorRagsLegs";
                helmet = CivilianHat();
                cape = "";
                // Slots the player has filled with real gear are set to null, so that gear shows
                // instead of the civilian outfit.
                if (Zdo.GetBool(GearGivenKey(ItemDrop.ItemData.ItemType.Chest), false)) chest = null;
                if (Zdo.GetBool(GearGivenKey(ItemDrop.ItemData.ItemType.Legs), false)) legs = null;
                if (Zdo.GetBool(GearGivenKey(ItemDrop.ItemData.ItemType.Helmet), false)) helmet = null;
                if (Zdo.GetBool(GearGivenKey(ItemDrop.ItemData.ItemType.Shoulder), false)) cape = null;
            }
            else if (Faction() == VikingFaction.Outlaws)
            {
                // Troll leather needs tier 2, the wolf cape tier 3 and the lox cape tier 4.
                int tier = GetTier();
                string[] chests = tier >= 2
                    ? new[] { "ArmorRagsChest", "ArmorLeatherChest", "ArmorTrollLeatherChest" }
                    : new[] { "ArmorRagsChest", "ArmorLeatherChest" };
                string[] legsList = tier >= 2
                    ? new[] { "ArmorRagsLegs", "ArmorLeatherLegs", "ArmorTrollLeatherLegs" }
                    : new[] { "ArmorRagsLegs", "ArmorLeatherLegs" };
                List<string> capes = new List<string> { "CapeDeerHide", "CapeTrollHide" };
                if (tier >= 3) capes.Add("CapeWolf");
                if (tier >= 4) capes.Add("CapeLox");
                chest = chests[rng.Next(chests.Length)];
                legs = legsList[rng.Next(legsList.Length)];
                // These draws come in a fixed order, so changing the order changes every outlaw's
                // clothing. Helmets are left off 70% of the time, and capes worn 70% of the time.
                helmet = rng.NextDouble() < 0.7 ? "" : "HelmetTrollLeather|HelmetLeather";
                cape = rng.NextDouble() < 0.7 ? capes[rng.Next(capes.Count)] : "";
            }
            else if (IsBountyHunter())
            {
                helmet = "HelmetOdin";
                cape = "CapeOdin";
            }
            // The chief's cape replaces whatever the role branch chose.
            if (Faction() == VikingFaction.Freeholders && NpcRoleOf() == NpcRole.Chief)
                cape = "CapeLinen";
            // Guards of one settlement share a cape and shield pattern.
            if (Faction() == VikingFaction.Freeholders && (NpcRoleOf() == NpcRole.Guard || NpcRoleOf() == NpcRole.Chief))
            {
                seed = GetOwnerId().GetHashCode();
                sharedSeed = true;
            }
            else if (IsHired() && GetJob() == VikingJob.Guard && !GetSettlementId().IsNone())
            {
                seed = GetSettlementId().GetHashCode();
                sharedSeed = true;
            }
            if (IsHired())
            {
                // Per-slot overrides for hired NPCs, in the slot order 0 helmet, 1 chest, 2 legs,
                // 3 cape; a null keeps the earlier choice.
                helmet = LookAsOverride(0) ?? helmet;
                chest = LookAsOverride(1) ?? chest;
                legs = LookAsOverride(2) ?? legs;
                cape = LookAsOverride(3) ?? cape;
            }
            // Names with no existing prefab become null, so their slots are left as they are.
            chest = ResolveItem(chest);
            legs = ResolveItem(legs);
            helmet = ResolveItem(helmet);
            cape = ResolveItem(cape);
            if (chest != null) visEq.SetChestItem(ItemHash(chest));
            if (legs != null) visEq.SetLegItem(ItemHash(legs));
            if (helmet != null) visEq.SetHelmetItem(ItemHash(helmet));
            if (cape != null)
            {
                // An empty cape has no prefab, so it gets 0 variants and variant 0. For seed −17
                // and 4 variants the variant is 17 % 4 = 1.
                int variants = cape.Length > 0 ? ObjectDB.instance.GetItemPrefab(cape).GetComponent<ItemDrop>().m_itemData.m_shared.m_variants : 0;
                visEq.SetShoulderItem(ItemHash(cape), variants > 1 ? Mathf.Abs(seed) % variants : 0, 0);
            }
            ItemDrop.ItemData shield = m_character.LeftItem;
            // Ragdolls skip the shield. An explicit style wraps around, so style 6 on 4 variants
            // gives variant 1. Without a style, a personal seed is mixed as seed × 31 + 7, so cape
            // and shield do not simply share an index: seed 5 gives cape 1 and shield 162 % 4 = 2.
            // A shared seed is used directly, so a whole group matches.
            if (!isRagdoll && shield != null && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && shield.m_shared.m_variants > 1)
            {
                int style = Zdo.GetInt(ShieldStyleKey, 0);
                int variant = style > 0
                    ? (style - 1) % shield.m_shared.m_variants
                    : Mathf.Abs(sharedSeed ? seed : seed * 31 + 7) % shield.m_shared.m_variants;
                visEq.SetLeftItem(shield.m_dropPrefab.name.GetStableHashCode(), variant, shield.m_quality);
            }
        }

        /// <summary>
        /// Returns 0 when there is no shield in the left hand or it has fewer than two variants.
        /// </summary>
        internal int ShieldVariants()
        {
            ItemDrop.ItemData shield = m_character.LeftItem;
            if (shield == null || shield.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield || shield.m_shared.m_variants <= 1)
                return 0;
            return shield.m_shared.m_variants;
        }

        /// <summary>
        /// A hash counts as cosmetic when it matches a resolved Hats entry whose name does not
        /// start with "HelmetLeather" or "HelmetTroll".
        /// </summary>
        internal static bool IsCosmeticHat(int hash)
        {
            foreach (string spec in Hats)
            {
                string name = ResolveItem(spec);
                if (!string.IsNullOrEmpty(name) && name.GetStableHashCode() == hash && !name.StartsWith("HelmetLeather") && !name.StartsWith("HelmetTroll"))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshots the look for editing, turning the stored hair and beard hashes into 1-based
        /// positions in HairNames and BeardNames. A hash that is not in either list keeps
        /// LookState's initial value.
        /// </summary>
        internal LookState ReadLook()
        {
            LookState look = new LookState
            {
                Female = Zdo.GetInt(ZDOVars.s_modelIndex, 0) == 1,
                HairColor = Zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one),
                SkinColor = Zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one),
                Height = Zdo.GetFloat(HeightKey, 1f),
                Build = Zdo.GetFloat(BuildKey, 1f),
                Outfit = Zdo.GetInt(OutfitChoiceKey, 0),
                Hat = Zdo.GetInt(HatChoiceKey, 0),
                ShieldStyle = Zdo.GetInt(ShieldStyleKey, 0),
                HasTints = true
            };
            // The four tint and look-as slots use the same slot order as TintKeys and LookAsKeys.
            for (int i = 0; i < 4; i++)
            {
                look.Tints[i] = GetTint(i);
                look.LookAs[i] = GetLookAs(i);
            }
            look.HasLookAs = true;
            int hairItem = Zdo.GetInt(ZDOVars.s_hairItem, 0);
            int beardItem = Zdo.GetInt(ZDOVars.s_beardItem, 0);
            List<string> hairs = HairNames();
            for (int i = 1; i <= hairs.Count; i++)
                if (hairs[i - 1].GetStableHashCode() == hairItem) look.Hair = i;
            List<string> beards = BeardNames();
            for (int i = 1; i <= beards.Count; i++)
                if (beards[i - 1].GetStableHashCode() == beardItem) look.Beard = i;
            return look;
        }

        /// <summary>
        /// Sends the local player's id along, and the owner's RPC_SetLook checks it against the
        /// hiring player.
        /// </summary>
        internal void RequestSetLook(LookState look)
        {
            if (Player.m_localPlayer == null || !m_nview.IsValid()) return;
            ZPackage package = new ZPackage();
            look.Write(package);
            m_nview.InvokeRPC("VNPC_SetLook", Player.m_localPlayer.GetPlayerID(), package);
        }

        /// <summary>
        /// Only the owning instance acts, and only for the player who hired this NPC. Each field is
        /// clamped to the range the rest of the class reads, and scale and equipment are applied at
        /// once.
        /// </summary>
        private void RPC_SetLook(long sender, long playerId, ZPackage package)
        {
            if (!m_nview.IsOwner() || GetOwnerId() != playerId) return;
            LookState look = LookState.Read(package);
            if (look.HasGender && look.Female != (m_visEquipment.GetModelIndex() == 1))
            {
                m_visEquipment.SetModel(look.Female ? 1 : 0);
                string outfit = Zdo.GetString(OutfitKey, "");
                // Dress outfits are mapped to the tunic of the same number when switching to male,
                // so ArmorDress3 becomes ArmorTunic3.
                if (!look.Female && outfit.StartsWith("ArmorDress"))
                    Zdo.Set(OutfitKey, outfit.Replace("ArmorDress", "ArmorTunic"));
                Plugin.Log.LogInfo(GetDisplayName() + ": пол сменён (" + (look.Female ? "женщина" : "мужчина") + ")");
            }
            List<string> hairs = HairNames();
            List<string> beards = BeardNames();
            m_visEquipment.SetHairItem(look.Hair > 0 && look.Hair <= hairs.Count ? hairs[look.Hair - 1].GetStableHashCode() : 0);
            // The model index is read after any gender change, so a model switched to female has
            // its beard cleared.
            m_visEquipment.SetBeardItem(look.Beard > 0 && look.Beard <= beards.Count && m_visEquipment.GetModelIndex() == 0 ? beards[look.Beard - 1].GetStableHashCode() : 0);
            m_visEquipment.SetHairColor(look.HairColor);
            m_visEquipment.SetSkinColor(look.SkinColor);
            Zdo.Set(HeightKey, Mathf.Clamp(look.Height, 0.9f, 1.1f));
            Zdo.Set(BuildKey, Mathf.Clamp(look.Build, 0.88f, 1.12f));
            // 0 restores automatic outfit choice. Hats may go up to Hats.Length + 1 because of the
            // two-value offset read by CivilianHat.
            Zdo.Set(OutfitChoiceKey, Mathf.Clamp(look.Outfit, 0, Outfits.Length), false);
            Zdo.Set(HatChoiceKey, Mathf.Clamp(look.Hat, 0, Hats.Length + 1), false);
            Zdo.Set(ShieldStyleKey, Mathf.Max(0, look.ShieldStyle), false);
            if (look.HasTints)
            {
                for (int i = 0; i < 4; i++)
                {
                    Vector3 tint = look.Tints[i];
                    Zdo.Set(TintKeys[i], new Vector3(Mathf.Clamp01(tint.x), Mathf.Clamp01(tint.y), Mathf.Clamp01(tint.z)));
                }
            }
            if (look.HasLookAs)
            {
                for (int i = 0; i < 4; i++)
                {
                    string name = look.LookAs[i] ?? "";
                    GameObject prefab = name.Length > 1 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                    // An empty string or "-" is stored as it is. Any other name must be an item
                    // prefab whose type matches the slot's entry in LookAsTypes, or it is stored
                    // as empty.
                    bool valid = name.Length == 0 || name == "-"
                        || (prefab != null && prefab.GetComponent<ItemDrop>() != null && prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType == LookAsTypes[i]);
                    Zdo.Set(LookAsKeys[i], valid ? name : "");
                }
            }
            // Applied immediately instead of waiting for the one-second UpdateBodyScale cycle.
            SetBodyScale(Zdo.GetFloat(HeightKey, 1f), Zdo.GetFloat(BuildKey, 1f));
            RefreshVisEquipment();
        }

        // Stops looping attacks that outlive their target or run for too long.
        private void UpdateLoopingAttack()
        {
            Humanoid humanoid = m_character;
            if (humanoid == null) return;
            Attack attack = s_currentAttack(humanoid);
            // Attacks that are not looping, or are already done, clear the tracking, so the next
            // looping attack starts its own timer.
            if (attack == null || !attack.m_loopingAttack || attack.IsDone())
            {
                m_loopAttack = null;
                return;
            }
            // A new attack instance restarts the three-second limit, measured from when it is
            // first seen here.
            if (attack != m_loopAttack)
            {
                m_loopAttack = attack;
                m_loopSince = Time.time;
            }
            Character target = m_ai.GetTargetCreature();
            if (IsDowned() || m_character.IsDead() || target == null || target.IsDead() || Time.time - m_loopSince > 3f)
            {
                attack.Stop();
                m_loopAttack = null;
            }
        }

        /// <summary>
        /// These expose private masks and path state to other navigation code; MapPath returns the
        /// live list rather than a copy.
        /// </summary>
        internal static int NavGroundMask => GroundMask;

        internal static int NavObstacleMask => ObstacleMask;

        internal List<Vector3> MapPath => m_mapPath;

        internal int MapIndex => m_mapIndex;

        /// <summary>
        /// Home is written out even when the result is false, so callers must check the return
        /// value.
        /// </summary>
        internal bool TryGetHome(out Vector3 home)
        {
            home = HomePosition;
            return m_nview.IsValid() && HasHome();
        }

        /// <summary>
        /// A nav centre exists only on the owner, for hired or resident NPCs that have a base and
        /// are in Home mode.
        /// </summary>
        internal bool TryGetNavCenter(out Vector3 center)
        {
            center = Vector3.zero;
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !HasBase() || (!IsHired() && !IsNpcResident()) || m_modeCache != VikingMode.Home)
                return false;
            center = BasePosition;
            return true;
        }
    }
}
