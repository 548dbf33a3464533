/*
 * Holds the integer keys under which a viking keeps its state in ZDOs. Each field is computed
 * once, when the class is first initialized, by GetStableHashCode over a fixed "vnpc_" string.
 * Reads and writes go through these fields, as in SetHome and RPC_SetBase, so a stored value is
 * found only by the hash of the exact text, and renaming a string leaves values saved under the
 * old key unread. Most keys live on the viking's own ZDO, but the BedClaim keys are written into a
 * bed's ZDO, and LiveBedClaimant checks the two sides against each other.
 */
namespace ValheimNpc;

// Ключи ZDO варга: всё его состояние живёт в ZDO, чтобы пережить выгрузку зоны и перезапуск.
public partial class VikingNpc
{
    // Найм, хозяин, долг, верность
    internal static readonly int OwnerIdKey = "vnpc_owner_id".GetStableHashCode();
    internal static readonly int OwnerNameKey = "vnpc_owner_name".GetStableHashCode();
    internal static readonly int HiredAtKey = "vnpc_hired_at".GetStableHashCode();
    internal static readonly int DebtKey = "vnpc_debt".GetStableHashCode();
    internal static readonly int DebtDeadlineKey = "vnpc_debt_deadline".GetStableHashCode();
    internal static readonly int PaidDayKey = "vnpc_paid_day".GetStableHashCode();
    internal static readonly int BonusAskDayKey = "vnpc_bonus_ask_day".GetStableHashCode();
    internal static readonly int BonusPaidDayKey = "vnpc_bonus_paid_day".GetStableHashCode();
    internal static readonly int OvertimeKey = "vnpc_overtime".GetStableHashCode();
    internal static readonly int OvertimeDayKey = "vnpc_overtime_day".GetStableHashCode();
    internal static readonly int BurnoutDayKey = "vnpc_burnout_day".GetStableHashCode();
    internal static readonly int DemandKey = "vnpc_demand".GetStableHashCode();
    internal static readonly int DemandDayKey = "vnpc_demand_day".GetStableHashCode();
    internal static readonly int LoyaltyKey = "vnpc_loyalty".GetStableHashCode();
    internal static readonly int LoyaltyDayKey = "vnpc_loyalty_day".GetStableHashCode();
    internal static readonly int LoyaltyWarnedKey = "vnpc_loyalty_warned".GetStableHashCode();
    internal static readonly int BetrayAtKey = "vnpc_betray_at".GetStableHashCode();
    internal static readonly int CheatedByKey = "vnpc_cheated_by".GetStableHashCode();
    internal static readonly int VouchedKey = "vnpc_vouched".GetStableHashCode();
    internal static readonly int LeaveAtKey = "vnpc_leave_at".GetStableHashCode();
    internal static readonly int LeaveNowKey = "vnpc_leave_now".GetStableHashCode();
    internal static readonly int LentFromKey = "vnpc_lent_from".GetStableHashCode();
    internal static readonly int LentFromNameKey = "vnpc_lent_from_name".GetStableHashCode();
    internal static readonly int LentUntilKey = "vnpc_lent_until".GetStableHashCode();
    /// <summary>
    /// RPC_SetBase sets this to true when a banner is chosen, unless the viking is a trader.
    /// </summary>
    internal static readonly int WorkerKey = "vnpc_is_worker".GetStableHashCode();
    internal static readonly int TraitsKey = "vnpc_traits".GetStableHashCode();
    internal static readonly int SulkDayKey = "vnpc_sulk_day".GetStableHashCode();

