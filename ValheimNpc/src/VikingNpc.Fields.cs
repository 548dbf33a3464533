/*
 * Declares the per-instance state of the partial VikingNpc component: float timestamps, integer
 * day and week stamps, counters and keyed collections. Most scalar fields start at -1 or another
 * negative value, and every collection is created empty when the component is constructed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// Holds exactly four integers; the array reference is readonly, so only its entries can
        /// change.
        /// </summary>
        private readonly int[] m_tintSignature = new int[4];
        /// <summary>
        /// Maps a long key to a float for each entry; it starts empty and only its contents can
        /// change.
        /// </summary>
        private readonly Dictionary<long, float> m_caughtBy = new Dictionary<long, float>();
        private float m_staggerSeed = -1f;
        private float m_seatedSince = -1f;
        private int m_actionsDay = -1;
        private int m_luckyDay = -1;
        private float m_reviveStartedAt = -1f;
        private int m_greetDay = -1;
        private readonly HashSet<string> m_supplies = new HashSet<string>();
        private readonly Dictionary<ZDOID, float> m_fedAt = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Starts at -1000 rather than -1, setting the recorded hunt far below zero.
        /// </summary>
        private float m_huntedAt = -1000f;
        /// <summary>
        /// Keyed by string, so at most one SortMove is stored per key.
        /// </summary>
        private readonly Dictionary<string, SortMove> m_sortMoves = new Dictionary<string, SortMove>();
        private readonly Dictionary<Vector3Int, float> m_badSowSpots = new Dictionary<Vector3Int, float>();
        private readonly List<(EffectArea, float)> m_fires = new List<(EffectArea, float)>();
        private float m_moveGoalAt = -10f;
        private readonly Dictionary<int, int> m_mastery = new Dictionary<int, int>();
        private int m_patrolIndex = -1;
        private int m_routeStep = 1;
        private readonly List<ZDOID> m_sightings = new List<ZDOID>();
        private readonly List<ZDOID> m_knownPrey = new List<ZDOID>();
        private int m_rainSayDay = -1;
        private Vector2 m_appliedScale = Vector2.one;
        private readonly List<Vector3> m_mapPath = new List<Vector3>();
        private float m_minerIdleSince = -1f;
        private float m_moodTarget = MoodStart;
        private readonly List<(string, float)> m_sayQueue = new List<(string, float)>();
        private readonly List<Vector3> m_memoryPath = new List<Vector3>();
        private readonly List<Vector3> m_stairRoute = new List<Vector3>();
        private int m_sidestepSide = 1;
        private float m_jumpedAt = -10f;
        private readonly List<(Door, float)> m_openedDoors = new List<(Door, float)>();
        private float m_grumbleTimer = 60f;
        private float m_awayMealAt = -1f;
        private float m_lonerPace = 1f;
        private float m_lastTickAt = -1f;
        /// <summary>
        /// A property rather than a field, defaulting to half a second.
        /// </summary>
        private float TickSeconds { get; set; } = 0.5f;
        private float m_moveNoteAt = -10f;
        private float m_gaveUpAt = -10f;
        private float m_relationTimer = 20f;
        private float m_lastDrinkTime = -999f;
        /// <summary>
        /// This array and the two below are sized from SenseAngles.Length at construction, so each
        /// direction, free value and hole flag shares an index with one sense angle.
        /// </summary>
        private readonly Vector3[] m_rayDirs = new Vector3[SenseAngles.Length];
        private readonly float[] m_rayFree = new float[SenseAngles.Length];
        private readonly bool[] m_rayHole = new bool[SenseAngles.Length];
        private float m_rayAt = -10f;
        private float m_myRadius = -1f;
        private readonly HashSet<Player> m_solidFor = new HashSet<Player>();
        private readonly Dictionary<int, float> m_healedAt = new Dictionary<int, float>();
        private int m_feastGrumbleDay = -1;
        private Quaternion m_shipSlotRot = Quaternion.identity;
        private readonly List<(Collider, Collider)> m_shipCollisions = new List<(Collider, Collider)>();
        private int m_rareWeek = -1;
        private readonly List<VikingTrait> m_traits = new List<VikingTrait>();
        private int m_curiousDay = -1;
        private float m_leavingSince = -1f;
        /// <summary>
        /// Starts as the CombatRole whose underlying integer is -1, produced by a cast rather than
        /// a named member.
        /// </summary>
        private CombatRole m_warPaintRole = (CombatRole)(-1);
        private int m_jobsPrimary = -1;
        private readonly List<VikingJob> m_jobs = new List<VikingJob>();
        private readonly Dictionary<int, float> m_blacklist = new Dictionary<int, float>();
        private readonly List<PendingPlant> m_pendingPlants = new List<PendingPlant>();
        /// <summary>
        /// Each int key maps to a named tuple of two flags, a direction and an until time.
        /// </summary>
        private readonly Dictionary<int, (bool ok, bool needStand, Vector3 dir, float until)> m_fellPlans = new Dictionary<int, (bool, bool, Vector3, float)>();
        private float m_felledAt = -1000f;
        private readonly Dictionary<string, float> m_reservedSupply = new Dictionary<string, float>();
        private float m_outOfReachSince = -1f;
        /// <summary>
        /// Like the other day stamps, this starts at -1.
        /// </summary>
        private int m_auroraCheeredDay = -1;
    }
}
