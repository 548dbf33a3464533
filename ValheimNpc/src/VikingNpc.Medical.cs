/*
 * Runs the medical side of a hired worker: bleeding from hits, rain sickness, feigned illness, bed
 * rest and rescue by other NPCs, plus a helper that walks along planned NavMap paths.
 * OnMedicalDamage may start bleeding, and UpdateMedicine then advances the per-NPC state at most
 * once per second. That state is stored in the ZDO as flags and tick timestamps compared against
 * Now, so it is shared across the network. A downed NPC names a rescuer through that rescuer's
 * m_medicalPatient field; DriveMedicalRescue revives the patient and carries it to a bed, whose
 * claim is written on both the bed ZDO and the patient ZDO.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimNpc;

public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
{
	/// <summary>
	/// Returns true only when it issued a move this call. It returns false when there is no map,
	/// the NPC is aboard or swimming, a failed plan is cooling down, no path is held yet, or the
	/// target is under 0.05 away.
	/// </summary>
	private bool FollowNavMap(Vector3 goal, Vector3 surface, float reach, float reachUp, bool run)
	{
		Vector3 position = base.transform.position;
		NavMap navMap = NavMap.For(position, surface);
		// Clearing the path here means a later return to mapped ground starts from a fresh plan
		// instead of stale waypoints.
		if (navMap == null || m_aboard || m_character.IsSwimming())
		{
			m_mapPath.Clear();
			return false;
		}
		// After a failure, requests for roughly the same goal (within 1 m) are held back until
		// m_mapFailUntil, so a failing search is not re-run every frame.
		if (Time.time < m_mapFailUntil && Vector3.Distance(goal, m_mapFailGoal) < 1f)
		{
			return false;
		}
		if (m_mapJob != null && m_mapJob.Done)
		{
			NavMap.PathJob mapJob = m_mapJob;
			// The finished job is consumed once; nulling it lets a new request be made further
			// down in this same call.
			m_mapJob = null;
			if (mapJob.Ok && mapJob.Result.Count >= 2)
			{
				// A result planned for a goal more than 1.5 away from the current one is dropped,
				// and the held path stays unchanged.
				if (Vector3.Distance(mapJob.Goal, goal) < 1.5f)
				{
					m_mapPath.Clear();
					m_mapPath.AddRange(mapJob.Result);
					// Following starts at the second point; the first is treated as already behind
					// the NPC.
					m_mapIndex = 1;
					m_mapBest = float.MaxValue;
					if (Time.time >= m_mapOkLogAt)
					{
						m_mapOkLogAt = Time.time + 30f;
						Plugin.Log.LogDebug($"Карта: {GetDisplayName()} идёт по карте: {mapJob.Result.Count} точек, по высоте {mapJob.Result[mapJob.Result.Count - 1].y - mapJob.Result[0].y:+0.0;-0.0} м, раскрыто {mapJob.Expanded} за {mapJob.Millis:0.0} мс");
					}
				}
			}
			else
			{
				if (mapJob.Failure != null && Time.time >= m_mapLogAt)
				{
					m_mapLogAt = Time.time + 20f;
					Plugin.Log.LogDebug($"Карта: {GetDisplayName()} не нашёл пути ({mapJob.From.x:0.0}, {mapJob.From.y:0.0}, {mapJob.From.z:0.0}) → ({mapJob.Goal.x:0.0}, {mapJob.Goal.y:0.0}, {mapJob.Goal.z:0.0}) — {mapJob.Failure}; у цели: {navMap.Sketch(mapJob.Goal, 5)}; у старта: {navMap.Sketch(mapJob.From, 3)}");
				}
				m_mapPath.Clear();
				// The retry delay comes from the job itself.
				m_mapFailUntil = Time.time + mapJob.RetrySeconds;
				m_mapFailGoal = mapJob.Goal;
				return false;
			}
		}
		bool goalMoved = Vector3.Distance(goal, m_mapGoal) > 1f;
		// Strayed means more than 6 m horizontally from the waypoint currently being walked to.
		bool strayed = m_mapPath.Count > 0 && m_mapIndex < m_mapPath.Count && Utils.DistanceXZ(position, m_mapPath[m_mapIndex]) > 6f;
		if (goalMoved && m_mapPath.Count > 0)
		{
			m_mapPath.Clear();
		}
		// A new plan is requested when no job is pending, or when the goal moved, which supersedes
		// a pending job. It also needs one of: no path, a moved goal, an expired replan timer, or
		// straying. m_mapGoal is only updated here, so goalMoved is measured against the goal of
		// the last request.
		if ((m_mapJob == null || goalMoved) && ((m_mapPath.Count == 0 || goalMoved || Time.time >= m_mapPlanAt) || strayed))
		{
			m_mapGoal = goal;
			m_mapPlanAt = Time.time + MapReplanSeconds;
			m_mapJob = navMap.RequestPath(this, position, surface, Mathf.Clamp(reach, 0.8f, 3f), reachUp);
		}
		if (m_mapPath.Count == 0)
		{
			return false;
		}
		// Advances past waypoints without ever passing the last one. A point counts as done when
		// it is within MapPointReach horizontally and 1.2 vertically. It also counts when it is
		// within 1.5 and the NPC is already beyond it along the next segment: with the point at
		// (0,0,0), the next at (2,0,0) and the NPC at (0.5,0,0.3), the dot product is 1, so the
		// point is passed.
		while (m_mapIndex < m_mapPath.Count - 1)
		{
			Vector3 point = m_mapPath[m_mapIndex];
			bool reached = Utils.DistanceXZ(point, position) < MapPointReach && Mathf.Abs(point.y - position.y) < 1.2f;
			Vector3 segment = m_mapPath[m_mapIndex + 1] - point;
			segment.y = 0f;
			Vector3 offset = position - point;
			offset.y = 0f;
			bool passed = Utils.DistanceXZ(point, position) < 1.5f && Mathf.Abs(point.y - position.y) < 1.2f && Vector3.Dot(segment, offset) > 0f;
			if (!reached && !passed)
			{
				break;
			}
			m_mapIndex++;
			m_mapBest = float.MaxValue;
		}
		Vector3 target = m_mapPath[m_mapIndex];
		// Near the final waypoint the NPC steers to the exact goal instead, since the goal may lie
		// off the map's points.
		if (m_mapIndex >= m_mapPath.Count - 1 && Utils.DistanceXZ(target, position) < MapPointReach)
		{
			target = goal;
		}
		Vector3 direction = target - position;
		direction.y = 0f;
		float distance = direction.magnitude;
		// Only gains of more than 0.2 m in the closest horizontal distance count as progress and
		// reset the stuck tracking.
		if (distance < m_mapBest - 0.2f)
		{
			m_mapBest = distance;
			m_approachStuck = 0f;
			m_approachBestPos = position;
		}
		if (distance < 0.05f)
		{
			return false;
		}
		float climb = target.y - position.y;
		Vector3 velocity = m_character.GetVelocity();
		velocity.y = 0f;
		// Jumps when the target is 0.35 to 1.3 m higher and within 1.5 m, the NPC is on the
		// ground, and 0.8 s have passed since the last jump. It must also be nearly stopped
		// (horizontal speed under 0.5) or within 0.9 m.
		bool closeClimb = climb > 0.35f && climb < 1.3f && distance < 0.9f;
		if (climb > 0.35f && climb < 1.3f && distance < 1.5f && (velocity.sqrMagnitude < 0.25f || closeClimb) && m_character.IsOnGround() && Time.time >= m_mapJumpAt)
		{
			m_mapJumpAt = Time.time + 0.8f;
			m_character.Jump(false);
		}
		Vector3 currentVelocity = m_character.GetVelocity();
		currentVelocity.y = 0f;
		// Overshooting means moving faster than 1 m/s within 3 m while heading more than 60° away
		// from the target. Running is then dropped, and it is also dropped inside 1.5 m.
		bool overshooting = currentVelocity.sqrMagnitude > 1f && distance < 3f && Vector3.Angle(currentVelocity, direction) > 60f;
		// distance is at least 0.05 here, so the division yields a unit vector safely.
		m_ai.MoveTowards(direction / distance, run && !overshooting && distance > 1.5f);
		return true;
	}

	/// <summary>
	/// Like the three checks below, this returns false whenever the medical system is off, the NPC
	/// is not a worker, or its view is invalid.
	/// </summary>
	internal bool IsBleeding()
	{
		if (Plugin.MedicalSystem.Value && IsWorker() && m_nview.IsValid())
		{
			return Zdo.GetBool(BleedingKey, false);
		}
		return false;
	}

	internal bool IsSick()
	{
		if (Plugin.MedicalSystem.Value && IsWorker() && m_nview.IsValid())
		{
			// SickUntilKey holds a tick time; 0 or a past time means not sick.
			return Now < Zdo.GetLong(SickUntilKey, 0L);
		}
		return false;
	}

	internal bool IsFakingIllness()
	{
		if (Plugin.MedicalSystem.Value && IsWorker() && m_nview.IsValid())
		{
			return Now < Zdo.GetLong(FakeSickUntilKey, 0L);
		}
		return false;
	}

	internal bool IsRecovering()
	{
		if (Plugin.MedicalSystem.Value && IsWorker() && m_nview.IsValid())
		{
			// Any nonzero end time counts, even one already passed; FinishRecovery clears it in
			// UpdatePatientRest.
			return Zdo.GetLong(RecoveryUntilKey, 0L) != 0;
		}
		return false;
	}

	internal bool HasMedicalNeed()
	{
		if (!IsBleeding() && !IsSick() && !IsFakingIllness())
		{
			return IsRecovering();
		}
		return true;
	}

	/// <summary>
	/// Set just before bleeding sets health to zero, so a death caused by bleeding can be told
	/// apart. Unlike the checks above, it ignores the medical-system setting.
	/// </summary>
	internal bool MedicalDeathAllowed()
	{
		if (m_nview.IsValid())
		{
			return Zdo.GetBool(MedicalFatalKey, false);
		}
		return false;
	}

	private RainWorkPolicy RainPolicy()
	{
		// Without a base or a loaded settlement ZDO the policy is Normal. The stored int defaults
		// to 1 and is clamped to 0..2 before the cast.
		ZDO settlement = (HasBase() ? ZDOMan.instance.GetZDO(GetSettlementId()) : null);
		if (settlement == null)
		{
			return RainWorkPolicy.Normal;
		}
		return (RainWorkPolicy)Mathf.Clamp(settlement.GetInt(RainPolicyKey, 1), 0, 2);
	}

	internal static string RainPolicyToken(RainWorkPolicy policy)
	{
		return policy switch
		{
			RainWorkPolicy.AnyWeather => "$vnpc_rain_any", 
			RainWorkPolicy.Careful => "$vnpc_rain_careful", 
			_ => "$vnpc_rain_normal", 
		};
	}

	/// <summary>
	/// Rain sickness builds exposure by 1 per medicine tick. Under Normal the NPC seeks shelter
	/// from exposure 90, under Careful from 20, and under AnyWeather never.
	/// </summary>
	private bool ShouldShelterForMedicine()
	{
		if (!Plugin.MedicalSystem.Value || !IsWorker() || !EnvMan.IsWet() || InShelter())
		{
			return false;
		}
		float exposure = Zdo.GetFloat(WetExposureKey, 0f);
		RainWorkPolicy policy = RainPolicy();
		if (policy == RainWorkPolicy.AnyWeather)
		{
			return false;
		}
		if (policy != RainWorkPolicy.Careful)
		{
			return exposure >= 90f;
		}
		return exposure >= 20f;
	}

	/// <summary>
	/// Mood offset while it is wet. Careful pleases lazy NPCs (+8) and mildly annoys hard workers
	/// (-2); AnyWeather always lowers mood, most for lazy ones (-12).
	/// </summary>
	private float RainPolicyMood()
	{
		if (!Plugin.MedicalSystem.Value || !IsWorker() || !EnvMan.IsWet())
		{
			return 0f;
		}
		return RainPolicy() switch
		{
			RainWorkPolicy.Careful => HasTrait(VikingTrait.Lazy) ? 8f : (HasTrait(VikingTrait.HardWorker) ? (-2f) : 5f), 
			RainWorkPolicy.AnyWeather => HasTrait(VikingTrait.Lazy) ? (-12f) : (HasTrait(VikingTrait.HardWorker) ? (-3f) : (-8f)), 
			_ => 0f, 
		};
	}

	internal void OnMedicalDamage(HitData hit)
	{
		// Only the owner rolls for bleeding, and never while already bleeding, downed, recovering,
		// fatally marked, or within the post-treatment immunity.
		if (!Plugin.MedicalSystem.Value || hit == null || !m_nview.IsOwner() || !IsHired() || !IsWorker() || IsDowned() || IsBleeding() || MedicalDeathAllowed() || IsRecovering() || Now < Zdo.GetLong(BleedImmuneUntilKey, 0L))
		{
			return;
		}
		Character attacker = hit.GetAttacker();
		// Hits with no attacker and self-inflicted hits never cause bleeding.
		if (!(attacker is null) && attacker != m_character)
		{
			float damageRatio = hit.GetTotalDamage() / Mathf.Max(1f, m_character.GetMaxHealth());
			bool cutting = hit.m_damage.m_slash + hit.m_damage.m_pierce > hit.m_damage.m_blunt;
			// Hits below 8% of max health never bleed. The chance is 0.12 for mostly slash/pierce
			// hits and 0.03 for others, plus 0.45 times the ratio: 20 slash damage on 100 max
			// health gives 0.12 + 0.09 = 0.21.
			if (!(damageRatio < 0.08f) && !(Random.value > Mathf.Clamp01((cutting ? 0.12f : 0.03f) + damageRatio * 0.45f)))
			{
				// Time to death shrinks with hit size from 300 s to 150 s; a ratio of 0.2 gives
				// 270 s.
				long bleedTicks = TimeSpan.FromSeconds(Mathf.Lerp(300f, 150f, Mathf.Clamp01(damageRatio))).Ticks;
				Zdo.Set(BleedingKey, true);
				Zdo.Set(BleedingAtKey, Now);
				Zdo.Set(BleedingDeathKey, Now + bleedTicks);
				StopWork();
				Say("$vnpc_say_bleeding");
				MessageOwner("$vnpc_alert_bleeding " + GetNameToken(), true, false);
				MedicalAlerts.RefreshSoon();
			}
		}
	}

	private void UpdateMedicine()
	{
		if (!Plugin.MedicalSystem.Value)
		{
			m_medicalPatient = null;
			m_medicalCarryBed = null;
			m_medicalCarrying = false;
			return;
		}
		if (!IsWorker())
		{
			m_medicalPatient = null;
			m_medicalCarryBed = null;
			m_medicalCarrying = false;
			// The ZDO is only written when some medical state is actually set, so idle non-workers
			// cause no repeated writes.
			if (Zdo.GetBool(BleedingKey, false) || Zdo.GetLong(SickUntilKey, 0L) != 0L || Zdo.GetLong(FakeSickUntilKey, 0L) != 0L || Zdo.GetLong(RecoveryUntilKey, 0L) != 0L || Zdo.GetLong(PatientBedIdKey, 0L) != 0L)
			{
				ReleasePatientBed();
				Zdo.Set(BleedingKey, false);
				Zdo.Set(BleedingAtKey, 0L);
				Zdo.Set(BleedingDeathKey, 0L);
				Zdo.Set(SickUntilKey, 0L);
				Zdo.Set(FakeSickUntilKey, 0L);
				Zdo.Set(RecoveryUntilKey, 0L);
				Zdo.Set(MedicalFatalKey, false);
			}
			return;
		}
		// Everything below runs at most once per second.
		if (!(Time.time < m_medicineAt))
		{
			m_medicineAt = Time.time + 1f;
			UpdateWetIllness();
			if (IsBleeding())
			{
				StopWork();
				long deathAt = Zdo.GetLong(BleedingDeathKey, 0L);
				double secondsLeft = TimeSpan.FromTicks(Math.Max(0L, deathAt - Now)).TotalSeconds;
				if (secondsLeft <= 0.0)
				{
					// The fatal flag is written before health is zeroed, so MedicalDeathAllowed is
					// already true while the death is handled.
					Zdo.Set(MedicalFatalKey, true);
					m_character.SetHealth(0f);
					return;
				}
				if (Time.time >= m_medicalAlertAt)
				{
					// Reminders come every 15 s in the last minute, otherwise every 45 s.
					m_medicalAlertAt = Time.time + ((secondsLeft < 60.0) ? 15f : 45f);
					MessageOwner($"$vnpc_alert_bleeding_time {GetNameToken()} {Mathf.CeilToInt((float)secondsLeft)} $vnpc_seconds", true, false);
				}
			}
			if (IsDowned())
			{
				RequestMedicalRescue();
			}
			// Downed NPCs wait for rescue instead of walking to bed themselves.
			if (!IsDowned() && HasMedicalNeed())
			{
				UpdatePatientRest();
			}
		}
	}

	/// <summary>
	/// Updates rain exposure, kept within 0..600. It then rolls for real sickness and, for lazy
	/// workers, for feigned sickness.
	/// </summary>
	private void UpdateWetIllness()
	{
		if (!IsWorker() || IsDowned())
		{
			return;
		}
		float exposure = Zdo.GetFloat(WetExposureKey, 0f);
		// Walking to shelter also counts as exposure, because ShouldShelterForMedicine is true
		// exactly while the NPC is wet outside.
		bool exposed = EnvMan.IsWet() && !InShelter() && (IsWorking() || ShouldShelterForMedicine());
		// Exposure decays by 1 per tick outside and by 4 under shelter.
		exposure = (exposed ? Mathf.Min(600f, exposure + 1f) : Mathf.Max(0f, exposure - ((!InShelter()) ? 1f : 4f)));
		Zdo.Set(WetExposureKey, exposure);
		RainWorkPolicy policy = RainPolicy();
		if (exposed && !IsSick() && exposure > 60f)
		{
			// Per-tick chance above exposure 60: AnyWeather 0.006, Normal 0.003, Careful 0.0015.
			// Chilly doubles it and Northerner halves it, so a Chilly worker under Normal has
			// 0.006 per second.
			float chance = ((policy == RainWorkPolicy.AnyWeather) ? 0.006f : ((policy == RainWorkPolicy.Normal) ? 0.003f : 0.0015f)) * (HasTrait(VikingTrait.Chilly) ? 2f : (HasTrait(VikingTrait.Northerner) ? 0.5f : 1f));
			if (Random.value < chance)
			{
				long sickUntil = Now + TimeSpan.FromSeconds(DayLengthSeconds * (double)Random.Range(0.5f, 1.2f)).Ticks;
				Zdo.Set(SickUntilKey, sickUntil);
				// The bed must be assigned before RecoverySeconds runs, because that method reads
				// the infirmary flag that assignment writes.
				AssignPatientBed(out var _);
				double recovery = RecoverySeconds(90.0);
				// Recovery is counted from the end of the sickness, not from now.
				Zdo.Set(RecoveryUntilKey, sickUntil + TimeSpan.FromSeconds(recovery).Ticks);
				StopWork();
				Say("$vnpc_say_sick");
				MessageOwner("$vnpc_msg_sick " + GetNameToken(), true, false);
			}
		}
		// Feigning needs a lazy, working, otherwise healthy NPC, and happens at most once per game
		// day. It also needs rain or a mood under 35, and then has a 0.002 chance per tick.
		if (!HasTrait(VikingTrait.Lazy) || IsSick() || IsFakingIllness() || Zdo.GetInt(FakeSickDayKey, -1) == GameDay(Now) || (!EnvMan.IsWet() && Mood() >= 35f) || !IsWorking() || !(Random.value < 0.002f))
		{
			return;
		}
		Zdo.Set(FakeSickDayKey, GameDay(Now));
		long fakeSickUntil = Now + TimeSpan.FromSeconds(DayLengthSeconds * 0.2f).Ticks;
		Zdo.Set(FakeSickUntilKey, fakeSickUntil);
		// A feigned illness has no recovery tail; rest ends when the pretence does.
		Zdo.Set(RecoveryUntilKey, fakeSickUntil);
		StopWork();
		Say("$vnpc_say_fake_sick");
	}

	private void UpdatePatientRest()
	{
		long recoveryUntil = Zdo.GetLong(RecoveryUntilKey, 0L);
		// Remaining recovery is capped at the larger of 300 s and a quarter day: with 1800 s days
		// the cap is 450 s from now.
		long maxRecovery = Now + TimeSpan.FromSeconds(Math.Max(300.0, DayLengthSeconds * 0.25)).Ticks;
		if (recoveryUntil > maxRecovery)
		{
			Zdo.Set(RecoveryUntilKey, maxRecovery);
			recoveryUntil = maxRecovery;
		}
		if (!IsBleeding() && !IsSick() && !IsFakingIllness() && recoveryUntil != 0L && Now >= recoveryUntil)
		{
			FinishRecovery();
			return;
		}
		Bed bed = AssignedPatientBed();
		// A patient in an ordinary bed moves to an infirmary bed as soon as one is free.
		if (bed != null && SettlementRooms.FurnitureType(bed) != SettlementRoomType.Infirmary && FindAvailablePatientBed(medical: true) != null)
		{
			ReleasePatientBed();
			bed = null;
		}
		if (bed == null && !AssignPatientBed(out bed))
		{
			m_ai.StopMoving();
			m_zanim.SetBool(DownedAnimation, false);
			return;
		}
		Vector3 bedPosition = ((bed.m_spawnPoint != null) ? bed.m_spawnPoint.transform.position : bed.transform.position);
		// Beyond 1.5 m horizontally or vertically from the bed, the NPC walks there through its
		// anchor; only once close is it snapped onto the bed.
		if (Utils.DistanceXZ(transform.position, bedPosition) > 1.5f || Mathf.Abs(transform.position.y - bedPosition.y) > 1.5f)
		{
			m_zanim.SetBool(DownedAnimation, false);
			SetAnchor(bedPosition);
			return;
		}
		transform.position = bedPosition;
		if (bed.m_spawnPoint != null)
		{
			transform.rotation = bed.m_spawnPoint.transform.rotation;
		}
		m_ai.StopMoving();
		m_zanim.SetBool(DownedAnimation, true);
		if (IsFakingIllness() && Time.time >= m_fakeDetectedAt)
		{
			// Any working medic within 4 m exposes a faker. The 30 s delay only applies between
			// detections.
			VikingNpc medic = All.FirstOrDefault((VikingNpc n) => n != this && n.HasJob(VikingJob.Medic) && !n.IsDowned() && Vector3.Distance(n.transform.position, transform.position) < 4f);
			if (medic != null)
			{
				m_fakeDetectedAt = Time.time + 30f;
				Zdo.Set(FakeSickUntilKey, 0L);
				Zdo.Set(RecoveryUntilKey, 0L);
				ReleasePatientBed();
				m_zanim.SetBool(DownedAnimation, false);
				medic.Say("$vnpc_say_fake_caught");
			}
		}
	}

	private void FinishRecovery()
	{
		Zdo.Set(RecoveryUntilKey, 0L);
		ReleasePatientBed();
		m_zanim.SetBool(DownedAnimation, false);
		// Health is raised to at least 80% of max, and a higher value is kept.
		m_character.SetHealth(Mathf.Max(m_character.GetHealth(), m_character.GetMaxHealth() * 0.8f));
		// Passes the gap from the current mood up to 80, or zero if mood is already above 80.
		ChangeMood(Mathf.Max(0f, 80f - Mood()));
		Say("$vnpc_say_recovered");
	}

	/// <summary>
	/// Infirmary beds use the base time. Elsewhere the time is stretched to the larger of base and
	/// a quarter day, capped at triple base: base 90 with an 1800 s day gives min(270, 450) = 270.
	/// </summary>
	private double RecoverySeconds(double baseSeconds)
	{
		if (!Zdo.GetBool(PatientBedMedicalKey, false))
		{
			return Math.Min(baseSeconds * 3.0, Math.Max(baseSeconds, DayLengthSeconds * 0.25));
		}
		return baseSeconds;
	}

	private bool AssignPatientBed(out Bed bed)
	{
		bed = null;
		if (!HasBase() && !HasHome())
		{
			return false;
		}
		// Infirmary beds are tried first, then ordinary beds.
		bed = FindAvailablePatientBed(medical: true) ?? FindAvailablePatientBed(medical: false);
		if (bed == null)
		{
			return false;
		}
		ZNetView bedView = bed.GetComponent<ZNetView>();
		bedView.ClaimOwnership();
		// The link is written both ways, with each ZDOID split into its UserID and ID parts, so
		// PatientBedFree can verify the claim from either side.
		bedView.GetZDO().Set(BedPatientUserKey, Zdo.m_uid.UserID);
		bedView.GetZDO().Set(BedPatientIdKey, (long)Zdo.m_uid.ID);
		Zdo.Set(PatientBedUserKey, bedView.GetZDO().m_uid.UserID);
		Zdo.Set(PatientBedIdKey, (long)bedView.GetZDO().m_uid.ID);
		Zdo.Set(PatientBedMedicalKey, SettlementRooms.FurnitureType(bed) == SettlementRoomType.Infirmary);
		return true;
	}

	private Bed FindAvailablePatientBed(bool medical)
	{
		if (!HasBase() && !HasHome())
		{
			return null;
		}
		// The search covers MyRadius around the base, or 30 m around the home when there is no
		// base.
		Vector3 position = (HasBase() ? BasePosition : HomePosition);
		float radius = (HasBase() ? MyRadius : 30f);
		// A non-infirmary bed qualifies only if it is this NPC's home bed, or if it has no owner
		// and is nobody's home. The NPC's own home bed sorts first, then the nearest bed.
		return AreaScan.Components<Bed>(position, radius, LayerMask.GetMask(new string[2] { "piece", "piece_nonsolid" }), QueryTriggerInteraction.UseGlobal).Where((Bed b) => b != null && b.m_spawnPoint != null && PatientBedFree(b) && ((SettlementRooms.FurnitureType(b) == SettlementRoomType.Infirmary) == medical) && (medical || IsMyHomeBed(b) || (b.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_owner, 0L) == 0L && !IsSomeonesHome(b.m_spawnPoint.position)))).OrderBy((Bed b) => (!IsMyHomeBed(b)) ? 1 : 0).ThenBy((Bed b) => Vector3.Distance(transform.position, b.transform.position))
			.FirstOrDefault();
	}

	private bool IsMyHomeBed(Bed bed)
	{
		if (HasHome() && bed.m_spawnPoint != null)
		{
			// A bed is the home bed when its spawn point lies within 0.6 m of the home position.
			return Vector3.Distance(bed.m_spawnPoint.position, HomePosition) < 0.6f;
		}
		return false;
	}

	private bool PatientBedFree(Bed bed)
	{
		ZNetView bedView = bed.GetComponent<ZNetView>();
		if (bedView == null || !bedView.IsValid())
		{
			return false;
		}
		long patientId = bedView.GetZDO().GetLong(BedPatientIdKey, 0L);
		// A bed is free when it has no patient or when its patient is this NPC.
		if (patientId == 0L || (patientId == (long)((ZDOID)Zdo.m_uid).ID && bedView.GetZDO().GetLong(BedPatientUserKey, 0L) == ((ZDOID)Zdo.m_uid).UserID))
		{
			return true;
		}
		if (ZDOMan.instance == null)
		{
			// Without a ZDO manager the claim cannot be checked, so the bed is treated as taken.
			return false;
		}
		// Otherwise the named patient's ZDO is checked; if that patient no longer points back to
		// this bed, or cannot be found, the claim is stale and the bed counts as free.
		ZDO patient = ZDOMan.instance.GetZDO(new ZDOID(bedView.GetZDO().GetLong(BedPatientUserKey, 0L), (uint)patientId));
		if (patient != null && patient.GetLong(PatientBedUserKey, 0L) == bedView.GetZDO().m_uid.UserID)
		{
			return patient.GetLong(PatientBedIdKey, 0L) != (long)((ZDOID)bedView.GetZDO().m_uid).ID;
		}
		return true;
	}

	private Bed AssignedPatientBed()
	{
		ZDOID bedId = new ZDOID(Zdo.GetLong(PatientBedUserKey, 0L), (uint)Zdo.GetLong(PatientBedIdKey, 0L));
		// Resolves only when the bed instance is loaded in the scene; otherwise null is returned
		// even though the link stays stored.
		GameObject bedObject = ((bedId == ZDOID.None || ZNetScene.instance == null) ? null : ZNetScene.instance.FindInstance(bedId));
		if (bedObject != null)
		{
			return bedObject.GetComponent<Bed>();
		}
		return null;
	}

	private void ReleasePatientBed()
	{
		Bed bed = AssignedPatientBed();
		ZNetView bedView = ((bed != null) ? bed.GetComponent<ZNetView>() : null);
		// The bed's side is cleared only when it still names this NPC or is stale, so another
		// patient's claim is never erased. The NPC's own links are always cleared.
		if (bedView != null && bedView.IsValid() && PatientBedFree(bed))
		{
			bedView.ClaimOwnership();
			bedView.GetZDO().Set(BedPatientUserKey, 0L);
			bedView.GetZDO().Set(BedPatientIdKey, 0L);
		}
		Zdo.Set(PatientBedUserKey, 0L);
		Zdo.Set(PatientBedIdKey, 0L);
		Zdo.Set(PatientBedMedicalKey, false);
	}

	private bool CanMedicalRescue()
	{
		// Medics, guards and healers can always rescue. Anyone else can only do so within the
		// emergency window granted after an automatic revive.
		if (!IsDowned() && IsHired())
		{
			if (!HasJob(VikingJob.Medic) && GetJob() != VikingJob.Guard && GetCombatRole() != CombatRole.Healer)
			{
				return Now < Zdo.GetLong(EmergencyMedicUntilKey, 0L);
			}
			return true;
		}
		return false;
	}

	private void RequestMedicalRescue()
	{
		// Does nothing while some other NPC is already assigned to this patient.
		if (All.Any((VikingNpc n) => n != this && n.m_medicalPatient == this))
		{
			return;
		}
		// With the combat-only option on and an enemy within 25 m, only medics and healers are
		// chosen.
		bool fight = Plugin.ReviveMedicOnlyInCombat.Value && BaseAI.HaveEnemyInRange(m_character, transform.position, 25f);
		VikingNpc rescuer = (from n in All
			where n != this && n.m_nview.IsValid() && n.GetOwnerId() == GetOwnerId() && n.CanMedicalRescue() && (!fight || n.HasJob(VikingJob.Medic) || n.GetCombatRole() == CombatRole.Healer) && Vector3.Distance(n.transform.position, transform.position) < 60f
			orderby n.HasJob(VikingJob.Medic) ? 0 : ((n.GetJob() == VikingJob.Guard) ? 1 : 2), Vector3.Distance(n.transform.position, transform.position)
			select n).FirstOrDefault();
		if (rescuer == null && !BaseAI.HaveEnemyInRange(m_character, transform.position, 25f))
		{
			// With no rescuer and no enemy nearby, only the earliest-downed NPC of the owner
			// within 60 m may wake itself, and only after AutoReviveSeconds.
			VikingNpc firstDowned = (from n in All.Where((VikingNpc n) => n != null && n.GetOwnerId() == GetOwnerId() && n.IsHired() && Vector3.Distance(n.transform.position, transform.position) < 60f).ToList()
				where n.IsDowned()
				orderby n.Zdo.GetLong(DownedAtKey, 0L)
				select n).FirstOrDefault();
			float autoReviveSeconds = Plugin.AutoReviveSeconds.Value;
			if (firstDowned == this && autoReviveSeconds > 0f && TimeSpan.FromTicks(Now - Zdo.GetLong(DownedAtKey, Now)).TotalSeconds > autoReviveSeconds)
			{
				Revive();
				// For 180 s after waking, this NPC may rescue others, which lets the rest of a
				// downed group be revived in turn.
				Zdo.Set(EmergencyMedicUntilKey, Now + TimeSpan.FromSeconds(180.0).Ticks);
				MessageOwner("$vnpc_msg_emergency_wake " + GetNameToken(), true, false);
			}
		}
		else if (rescuer != null)
		{
			rescuer.m_medicalPatient = this;
		}
	}

	internal bool IsMedicalRescuer()
	{
		if (Plugin.MedicalSystem.Value && m_medicalPatient != null)
		{
			return !IsDowned();
		}
		return false;
	}

	/// <summary>
	/// Returns false only when there is no patient, or when the patient got up before being
	/// reached; true means the rescue still needs this NPC.
	/// </summary>
	internal bool DriveMedicalRescue(float dt)
	{
		VikingNpc medicalPatient = m_medicalPatient;
		if (medicalPatient == null || medicalPatient.m_character == null)
		{
			return false;
		}
		if (!m_medicalCarrying)
		{
			if (!medicalPatient.IsDowned())
			{
				m_medicalPatient = null;
				return false;
			}
			if (!Approach(medicalPatient.transform.position, medicalPatient.transform.position, 1.5f, dt, medicalPatient, 1.8f))
			{
				// While still walking to the patient, the method keeps returning true.
				return true;
			}
			medicalPatient.Revive();
			medicalPatient.StopBleeding();
			// The out argument stores the bed in this rescuer's field, which the carry phase then
			// walks to.
			medicalPatient.AssignPatientBed(out m_medicalCarryBed);
			medicalPatient.Zdo.Set(RecoveryUntilKey, Now + TimeSpan.FromSeconds(medicalPatient.RecoverySeconds(90.0)).Ticks);
			m_medicalCarrying = true;
			m_zanim.SetTrigger("interact");
			Say("$vnpc_say_carrying");
		}
		if (m_medicalCarryBed == null)
		{
			// Without a free bed the patient is left where it was picked up.
			FinishMedicalCarry(atBed: false);
			return true;
		}
		Vector3 bedPosition = ((m_medicalCarryBed.m_spawnPoint != null) ? m_medicalCarryBed.m_spawnPoint.transform.position : m_medicalCarryBed.transform.position);
		// The patient is held each call 0.35 m behind and 0.65 m above the carrier, rolled 90°
		// onto its side.
		medicalPatient.transform.position = transform.position - transform.forward * 0.35f + Vector3.up * 0.65f;
		medicalPatient.transform.rotation = transform.rotation * Quaternion.Euler(0f, 0f, 90f);
		medicalPatient.m_ai.StopMoving();
		medicalPatient.m_zanim.SetBool(DownedAnimation, true);
		if (Approach(bedPosition, bedPosition, 1.5f, dt, m_medicalCarryBed, 1.8f))
		{
			FinishMedicalCarry(atBed: true);
		}
		return true;
	}

	private void FinishMedicalCarry(bool atBed)
	{
		VikingNpc medicalPatient = m_medicalPatient;
		if (medicalPatient != null)
		{
			if (atBed && m_medicalCarryBed != null)
			{
				Vector3 bedPosition = ((m_medicalCarryBed.m_spawnPoint != null) ? m_medicalCarryBed.m_spawnPoint.transform.position : m_medicalCarryBed.transform.position);
				medicalPatient.transform.position = bedPosition;
				if (m_medicalCarryBed.m_spawnPoint != null)
				{
					medicalPatient.transform.rotation = m_medicalCarryBed.m_spawnPoint.transform.rotation;
				}
			}
			// The downed animation stays on either way; UpdatePatientRest takes over and switches
			// it off when needed.
			medicalPatient.m_zanim.SetBool(DownedAnimation, true);
		}
		m_medicalPatient = null;
		m_medicalCarryBed = null;
		m_medicalCarrying = false;
	}

	internal void StopBleeding()
	{
		if (!IsBleeding())
		{
			return;
		}
		// Only the owner may write the ZDO, so others forward the request by RPC.
		if (!m_nview.IsOwner())
		{
			m_nview.InvokeRPC("VNPC_StopBleeding", Array.Empty<object>());
			return;
		}
		double bleedSeconds = TimeSpan.FromTicks(Math.Max(0L, Now - Zdo.GetLong(BleedingAtKey, Now))).TotalSeconds;
		Zdo.Set(BleedingKey, false);
		Zdo.Set(BleedingDeathKey, 0L);
		// Grants 120 s in which new hits cannot start bleeding again.
		Zdo.Set(BleedImmuneUntilKey, Now + TimeSpan.FromSeconds(120.0).Ticks);
		AssignPatientBed(out var _);
		// The bed is assigned before recovery is computed, so the infirmary flag is current.
		// Recovery is 90 s plus 0.75 of the bleeding time, counting at most 300 s: 200 s of
		// bleeding gives 240 s, before the non-infirmary stretch.
		Zdo.Set(RecoveryUntilKey, Now + TimeSpan.FromSeconds(RecoverySeconds(90.0 + Math.Min(bleedSeconds, 300.0) * 0.75)).Ticks);
		HealEffect(transform.position);
		Say("$vnpc_say_bleeding_stopped");
		MedicalAlerts.RefreshSoon();
	}
}
