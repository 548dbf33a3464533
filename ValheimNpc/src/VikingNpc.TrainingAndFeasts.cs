/*
 * Picks medic and trainer work, drives trainees at training dummies or archery targets, and
 * schedules and runs settlement feasts for hired Vikings. FindMedicTask and FindTrainerTask return
 * a WorkTask whose Valid and Act delegates capture the chosen target, or set m_workProblem and
 * return null. While its Act keeps running, a trainer keeps TrainingUntilKey in its ZDO a few
 * seconds in the future. UpdateTrainee reads that key to find an active coach, then hands off to
 * PracticeDummy or PracticeShooting. UpdateFeastSchedule and the StartFeastAt RPC both end in
 * StartFeast, which records FeastDayKey and opens a timed window that UpdateFeastBehaviour plays
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Converts the shared Now tick clock into a game day number through GameDay.
        /// </summary>
        internal static int Today()
        {
            return GameDay(VikingNpc.Now);
        }

        /// <summary>
        /// Tries needs in a fixed priority and returns the first task found. With the medical
        /// system on, it first looks for bleeding, sick or faking NPCs, then for downed NPCs. Next
        /// come NPCs wanting a bandage while this medic holds any. Then it looks for anyone under
        /// 70% health. Failing all of these, it may return a bandage refill task. Scans run at most
        /// once every 2 seconds, and calls in between return null.
        /// </summary>
        private VikingNpc.WorkTask FindMedicTask()
        {
            // Between scans this returns null without setting m_workProblem, so the problem text
            // from the last full scan stays.
            if (Time.time < this.m_medicScanAt)
            {
                return null;
            }
            this.m_medicScanAt = Time.time + 2f;
            if (Plugin.MedicalSystem.Value)
            {
                // Orders bleeding first (key 0), then sick (1), then faking (2), with distance
                // breaking ties. A bleeding NPC 30 m away is chosen over a sick one 2 m away.
                VikingNpc urgent = (from npc in VikingNpc.All where npc != this && npc.m_nview.IsValid() && npc.IsHired() && !npc.IsDowned() && (npc.IsBleeding() || npc.IsSick() || npc.IsFakingIllness()) && this.InZone(npc.transform.position) orderby (!npc.IsBleeding()) ? ((!npc.IsSick()) ? 2 : 1) : 0, Vector3.Distance(npc.transform.position, this.transform.position)
                 select npc).FirstOrDefault();
                if (urgent != null)
                {
                    return new VikingNpc.WorkTask
                    {
                        Kind = VikingNpc.TaskKind.Custom,
                        Target = urgent,
                        Point = urgent.transform.position,
                        Reach = 1.8f,
                        Cooldown = 1.5f,
                        Valid = () => urgent != null && !urgent.IsDowned() && (urgent.IsBleeding() || urgent.IsSick() || urgent.IsFakingIllness()),
                        Act = delegate (VikingNpc.WorkTask task)
                        {
                            // The Valid delegate above ends the task as soon as the patient is
                            // downed or no longer bleeding, sick or faking.
                            this.m_zanim.SetTrigger("interact");
                            // A faker is caught rather than treated. Zeroing both the fake-sick
                            // and recovery deadlines ends the act at once, and freeing the patient
                            // bed lets another patient use it.
                            if (urgent.IsFakingIllness())
                            {
                                urgent.Zdo.Set(VikingNpc.FakeSickUntilKey, 0L);
                                urgent.Zdo.Set(VikingNpc.RecoveryUntilKey, 0L);
                                urgent.ReleasePatientBed();
                                this.Say("$vnpc_say_fake_caught");
                            }
                            else if (this.UseMedicBandage())
                            {
                                // UseMedicBandage spends one of the medic's bandages. Without one,
                                // the branch below stops the bleeding directly and does not call
                                // ApplyBandage.
                                urgent.ApplyBandage();
                                this.Say("$vnpc_say_medic_heal_1");
                            }
                            else
                            {
                                urgent.StopBleeding();
                                if (urgent.IsSick())
                                {
                                    // Sickness ends now, and a recovery window starts of
                                    // RecoverySeconds(90) converted to ticks. The trainer's Act
                                    // writes TrainingUntilKey with the same Now-plus-ticks
                                    // pattern.
                                    urgent.Zdo.Set(VikingNpc.SickUntilKey, VikingNpc.Now);
                                    urgent.Zdo.Set(VikingNpc.RecoveryUntilKey, VikingNpc.Now + TimeSpan.FromSeconds(urgent.RecoverySeconds(90.0)).Ticks);
                                }
                                HealEffect(urgent.transform.position);
                                this.Say("$vnpc_say_medic_heal_1");
                            }
                            return true;
                        }
                    };
                }
            }
            // Unlike the first tier, reviving downed NPCs does not depend on the medical system
            // setting. The nearest downed hired NPC in the zone is chosen.
            VikingNpc downed = (from npc in VikingNpc.All where npc != this && npc.m_nview.IsValid() && npc.IsHired() && npc.IsDowned() && this.InZone(npc.transform.position) orderby Vector3.Distance(npc.transform.position, this.transform.position)
                                select npc).FirstOrDefault();
            if (downed != null)
            {
                return new VikingNpc.WorkTask
                {
                    Kind = VikingNpc.TaskKind.Custom,
                    Target = downed,
                    Point = downed.transform.position,
                    Reach = 1.8f,
                    Cooldown = 1.5f,
                    Valid = () => downed != null && downed.IsDowned(),
                    Act = delegate (VikingNpc.WorkTask task)
                    {
                        this.m_zanim.SetTrigger("interact");
                        // The revive goes through the downed NPC's own net view, so that NPC's
                        // owner handles VNPC_Revive with the two arguments given here.
                        downed.NetView.InvokeRPC("VNPC_Revive", new object[]
                        {
                            0L,
                            false
                        });
                        HealEffect(downed.transform.position);
                        this.Say("$vnpc_say_medic_revive");
                        return true;
                    }
                };
            }
            // The bandage tier runs only when the medical system is on and the medic holds at
            // least one bandage. Blacklisted NPCs are skipped.
            if (Plugin.MedicalSystem.Value && this.MedicBandages() > 0)
            {
                VikingNpc resting = (from npc in VikingNpc.All where npc != this && npc.m_nview.IsValid() && npc.IsHired() && npc.WantsBandage() && this.InZone(npc.transform.position) && !this.IsBlacklisted(npc) orderby Vector3.Distance(npc.transform.position, this.transform.position)
                                     select npc).FirstOrDefault();
                if (resting != null)
                {
                    return new VikingNpc.WorkTask
                    {
                        Kind = VikingNpc.TaskKind.Custom,
                        Target = resting,
                        Point = resting.transform.position,
                        Reach = 1.8f,
                        Cooldown = 1.5f,
                        Valid = () => resting != null && resting.WantsBandage() && this.MedicBandages() > 0,
                        Act = delegate (VikingNpc.WorkTask task)
                        {
                            this.m_zanim.SetTrigger("interact");
                            if (this.UseMedicBandage())
                            {
                                resting.ApplyBandage();
                            }
                            return true;
                        }
                    };
                }
            }
            // The general patient pool mixes hired NPCs that are not downed with living players,
            // all inside this medic's zone.
            List<Character> patients = new List<Character>();
            patients.AddRange(from npc in VikingNpc.All
                              where npc != this && npc.m_nview.IsValid() && npc.IsHired() && !npc.IsDowned() && this.InZone(npc.transform.position)
                              select npc.Character);
            patients.AddRange(from player in Player.GetAllPlayers()
                              where player != null && !player.IsDead() && this.InZone(player.transform.position)
                              select player);
            // Only characters below 70% health qualify, and each is skipped for 20 s after a heal,
            // keyed by Unity instance ID. The lowest percentage wins: a player at 40% beats an NPC
            // at 60%.
            Character patient = (from character in patients where character != null && character.GetHealthPercentage() < 0.7f && (!this.m_healedAt.TryGetValue(character.GetInstanceID(), out float at) || Time.time - at >= 20f)
                                 orderby character.GetHealthPercentage()
                                 select character).FirstOrDefault();
            if (patient == null)
            {
                // With nobody hurt, a medic holding fewer than 2 bandages tops back up toward 5.
                // Holding 1 bandage asks FindWithdrawTask for 4.
                if (Plugin.MedicalSystem.Value && this.MedicBandages() < 2 && this.BackpackInventory != null)
                {
                    VikingNpc.WorkTask refill = this.FindWithdrawTask("$vnpc_bandage", 5 - this.MedicBandages());
                    if (refill != null)
                    {
                        return refill;
                    }
                }
                // The problem text is set only when no task at all is returned, including when no
                // refill could be found.
                this.m_workProblem = "$vnpc_problem_nobody_hurt";
                return null;
            }
            // Patients are picked below 70%, but the task stays valid until 95%, so one medic can
            // heal the same target more than once in a row.
            return new VikingNpc.WorkTask
            {
                Kind = VikingNpc.TaskKind.Custom,
                Target = patient,
                Point = patient.transform.position,
                Reach = 2.2f,
                Cooldown = 2f,
                Valid = () => patient != null && !patient.IsDead() && patient.GetHealthPercentage() < 0.95f,
                Act = delegate (VikingNpc.WorkTask task)
                {
                    this.m_zanim.SetTrigger("interact");
                    // Heals 30% of max health, but never less than 20. Max health 50 gives 15,
                    // which is raised to 20; max health 200 gives 60.
                    patient.Heal(Mathf.Max(20f, patient.GetMaxHealth() * 0.3f), true);
                    HealEffect(patient.transform.position);
                    // This timestamp feeds the 20-second skip in the patient query above.
                    this.m_healedAt[patient.GetInstanceID()] = Time.time;
                    if (UnityEngine.Random.value < 0.5f)
                    {
                        // Half the time the medic says a line, and the integer Range(1, 4) picks
                        // variant 1, 2 or 3.
                        this.Say($"$vnpc_say_medic_heal_{UnityEngine.Random.Range(1, 4)}");
                    }
                    return true;
                }
            };
        }

        /// <summary>
        /// Returns true when one side is a training-dummy-faction character and the other resolves
        /// to a VikingNpc, in either order, and false if either is null.
        /// </summary>
        internal static bool IgnoresDummy(Character a, Character b)
        {
            if (a == null || b == null)
            {
                return false;
            }
            VikingNpc npc;
            if (b.GetFaction() == global::Character.Faction.TrainingDummy && VikingNpc.TryGet(a, out npc))
            {
                return true;
            }
            if (a.GetFaction() == global::Character.Faction.TrainingDummy && VikingNpc.TryGet(b, out npc))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A usable dummy is alive, in the TrainingDummy faction and carries a valid ZNetView. A
        /// dummy with no ZNetView is rejected.
        /// </summary>
        private static bool IsDummy(Character character)
        {
            if (character != null && !character.IsDead() && character.GetFaction() == global::Character.Faction.TrainingDummy)
            {
                ZNetView nview = character.GetComponent<ZNetView>();
                if (nview != null)
                {
                    return nview.IsValid();
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the closest usable dummy within radius of point, or null.
        /// </summary>
        private static Character NearestDummy(Vector3 point, float radius)
        {
            return (from dummy in global::Character.GetAllCharacters().Where(new Func<Character, bool>(VikingNpc.IsDummy))
                    where Vector3.Distance(dummy.transform.position, point) <= radius
                    orderby Vector3.Distance(dummy.transform.position, point)
                    select dummy).FirstOrDefault();
        }

        /// <summary>
        /// Trainees are other valid NPCs within TrainingReach of the spot that either can train
        /// normally or qualify as coachable guards.
        /// </summary>
        private List<VikingNpc> Trainees(Vector3 dummy)
        {
            return (from npc in VikingNpc.All
                    where npc != this && npc.m_nview.IsValid() && (npc.CanTrain() || npc.GuardCanBeCoached()) && Vector3.Distance(npc.transform.position, dummy) < TrainingReach
                    select npc).ToList<VikingNpc>();
        }

        /// <summary>
        /// Requires a hired NPC that is not a trader. A worker must have no job, and a non-worker
        /// must be in Home mode. The NPC must also be Fresh and below TrainingMaxLevel.
        /// </summary>
        private bool CanTrain()
        {
            return this.IsHired() && !this.IsTrader() && ((this.IsWorker() ? this.GetJob() == VikingJob.None : this.m_modeCache == VikingMode.Home) && this.Fresh()) && this.GetLevel() < TrainingMaxLevel;
        }

        /// <summary>
        /// A guard qualifies only when GuardAssignment() is 0, it is Fresh and it is below
        /// TrainingMaxLevel.
        /// </summary>
        private bool GuardCanBeCoached()
        {
            return this.IsHired() && this.IsWorker() && this.GetJob() == VikingJob.Guard && this.GuardAssignment() == 0 && this.Fresh() && this.GetLevel() < TrainingMaxLevel;
        }

        /// <summary>
        /// Fresh means awake, not downed, not resting, not exhausted, not defending and above 50%
        /// health.
        /// </summary>
        private bool Fresh()
        {
            return !this.IsSleeping() && !this.IsDowned() && !this.IsResting() && !this.IsExhausted() && this.m_character.GetHealthPercentage() > 0.5f && !this.IsDefending();
        }

        /// <summary>
        /// Builds the message shown when a trainer has a spot but no trainees, using hired
        /// non-traders near the spot. The maxed message wins when one NPC is maxed and every other
        /// is maxed or busy. Otherwise it names the first one below max that is not Fresh, then the
        /// first busy worker. If none of these apply, it returns a generic hint.
        /// </summary>
        private string NoTraineesReason(Vector3 dummy)
        {
            List<VikingNpc> nearby = (from npc in VikingNpc.All
                                      where npc != this && npc.m_nview.IsValid() && npc.IsHired() && !npc.IsTrader() && Vector3.Distance(npc.transform.position, dummy) < TrainingReach
                                      select npc).ToList<VikingNpc>();
            string Name(VikingNpc npc)
            {
                return Localization.instance.Localize(npc.GetNameToken());
            }
            VikingNpc maxed = nearby.FirstOrDefault((VikingNpc npc) => npc.GetLevel() >= TrainingMaxLevel);
            // Guards and jobless NPCs count as not busy here. So one maxed NPC plus an idle guard
            // falls through to the later checks instead of giving the maxed message.
            if (maxed != null && nearby.All((VikingNpc npc) => npc.GetLevel() >= TrainingMaxLevel || (npc.IsWorker() && npc.GetJob() != VikingJob.None && npc.GetJob() != VikingJob.Guard)))
            {
                return string.Format(Localization.instance.Localize("$vnpc_problem_trainee_maxed"), Name(maxed), maxed.GetLevel(), TrainingMaxLevel);
            }
            VikingNpc resting = nearby.FirstOrDefault((VikingNpc npc) => npc.GetLevel() < TrainingMaxLevel && !npc.Fresh());
            if (resting != null)
            {
                return string.Format(Localization.instance.Localize("$vnpc_problem_trainee_resting"), Name(resting));
            }
            VikingNpc busy = nearby.FirstOrDefault((VikingNpc npc) => npc.IsWorker() && npc.GetJob() != VikingJob.None && npc.GetJob() != VikingJob.Guard);
            if (busy != null)
            {
                return string.Format(Localization.instance.Localize("$vnpc_problem_trainee_busy"), Name(busy));
            }
            return Localization.instance.Localize("$vnpc_problem_trainees_hint");
        }

        /// <summary>
        /// True when another trainer within 40 m has an unexpired TrainingUntilKey. PracticeDummy
        /// uses this to double a guard's XP.
        /// </summary>
        private bool CoachNearby()
        {
            long now = VikingNpc.Now;
            return VikingNpc.All.Any((VikingNpc npc) => npc != this && npc.m_nview.IsValid() && npc.HasJob(VikingJob.Trainer) && npc.Zdo.GetLong(VikingNpc.TrainingUntilKey, 0L) > now && Vector3.Distance(npc.transform.position, this.transform.position) < 40f);
        }

        /// <summary>
        /// Prefers the closest usable dummy inside the zone. An archery target is searched for only
        /// when there is no dummy, and the spot is held as a Component so either kind works.
        /// </summary>
        private VikingNpc.WorkTask FindTrainerTask()
        {
            Character dummy = (from d in global::Character.GetAllCharacters().Where(new Func<Character, bool>(VikingNpc.IsDummy)).Where(delegate (Character d)
                                                                                                                                { return this.InZone(d.transform.position); })
                               orderby Vector3.Distance(d.transform.position, this.transform.position)
                               select d).FirstOrDefault();
            ArcheryTarget range = dummy == null ? NearestArchery(this.WorkCenter, this.ZoneRadius) : null;
            Component spot = dummy != null ? dummy : (Component)range;
            if (spot == null)
            {
                this.m_workProblem = "$vnpc_problem_no_dummy";
                return null;
            }
            // A spot with nobody to train is reported through NoTraineesReason instead of being
            // returned as a task.
            if (this.Trainees(spot.transform.position).Count == 0)
            {
                this.m_workProblem = NoTraineesReason(spot.transform.position);
                return null;
            }
            return new VikingNpc.WorkTask
            {
                Kind = VikingNpc.TaskKind.Custom,
                Target = spot,
                Point = spot.transform.position,
                Reach = 4f,
                Cooldown = 4f,
                Valid = () => spot != null && (dummy == null || VikingNpc.IsDummy(dummy)),
                Act = delegate (VikingNpc.WorkTask task)
                {
                    // StartedAt is refreshed on every act.
                    task.StartedAt = Time.time;
                    // Clearing the key when trainees leave lets UpdateTrainee stop treating this
                    // trainer as an active coach right away.
                    if (this.Trainees(spot.transform.position).Count == 0)
                    {
                        this.Zdo.Set(VikingNpc.TrainingUntilKey, 0L);
                        return true;
                    }
                    // The key is pushed 10 s ahead on each act. If this trainer stops acting,
                    // trainees lose their coach within 10 s, since they need the key to be later
                    // than Now.
                    this.Zdo.Set(VikingNpc.TrainingUntilKey, VikingNpc.Now + TimeSpan.FromSeconds(10.0).Ticks);
                    this.m_ai.LookTowards(spot.transform.position - base.transform.position);
                    if (UnityEngine.Random.value < 0.3f)
                    {
                        this.m_zanim.SetTrigger(UnityEngine.Random.value < 0.5f ? "emote_point" : "emote_cheer");
                        this.Say($"$vnpc_say_coach_{UnityEngine.Random.Range(1, 6)}");
                    }
                    // Returns false while trainees remain, whereas the empty-trainee branch above
                    // returns true.
                    return false;
                }
            };
        }

        /// <summary>
        /// Runs the trainee side. An NPC that cannot train drops its training state, and is
        /// otherwise checked at most once per second. It needs a coach within TrainingReach whose
        /// TrainingUntilKey is still live. Ranged NPCs try archery within 30 m of the coach.
        /// Everyone else uses a dummy within 8 m of the coach.
        /// </summary>
        private void UpdateTrainee()
        {
            if (!this.CanTrain())
            {
                // Guard workers always fail CanTrain because their job is not None. For them only
                // a dummy target is cleared here, and m_trainingDummy is left as it was.
                if (this.IsWorker() && this.GetJob() == VikingJob.Guard)
                {
                    Character target = this.m_ai.GetTargetCreature();
                    if (target != null && target.GetFaction() == global::Character.Faction.TrainingDummy)
                    {
                        VikingNpc.s_targetCreature(this.m_ai) = null;
                    }
                }
                else
                {
                    this.StopTraining();
                }
                return;
            }
            if (Time.time < this.m_traineeCheckAt)
            {
                return;
            }
            this.m_traineeCheckAt = Time.time + 1f;
            long now = VikingNpc.Now;
            VikingNpc coach = (from npc in VikingNpc.All
                               where npc != this && npc.m_nview.IsValid() && npc.HasJob(VikingJob.Trainer) && npc.Zdo.GetLong(VikingNpc.TrainingUntilKey, 0L) > now && Vector3.Distance(npc.transform.position, this.transform.position) < TrainingReach
                               select npc).FirstOrDefault();
            if (coach == null)
            {
                this.StopTraining();
                return;
            }
            // A pending sit or walk task would pull the trainee away from the stand point, so it
            // is stopped. Other task kinds are kept.
            if (this.m_task != null && (this.m_task.Kind == VikingNpc.TaskKind.Sit || this.m_task.Kind == VikingNpc.TaskKind.Walk))
            {
                this.StopWork();
            }
            // Dummy practice runs only if archery practice is not possible or returns false.
            if (this.IsRanged() && this.PracticeShooting(NearestArchery(coach.transform.position, 30f)))
            {
                return;
            }
            Character dummy = NearestDummy(coach.transform.position, 8f);
            if (dummy == null)
            {
                this.StopTraining();
                return;
            }
            this.PracticeDummy(dummy);
        }

        /// <summary>
        /// Walks the NPC to a stand point 1.2 m from the dummy and then swings by hand. The AI's
        /// combat target is cleared, so only this code starts the attacks.
        /// </summary>
        private void PracticeDummy(Character dummy)
        {
            if (dummy == null)
            {
                return;
            }
            this.m_practiceTarget = null;
            // The stand point is computed once per dummy, on the side the NPC came from. If the
            // NPC stands within 0.1 m of the dummy's centre, the dummy's forward direction is used
            // instead.
            if (this.m_trainingDummy != dummy)
            {
                Vector3 direction = base.transform.position - dummy.transform.position;
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.01f)
                {
                    direction = dummy.transform.forward;
                }
                this.m_trainingStand = dummy.transform.position + direction.normalized * 1.2f;
                this.m_trainingDummy = dummy;
            }
            if (this.m_ai.GetTargetCreature() == dummy)
            {
                VikingNpc.s_targetCreature(this.m_ai) = null;
            }
            this.SetAnchor(this.m_trainingStand);
            // Nothing more happens until the NPC is within 0.8 m of the stand point on the XZ
            // plane.
            if (Utils.DistanceXZ(base.transform.position, this.m_trainingStand) > 0.8f)
            {
                return;
            }
            Vector3 to = dummy.transform.position - base.transform.position;
            to.y = 0f;
            this.m_ai.StopMoving();
            this.m_ai.LookTowards(to.normalized);
            // Swings at most every 3 s, only when no attack is running and the NPC faces the dummy
            // within 12 degrees.
            if (Time.time >= this.m_practiceAt && !this.m_character.InAttack() && this.m_ai.IsLookingTowards(to.normalized, 12f))
            {
                this.m_practiceAt = Time.time + 3f;
                // XP is granted only when the attack actually started, at most once per 5 s and
                // only below max level. A guard with an active coach nearby gets 2; everyone else
                // gets 1.
                if (this.m_character.StartAttack(dummy, false) && Time.time >= this.m_trainXpAt && this.GetLevel() < TrainingMaxLevel)
                {
                    this.m_trainXpAt = Time.time + 5f;
                    this.m_nview.InvokeRPC("VNPC_AddXp", new object[]
                    {
                        (this.GetJob() == VikingJob.Guard && this.CoachNearby()) ? 2 : 1
                    });
                }
            }
        }

        /// <summary>
        /// Clears a dummy target from the AI and forgets the current dummy and practice target.
        /// Non-dummy combat targets are left alone.
        /// </summary>
        private void StopTraining()
        {
            Character target = this.m_ai.GetTargetCreature();
            if (target != null && target.GetFaction() == global::Character.Faction.TrainingDummy)
            {
                VikingNpc.s_targetCreature(this.m_ai) = null;
            }
            this.m_trainingDummy = null;
            this.m_practiceTarget = null;
        }

        /// <summary>
        /// Grants 1 XP when the current dummy is hit. It shares m_trainXpAt with PracticeDummy, so
        /// a swing and its hit together still add XP at most once per 5 s.
        /// </summary>
        internal void OnTrainingHit(Character dummy)
        {
            if (this.m_trainingDummy == null || dummy != this.m_trainingDummy || Time.time < this.m_trainXpAt || this.GetLevel() >= TrainingMaxLevel)
            {
                return;
            }
            this.m_trainXpAt = Time.time + 5f;
            this.m_nview.InvokeRPC("VNPC_AddXp", new object[]
            {
                1
            });
        }

        /// <summary>
        /// The feast window is tracked in local Time.time, not in the ZDO.
        /// </summary>
        private bool IsFeasting()
        {
            return Time.time < this.m_feastUntil;
        }

        /// <summary>
        /// -100 stands in for an invalid view or no feast yet, making the day gap large enough to
        /// pass any schedule check.
        /// </summary>
        private int LastFeastDay()
        {
            if (!this.m_nview.IsValid())
            {
                return -100;
            }
            return this.Zdo.GetInt(VikingNpc.FeastDayKey, -100);
        }

        /// <summary>
        /// True on the feast day and the two days after it. A feast on day 10 gives true through
        /// day 12.
        /// </summary>
        private bool AfterFeast()
        {
            return VikingNpc.GameDay(VikingNpc.Now) - this.LastFeastDay() <= 2;
        }

        internal static bool IsMeadItem(ItemDrop.ItemData item)
        {
            return VikingNpc.IsHoney(item);
        }

        /// <summary>
        /// Accepts consumables with a food value that are not honey and are not the input of any
        /// cooking station. The set of cooking inputs is built lazily from ObjectDB. It holds both
        /// shared item names and prefab names, and both are checked against the item.
        /// </summary>
        internal static bool IsFoodItem(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null || VikingNpc.IsHoney(item) || item.m_shared.m_food <= 0f || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                return false;
            }
            if (!VikingNpc.s_uncookedFoodReady && ObjectDB.instance != null)
            {
                // The flag is set before the scan, so the set is built only once, and only after
                // ObjectDB exists.
                VikingNpc.s_uncookedFoodReady = true;
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    CookingStation station = ((prefab != null) ? prefab.GetComponent<CookingStation>() : null);
                    if (station != null)
                    {
                        CookingStation.ItemConversion[] conversion = station.m_conversion;
                        for (int i = 0; i < conversion.Length; i++)
                        {
                            CookingStation.ItemConversion rule = conversion[i];
                            if (!(rule.m_from == null))
                            {
                                VikingNpc.s_uncookedFood.Add(rule.m_from.m_itemData.m_shared.m_name);
                                VikingNpc.s_uncookedFood.Add(Utils.GetPrefabName(rule.m_from.gameObject));
                            }
                        }
                    }
                }
            }
            return !VikingNpc.s_uncookedFood.Contains(item.m_shared.m_name) && !(item.m_dropPrefab != null && VikingNpc.s_uncookedFood.Contains(item.m_dropPrefab.name));
        }

        internal static bool IsSettlementChest(Container container)
        {
            return VikingNpc.IsChest(container);
        }

        internal static bool IsAnyChest(Container container)
        {
            return VikingNpc.IsChestPiece(container);
        }

        /// <summary>
        /// An NPC is a resident when its base lies within 4 m of the stand point on the XZ plane.
        /// </summary>
        internal bool IsResidentOf(Vector3 standPoint)
        {
            return this.HasBase() && Utils.DistanceXZ(this.BasePosition, standPoint) < 4f;
        }

        internal int LastFeastDayPublic()
        {
            return this.LastFeastDay();
        }

        /// <summary>
        /// Each settlement level above 1 speeds work by 3%: level 1 gives 1.0 and level 5 gives
        /// 0.88. Non-workers and NPCs without a base always get 1.
        /// </summary>
        private float SettlementPace()
        {
            if (!this.HasBase() || !this.IsWorker())
            {
                return 1f;
            }
            int level = SettlementLevel.Get(this.BasePosition, false).Level;
            return 1f - 0.03f * (float)(level - 1);
        }

        /// <summary>
        /// Adds 2 mood per settlement level above 1, so level 3 gives 4. Non-workers and NPCs
        /// without a base get 0.
        /// </summary>
        private float SettlementMood()
        {
            if (!this.HasBase() || !this.IsWorker())
            {
                return 0f;
            }
            return 2f * (float)(SettlementLevel.Get(this.BasePosition, false).Level - 1);
        }

        /// <summary>
        /// Includes this NPC itself when it qualifies. Only NPCs owned by this client count,
        /// because feasts are started directly on them.
        /// </summary>
        private List<VikingNpc> LocalResidents()
        {
            return (from npc in VikingNpc.All
                    where npc.m_nview.IsValid() && npc.m_nview.IsOwner() && npc.IsWorker() && npc.HasBase() && Utils.DistanceXZ(npc.BasePosition, this.BasePosition) < 4f && !npc.IsSleeping() && !npc.IsDowned() && !npc.IsResting() && !npc.IsExhausted() && !npc.HasMedicalNeed()
                    select npc).ToList<VikingNpc>();
        }

        /// <summary>
        /// Checked every 10 s for a worker with a base that is not already feasting. A feast starts
        /// only between EveningStart and day fraction 0.72, and never while the NPC is defending.
        /// </summary>
        private void UpdateFeastSchedule()
        {
            if (Time.time < this.m_feastCheckAt || !this.IsWorker() || !this.HasBase() || this.IsFeasting() || EnvMan.instance == null)
            {
                return;
            }
            this.m_feastCheckAt = Time.time + 10f;
            float day = EnvMan.instance.GetDayFraction();
            if (day < VikingNpc.EveningStart || day > 0.72f || this.IsDefending())
            {
                return;
            }
            List<VikingNpc> residents = this.LocalResidents();
            int today = VikingNpc.GameDay(VikingNpc.Now);
            // The most recent feast of any resident counts, so one resident's recent feast holds
            // back the whole base.
            int lastFeast = (residents.Count > 0) ? residents.Max(npc => npc.LastFeastDay()) : this.LastFeastDay();
            // A base with a steward uses StewardFeastEveryDays instead of FeastEveryDays between
            // feasts.
            int gap = (VikingNpc.StewardAt(this.BasePosition) != null) ? StewardFeastEveryDays : FeastEveryDays;
            // At least 2 idle residents are needed, and at least gap days must have passed: with a
            // gap of 3 and a last feast on day 7, day 10 qualifies.
            if (residents.Count < 2 || today - lastFeast < gap)
            {
                return;
            }
            if (!SettlementLevel.HasFeastSupplies(this.BasePosition, residents.Count))
            {
                // Complains about missing supplies at most once per game day, picking variant 1 or
                // 2.
                if (this.m_feastGrumbleDay != today)
                {
                    this.m_feastGrumbleDay = today;
                    this.Say($"$vnpc_say_feast_nosupplies_{UnityEngine.Random.Range(1, 3)}");
                }
                return;
            }
            foreach (VikingNpc resident in residents)
            {
                resident.StartFeast();
            }
        }

        /// <summary>
        /// Sends VNPC_StartFeast to every valid worker whose base lies within 4 m of the stand
        /// point, passing the requesting player's id.
        /// </summary>
        internal static void StartFeastAt(Vector3 standPoint, long playerId)
        {
            foreach (VikingNpc npc in VikingNpc.All.Where(npc => npc.m_nview.IsValid() && npc.IsWorker() && npc.HasBase() && Utils.DistanceXZ(npc.BasePosition, standPoint) < 4f))
            {
                npc.m_nview.InvokeRPC("VNPC_StartFeast", new object[] { playerId });
            }
        }

        /// <summary>
        /// Only the owning client acts, and only for NPCs whose owner id equals the requesting
        /// player. Sleeping, downed, already-feasting NPCs and those with medical needs ignore the
        /// request.
        /// </summary>
        private void RPC_StartFeast(long sender, long playerId)
        {
            if (this.m_nview.IsOwner() && this.GetOwnerId() == playerId && !this.IsSleeping() && !this.IsDowned() && !this.IsFeasting() && !HasMedicalNeed())
            {
                this.StartFeast();
            }
        }

        /// <summary>
        /// Drops work, tavern time, the current task and sitting, then opens a FeastSeconds window.
        /// The first feast act comes 2 to 6 s later. The day is saved in FeastDayKey, which
        /// LastFeastDay and the schedule read.
        /// </summary>
        private void StartFeast()
        {
            this.StopWork();
            this.m_tavernUntil = 0f;
            this.m_task = null;
            this.StopSitting();
            this.m_feastUntil = Time.time + FeastSeconds;
            this.m_feastAte = false;
            this.m_reconciled = false;
            this.m_feastActAt = Time.time + UnityEngine.Random.Range(2f, 6f);
            this.Zdo.Set(VikingNpc.FeastDayKey, VikingNpc.GameDay(VikingNpc.Now), false);
            this.Say($"$vnpc_say_feast_start_{UnityEngine.Random.Range(1, 4)}");
        }

        /// <summary>
        /// Places each NPC at a fixed angle on a 3.5 m circle around the base, derived from its
        /// Uid. The high and low 32 bits are XORed, cut to int and taken modulo 360. Uid 725 gives
        /// 5 degrees.
        /// </summary>
        private Vector3 FeastSpot()
        {
            long seed = this.Uid;
            float angle = (float)(Mathf.Abs((int)(seed ^ (seed >> 32)) % 360));
            return this.BasePosition + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * 3.5f;
        }

        /// <summary>
        /// Keeps the NPC anchored at its feast spot with little wander. It acts only within 4 m of
        /// the spot, once the timer has elapsed and while the AI has no target. Acts follow every
        /// 12 to 22 s.
        /// </summary>
        private void UpdateFeastBehaviour()
        {
            this.m_ai.m_randomMoveRange = 0.5f;
            Vector3 spot = this.FeastSpot();
            this.SetAnchor(spot);
            if (Utils.DistanceXZ(base.transform.position, spot) > 4f || Time.time < this.m_feastActAt || this.m_ai.GetTargetCreature() != null)
            {
                return;
            }
            this.m_ai.LookTowards(this.BasePosition - base.transform.position);
            this.m_feastActAt = Time.time + UnityEngine.Random.Range(12f, 22f);
            // Eating and drinking happen once per feast. Both together give 20 mood and either one
            // alone or neither gives 10, plus 1 loyalty and a reconciliation attempt.
            if (!this.m_feastAte)
            {
                this.m_feastAte = true;
                // With food needs on, the NPC eats a proper meal. Otherwise it takes any food item
                // from the chests.
                bool ateMeal = Plugin.FoodNeeds.Value ? this.EatMeal(false) : this.TakeFromChests(new Func<ItemDrop.ItemData, bool>(VikingNpc.IsFoodItem));
                bool drankMead = this.TakeFromChests(new Func<ItemDrop.ItemData, bool>(VikingNpc.IsMeadItem));
                this.m_zanim.SetTrigger(ateMeal ? "eat" : "emote_toast");
                if (drankMead)
                {
                    this.Zdo.Set(VikingNpc.LastMeadKey, VikingNpc.Now);
                }
                this.ChangeMood(((ateMeal && drankMead) ? 20f : 10f));
                this.ChangeLoyalty(1);
                this.TryReconcile();
                return;
            }
            string[] emotes = new string[] { "emote_toast", "emote_cheer", "emote_dance", "emote_laugh" };
            this.m_zanim.SetTrigger(emotes[UnityEngine.Random.Range(0, emotes.Length)]);
            this.m_emotePauseUntil = Time.time + 3f;
            this.Say((UnityEngine.Random.value < 0.5f) ? $"$vnpc_say_song_{UnityEngine.Random.Range(1, 7)}" : $"$vnpc_say_feast_{UnityEngine.Random.Range(1, 6)}");
        }
    }
}