    // Личность и облик
    internal static readonly int UidKey = "vnpc_uid".GetStableHashCode();
    internal static readonly int InitKey = "vnpc_initialized".GetStableHashCode();
    internal static readonly int NameKey = "vnpc_name".GetStableHashCode();
    internal static readonly int TierKey = "vnpc_tier".GetStableHashCode();
    internal static readonly int LevelKey = "vnpc_level".GetStableHashCode();
    internal static readonly int XpKey = "vnpc_xp_points".GetStableHashCode();
    internal static readonly int PrestigeKey = "vnpc_prestige".GetStableHashCode();
    internal static readonly int KillsKey = "vnpc_kills".GetStableHashCode();
    internal static readonly int BossKillsKey = "vnpc_boss_kills".GetStableHashCode();
    internal static readonly int SpecsKey = "vnpc_specs".GetStableHashCode();
    internal static readonly int MasteryKey = "vnpc_mastery".GetStableHashCode();
    internal static readonly int WorkDoneKey = "vnpc_work_done".GetStableHashCode();
    /// <summary>
    /// Holds a VikingAge number, so the enum's member order decides how a stored age reads back;
    /// the translation token is also built from that number.
    /// </summary>
    internal static readonly int AgeKey = "vnpc_age".GetStableHashCode();
    internal static readonly int BornKey = "vnpc_born".GetStableHashCode();
    internal static readonly int OriginKey = "vnpc_origin".GetStableHashCode();
    internal static readonly int NativeBiomeKey = "vnpc_native_biome".GetStableHashCode();
    internal static readonly int HeightKey = "vnpc_height".GetStableHashCode();
    internal static readonly int BuildKey = "vnpc_build".GetStableHashCode();
    internal static readonly int OutfitKey = "vnpc_outfit".GetStableHashCode();
    internal static readonly int OutfitChoiceKey = "vnpc_outfit_choice".GetStableHashCode();
    internal static readonly int HatChoiceKey = "vnpc_hat_choice".GetStableHashCode();
    internal static readonly int HatDefaultKey = "vnpc_hat_default".GetStableHashCode();
    internal static readonly int ShieldStyleKey = "vnpc_shield_style".GetStableHashCode();
    internal static readonly int LookVersionKey = "vnpc_look_version".GetStableHashCode();
    internal static readonly int SharpenKey = "vnpc_sharpen".GetStableHashCode();
    /// <summary>
    /// Holds a CombatRole number, where 0 (CombatRole.None) stands for a role that has not been
    /// chosen yet.
    /// </summary>
    internal static readonly int CombatRoleKey = "vnpc_combat_role".GetStableHashCode();
    internal static readonly int RelationsKey = "vnpc_relations".GetStableHashCode();
    internal static readonly int MoodKey = "vnpc_mood".GetStableHashCode();
    internal static readonly int MopeUntilKey = "vnpc_mope_until".GetStableHashCode();
    internal static readonly int LuckyDayKey = "vnpc_lucky_day".GetStableHashCode();
    internal static readonly int DreamDayKey = "vnpc_dream_day".GetStableHashCode();
    internal static readonly int RumorDayKey = "vnpc_rumor_day".GetStableHashCode();
    internal static readonly int SearchBonusKey = "vnpc_search_bonus".GetStableHashCode();
    internal static readonly int MinerIdleKey = "vnpc_miner_idle".GetStableHashCode();
    internal static readonly int CookRecipesKey = "vnpc_cook_recipes".GetStableHashCode();
    internal static readonly int FarmSkipKey = "vnpc_farm_skip".GetStableHashCode();
    internal static readonly int HuntSkipKey = "vnpc_hunt_skip".GetStableHashCode();
    internal static readonly int TreeSkipKey = "vnpc_tree_skip".GetStableHashCode();
    internal static readonly int PendingPlantsKey = "vnpc_pending_plants".GetStableHashCode();
    internal static readonly int RequestKey = "vnpc_request".GetStableHashCode();
    internal static readonly int RequestDayKey = "vnpc_request_day".GetStableHashCode();
    internal static readonly int SupplyKey = "vnpc_supply".GetStableHashCode();
    internal static readonly int SupplyAtKey = "vnpc_supply_at".GetStableHashCode();
    internal static readonly int TrainingUntilKey = "vnpc_training_until".GetStableHashCode();
    internal static readonly int GuardAssignKey = "vnpc_guard_assign".GetStableHashCode();
    internal static readonly int GuardPostKey = "vnpc_guard_post_pos".GetStableHashCode();
    internal static readonly int GuardShiftPrefKey = "vnpc_guard_shift_pref".GetStableHashCode();

