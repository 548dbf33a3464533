/*
 * Finds and carries out cooking work for a settlement NPC, along with a few owner-facing alerts.
 * FindCookTask scans cooking stations in the work zone and prefers, in order: collecting finished
 * food, feeding fuel or raw items already in the backpack, withdrawing supplies, and finally
 * cauldron recipes the settlement has chosen. AddToStation and TakeCooked carry out those tasks
 * through station RPCs after claiming ownership. AddToStation also records m_watchStation, which
 * lets later searches stay on that station through WatchCookTask. Static fields hold the
 * owner-swim throttle, the wound sound clip and the cauldron recipe cache, so they are shared by
 * every NPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;
using UnityEngine.AI;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Static and throttled to one real check per second through s_swimCheckAt. It reacts only
        /// on the step from not swimming to swimming, with a 50% chance, and then waits at least
        /// 180 seconds before the next remark.
        /// </summary>
        private static void CheckOwnerSwimming()
        {
            if (Time.time < s_swimCheckAt) return;
            s_swimCheckAt = Time.time + 1f;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            bool swimming = player.IsSwimming();
            // Both the transition test and the cooldown must pass before a speaker is looked for
            // among NPCs within 25 units of the player.
            if (swimming && !s_ownerWasSwimming && Time.time >= s_swimSayAt && UnityEngine.Random.value < 0.5f)
            {
                VikingNpc talker = NearbyTalker(player, 25f);
                if (talker != null)
                {
                    // The cooldown is set only when a speaker was found, so a failed search leaves
                    // the next transition free to try again.
                    s_swimSayAt = Time.time + 180f;
                    // With int arguments Random.Range excludes the upper bound, so the key suffix
                    // is 1 to 5.
                    talker.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_swim_{UnityEngine.Random.Range(1, 6)}");
                }
            }
            // This is updated on every throttled check, whether or not anything was said, so the
            // next call can detect the next entry into water.
            s_ownerWasSwimming = swimming;
        }

        /// <summary>
        /// Runs only for the local player's own NPC and only when the WoundSound setting is on.
        /// Being downed beeps once per fall, tracked by m_wasDownedLocal. Being below a quarter of
        /// health while still alive beeps repeatedly. Both are limited to once per 20 seconds and
        /// to a player within 60 units.
        /// </summary>
        private void UpdateWoundAlert()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !IsOwnedBy(player) || !Plugin.WoundSound.Value) return;
            bool downed = IsDowned();
            bool nearDeath = !downed && m_character.GetHealthPercentage() < 0.25f && m_character.GetHealth() > 0f;
            // && binds tighter than ||, so this reads (newly downed || near death) and then the
            // cooldown and distance checks.
            if ((downed && !m_wasDownedLocal || nearDeath) && Time.time >= m_woundSoundAt && Vector3.Distance(player.transform.position, transform.position) < 60f)
            {
                m_woundSoundAt = Time.time + 20f;
                // A downed NPC plays at full volume and a near-death one at 0.6.
                PlayWoundSound(downed ? 1f : 0.6f);
            }
            m_wasDownedLocal = downed;
        }

        /// <summary>
        /// Builds the beep once and keeps it in s_woundClip. 13230 samples at 22050 Hz make 0.6
        /// seconds: 660 Hz for the first 0.3 s, then 440 Hz. Each half has its own envelope, timed
        /// from its own start. The clip is created and played through reflection on the audio types
        /// found by name. If any lookup fails, s_woundClip stays null, nothing plays, and creation
        /// is tried again on the next call.
        /// </summary>
        private static void PlayWoundSound(float volume)
        {
            if (s_woundClip == null)
            {
                float[] tones = new float[13230];
                for (int i = 0; i < tones.Length; i++)
                {
                    float time = i / 22050f;
                    bool lower = time >= 0.3f;
                    float local = lower ? time - 0.3f : time;
                    float frequency = lower ? 440f : 660f;
                    // The envelope fades in over 0.02 s and out over the last 0.08 s of a 0.25 s
                    // tone. For example, local 0.01 gives 0.5, local 0.2 gives 0.625, and local
                    // 0.25 to 0.3 gives 0, which leaves a short silent gap between the two tones.
                    float envelope = Mathf.Clamp01(local / 0.02f) * Mathf.Clamp01((0.25f - local) / 0.08f);
                    tones[i] = Mathf.Sin(2f * Mathf.PI * frequency * time) * envelope * 0.35f;
                }
                s_clipType = AccessTools.TypeByName("UnityEngine.AudioClip");
                // The arguments are name, sample count, one channel, 22050 Hz and no streaming.
                // SetData then writes the samples from offset 0.
                s_woundClip = s_clipType?.GetMethod("Create", new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(bool) })?.Invoke(null, new object[] { "vnpc_wound", tones.Length, 1, 22050, false });
                s_clipType?.GetMethod("SetData", new[] { typeof(float[]), typeof(int) })?.Invoke(s_woundClip, new object[] { tones, 0 });
            }
            Camera camera = Utils.GetMainCamera();
            Type source = AccessTools.TypeByName("UnityEngine.AudioSource");
            if (camera != null && s_woundClip != null && source != null)
                source.GetMethod("PlayClipAtPoint", new[] { s_clipType, typeof(Vector3), typeof(float) })?.Invoke(null, new[] { s_woundClip, camera.transform.position, volume });
        }

        /// <summary>
        /// Returns the AI's target only on the owning client of a valid view, for a companion that
        /// is not downed; every other case gives null.
        /// </summary>
        internal Character CurrentTargetForMarker()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || !IsCompanion() || IsDowned()) return null;
            return m_ai.GetTargetCreature();
        }

        /// <summary>
        /// The filtered list is cached and reused while ObjectDB's recipe count is unchanged, and
        /// rebuilt when the count differs. Callers receive the cached list itself. Only enabled
        /// recipes whose station name contains "cauldron" and whose item gives food or stamina are
        /// kept. One recipe is kept per output prefab, the first one met, and the result is ordered
        /// by minimum station level and then by localized name. Without an ObjectDB it returns a
        /// fresh empty list and caches nothing.
        /// </summary>
        internal static List<Recipe> CauldronRecipes()
        {
            if (ObjectDB.instance == null) return new List<Recipe>();
            if (s_cookRecipes != null && s_cookRecipesCount == ObjectDB.instance.m_recipes.Count) return s_cookRecipes;
            s_cookRecipesCount = ObjectDB.instance.m_recipes.Count;
            s_cookRecipes = ObjectDB.instance.m_recipes
                .Where(r => r != null && r.m_enabled && r.m_item != null && r.m_craftingStation != null && r.m_resources != null && r.m_resources.Length != 0
                    && r.m_craftingStation.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0
                    && (r.m_item.m_itemData.m_shared.m_food > 0f || r.m_item.m_itemData.m_shared.m_foodStamina > 0f))
                .GroupBy(r => r.m_item.gameObject.name)
                .Select(g => g.First())
                .OrderBy(r => r.m_minStationLevel)
                .ThenBy(r => Localization.instance.Localize(r.m_item.m_itemData.m_shared.m_name))
                .ToList();
            return s_cookRecipes;
        }

        /// <summary>
        /// Reads the settlement's chosen cauldron dishes from its ZDO string under CookRecipesKey
        /// and parses them into a set of prefab names. Without a settlement, null is passed to
        /// ParseFarmSkip.
        /// </summary>
        private HashSet<string> CookChosen()
        {
            ZDOID settlementId = GetSettlementId();
            ZDO settlement = settlementId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(settlementId);
            return ParseFarmSkip(settlement?.GetString(CookRecipesKey, ""));
        }

        /// <summary>
        /// Walks the cached recipes in their sorted order, keeping only chosen dishes. A dish is
        /// skipped when it is at its settlement limit, when settlement stock has reached CookKeep,
        /// or when no zone cauldron meets its station level. For the first ingredient the backpack
        /// lacks, a withdraw task for the shortfall ends the search at once. If no withdraw task
        /// exists, the recipe is skipped. Every ingredient checked is added to m_supplies.
        /// </summary>
        private WorkTask FindRecipeTask()
        {
            HashSet<string> chosen = CookChosen();
            if (chosen.Count == 0) return null;
            List<CraftingStation> cauldrons = this.FindInZone<CraftingStation>()
                .Where(s => s != null && s.name.IndexOf("cauldron", StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (cauldrons.Count == 0) return null;
            ZDOID settlementId = GetSettlementId();
            ZDO settlement = settlementId.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(settlementId);
            foreach (Recipe recipe in CauldronRecipes().Where(r => chosen.Contains(r.m_item.gameObject.name)))
            {
                string prefab = recipe.m_item.gameObject.name;
                if (SettlementResourceLimits.IsAtLimit(this, recipe.m_item, null)) continue;
                if (settlement != null && SettlementResourceLimits.Stock(settlement, prefab) >= Plugin.CookKeep.Value) continue;
                CraftingStation station = this.Nearest<CraftingStation>(cauldrons.Where(s => s.GetLevel() >= recipe.m_minStationLevel));
                if (station == null) continue;
                bool missing = false;
                foreach (Piece.Requirement requirement in recipe.m_resources.Where(r => r.m_resItem != null))
                {
                    string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    // GetAmount(1) is the requirement for quality level 1, matching the single
                    // item that CookRecipe produces.
                    int amount = requirement.GetAmount(1);
                    m_supplies.Add(name);
                    int have = BackpackCount(name);
                    if (have < amount)
                    {
                        // Asks only for the shortfall. For example, needing 3 while holding 1
                        // requests 2.
                        WorkTask withdraw = FindWithdrawTask(name, amount - have);
                        if (withdraw != null) return withdraw;
                        missing = true;
                        break;
                    }
                }
                if (missing) continue;
                // The foreach variable is scoped per iteration, so the lambda captures this
                // recipe. Valid only checks that the station still exists.
                return new WorkTask
                {
                    Kind = TaskKind.Custom,
                    Target = station,
                    Point = station.transform.position,
                    Reach = 2.2f,
                    Cooldown = 2f,
                    Valid = () => station != null,
                    Act = task => { CookRecipe(recipe); return true; }
                };
            }
            return null;
        }

        /// <summary>
        /// Cooks straight in the backpack: each ingredient is removed at its level-1 amount and the
        /// dish is added, with at least one produced even if the recipe amount is 0. The station is
        /// only where the NPC stands while doing this. There is a 30% chance the NPC names the
        /// dish.
        /// </summary>
        private void CookRecipe(Recipe recipe)
        {
            Inventory inventory = BackpackInventory;
            if (inventory == null) return;
            foreach (Piece.Requirement requirement in recipe.m_resources.Where(r => r.m_resItem != null))
                inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(1), -1, true);
            inventory.AddItem(recipe.m_item.gameObject.name, Mathf.Max(1, recipe.m_amount), 1, 0, 0L, "", false, false);
            m_zanim.SetTrigger("interact");
            if (UnityEngine.Random.value < 0.3f)
                Say("$vnpc_say_cook_dish " + recipe.m_item.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// True only when the target is a boss and the attacker is a VikingNpc with the Coward
        /// trait.
        /// </summary>
        internal static bool AvoidsBoss(Character attacker, Character target)
        {
            return target != null && target.IsBoss() && TryGet(attacker, out VikingNpc npc) && npc.HasTrait(VikingTrait.Coward);
        }

        /// <summary>
        /// Once per second, for a Coward NPC that is neither downed nor waiting on a portal. It
        /// always drops a boss target. It also abandons its trip and teleports home when it is
        /// heading somewhere at least 40 units away while a live, untamed boss is within
        /// BossPanicRange.
        /// </summary>
        private void UpdateCowardice()
        {
            if (!HasTrait(VikingTrait.Coward) || Time.time < m_nextBossCheck || IsDowned() || IsPortalPending()) return;
            m_nextBossCheck = Time.time + 1f;
            Character target = m_ai.GetTargetCreature();
            if (target != null && target.IsBoss())
                s_targetCreature(m_ai) = null;
            // A missing destination or one closer than 40 units ends the check before BossNearby
            // scans every character.
            if (!HasDestination() || Vector3.Distance(DestinationPosition, transform.position) < 40f || !BossNearby()) return;
            EndAssault();
            WakeUp();
            Zdo.Set(ModeKey, 3, false);
            Zdo.Set(FollowKey, "");
            m_ai.SetFollowTarget(null);
            s_targetCreature(m_ai) = null;
            RefreshCache();
            MessageOwner("$vnpc_msg_coward_boss", false, false);
            TeleportHome();
        }

        /// <summary>
        /// Linear scan over all characters; dead and tamed bosses do not count.
        /// </summary>
        private bool BossNearby()
        {
            foreach (Character character in global::Character.GetAllCharacters())
            {
                if (character != null && character.IsBoss() && !character.IsDead() && !character.IsTamed() && Vector3.Distance(character.transform.position, transform.position) < BossPanicRange)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps m_watchStation only while its view is valid, the NPC still has the Cook job and
        /// the station holds uncooked or finished items. Otherwise it clears the field so
        /// FindCookTask scans again. The final pair is (!uncooked &amp;&amp; !done) because
        /// &amp;&amp; binds tighter than ||.
        /// </summary>
        private bool IsWatchingCook()
        {
            if (m_watchStation == null) return false;
            ZNetView view = m_watchStation.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !HasJob(VikingJob.Cook) || !s_stationHasUncooked(m_watchStation) && !s_stationHasDone(m_watchStation))
            {
                m_watchStation = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always outputs the last kill position. It returns true only for a hunter whose kill was
        /// under 90 seconds ago.
        /// </summary>
        internal bool RecentKillSite(out Vector3 position)
        {
            position = m_huntedPos;
            return HasJob(VikingJob.Hunter) && Time.time - m_huntedAt < 90f;
        }

        /// <summary>
        /// Only bow and crossbow weapons in the NPC's own inventory count.
        /// </summary>
        private bool HasRangedWeapon()
        {
            return m_character.GetInventory().GetAllItems().Any(item => item.IsWeapon()
                && (item.m_shared.m_skillType == Skills.SkillType.Bows || item.m_shared.m_skillType == Skills.SkillType.Crossbows));
        }

        /// <summary>
        /// The base radius depends on whether the NPC is a resident, has a base, or neither. A
        /// hunter with a hunt zone or current prey gets 1.5 times that, for example 30 becomes 45.
        /// </summary>
        private float ZoneRadius
        {
            get
            {
                float radius = IsNpcResident() ? NpcWorkRadius : HasBase() ? MyRadius : WorkRadius;
                if (!m_huntZone && m_prey == null || !HasJob(VikingJob.Hunter)) return radius;
                return radius * 1.5f;
            }
        }

        private bool IsHunting()
        {
            return m_prey != null && HasJob(VikingJob.Hunter);
        }

        /// <summary>
        /// Picks the nearest valid prey within hunt range and sight. m_preySince is reset even when
        /// nothing is found.
        /// </summary>
        private bool FindPrey()
        {
            Vector3 position = transform.position;
            m_prey = global::Character.GetAllCharacters()
                .Where(c => IsMyPrey(c) && !IsBlacklisted(c) && InHuntRange(c.transform.position) && Vector3.Distance(c.transform.position, position) <= HunterSightRange)
                .OrderBy(c => Vector3.Distance(c.transform.position, position))
                .FirstOrDefault();
            m_preySince = Time.time;
            return m_prey != null;
        }

        private WorkTask FindCookTask()
        {
            if (IsWatchingCook()) return WatchCookTask(m_watchStation);
            // Stations without a valid ZNetView are dropped; a missing component counts as
            // invalid.
            List<CookingStation> stations = this.FindInZone<CookingStation>()
                .Where(station => station.GetComponent<ZNetView>()?.IsValid() ?? false)
                .ToList();
            // With no cooking stations, the only possible work is a cauldron recipe.
            if (stations.Count == 0)
            {
                WorkTask recipeTask = FindRecipeTask();
                if (recipeTask != null) return recipeTask;
                m_workProblem = "$vnpc_problem_no_station";
                return null;
            }
            // m_supplies is rebuilt from each station's fuel and raw inputs; FindRecipeTask may
            // add more to it later.
            m_supplies.Clear();
            foreach (CookingStation station in stations)
            {
                if (station.m_useFuel && station.m_fuelItem != null)
                    m_supplies.Add(station.m_fuelItem.m_itemData.m_shared.m_name);
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    if (conversion.m_from != null)
                        m_supplies.Add(conversion.m_from.m_itemData.m_shared.m_name);
                }
            }
            // Collecting finished food comes before any other station work.
            CookingStation ready = this.Nearest<CookingStation>(stations.Where(ReadyToTake));
            if (ready != null)
                return new WorkTask { Kind = TaskKind.CookTake, Target = ready, Point = ready.transform.position, Reach = 2.2f };

            // Needs are gathered nearest station first, fuel before raw items, so both passes
            // below favour the closest station.
            List<(CookingStation Station, string Item, string Prefab, bool IsFuel, int Count)> needs = new List<(CookingStation Station, string Item, string Prefab, bool IsFuel, int Count)>();
            foreach (CookingStation station in stations.OrderBy(s => Vector3.Distance(s.transform.position, transform.position)))
            {
                float fuel = station.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                // Conversions whose output is at its limit are removed. A station left with none
                // is skipped and flags the limit problem.
                List<CookingStation.ItemConversion> conversions = station.m_conversion
                    .Where(c => c.m_from != null && (c.m_to == null || !SettlementResourceLimits.IsAtLimit(this, c.m_to, null)))
                    .ToList();
                if (conversions.Count == 0)
                {
                    m_workProblem = "$vnpc_problem_limit";
                    continue;
                }
                // Fuel is asked for once the station is more than one unit below full. For
                // example, max 10 and fuel 3.5 gives a count of 6.
                if (station.m_useFuel && station.m_fuelItem != null && fuel < station.m_maxFuel - 1)
                    needs.Add((station, station.m_fuelItem.m_itemData.m_shared.m_name, null, true, Mathf.FloorToInt(station.m_maxFuel - fuel)));
                int freeSlot = s_stationFreeSlot(station);
                // The fuel need is added before this check, so an unfuelled station can still be
                // fed even though nothing can be cooked on it yet.
                bool canCook = (!station.m_requireFire || s_stationFireLit(station)) && (!station.m_useFuel || fuel > 0f);
                if (freeSlot >= 0 && canCook)
                {
                    // Raw items are sized to the slot count, or 1 when the station has no slot
                    // array.
                    int slots = station.m_slots != null ? station.m_slots.Length : 1;
                    foreach (CookingStation.ItemConversion conversion in conversions)
                        needs.Add((station, conversion.m_from.m_itemData.m_shared.m_name, conversion.m_from.gameObject.name, false, slots));
                }
            }
            // First pass: the nearest need already covered by the backpack becomes the task.
            foreach (var need in needs)
            {
                if (BackpackCount(need.Item) > 0)
                    return new WorkTask
                    {
                        Kind = need.IsFuel ? TaskKind.Feed : TaskKind.CookAdd,
                        Target = need.Station,
                        Point = need.Station.transform.position,
                        Reach = 2.2f,
                        Item = need.Item,
                        PrefabName = need.Prefab,
                        IsFuel = need.IsFuel,
                        Count = need.Count
                    };
            }
            foreach (var need in needs)
            {
                // Second pass: withdraw twice the need, capped at 20. A count of 6 asks for 12,
                // and 15 asks for 20.
                WorkTask withdraw = FindWithdrawTask(need.Item, Mathf.Min(need.Count * 2, 20));
                if (withdraw != null) return withdraw;
            }
            WorkTask cauldronTask = FindRecipeTask();
            if (cauldronTask != null) return cauldronTask;
            // With needs, the problem is missing raw items. With no needs, the limit problem is
            // kept if it was set; otherwise the problem is no fire.
            if (needs.Count > 0 || m_workProblem != "$vnpc_problem_limit")
                m_workProblem = needs.Count > 0 ? "$vnpc_problem_no_raw" : "$vnpc_problem_no_fire";
            return null;
        }

        /// <summary>
        /// False when nothing is done, and true when items are done and nothing is uncooked. In the
        /// mixed case, a done slot is worth collecting if its output is unknown or the station
        /// cannot overcook. Otherwise it must have cooked past 1.6 times its cook time, for example
        /// more than 40 for a cook time of 25.
        /// </summary>
        private static bool ReadyToTake(CookingStation station)
        {
            if (!s_stationHasDone(station)) return false;
            if (!s_stationHasUncooked(station)) return true;
            ZNetView view = station.GetComponent<ZNetView>();
            // Done items exist but the slots cannot be inspected, so collecting is allowed.
            if (view == null || !view.IsValid() || station.m_slots == null) return true;
            ZDO zdo = view.GetZDO();
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                string item = zdo.GetString("slot" + i, "");
                if (item.Length != 0 && zdo.GetInt("slotstatus" + i, 0) == 1)
                {
                    CookingStation.ItemConversion conversion = station.m_conversion.FirstOrDefault(c => c.m_to != null && c.m_to.gameObject.name == item);
                    if (conversion == null || !station.m_canOvercookItems || zdo.GetFloat("slot" + i, 0f) > conversion.m_cookTime * 1.6f)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts slots that hold an item with status 1, the same status ReadyToTake treats as
        /// done. It returns 0 for a null or invalid station.
        /// </summary>
        private static int DoneSlots(CookingStation station)
        {
            ZNetView view = station != null ? station.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || station.m_slots == null) return 0;
            int done = 0;
            for (int i = 0; i < station.m_slots.Length; i++)
            {
                if (view.GetZDO().GetString("slot" + i, "").Length > 0 && view.GetZDO().GetInt("slotstatus" + i, 0) == 1)
                    done++;
            }
            return done;
        }

        /// <summary>
        /// Claims ownership first so the RPCs go to this client's copy of the station. It then
        /// removes one done item per done slot. m_task is cleared whether or not the view was
        /// valid.
        /// </summary>
        private void TakeCooked(WorkTask task)
        {
            ZNetView view = task.Target.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                view.ClaimOwnership();
                int done = DoneSlots((CookingStation)task.Target);
                // At least one removal is always sent, so a count of 0 still sends one.
                for (int i = 0; i < Mathf.Max(1, done); i++)
                    view.InvokeRPC("RPC_RemoveDoneItem", transform.position, 1);
            }
            m_zanim.SetTrigger("interact");
            m_task = null;
        }

        /// <summary>
        /// For a watched station, the order is: collect if ready, refuel with 2 from the backpack
        /// when fuel is below 1, add the first raw item the backpack holds if a slot is free, and
        /// otherwise keep watching.
        /// </summary>
        private WorkTask WatchCookTask(CookingStation station)
        {
            Vector3 point = station.transform.position;
            if (ReadyToTake(station))
                return new WorkTask { Kind = TaskKind.CookTake, Target = station, Point = point, Reach = 2.2f };
            ZDO zdo = station.GetComponent<ZNetView>().GetZDO();
            if (station.m_useFuel && station.m_fuelItem != null && zdo.GetFloat(ZDOVars.s_fuel, 0f) < 1f)
            {
                string fuelName = station.m_fuelItem.m_itemData.m_shared.m_name;
                if (BackpackCount(fuelName) > 0)
                    return new WorkTask { Kind = TaskKind.Feed, Target = station, Point = point, Reach = 2.2f, Item = fuelName, IsFuel = true, Count = 2 };
            }
            if (s_stationFreeSlot(station) >= 0)
            {
                foreach (CookingStation.ItemConversion conversion in station.m_conversion)
                {
                    string raw = conversion.m_from != null ? conversion.m_from.m_itemData.m_shared.m_name : null;
                    if (raw != null && BackpackCount(raw) > 0)
                        return new WorkTask { Kind = TaskKind.CookAdd, Target = station, Point = point, Reach = 2.2f, Item = raw, PrefabName = conversion.m_from.gameObject.name, Count = 1 };
                }
            }
            return new WorkTask { Kind = TaskKind.CookWatch, Target = station, Point = point, Reach = 2.2f };
        }

        /// <summary>
        /// Adds one item per call and decrements Count, so a task repeats until its count, the
        /// backpack or the free slots run out. Setting m_watchStation makes the next FindCookTask
        /// stay on this station through WatchCookTask.
        /// </summary>
        private void AddToStation(WorkTask task)
        {
            CookingStation station = (CookingStation)task.Target;
            ZNetView view = station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || task.Count <= 0 || BackpackCount(task.Item) <= 0)
            {
                m_task = null;
                return;
            }
            // Ownership is claimed before reading the free slot so that check and the add RPC act
            // on this client's data.
            view.ClaimOwnership();
            if (s_stationFreeSlot(station) < 0)
            {
                m_task = null;
                return;
            }
            // The item leaves the backpack before the add RPC, so the same item cannot also remain
            // in the backpack.
            m_backpack.GetInventory().RemoveItem(task.Item, 1, -1, true);
            view.InvokeRPC("RPC_AddItem", task.PrefabName, false);
            m_zanim.SetTrigger("interact");
            task.Count--;
            m_watchStation = station;
        }
    }
}
