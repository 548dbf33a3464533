/*
 * Holds the plain data records and enums that VikingNpc's other parts use for speech, work tasks,
 * chest labels, orders and movement, plus a storage test for chests. It also holds a Harmony
 * prefix on Bed.Interact that gives VikingNpc.TryChooseBed the first chance to handle a player's
 * bed press. The records carry only state; any logic that uses them lives outside this file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Event = UnityEngine.Event;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ValheimNpc
{
    public partial class VikingNpc : MonoBehaviour, Interactable, TextReceiver
    {
        /// <summary>
        /// A container qualifies only when IsChest accepts it and its piece faction matches this
        /// NPC's Faction(). It must also hold at least one item that IsHoney accepts, so an empty
        /// chest of the right faction still returns false, because Any over no items is false.
        /// </summary>
        private bool IsPersistentStorage(Container c)
        {
            if (!IsChest(c) || NpcSettlements.PieceFaction(c) != Faction())
            {
                return false;
            }
            return c.GetInventory().GetAllItems().Any(IsHoney);
        }

        private sealed class QueuedSpeech
        {
            public VikingNpc Npc;

            public string Line;
        }

        /// <summary>
        /// A Spec created with only Id set keeps 1 for Damage, Taken, Health, Heal and Taunt, and 0
        /// for Lifesteal.
        /// </summary>
        internal sealed class Spec
        {
            public string Id;

            public float Damage = 1f;

            public float Taken = 1f;

            public float Health = 1f;

            public float Heal = 1f;

            public float Taunt = 1f;

            public float Lifesteal;
        }

        private sealed class ChestLabel
        {
            public readonly HashSet<string> Kinds = new HashSet<string>();

            public readonly List<string> Words = new List<string>();

            public readonly HashSet<VikingJob> Jobs = new HashSet<VikingJob>();

            public bool Private;

            public float At;

            /// <summary>
            /// Empty is true only when Private is unset and Kinds, Words and Jobs are all empty.
            /// For example, a label with Private set but no words or jobs is not Empty.
            /// </summary>
            public bool Empty
            {
                get
                {
                    if (!Private && Kinds.Count == 0 && Words.Count == 0)
                    {
                        return Jobs.Count == 0;
                    }
                    return false;
                }
            }
        }

        private sealed class WorkTask
        {
            public TaskKind Kind;

            public Component Target;

            public Collider Collider;

            public Vector3 Point;

            public float Reach;

            public string Item;

            public string PrefabName;

            public bool IsFuel;

            public int Count;

            public bool HasStand;

            public Vector3 Stand;

            public ItemDrop.ItemData Tool;

            public uint LastRevision;

            public bool Swung;

            public bool Repositioned;

            public bool CameCloser;

            public Vector3 AimFacing;

            public string TreePrefab;

            public Vector3 TreePos;

            public Func<WorkTask, bool> Act;

            public Func<bool> Valid;

            public bool NoTarget;

            /// <summary>
            /// StartedAt reads Time.time when the task object is created, not when its Act first
            /// runs.
            /// </summary>
            public float StartedAt = Time.time;

            public float Cooldown = 1f;
        }

        private struct Need
        {
            public Component Station;

            public string Item;

            public string PrefabName;

            public bool IsFuel;

            public int Count;
        }

        private struct Order
        {
            public long Player;

            public string Prefab;

            public int Stack;

            public int Day;
        }

        private struct SortMove
        {
            public Container Source;

            public Container Destination;

            public float Until;
        }

        private struct PendingPlant
        {
            public Vector3 Position;

            public string Crop;

            public float Until;
        }

        private struct Crop
        {
            public GameObject Sapling;

            public string Seed;
        }

        internal enum FormationShape
        {
            Column,
            Wedge,
            Ring
        }

        internal enum MoveNote
        {
            None,
            Arrived,
            Direct,
            Path,
            Door,
            Sidestep,
            Back,
            Jump,
            Detour,
            Memory,
            Stairs,
            Stuck,
            StepBack,
            Scrape,
            Bypass
        }

        private enum TaskKind
        {
            Hit,
            Pick,
            Plant,
            Feed,
            Withdraw,
            Deposit,
            Repair,
            CookTake,
            CookAdd,
            PutItem,
            FeedAnimal,
            Drink,
            BrewTap,
            BrewAdd,
            Honey,
            CookWatch,
            Sit,
            Walk,
            Ask,
            Custom,
            Cull,
            // удар по дереву и по камню — та же задача Hit
            Fell = Hit,
            /// <summary>
            /// Because both aliases equal Hit, a switch on TaskKind cannot give Fell or Mine a case
            /// of their own.
            /// </summary>
            Mine = Hit
        }

        private enum GuardShift
        {
            Always,
            SleepsAtNight,
            SleepsByDay
        }

        private enum FieldKind
        {
            None,
            Chop,
            Break,
            Mimic
        }

        private enum TownActivity
        {
            None,
            Seat,
            Stroll,
            Fire,
            Chat,
            Fireside
        }
    }


    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class BedPickInteractPatch
    {
        /// <summary>
        /// Only a first press by a Player is offered to TryChooseBed, not a repeated press. When
        /// TryChooseBed returns true, __result becomes true and returning false makes Harmony skip
        /// the game's own Bed.Interact. For any other humanoid, a repeat press, or a refusal, the
        /// prefix returns true and the original method runs unchanged.
        /// </summary>
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            if (!repeat)
            {
                Player player = human as Player;
                if (player != null && VikingNpc.TryChooseBed(__instance, player))
                {
                    __result = true;
                    return false;
                }
            }
            return true;
        }
    }
}