    // Приказы и режим
    internal static readonly int ModeKey = "vnpc_mode".GetStableHashCode();
    internal static readonly int FollowKey = "vnpc_follow".GetStableHashCode();
    internal static readonly int FormationShapeKey = "vnpc_formation_shape".GetStableHashCode();
    internal static readonly int PassiveKey = "vnpc_passive".GetStableHashCode();
    internal static readonly int PassiveUntilKey = "vnpc_passive_until".GetStableHashCode();
    internal static readonly int LootKey = "vnpc_loot".GetStableHashCode();
    internal static readonly int MimicKey = "vnpc_mimic".GetStableHashCode();
    internal static readonly int RelaxPointKey = "vnpc_relax_point".GetStableHashCode();
    internal static readonly int FatigueKey = "vnpc_fatigue".GetStableHashCode();
    internal static readonly int FatigueAtKey = "vnpc_fatigue_at".GetStableHashCode();
    internal static readonly int CompanionSleepKey = "vnpc_companion_sleep".GetStableHashCode();
    internal static readonly int BaseRestKey = "vnpc_base_rest".GetStableHashCode();
    /// <summary>
    /// Holds a single VikingJob number, while JobsKey below holds several of them joined by commas.
    /// Because the numbers themselves are stored, VikingJob members must keep their order, and new
    /// ones go at the end.
    /// </summary>
    internal static readonly int JobKey = "vnpc_job".GetStableHashCode();
    internal static readonly int JobsKey = "vnpc_jobs".GetStableHashCode();
    internal static readonly int PortalPendingKey = "vnpc_portal_pending".GetStableHashCode();
    internal static readonly int PortalPosKey = "vnpc_portal_pos".GetStableHashCode();
    internal static readonly int NoTeleportKey = "vnpc_no_teleport".GetStableHashCode();
    internal static readonly int FieldKindKey = "vnpc_field_order_kind".GetStableHashCode();
    internal static readonly int FieldCenterKey = "vnpc_field_order_center".GetStableHashCode();
    internal static readonly int FieldRadiusKey = "vnpc_field_order_radius".GetStableHashCode();
    internal static readonly int OrdersKey = "vnpc_orders".GetStableHashCode();
    internal static readonly int WorkerCallPlayerKey = "vnpc_worker_call_player".GetStableHashCode();
    internal static readonly int WorkerCallUntilKey = "vnpc_worker_call_until".GetStableHashCode();
    internal static readonly int WorkerCallWaitingKey = "vnpc_worker_call_waiting".GetStableHashCode();

    // Знамя (база) и поселение
    internal static readonly int HasBaseKey = "vnpc_has_base".GetStableHashCode();
    internal static readonly int BaseKey = "vnpc_base_pos".GetStableHashCode();
    /// <summary>
    /// RelinkHome overwrites this pair when the stored ID no longer resolves to a banner but a
    /// banner is found within 4 m of the saved base position, for example after IDs change on a
    /// world reload. It then zeroes the home-check timer so the loss flags are recomputed.
    /// </summary>
    internal static readonly int BaseUserKey = "vnpc_base_user".GetStableHashCode();
    internal static readonly int BaseIdKey = "vnpc_base_id".GetStableHashCode();
    internal static readonly int BaseNameKey = "vnpc_base_name".GetStableHashCode();
    internal static readonly int AwaySinceKey = "vnpc_away_since".GetStableHashCode();
    internal static readonly int PriorityKey = "vnpc_priority".GetStableHashCode();
    internal static readonly int RaidPolicyKey = "vnpc_raid_policy".GetStableHashCode();
    internal static readonly int RainPolicyKey = "vnpc_rain_policy".GetStableHashCode();
    internal static readonly int ProtectTreesKey = "vnpc_protect_trees".GetStableHashCode();
    internal static readonly int NpcRadiusKey = "vnpc_npc_work_radius".GetStableHashCode();

