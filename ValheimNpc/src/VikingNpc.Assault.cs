/*
 * Handles a hired viking's combat and companion behaviour. It covers the appearance overrides and
 * armor tints for four equipment slots, a timed assault on a spot or creature, weapon-switch
 * checks and mood-driven chatter. The chatter includes fireside stories, weather remarks, respawn
 * and boss lines, and petting tamed animals. It also covers bandaging and outlaw bounties. Tint
 * and appearance values are read from the viking's ZDO, and assault state lives in instance
 * fields. StartAssault seeds the assault fields, UpdateAssault keeps them current each tick, and
 * EndAssault restores the earlier patrol anchor. Several static fields are shared by every viking
 * so that nearby vikings do not repeat the same remark.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static ItemDrop.ItemData;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        // The item choices for one LookAs slot: every item of the slot's type that has an icon,
        // sorted by its localized name and cached, since the pool never changes at runtime
        internal static List<string> LookAsChoices(int slot)
        {
            // The cache is built only once ObjectDB exists. Until then, callers get a fresh empty
            // list and nothing is cached, so a later call can still fill the cache.
            if (s_lookAsChoices == null && ObjectDB.instance != null)
            {
                s_lookAsChoices = new List<string>[4];
                // The four slots map through LookAsTypes, and each slot gets its own list.
                for (int i = 0; i < 4; i++)
                {
                    ItemType type = LookAsTypes[i];
                    var list = new List<string>();
                    foreach (var prefab in ObjectDB.instance.m_items)
                    {
                        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                        // Prefabs without an ItemDrop, of another item type, or with no icons are
                        // left out, because a choice with no icon has nothing to show.
                        if (item == null || item.m_itemData.m_shared.m_itemType != type ||
                            item.m_itemData.m_shared.m_icons.Length == 0)
                        {
                            continue;
                        }

                        // Only one entry is kept per prefab name, even if ObjectDB lists the same
                        // prefab more than once.
                        if (!list.Contains(prefab.name))
                        {
                            list.Add(prefab.name);
                        }
                    }
                    // The sort uses the localized display name, not the prefab name, so the order
                    // follows the current language.
                    list.Sort((a, b) => string.Compare(LookAsName(a), LookAsName(b),
                        StringComparison.CurrentCultureIgnoreCase));
                    s_lookAsChoices[i] = list;
                }
            }
            if (s_lookAsChoices == null)
            {
                return new List<string>();
            }
            return s_lookAsChoices[slot];
        }

        /// <summary>
        /// Returns the item's localized display name. It falls back to the raw prefab string when
        /// the item or Localization cannot be resolved, so the result is never null for a non-null
        /// input.
        /// </summary>
        internal static string LookAsName(string prefab)
        {
            GameObject go = ObjectDB.instance != null && !string.IsNullOrEmpty(prefab)
                ? ObjectDB.instance.GetItemPrefab(prefab)
                : null;
            ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
            return item != null && Localization.instance != null
                ? Localization.instance.Localize(item.m_itemData.m_shared.m_name)
                : prefab;
        }

        // The equip-model override stored for one slot ("" = none, "-" = bare)
        internal string GetLookAs(int slot)
        {
            // Without a valid network view there is no ZDO to read, so the slot is treated as
            // having no override.
            if (!m_nview.IsValid())
            {
                return "";
            }
            return Zdo.GetString(LookAsKeys[slot], "");
        }

        // The model override if it names a real item, "" for bare, else null (the worn gear's own model)
        private string LookAsOverride(int slot)
        {
            // Three cases: an empty value keeps the worn gear's model, "-" shows the slot bare,
            // and any other value must still resolve in ObjectDB. If it does not resolve, the code
            // falls back to null, just as it does for no override.
            string prefab = GetLookAs(slot);
            if (string.IsNullOrEmpty(prefab))
            {
                return null;
            }
            if (prefab == "-")
            {
                return "";
            }
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(prefab) != null
                ? prefab
                : null;
        }

        /// <summary>
        /// The tint is an RGB multiplier stored per slot. Vector3.zero means no tint, and it is
        /// also what comes back when the ZDO is not valid.
        /// </summary>
        internal Vector3 GetTint(int slot)
        {
            if (!m_nview.IsValid())
            {
                return Vector3.zero;
            }
            return Zdo.GetVec3(TintKeys[slot], Vector3.zero);
        }

        // Keeps the worn body parts tinted to their ZDO, re-painting each part only when
        // its own tint or its own instance list changes
        private void UpdateArmorTint()
        {
            if (m_visEquipment == null)
            {
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                // A signature is built from the tint's hash and every part's instance id, folded
                // in as sig*31+id. For example, a tint hash of 7 with parts 100 and 200 gives
                // (7*31+100)*31+200 = 10027. A change in the tint or in the set of instances
                // changes the signature, and that triggers a repaint.
                Vector3 tint = GetTint(i);
                List<GameObject> parts = TintParts(i);
                int sig = tint.GetHashCode();
                foreach (GameObject go in parts)
                {
                    // Null parts add 0, so a destroyed instance still changes the signature and
                    // forces a repaint.
                    sig = sig * 31 + (go != null ? go.GetInstanceID() : 0);
                }
                if (sig == m_tintSignature[i])
                {
                    continue;
                }
                // The new signature is stored before painting, so each change is painted once
                // rather than every tick.
                m_tintSignature[i] = sig;
                foreach (GameObject go in parts)
                {
                    if (go != null)
                    {
                        Paint(go, tint);
                    }
                }
            }
        }

        /// <summary>
        /// Slot 0 is the helmet's single instance, 1 is chest, 2 is legs, and any other value falls
        /// to shoulders. A null instance list becomes an empty list, so callers can always iterate.
        /// </summary>
        private List<GameObject> TintParts(int slot)
        {
            switch (slot)
            {
                case 0:
                {
                    GameObject go = s_helmetInstance(m_visEquipment);
                    return go != null ? new List<GameObject> { go } : new List<GameObject>();
                }

                case 1:
                    return s_chestInstances(m_visEquipment) ?? new List<GameObject>();
                case 2:
                    return s_legInstances(m_visEquipment) ?? new List<GameObject>();
                default:
                    return s_shoulderInstances(m_visEquipment) ?? new List<GameObject>();
            }
        }

        // One part, by its renderers' own _Color (keeping every other property block entry)
        private static void Paint(GameObject part, Vector3 tint)
        {
            // One MaterialPropertyBlock is shared by all vikings and reused for every renderer to
            // avoid allocating per call.
            if (s_tintBlock == null)
            {
                s_tintBlock = new MaterialPropertyBlock();
            }
            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers whose material has no _Color property are skipped, because there is
                // nothing to multiply.
                if (renderer.sharedMaterial == null || !renderer.sharedMaterial.HasProperty(s_colorId))
                {
                    continue;
                }
                Color baseColor = renderer.sharedMaterial.GetColor(s_colorId);
                // The renderer's existing block is read first, so setting _Color keeps the other
                // entries it already holds.
                renderer.GetPropertyBlock(s_tintBlock);
                // A zero tint writes back the material's own color, which undoes an earlier tint.
                // Otherwise the base color is multiplied channel by channel: a tint of (0.5, 1, 1)
                // on a white base gives (0.5, 1, 1, 1), halving red and keeping alpha.
                s_tintBlock.SetColor(s_colorId,
                    tint == Vector3.zero ? baseColor : baseColor * new Color(tint.x, tint.y, tint.z, 1f));
                renderer.SetPropertyBlock(s_tintBlock);
            }
        }

        /// <summary>
        /// Points the AI at a creature as though it had just been sensed. It clears any static
        /// target, records the creature's position as the last known one, marks that spot as not
        /// yet reached, resets the sensing timer and sets the AI to alert.
        /// </summary>
        private void AimAiAt(Character target)
        {
            s_targetCreature(m_ai) = target;
            s_targetStatic(m_ai) = null;
            s_lastKnownTargetPos(m_ai) = target.transform.position;
            s_beenAtLastPos(m_ai) = false;
            s_timeSinceSensed(m_ai) = 0f;
            s_setAlerted(m_ai, true);
        }

        public bool IsAssaulting()
        {
            return m_assault;
        }

        // March on the given spot or creature (a living creature found by its id, else the spot),
        // dropping passive mode
        private string StartAssault(Vector3 point, ZDOID targetId)
        {
            // A target id that no longer resolves, or that resolves to a dead creature, leaves
            // target null. The assault then heads for the given point instead.
            Character target = null;
            if (targetId != ZDOID.None)
            {
                GameObject go = ZNetScene.instance.FindInstance(targetId);
                target = go != null ? go.GetComponent<Character>() : null;
                if (target != null && target.IsDead())
                {
                    target = null;
                }
            }
            // Passive mode and its timer are cleared, and the character may target others again,
            // so the assault can fight on the way.
            Zdo.Set(PassiveKey, false);
            Zdo.Set(PassiveUntilKey, 0L);
            m_character.m_aiCannotTargetOthers = false;
            // The previous patrol anchor is saved only when a new assault begins. Re-targeting in
            // the middle of an assault must not overwrite it with the current assault point, which
            // EndAssault would otherwise restore.
            if (!m_assault)
            {
                m_assaultHadAnchor = Zdo.GetBool(ZDOVars.s_patrol, false);
                m_assaultPrevAnchor = Zdo.GetVec3(ZDOVars.s_patrolPoint, transform.position);
            }
            m_assault = true;
            m_assaultTarget = target;
            m_assaultPoint = target != null ? target.transform.position : point;
            // Sets the soft deadline. UpdateAssault ends the assault outright at AssaultSeconds +
            // 30 after this moment.
            m_assaultUntil = Time.time + AssaultSeconds;
            m_assaultCalm = 0f;
            // Called after m_assault is set, presumably so the sense ranges can reflect assault
            // mode.
            ApplySenseRanges();
            // Any follow target is dropped, so the patrol point set next governs movement.
            m_ai.SetFollowTarget(null);
            s_setPatrolPoint(m_ai, m_assaultPoint);
            if (target != null)
            {
                AimAiAt(target);
            }
            // Returns a localization key for the reply: one line when a creature was found,
            // another for marching on a spot.
            return target != null ? "$vnpc_reply_attack" : "$vnpc_reply_attack_there";
        }

        // Keeps the patrol point on the tracked target and the AI aimed at it, and ends the
        // assault once everything has been calm for a while or it ran too long
        private void UpdateAssault()
        {
            if (!m_assault)
            {
                return;
            }
            // A target that died since the last tick is dropped. From then on the assault only
            // holds the last point it recorded.
            if (m_assaultTarget != null && m_assaultTarget.IsDead())
            {
                m_assaultTarget = null;
            }
            if (m_assaultTarget != null)
            {
                m_assaultPoint = m_assaultTarget.transform.position;
                // The patrol point is rewritten only when the target has moved more than 3 m from
                // it, so a creature that is standing still does not cause a write every tick.
                if (Vector3.Distance(Zdo.GetVec3(ZDOVars.s_patrolPoint, m_assaultPoint),
                        m_assaultPoint) > 3f)
                {
                    s_setPatrolPoint(m_ai, m_assaultPoint);
                }
                Character fight = m_ai.GetTargetCreature();
                // The AI is re-aimed only when it has no fight or is already fighting this target,
                // so it is never pulled off a different enemy that engaged it.
                if (fight == null || fight == m_assaultTarget)
                {
                    AimAiAt(m_assaultTarget);
                }
            }
            bool engaged = m_ai.GetTargetCreature() != null;
            bool atPoint = Utils.DistanceXZ(transform.position, m_assaultPoint) < 6f;
            bool anyEnemy = BaseAI.HaveEnemyInRange(m_character, m_assaultPoint, AssaultClearRadius);
            // Calm time accumulates only when there is no fight and no tracked target, no enemy
            // within AssaultClearRadius of the point, and the viking has either reached the point
            // (under 6 m) or passed the soft deadline. Any other tick resets the counter to zero.
            if (!engaged && m_assaultTarget == null && !anyEnemy && (atPoint || Time.time > m_assaultUntil))
            {
                m_assaultCalm += TickSeconds;
            }
            else
            {
                m_assaultCalm = 0f;
            }
            // The assault ends after three seconds of continuous calm, or 30 seconds past the soft
            // deadline whatever is happening.
            if (m_assaultCalm >= 3f || Time.time > m_assaultUntil + 30f)
            {
                EndAssault();
            }
        }

        private void EndAssault()
        {
            // Guarded so repeated calls do nothing after the first.
            if (!m_assault)
            {
                return;
            }
            m_assault = false;
            m_assaultTarget = null;
            ApplySenseRanges();
            // Raider and Formation vikings always return to the default patrol point. Others go
            // back to the anchor saved when the assault began, or reset if they had none.
            if (m_modeCache == VikingMode.Raider || m_modeCache == VikingMode.Formation)
            {
                m_ai.ResetPatrolPoint();
            }
            else if (m_assaultHadAnchor)
            {
                s_setPatrolPoint(m_ai, m_assaultPrevAnchor);
            }
            else
            {
                m_ai.ResetPatrolPoint();
            }
        }

        // Mid-assault with no fight in progress: march on the assault point
        private bool DriveAssault(float dt)
        {
            // Returns false so the caller can move the viking some other way, when there is no
            // assault, the AI is fighting, or the viking is already within 4 m of the point.
            if (!m_assault || m_ai.GetTargetCreature() != null ||
                Utils.DistanceXZ(transform.position, m_assaultPoint) < 4f)
            {
                return false;
            }
            // The same 4 m is passed as the arrival distance, so Approach stops where this guard
            // starts returning false.
            Approach(m_assaultPoint, m_assaultPoint, 4f, dt, "assault", ArriveHeight);
            return true;
        }

        // True while still marching on the assault point with no fight in progress
        private bool WantsAssaultMovement()
        {
            // Uses the same three conditions as DriveAssault, without moving the viking.
            return m_assault && m_ai.GetTargetCreature() == null &&
                   Utils.DistanceXZ(transform.position, m_assaultPoint) >= 4f;
        }

        // Bare hands always pick a weapon; otherwise only when some weapon carried can reach
        // the target from where it stands
        internal static bool ShouldPickWeapon(Humanoid humanoid, Character targetCreature,
            StaticTarget targetStatic)
        {
            // A missing weapon or the unarmed weapon counts as bare hands, and the answer is
            // always yes.
            ItemDrop.ItemData weapon = humanoid.GetCurrentWeapon();
            if (weapon == null || IsBareHands(humanoid, weapon))
            {
                return true;
            }
            // When a weapon is held but there is no target, no switch is needed.
            if (targetCreature == null && targetStatic == null)
            {
                return false;
            }
            float distance;
            if (targetCreature != null)
            {
                // The distance is measured to the creature's surface. For example, a creature 10 m
                // away with radius 1 gives 9. A static target uses its plain centre distance.
                distance = Vector3.Distance(targetCreature.transform.position,
                               humanoid.transform.position) - targetCreature.GetRadius();
            }
            else if (targetStatic != null)
            {
                distance = Vector3.Distance(targetStatic.transform.position, humanoid.transform.position);
            }
            else
            {
                return true;
            }
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                // An inventory weapon qualifies only if the AI would use it against enemies and
                // its min to max range covers the distance. With 9 m, a weapon ranged 2 to 12
                // qualifies, and one ranged 0 to 3 does not.
                if (item.IsWeapon() && item.m_shared.m_aiTargetType == AiTarget.Enemy &&
                    distance >= item.m_shared.m_aiAttackRangeMin &&
                    distance <= item.m_shared.m_aiAttackRange)
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsBareHands(Humanoid humanoid, ItemDrop.ItemData item)
        {
            // A null item counts as bare hands, and so does the humanoid's own unarmed weapon
            // item.
            return item == null ||
                   (humanoid.m_unarmedWeapon != null && item == humanoid.m_unarmedWeapon.m_itemData);
        }

        /// <summary>
        /// True when a is a viking on an assault whose tracked creature is exactly b. It is false
        /// once that target dies and is cleared.
        /// </summary>
        internal static bool IsAssaultTarget(Character a, Character b)
        {
            return TryGet(a, out VikingNpc npc) && npc.m_assault &&
                   npc.m_assaultTarget != null && npc.m_assaultTarget == b;
        }

        private void UpdateAtmosphere()
        {
            // Everything below runs at most every 2 seconds. It is skipped for unhired vikings,
            // traders, and vikings that are sleeping or downed, and while KeepLoaded is active
            // with the viking in an area it reports as alone.
            if (Time.time < m_atmosphereAt || !IsHired() || IsTrader() || IsSleeping() ||
                IsDowned() || KeepLoaded.Active && KeepLoaded.InAloneArea(transform.position))
            {
                return;
            }
            m_atmosphereAt = Time.time + 2f;
            UpdateStories();
            UpdateMorningGreeting();
            CheckOwnerSwimming();
            UpdateWeatherTalk();
            UpdateRespawnGreeting();
            UpdateBossWarning();
            UpdatePets();
        }

        private void UpdateStories()
        {
            // Stories need this viking's own cooldown and the shared cooldown to have passed, an
            // empty speech queue, no fight and no work. The viking must also be nearly still, at a
            // speed of 0.5 or less.
            if (Time.time < m_storyAt || Time.time < s_storyGlobalAt || m_sayQueue.Count > 0 ||
                EnvMan.instance == null || m_ai.GetTargetCreature() != null || IsWorking() ||
                m_character.GetVelocity().magnitude > 0.5f)
            {
                return;
            }
            float dayFrac = EnvMan.instance.GetDayFraction();
            // Only from EveningStart through midnight to before 0.2 of the day. For example, a
            // fraction of 0.1 passes, and 0.5 returns early.
            if (!(dayFrac >= EveningStart || dayFrac < 0.2f))
            {
                return;
            }
            if (EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) == null)
            {
                return; // only around a fire
            }
            // The listener is the first other viking within 8 m that is valid, owned here, awake,
            // not downed and silent. If there is no such viking, the owner within 8 m is enough.
            VikingNpc other = All.FirstOrDefault(npc => npc != this && npc.m_nview.IsValid() &&
                npc.m_nview.IsOwner() && !npc.IsSleeping() && !npc.IsDowned() &&
                npc.m_sayQueue.Count == 0 && Vector3.Distance(npc.transform.position, transform.position) < 8f);
            Player owner = Player.GetPlayer(GetOwnerId());
            bool ownerHere = owner != null &&
                             Vector3.Distance(owner.transform.position, transform.position) < 8f;
            if (other == null && !ownerHere)
            {
                return; // nobody to hear
            }
            // After a story, this viking waits 300 to 600 seconds and every viking waits 150
            // seconds before another story.
            m_storyAt = Time.time + UnityEngine.Random.Range(300f, 600f);
            s_storyGlobalAt = Time.time + 150f;
            // The integer Random.Range excludes its upper bound, so this picks stories 1 to 6, and
            // the reaction below picks 1 to 5.
            int story = UnityEngine.Random.Range(1, 7);
            // The three parts of the story are queued with delays 0, 6 and 6, and the listener's
            // reaction is queued with delay 20.
            SayLater($"$vnpc_story_{story}_1", 0f);
            SayLater($"$vnpc_story_{story}_2", 6f);
            SayLater($"$vnpc_story_{story}_3", 6f);
            other?.SayLater($"$vnpc_story_react_{UnityEngine.Random.Range(1, 6)}", 20f);
            ChangeMood(3f);
            other?.ChangeMood(3f);
        }

        private void UpdateWeatherTalk()
        {
            if (Time.time < m_weatherCheckAt || EnvMan.instance == null)
            {
                return;
            }
            // The environment is sampled every 8 to 16 seconds per viking.
            m_weatherCheckAt = Time.time + UnityEngine.Random.Range(8f, 16f);
            string env = EnvMan.instance.GetCurrentEnvironment()?.m_name;
            string kind = WeatherKind(env);
            // The repeat guard is static, so once any viking remarks on an environment, no viking
            // remarks on that same environment until the shared timer passes.
            if (kind == null || (env == s_weatherSaidFor && Time.time < s_weatherAgainAt))
            {
                return;
            }
            // Half of the eligible checks stay silent, as does any viking that already has lines
            // queued.
            if (UnityEngine.Random.value > 0.5f || m_sayQueue.Count > 0)
            {
                return;
            }
            s_weatherSaidFor = env;
            // A remark blocks the same environment for 8 to 15 minutes. A different environment
            // can be remarked on at once.
            s_weatherAgainAt = Time.time + UnityEngine.Random.Range(8f * 60f, 15f * 60f);
            Say($"$vnpc_weather_{kind}_{UnityEngine.Random.Range(1, 4)}");
        }

        // The kind of weather to talk about by the current environment's name (null: none)
        private static string WeatherKind(string env)
        {
            if (string.IsNullOrEmpty(env))
            {
                return null;
            }
            // Checks run in order on the lowercased name, so a name containing both thunder and
            // rain counts as storm. Clear weather counts only by day.
            string low = env.ToLowerInvariant();
            if (low.Contains("thunder"))
            {
                return "storm";
            }
            if (low.Contains("ash"))
            {
                return "ash";
            }
            if (low.Contains("snow"))
            {
                return "snow";
            }
            if (low.Contains("rain"))
            {
                return "rain";
            }
            if (low.Contains("mist") || low.Contains("fog"))
            {
                return "fog";
            }
            if (low.Contains("clear") && EnvMan.instance != null && !EnvMan.IsNight())
            {
                return "clear";
            }
            return null;
        }

        private void UpdateRespawnGreeting()
        {
            // Negative means there is no pending death. The greeting waits at least 8 seconds
            // after the death.
            if (s_playerDiedAt < 0f || Time.time - s_playerDiedAt < 8f)
            {
                return;
            }
            Player me = Player.m_localPlayer;
            // Only the local player's own viking greets them, and only once they are alive again
            // and within 12 m.
            if (me == null || me.IsDead() || !IsOwnedBy(me) ||
                Vector3.Distance(me.transform.position, transform.position) > 12f)
            {
                // If the owner is not back within 1800 seconds, the pending death is dropped, so
                // no greeting happens later.
                if (Time.time - s_playerDiedAt > 1800f)
                {
                    s_playerDiedAt = -1f; // they didn't come back
                }
                return;
            }
            // Cleared before speaking, so only the first qualifying viking greets.
            s_playerDiedAt = -1f;
            // Two or more deaths in the recent window switch to the lines for dying again.
            bool again = s_recentDeaths >= 2;
            Say(again ? $"$vnpc_say_respawn_again_{UnityEngine.Random.Range(1, 4)}" :
                $"$vnpc_say_respawn_{UnityEngine.Random.Range(1, 5)}");
        }

        internal static void OnOwnerDied(Player player)
        {
            s_playerDiedAt = Time.time;
            // A death more than 1800 seconds after the previous one starts the count again from 1.
            if (Time.time - s_recentDeathsAt > 1800f)
            {
                s_recentDeaths = 0;
            }
            s_recentDeaths++;
            s_recentDeathsAt = Time.time;
            int spoken = 0;
            // Owned, conscious vikings within 40 m are shuffled, and the post-increment check lets
            // at most two of them speak. Each line goes by RPC to every client.
            foreach (VikingNpc npc in All.Where(npc => npc.m_nview.IsValid() && npc.IsOwnedBy(player) &&
                         !npc.IsDowned() && !npc.IsSleeping() &&
                         Vector3.Distance(npc.transform.position, player.transform.position) < 40f)
                         .OrderBy(_ => UnityEngine.Random.value))
            {
                if (spoken++ >= 2)
                {
                    break;
                }
                npc.m_nview.InvokeRPC(ZNetView.Everybody, "VNPC_Say", $"$vnpc_say_owner_died_{UnityEngine.Random.Range(1, 6)}");
            }
        }

        private void UpdateBossWarning()
        {
            // Only companions warn, and only when they have nothing queued.
            if (!IsCompanion() || m_sayQueue.Count > 0)
            {
                return;
            }
            foreach (Character character in global::Character.GetAllCharacters())
            {
                if (character == null || !character.IsBoss() || character.IsDead() ||
                    Vector3.Distance(character.transform.position, transform.position) > 40f)
                {
                    continue;
                }
                ZDOID id = character.GetZDOID();
                // The per-boss memory is static and keyed by ZDOID, so each boss is announced at
                // most once per 600 seconds across all vikings.
                if (s_bossesAnnounced.TryGetValue(id, out float at) &&
                    Time.time - at < 600f)
                {
                    continue;
                }
                // Only the first unannounced boss is handled each call. Both paths below return
                // right after it.
                s_bossesAnnounced[id] = Time.time;
                Say($"$vnpc_say_boss_{UnityEngine.Random.Range(1, 6)}");
                // A second companion owned here and within 20 m answers 2.5 seconds later.
                VikingNpc stead = All.FirstOrDefault(npc => npc != this && npc.m_nview.IsValid() &&
                    npc.m_nview.IsOwner() && npc.IsCompanion() &&
                    Vector3.Distance(npc.transform.position, transform.position) < 20f);
                if (stead == null)
                {
                    return;
                }
                stead.SayLater($"$vnpc_say_boss_reply_{UnityEngine.Random.Range(1, 4)}", 2.5f);
                return;
            }
        }

        internal static void OnBossDied(Character boss)
        {
            int spoken = 0;
            // Hired, conscious vikings within 60 m of the boss are shuffled. Only those owned by
            // this client gain mood and speak.
            foreach (VikingNpc npc in All.Where(npc => npc.m_nview.IsValid() && npc.IsHired() && !npc.IsDowned() &&
                         Vector3.Distance(npc.transform.position, boss.transform.position) < 60f)
                         .OrderBy(_ => UnityEngine.Random.value))
            {
                if (npc.m_nview.IsOwner())
                {
                    npc.ChangeMood(20f);
                    // Lines are staggered at 1, 2.5 and 4 seconds. The counter advances for every
                    // viking in the shuffled list, owned or not, so at most three lines come from
                    // this client.
                    if (spoken < 3)
                    {
                        npc.SayLater($"$vnpc_say_boss_won_{UnityEngine.Random.Range(1, 6)}", 1f + spoken * 1.5f);
                    }
                }
                spoken++;
            }
        }

        private void UpdatePets()
        {
            // Petting waits for its timer and needs no task, no seat, no fight and an empty speech
            // queue.
            if (Time.time < m_petAt || m_task != null || IsSeated() ||
                m_ai.GetTargetCreature() != null || m_sayQueue.Count > 0)
            {
                return;
            }
            // The timer is rescheduled before the search, so a check that finds no pet still waits
            // the full interval. Animal lovers check every 40 to 90 seconds, others every 120 to
            // 240 seconds.
            m_petAt = Time.time + (HasTrait(VikingTrait.AnimalLover) ? UnityEngine.Random.Range(40f, 90f) :
                UnityEngine.Random.Range(120f, 240f));
            Tameable pet = null;
            foreach (Character character in global::Character.GetAllCharacters())
            {
                // Tamed creatures count, except vikings and players. Animal lovers reach 8 m and
                // others 4 m, and the first one that has a Tameable is chosen.
                if (character == null || !character.IsTamed() || IsViking(character) || character.IsPlayer())
                {
                    continue;
                }
                if (Vector3.Distance(character.transform.position, transform.position) <
                    (HasTrait(VikingTrait.AnimalLover) ? 8f : 4f))
                {
                    pet = character.GetComponent<Tameable>();
                    if (pet != null)
                    {
                        break;
                    }
                }
            }
            if (pet == null)
            {
                return;
            }
            m_ai.StopMoving();
            m_ai.LookTowards(pet.transform.position - transform.position);
            m_zanim.SetTrigger("interact");
            // Pauses emotes for 2 seconds while the interact animation plays.
            m_emotePauseUntil = Time.time + 2f;
            pet.m_petEffect.Create(pet.transform.position, pet.transform.rotation);
            string name = Utils.GetPrefabName(pet.gameObject).ToLowerInvariant();
            // The line is picked from the pet's prefab name in this order: wolf, lox, boar, hen or
            // chicken, asksvin, and any other animal gets the generic line.
            string kind = name.Contains("wolf") ? "wolf" :
                name.Contains("lox") ? "lox" :
                name.Contains("boar") ? "boar" :
                name.Contains("hen") || name.Contains("chicken") ? "hen" :
                name.Contains("asksvin") ? "asksvin" : "any";
            Say($"$vnpc_say_pet_{kind}_{UnityEngine.Random.Range(1, 3)}");
            ChangeMood(3f);
        }

        // The owner's nickname by their reputation (debtor - boss - jarl - glorious - mighty)
        internal static string NickFor(Player player)
        {
            // A missing player counts as 20, which falls in the jarl band. For example, a score of
            // 65 gives glorious, and -5 gives debtor.
            int score = player != null ? Reputation.Get(player) : 20;
            string key = score < 0 ? "$vnpc_nick_debtor" :
                         score < 20 ? "$vnpc_nick_boss" :
                         score < 50 ? "$vnpc_nick_jarl" :
                         score < 80 ? "$vnpc_nick_glorious" : "$vnpc_nick_mighty";
            // Returns the localized nickname text, which WithNick compares against the jarl words.
            return Localization.instance.Localize(key);
        }

        // The owner's "jarl" in a line becomes their nickname, keeping its capital letter
        private string WithNick(string text)
        {
            Player owner = Player.m_localPlayer;
            // Only lines from the local player's own viking are changed.
            if (owner == null || !IsOwnedBy(owner) || string.IsNullOrEmpty(text))
            {
                return text;
            }
            string nick = NickFor(owner);
            // When the nickname is itself one of the two jarl words checked, the line is left as
            // it is, because replacing it would change nothing.
            if (string.IsNullOrEmpty(nick) || nick.Equals("ярл", StringComparison.OrdinalIgnoreCase) ||
                nick.Equals("jarl", StringComparison.OrdinalIgnoreCase))
            {
                return text;
            }
            // Each match of s_jarlWord is replaced. When the match starts with a capital, the
            // nickname's first letter is raised to match.
            return s_jarlWord.Replace(text, match =>
                char.IsUpper(match.Value[0])
                    ? char.ToUpper(nick[0]) + nick.Substring(1)
                    : nick);
        }

        // A greeting in the viking's mood, addressing the player by their nickname
        private string GreetingLine(Player player)
        {
            // Returns null when traits are off or there is no player, so callers can skip the
            // greeting.
            if (!Plugin.TraitsEnabled.Value || player == null)
            {
                return null;
            }
            // A bad mood always gives the one bad greeting, and otherwise one of four greetings is
            // chosen.
            string key = InBadMood() ? "$vnpc_greet_bad" : $"$vnpc_greet_{UnityEngine.Random.Range(1, 5)}";
            return "<i>«" + Localization.instance.Localize(key) + ", " + NickFor(player) + "!»</i>";
        }

        // A trader's talk sound as the voice (the female trader's for the female model), at a
        // pitch of its own per viking and a bit quieter
        private void PlayVoice()
        {
            // No voice on dedicated servers, with the voices setting off, or within 2 seconds of
            // the last voice.
            if (!Plugin.Voices.Value || Time.time < m_voiceAt || ZNet.instance == null ||
                ZNet.instance.IsDedicated())
            {
                return;
            }
            Camera cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
            // Only vikings within 25 m of the game camera are voiced.
            if (cam == null || Vector3.Distance(cam.transform.position, transform.position) > 25f)
            {
                return;
            }
            m_voiceAt = Time.time + 2f;
            // The two traders' talk effects are looked up once and cached statically, even if the
            // lookup finds nothing.
            if (!s_voicesLooked && ZNetScene.instance != null)
            {
                s_voicesLooked = true;
                s_voiceMale = ZNetScene.instance.GetPrefab("Haldor")?.GetComponent<Trader>()?.m_randomTalkFX;
                s_voiceFemale = ZNetScene.instance.GetPrefab("Hildir")?.GetComponent<Trader>()?.m_randomTalkFX;
            }
            bool female = m_visEquipment != null && m_visEquipment.GetModelIndex() == 1;
            // Each model falls back to the other voice when its own is missing.
            EffectList voice = female ? s_voiceFemale ?? s_voiceMale : s_voiceMale ?? s_voiceFemale;
            if (voice == null || !voice.HasEffects())
            {
                return; // no sounds at all
            }
            long uid = Uid;
            // The 64-bit Uid is folded into an int, so each viking keeps a stable pitch. Mathf.Abs
            // covers negative remainders, so male pitches range from 0.85 to 1.10 and female
            // pitches from 1.05 to 1.30. For example, a hash of 1234 gives a male pitch of 0.85 +
            // 0.234 * 0.25 = 0.9085.
            int hash = (int)(uid ^ (uid >> 32));
            float pitch = (female ? 1.05f : 0.85f) + (Mathf.Abs(hash % 1000) / 1000f) * 0.25f;
            foreach (GameObject sfx in voice.Create(transform.position + Vector3.up * 1.6f,
                         transform.rotation, transform))
            {
                // Pitch is fixed by setting min equal to max, and volume is scaled to 70% on every
                // ZSFX the effect created.
                foreach (ZSFX horn in sfx.GetComponentsInChildren<ZSFX>())
                {
                    horn.m_minPitch = pitch;
                    horn.m_maxPitch = pitch;
                    horn.m_minVol *= 0.7f;
                    horn.m_maxVol *= 0.7f;
                }
            }
        }

        internal bool WantsBandage()
        {
            // Only workers ask for a bandage, and only when the medical system is on and they are
            // not downed or faking.
            if (!Plugin.MedicalSystem.Value || !IsWorker() || !m_nview.IsValid() ||
                IsDowned() || IsFakingIllness())
            {
                return false;
            }
            if (IsBleeding() || IsSick())
            {
                return true;
            }
            long until = Zdo.GetLong(RecoveryUntilKey, 0L);
            // Recovery alone asks for a bandage when more than 30 seconds remain. Because
            // ApplyBandage caps recovery at 20 seconds from now, this check is false right after a
            // bandage.
            return until != 0L && TimeSpan.FromTicks(until - Now).TotalSeconds > 30.0;
        }

        // Runs on whoever owns them; anyone else asks the owner by RPC
        internal void ApplyBandage()
        {
            if (!m_nview.IsValid())
            {
                return;
            }
            // Non-owners only send the RPC. The owner then re-checks WantsBandage and makes the
            // ZDO writes.
            if (!m_nview.IsOwner())
            {
                m_nview.InvokeRPC("VNPC_ApplyBandage");
                return;
            }
            if (!WantsBandage())
            {
                return;
            }
            if (IsBleeding())
            {
                Zdo.Set(BleedingKey, false);
                Zdo.Set(BleedingDeathKey, 0L);
                // Stopping the bleeding also gives 120 seconds of immunity to bleeding again.
                Zdo.Set(BleedImmuneUntilKey, Now + TimeSpan.FromSeconds(120.0).Ticks);
            }
            if (IsSick())
            {
                // Setting the sick time to now ends the sickness from this moment.
                Zdo.Set(SickUntilKey, Now);
            }
            // No patient bed yet: assign one
            if (AssignedPatientBed() == null)
            {
                AssignPatientBed(out _);
            }
            long recover = Now + TimeSpan.FromSeconds(20.0).Ticks;
            long current = Zdo.GetLong(RecoveryUntilKey, 0L);
            // Keeps whichever recovery end comes sooner. For example, an existing end 10 seconds
            // away is kept, while no recovery or one 60 seconds away becomes now plus 20 seconds.
            Zdo.Set(RecoveryUntilKey, current != 0L && current < recover ? current : recover);
            // Heals 30% of max health.
            m_character.Heal(m_character.GetMaxHealth() * 0.3f, true);
            HealEffect(transform.position);
            Say("$vnpc_say_bandaged");
            MedicalAlerts.RefreshSoon();
        }

        private int MedicBandages()
        {
            // Counts bandages in the backpack by the item name token. Without a backpack the count
            // is 0.
            return BackpackInventory?.CountItems("$vnpc_bandage") ?? 0;
        }

        private bool UseMedicBandage()
        {
            Inventory backpack = BackpackInventory;
            // Returns false without changing anything when there is no backpack or no bandage in
            // it.
            if (backpack == null || backpack.CountItems("$vnpc_bandage") <= 0)
            {
                return false;
            }
            backpack.RemoveItem("$vnpc_bandage", 1);
            return true;
        }

        // The player's own bandage
        private bool TryPlayerBandage(Player player)
        {
            // Nothing is taken unless the viking wants a bandage and the player has one.
            if (!WantsBandage() || player.GetInventory().CountItems("$vnpc_bandage") <= 0)
            {
                return false;
            }
            // The bandage is removed from the player's inventory before ApplyBandage runs, which
            // may hand the work to the owner by RPC.
            player.GetInventory().RemoveItem("$vnpc_bandage", 1);
            ApplyBandage();
            player.Message(MessageHud.MessageType.Center, "$vnpc_msg_bandaged " + GetNameToken(),
                0);
            return true;
        }

        // A slain outlaw's bounty: coins by its level, and trust for the player who killed it
        // or for the owner of the hired viking that did; a chief pays three times over
        internal void PayOutlawBounty(Character attacker, VikingNpc killerViking)
        {
            Player recipient = attacker as Player;
            // Kills by a hired, non-resident viking credit that viking's owner when no player
            // struck the blow.
            if (recipient == null && killerViking != null && killerViking.IsHired() &&
                !killerViking.IsNpcResident())
            {
                recipient = Player.GetPlayer(killerViking.GetOwnerId());
            }
            if (recipient == null)
            {
                return;
            }
            bool chief = NpcRoleOf() == NpcRole.Chief;
            // Coins scale with level. For example, a bounty of 10 on a level-2 chief gives 10 * 2
            // * 3 = 60 coins. A zero or negative setting drops nothing.
            int coins = Plugin.OutlawBounty.Value * GetLevel() * (chief ? 3 : 1);
            if (coins > 0)
            {
                DropCoins(coins);
            }
            // Trust does not depend on level, and chiefs triple it. A value of zero or less skips
            // the reputation change.
            int trust = Plugin.OutlawBountyTrust.Value * (chief ? 3 : 1);
            if (trust <= 0)
            {
                return;
            }
            Reputation.Change(recipient, trust, chief ? "$vnpc_reason_outlaw_chief" : "$vnpc_reason_outlaw");
        }
    }
}