    // Кровать и сон (на варге); владелец кровати пишется в её ZDO (BedClaim...)
    internal static readonly int HasHomeKey = "vnpc_has_home".GetStableHashCode();
    internal static readonly int HomeKey = "vnpc_home_pos".GetStableHashCode();
    internal static readonly int HomeRotKey = "vnpc_home_rot".GetStableHashCode();
    /// <summary>
    /// This pair names the viking's bed as a ZDOID: the UserID, plus the uint ID widened to long.
    /// Readers rebuild it as new ZDOID(user, (uint)id). A pair of zeros gives an ID for which
    /// IsNone is true, and ReleaseBedClaim then treats the viking as having no bed.
    /// </summary>
    internal static readonly int BedUserKey = "vnpc_bed_user".GetStableHashCode();
    internal static readonly int BedIdKey = "vnpc_bed_id".GetStableHashCode();
    /// <summary>
    /// MarkBedClaim writes these three into the bed's ZDO, not the viking's: the claimant's user
    /// part, its ID and its name token. GetBedClaimant reads a zero user together with a zero ID as
    /// a free bed, and ReleaseBedClaim resets them to 0, 0 and "".
    /// </summary>
    internal static readonly int BedClaimUserKey = "vnpc_bed_claim_user".GetStableHashCode();
    /// <summary>
    /// A claim counts only while it and the viking's BedUser/BedId pair point at each other. For
    /// example, if viking A's claim is still on bed 1 after A's own keys were rewritten to bed 2,
    /// LiveBedClaimant returns null for bed 1, and BedFree lets another viking take it.
    /// </summary>
    internal static readonly int BedClaimIdKey = "vnpc_bed_claim_id".GetStableHashCode();
    internal static readonly int BedClaimNameKey = "vnpc_bed_claim_name".GetStableHashCode();
    /// <summary>
    /// OrderGoHome sets this to true. TeleportHome clears it, and OrderGoHome uses TeleportHome
    /// when the destination is farther than HomeWalkDistance. Otherwise UpdateHome clears it once
    /// the viking is within 3 m of the destination on the XZ plane. While it is set, UpdateHome
    /// does nothing beyond the walk.
    /// </summary>
    internal static readonly int GoingHomeKey = "vnpc_going_home".GetStableHashCode();
    /// <summary>
    /// FallAsleep and WakeUp each check this flag first, so repeated calls do nothing. They also
    /// switch the body to kinematic and back, so the flag and the physics state always change
    /// together.
    /// </summary>
    internal static readonly int SleepingKey = "vnpc_sleeping".GetStableHashCode();
    internal static readonly int SleptKey = "vnpc_slept".GetStableHashCode();
    internal static readonly int MissedNightsKey = "vnpc_missed_nights".GetStableHashCode();
    internal static readonly int RestUntilKey = "vnpc_rest_until".GetStableHashCode();
    internal static readonly int JoinAfterRestKey = "vnpc_join_after_rest".GetStableHashCode();

    // Нужды
    internal static readonly int LastMeadKey = "vnpc_last_mead".GetStableHashCode();
    internal static readonly int LastFoodKey = "vnpc_last_food".GetStableHashCode();
    internal static readonly int BathDayKey = "vnpc_bath_day".GetStableHashCode();
    internal static readonly int TavernDayKey = "vnpc_tavern_day".GetStableHashCode();
    internal static readonly int FeastDayKey = "vnpc_feast_day".GetStableHashCode();
    internal static readonly int WetExposureKey = "vnpc_wet_exposure".GetStableHashCode();

    // Раны, болезнь, лазарет
    internal static readonly int DownedKey = "vnpc_downed".GetStableHashCode();
    internal static readonly int DownedAtKey = "vnpc_downed_at".GetStableHashCode();
    internal static readonly int BleedingKey = "vnpc_bleeding".GetStableHashCode();
    internal static readonly int BleedingAtKey = "vnpc_bleeding_at".GetStableHashCode();
    internal static readonly int BleedingDeathKey = "vnpc_bleeding_death".GetStableHashCode();
    internal static readonly int BleedImmuneUntilKey = "vnpc_bleed_immune_until".GetStableHashCode();
    internal static readonly int ReviveTrustAtKey = "vnpc_revive_trust_at".GetStableHashCode();
    internal static readonly int SickUntilKey = "vnpc_sick_until".GetStableHashCode();
    internal static readonly int FakeSickUntilKey = "vnpc_fake_sick_until".GetStableHashCode();
    internal static readonly int FakeSickDayKey = "vnpc_fake_sick_day".GetStableHashCode();
    internal static readonly int RecoveryUntilKey = "vnpc_recovery_until".GetStableHashCode();
    internal static readonly int MedicalFatalKey = "vnpc_medical_fatal".GetStableHashCode();
    internal static readonly int EmergencyMedicUntilKey = "vnpc_emergency_medic_until".GetStableHashCode();
    internal static readonly int PatientBedUserKey = "vnpc_patient_bed_user".GetStableHashCode();
    internal static readonly int PatientBedIdKey = "vnpc_patient_bed_id".GetStableHashCode();
    internal static readonly int PatientBedMedicalKey = "vnpc_patient_bed_medical".GetStableHashCode();
    internal static readonly int BedPatientUserKey = "vnpc_bed_patient_user".GetStableHashCode();
    internal static readonly int BedPatientIdKey = "vnpc_bed_patient_id".GetStableHashCode();

    // Вражда, дуэли, разбойники, фракции
    internal static readonly int HostileToKey = "vnpc_hostile_to".GetStableHashCode();
    internal static readonly int HostileNameKey = "vnpc_hostile_name".GetStableHashCode();
    internal static readonly int BountyKey = "vnpc_is_bounty".GetStableHashCode();
    internal static readonly int BountySeenKey = "vnpc_bounty_seen".GetStableHashCode();
    internal static readonly int DuelWithKey = "vnpc_duel_with".GetStableHashCode();
    internal static readonly int DuelUntilKey = "vnpc_duel_until".GetStableHashCode();
    internal static readonly int DuelWonByKey = "vnpc_duel_won_by".GetStableHashCode();
    internal static readonly int DuelGraceWithKey = "vnpc_duel_grace_with".GetStableHashCode();
    internal static readonly int DuelGraceUntilKey = "vnpc_duel_grace_until".GetStableHashCode();
    internal static readonly int SurrenderedKey = "vnpc_surrendered".GetStableHashCode();
    internal static readonly int SurrenderedAtKey = "vnpc_surrendered_at".GetStableHashCode();
    internal static readonly int FormerOutlawKey = "vnpc_former_outlaw".GetStableHashCode();
    internal static readonly int OutlawProgressionKey = "vnpc_outlaw_progression".GetStableHashCode();
    internal static readonly int PoachTriedKey = "vnpc_poach_tried".GetStableHashCode();
    /// <summary>
    /// Holds a VikingFaction number, where 0 (None) marks a viking who is not a settlement
    /// resident.
    /// </summary>
    internal static readonly int FactionKey = "vnpc_faction".GetStableHashCode();
    /// <summary>
    /// Holds an NpcRole number. Worker is 0 and Farmer is an alias of it, so a stored 0 reads back
    /// as Worker.
    /// </summary>
    internal static readonly int NpcRoleKey = "vnpc_npc_role".GetStableHashCode();

    // Странники: торговец, кузнец, отшельник, беженец, новичок, гость, поручения
    internal static readonly int TraderKey = "vnpc_is_trader".GetStableHashCode();
    internal static readonly int TraderSeatKey = "vnpc_trader_seat".GetStableHashCode();
    internal static readonly int TraderSeatSetKey = "vnpc_trader_seat_set".GetStableHashCode();
    internal static readonly int TraderStageKey = "vnpc_trader_stage".GetStableHashCode();
    internal static readonly int TraderDebtDaysKey = "vnpc_trader_debt_days".GetStableHashCode();
    internal static readonly int TraderGraceKey = "vnpc_trader_grace".GetStableHashCode();
    internal static readonly int TraderKillsKey = "vnpc_trader_kills".GetStableHashCode();
    internal static readonly int TraderLastDayKey = "vnpc_trader_last_day".GetStableHashCode();
    internal static readonly int TraderPrepaidKey = "vnpc_trader_prepaid".GetStableHashCode();
    internal static readonly int TraderTickKey = "vnpc_trader_tick".GetStableHashCode();
    internal static readonly int SmithKey = "vnpc_is_smith".GetStableHashCode();
    internal static readonly int HermitKey = "vnpc_is_hermit".GetStableHashCode();
    internal static readonly int HermitPosKey = "vnpc_hermit_pos".GetStableHashCode();
    internal static readonly int HermitAskedKey = "vnpc_hermit_asked".GetStableHashCode();
    internal static readonly int RefugeeKey = "vnpc_is_refugee".GetStableHashCode();
    internal static readonly int NewcomerKey = "vnpc_newcomer".GetStableHashCode();
    internal static readonly int NewcomerPosKey = "vnpc_newcomer_pos".GetStableHashCode();
    internal static readonly int GuestedKey = "vnpc_guested".GetStableHashCode();
    internal static readonly int GuestBedKey = "vnpc_guest_bed".GetStableHashCode();
    internal static readonly int GuestBedRotKey = "vnpc_guest_bed_rot".GetStableHashCode();
    internal static readonly int GuestSleepKey = "vnpc_guest_sleep".GetStableHashCode();
    internal static readonly int QuestWaitPosKey = "vnpc_quest_wait_pos".GetStableHashCode();
    internal static readonly int QuestWaitUntilKey = "vnpc_quest_wait_until".GetStableHashCode();
    internal static readonly int QuestGratefulKey = "vnpc_quest_grateful".GetStableHashCode();
    internal static readonly int EscortPlayerKey = "vnpc_escort_player".GetStableHashCode();
    internal static readonly int EscortDestKey = "vnpc_escort_dest".GetStableHashCode();
    internal static readonly int EscortRewardKey = "vnpc_escort_reward".GetStableHashCode();
    internal static readonly int EscortUntilKey = "vnpc_escort_until".GetStableHashCode();
    internal static readonly int EscortArrivedKey = "vnpc_escort_arrived".GetStableHashCode();
}
