/*
 * Registers a buildable board piece and, for each board position and in-game day, generates a
 * seeded list of errands from tiered tables of items, creatures and spawners. Opening a board
 * builds a dialog from TasksFor and the player's stored state. Taking an errand serializes it into
 * the player's custom data and marks its id as taken for that day. Kills go through OnKill, which
 * advances hunt and clear errands, and Update drops errands whose tick deadline has passed.
 * Turning in pays coins and any bonus item, clears the stored errand and raises reputation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace ValheimNpc;

/// <summary>
/// Quest boards: a buildable board offering the day's errands (gather / craft / hunt / clear, plus elite and
/// hard bounties), one active at a time per player, rewarded in coins and sometimes a bonus item. The errands
/// are generated per day and not persisted on the board; the accepted one lives per-player in m_customData.
/// </summary>
internal static class QuestBoards
{
    /// <summary>
    /// Name the board prefab is registered under with Jotunn.
    /// </summary>
    internal const string PrefabName = "vnpc_quest_board";
    private const string DataKey = "vnpc_board_task"; // player m_customData: kind|prefab|count|progress|reward|bonus|elite|deadline|id|hard|craft

    private static GameObject s_prefab;
    private const float DeadlineDays = 2f;
    /// <summary>
    /// Number of note positions in the 3×3 grid drawn on each face of the board.
    /// </summary>
    internal const int Slots = 9;
    // --- Piece registration ---
    internal static void RegisterPiece()
    {
        // Unsubscribes first, so a later firing of the vanilla-prefabs event does not run this
        // again.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;

        // The prefab is built only once; later calls skip straight to adding it to the hammer
        // table.
        if (s_prefab == null)
        {
            var templateSign = PrefabManager.Instance.GetPrefab("sign");
            var wood = PrefabManager.Instance.GetPrefab("Wood");
            var workbench = PrefabManager.Instance.GetPrefab("piece_workbench");
            // Without the sign template or Wood there is no icon or recipe to copy, so nothing is
            // registered and the hammer is left untouched.
            if (templateSign == null || wood == null)
            {
                return;
            }

            var prefab = PrefabManager.Instance.CreateEmptyPrefab(PrefabName, true);
            // Removes the default mesh so that only the timber parts and notes built below are
            // visible, while the box collider stays for placement and interaction.
            Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            // Tall, thin collider around the board.
            var box = prefab.GetComponent<BoxCollider>() ?? prefab.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1.25f, 0f);
            box.size = new Vector3(2.4f, 2.5f, 0.35f);
            prefab.layer = LayerMask.NameToLayer("piece");
            // Persistent, so placed boards are saved with the world like other building pieces.
            prefab.GetComponent<ZNetView>().m_persistent = true;

            BuildVisual(prefab);

            var piece = prefab.AddComponent<Piece>();
            piece.m_icon = templateSign.GetComponent<Piece>()?.m_icon;
            piece.m_name = "$vnpc_board";
            piece.m_description = "$vnpc_board_desc";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_enabled = true;
            piece.m_craftingStation = workbench != null ? workbench.GetComponent<CraftingStation>() : null;
            piece.m_placeEffect = templateSign.GetComponent<Piece>()?.m_placeEffect ?? new EffectList();
            // Costs 10 Wood, which is returned when the piece is removed.
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true } };

            prefab.AddComponent<QuestBoard>();
            PrefabManager.Instance.AddPrefab(prefab);
            s_prefab = prefab;
        }

        // Runs on every call, so the piece is re-added to a new ObjectDB; AddToHammer itself
        // prevents duplicates.
        AddToHammer(ObjectDB.instance);
    }

    /// <summary>
    /// Builds an unlit flat-coloured material. It copies the sign's renderer material where one
    /// exists, so the shader matches the world's pieces, and falls back to Sprites/Default
    /// otherwise. Returns null when neither source is available.
    /// </summary>
    private static Material LitMaterial(Color color)
    {
        var anchor = NpcModules.Prefab("sign");
        var source = anchor != null ? anchor.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
        if (source == null)
        {
            var shader = Shader.Find("Sprites/Default");
            return shader != null ? new Material(shader) { color = color } : null;
        }

        // The white texture stops the copied sign texture from showing through, so the result is
        // the plain tint colour.
        var material = new Material(source) { mainTexture = Texture2D.whiteTexture, color = color };
        // Emission is turned off so the notes do not glow in the dark.
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        material.DisableKeyword("_EMISSION");
        return material;
    }

    /// <summary>Built board: a timber frame (two posts, a half wall, beams on the posts when available and two
    /// pitched roof sides). A 3×3 grid of parchment notes with red ticks hangs on each face of the wall.</summary>
    private static void BuildVisual(GameObject root)
    {
        var identity = Quaternion.identity;
        // Two posts stand 1.1 m either side of the centre, lining up with the beams and the
        // collider's 2.4 m width.
        foreach (var x in new[] { -1.1f, 1.1f })
            NpcModules.AddPart(root, "wood_pole2|wood_pole", new Vector3(x, 0f, 0f), 0f, identity);
        NpcModules.AddPart(root, "wood_wall_half|woodwall", Vector3.zero, 0.7f, identity);

        // Top of the frame; a beam stood upright on each post raises the roof when one exists.
        float roofTop = 2f;
        // The pipe-separated string appears to list alternative prefab names handed to
        // NpcModules.Prefab.
        var beam = NpcModules.Prefab("wood_beam|wood_beam_1");
        if (beam != null)
        {
            var bounds = NpcModules.PieceBounds(beam);
            // Turns the beam so that its longest horizontal axis points straight up. It rotates
            // about Z when X is the longer axis, otherwise about X.
            var rot = bounds.size.x >= bounds.size.z ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.Euler(90f, 0f, 0f);
            float depth = Mathf.Max(bounds.size.x, bounds.size.z);
            foreach (var x in new[] { -1.1f, 1.1f })
                NpcModules.AddPart(root, beam.name, new Vector3(x, 0f, 0f), 2f + depth * 0.5f + bounds.min.y, rot);
            // Raises the roof by the beam length less one metre; for example, a 2 m beam gives a
            // roofTop of 3.
            roofTop = 2f + depth - 1f;
        }

        // Pitched roof sides, offset by half the roof piece's depth.
        var roof = NpcModules.Prefab("wood_roof");
        // Each roof half is pushed out by half its own depth, so the two halves meet at the ridge.
        // 1.06 is the fallback when no roof prefab is found.
        float half = roof != null ? NpcModules.PieceBounds(roof).size.z * 0.5f : 1.06f;
        foreach (var side in new[] { -1f, 1f })
            NpcModules.AddPart(root, "wood_roof", new Vector3(0f, 0f, side * half), roofTop, Quaternion.Euler(0f, side > 0f ? 0f : 180f, 0f));

        // Parchment notes with red ticks on both faces of the wall.
        var paper = LitMaterial(new Color(0.93f, 0.86f, 0.68f));
        var red = LitMaterial(new Color(0.55f, 0.12f, 0.10f));
        // When either material cannot be made, the notes are skipped and the board is left as a
        // bare frame.
        if (paper == null || red == null) return;

        // Saves the global Random state and seeds it with a fixed value, so the note jitter is the
        // same on every build. The state is restored afterwards so other code's random sequence is
        // not affected.
        var random = UnityEngine.Random.state;
        UnityEngine.Random.InitState(4057);
        for (int i = 0; i < Slots; i++)
        {
            // Lays out a 3×3 grid; for example, i = 5 gives column 2 → x = 0.6 and row 1 → y =
            // 1.18. Rows sit at 1.48, 1.18 and 0.88.
            float x = ((i % 3) - 1) * 0.6f;
            float y = 1.48f - (i / 3) * 0.3f;
            foreach (float side in new[] { 1f, -1f })
            {
                var note = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The collider is removed so the notes do not block interaction with the board's
                // own box collider.
                Object.DestroyImmediate(note.GetComponent<Collider>());
                note.name = "note_" + i;
                note.transform.SetParent(root.transform, false);
                note.transform.localPosition = new Vector3(x + UnityEngine.Random.Range(-0.04f, 0.04f), y, side * 0.17f);
                // Notes on the +Z face are turned 180° so that each note faces outward; the random
                // Z tilt of up to 7° makes them look pinned by hand.
                note.transform.localRotation = Quaternion.Euler(0f, side > 0f ? 180f : 0f, UnityEngine.Random.Range(-7f, 7f));
                note.transform.localScale = new Vector3(0.3f, 0.24f, 0.02f);
                note.GetComponent<MeshRenderer>().sharedMaterial = paper;

                var tick = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.DestroyImmediate(tick.GetComponent<Collider>());
                tick.transform.SetParent(note.transform, false);
                // These local values are scaled by the note's own small scale, so the tick ends up
                // as a small mark near the top of the note, just in front of its face.
                tick.transform.localPosition = new Vector3(0f, 0.38f, -0.6f);
                tick.transform.localScale = new Vector3(0.14f, 0.16f, 0.2f);
                tick.GetComponent<MeshRenderer>().sharedMaterial = red;
            }
        }
        UnityEngine.Random.state = random;
    }

    internal static void AddToHammer(ObjectDB db)
    {
        // The board appears in the hammer only when the Settlement module is enabled and the
        // prefab has been built.
        if (s_prefab == null || db == null || !VikingModules.Settlement) return;
        var table = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        // The Contains check prevents a second entry when this runs again for the same ObjectDB.
        if (table != null && !table.m_pieces.Contains(s_prefab)) table.m_pieces.Add(s_prefab);
    }

    // Errand pools, ordered by tier. Entries are [prefab, min, max, coin-per-unit].
    private static readonly (string, int, int, int)[][] Fetch = // gather: bring raws/materials/food from the land
    {   // 0 Meadows
        new[] { ("Wood",20,40,1), ("Resin",10,20,1), ("Stone",20,30,1), ("LeatherScraps",10,15,2), ("RawMeat",5,10,2), ("DeerHide",5,10,2), ("Raspberry",10,20,1) },
        // 1 Black Forest
        new[] { ("CopperOre",10,20,3), ("TinOre",10,20,3), ("FineWood",10,20,2), ("RoundLog",10,20,2), ("Blueberries",10,20,1), ("TrollHide",2,4,10), ("GreydwarfEye",10,20,1) },
        // 2 Swamp
        new[] { ("IronScrap",10,20,4), ("Guck",5,10,4), ("Bloodbag",5,10,3), ("ElderBark",10,20,2), ("Entrails",10,20,2) },
        // 3 Mountain
        new[] { ("SilverOre",10,20,5), ("WolfPelt",5,10,5), ("FreezeGland",5,10,4), ("Obsidian",10,20,3), ("Crystal",3,6,6) },
        // 4 Plains
        new[] { ("BlackMetalScrap",10,20,6), ("Barley",10,20,3), ("Flax",10,20,3), ("Needle",10,20,3), ("LoxPelt",2,5,10) },
        // 5 Mistlands
        new[] { ("Sap",5,10,8), ("Softtissue",5,10,8), ("Carapace",5,10,8), ("YggdrasilWood",10,20,5) },
        // 6 Ashlands
        new[] { ("Blackwood",10,20,8), ("CharredBone",10,20,8), ("FlametalOreNew",5,10,15), ("AskHide",3,6,12) },
    };
    /// <summary>
    /// Counts are drawn inclusive of both bounds through Random.Range(min, max + 1). The last
    /// entries of each tier carry the highest coin values, which the elite and hard errands pick by
    /// sorting on that value.
    /// </summary>
    private static readonly (string, int, int, int)[][] Hunt = // hunt: kill creatures
    {   // 0 Meadows
        new[] { ("Greyling",5,8,2), ("Boar",4,6,3), ("Neck",3,5,3), ("Deer",3,5,3) },
        // 1 Black Forest
        new[] { ("Greydwarf",6,10,3), ("Skeleton",4,6,4), ("Greydwarf_Elite",2,3,10), ("Troll",1,1,40) },
        // 2 Swamp
        new[] { ("Draugr",5,8,5), ("Blob",3,5,5), ("Leech",3,5,5), ("Wraith",1,1,40) },
        // 3 Mountain
        new[] { ("Wolf",3,5,8), ("Hatchling",3,5,8), ("Fenring",1,2,30), ("StoneGolem",1,1,60) },
        // 4 Plains
        new[] { ("Goblin",5,8,8), ("Deathsquito",3,5,8), ("Lox",1,2,30), ("GoblinBrute",1,1,60) },
        // 5 Mistlands
        new[] { ("Seeker",3,5,12), ("Tick",3,5,10), ("Gjall",1,1,80), ("SeekerBrute",1,1,80) },
        // 6 Ashlands
        new[] { ("Charred_Melee",4,6,15), ("Asksvin",2,3,20), ("Morgen",1,1,120) },
    };
    /// <summary>
    /// Crafted errands are delivered like gather errands and are checked against the inventory, not
    /// counted through kills.
    /// </summary>
    private static readonly (string, int, int, int)[][] Crafted = // craft and bring: food, ammunition, potions and armour
    {   // 0 Meadows
        new[] { ("CookedMeat",5,10,3), ("ArrowFlint",20,40,1), ("ArmorLeatherLegs",1,1,20), ("ShieldWood",1,1,15), ("CookedDeerMeat",5,10,3) },
        // 1 Black Forest
        new[] { ("QueensJam",3,5,6), ("DeerStew",3,5,6), ("ArrowBronze",20,30,2), ("MeadHealthMinor",3,5,8), ("ArmorBronzeChest",1,1,60) },
        // 2 Swamp
        new[] { ("Sausages",5,8,6), ("TurnipStew",3,5,8), ("ArrowIron",20,30,3), ("MeadPoisonResist",3,5,10), ("ArmorIronChest",1,1,90) },
        // 3 Mountain
        new[] { ("OnionSoup",3,5,10), ("Eyescream",3,5,10), ("MeadFrostResist",3,5,12), ("ArrowObsidian",20,30,3), ("ArmorWolfChest",1,1,120) },
        // 4 Plains
        new[] { ("BloodPudding",3,5,12), ("Bread",5,8,10), ("FishWraps",3,5,12), ("ArrowNeedle",20,30,4), ("ArmorPaddedCuirass",1,1,160) },
        // 5 Mistlands
        new[] { ("MeatPlatter",2,4,18), ("MisthareSupreme",2,4,18), ("Salad",3,5,15), ("ArmorCarapaceChest",1,1,200) },
        // 6 Ashlands
        new[] { ("PiquantPie",2,3,25), ("SparklingShroomshake",2,3,25), ("ArmorFlametalChest",1,1,300) },
    };
    /// <summary>
    /// Tiers 0 and 3 have no spawner entries, so AddClearTask falls back to a hunt errand there.
    /// </summary>
    private static readonly (string, int, int, int)[][] Clear = // clear spawners (counted like kills)
    {   // 0 Meadows: none
        Array.Empty<(string, int, int, int)>(),
        // 1 Black Forest
        new[] { ("Spawner_GreydwarfNest",2,3,25), },
        // 2 Swamp
        new[] { ("BonePileSpawner",2,3,35), ("Spawner_DraugrPile",2,3,35), },
        // 3 Mountain: none
        Array.Empty<(string, int, int, int)>(),
        // 4 Plains
        new[] { ("goblin_totempole",1,2,60), },
        // 5 Mistlands
        new[] { ("Spawner_Tick",1,2,70), },
        // 6 Ashlands
        new[] { ("Spawner_CharredCross",1,2,90), ("Spawner_CharredStone",1,2,90), },
    };
    // bonus valuable per tier for elite and hard errands
    private static readonly string[][] Bonuses =
    {
        new[] { "Amber", "AmberPearl" }, new[] { "AmberPearl", "Ruby" }, new[] { "Ruby", "SilverNecklace" },
        new[] { "SilverNecklace", "Ruby" }, new[] { "SilverNecklace", "GoblinTotem" }, new[] { "BlackCore", "Ruby" }, new[] { "Ruby", "SilverNecklace" },
    };

    /// <summary>
    /// Shows the spawner's hover text as its display token, falling back to a generic token when
    /// the prefab or its text is missing.
    /// </summary>
    private static string SpawnerName(string prefab)
    {
        var spawner = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        var text = spawner != null ? spawner.GetComponentInChildren<HoverText>() : null;
        return text != null && !string.IsNullOrEmpty(text.m_text) ? text.m_text : "$vnpc_board_spawner";
    }

    internal static int Day()
    {
        // Returns 0 when no environment manager exists, so callers still get a usable day value.
        if (EnvMan.instance == null) return 0;
        return EnvMan.instance.GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d);
    }

    /// <summary>
    /// Clamps the tier to the table range 0..6, so positions beyond the last tier still use the
    /// last tier's pools.
    /// </summary>
    private static int Tier(Vector3 position) => Mathf.Clamp(Tiers.AtPosition(position), 0, Fetch.Length - 1);

    /// <summary>The day's errands for a board: deterministic from position and day, so every player — and the
    /// server — agrees without syncing anything. All players share one board's errands; the limit is on how
    /// many each player can take per day.</summary>
    internal static List<Task> TasksFor(Vector3 board, int day)
    {
        // The position is rounded to whole metres and hashed with two large multipliers, so every
        // board gets its own seed and reloads of the same board keep it. The errand ids start with
        // this key.
        int key = Mathf.RoundToInt(board.x) * unchecked(73856093) ^ Mathf.RoundToInt(board.z) * unchecked(19349663);
        var random = UnityEngine.Random.state; // kept aside: this must not steal the world's RNG stream
        // Mixing the day into the seed changes the lists each day. Every later Random call depends
        // on this sequence, so adding, removing or reordering any draw below changes all later
        // picks for that board and day.
        UnityEngine.Random.InitState(unchecked(key ^ (day * 83492791)));
        var result = new List<Task>();
        int tier = Tier(board);
        var used = new HashSet<string>();
        for (int i = 0; i < 5; i++) // five slots alternating gather and hunt
        {
            bool hunt = i % 2 == 1;
            var pool = hunt ? Hunt[tier] : Fetch[tier];
            // Even slots (0, 2, 4) draw from the gather pool and odd slots draw from the hunt
            // pool.
            var pick = pool[UnityEngine.Random.Range(0, pool.Length)];
            // Redraws up to six times to avoid an entry already chosen; after six misses the
            // repeat is kept.
            for (int tries = 0; tries < 6 && used.Contains(pick.Item1); tries++) pick = pool[UnityEngine.Random.Range(0, pool.Length)];
            used.Add(pick.Item1);
            var (prefab, min, max, value) = pick;
            // Slots whose prefab does not exist in the running game are skipped after their draw,
            // so the list can have fewer than five gather/hunt entries. The draw is already spent,
            // so later picks stay the same.
            if ((hunt ? ZNetScene.instance?.GetPrefab(prefab) == null : ObjectDB.instance?.GetItemPrefab(prefab) == null)) continue;
            int count = UnityEngine.Random.Range(min, max + 1);
            result.Add(new Task { Kind = hunt ? QuestKind.Hunt : QuestKind.Fetch, Prefab = prefab, Count = count,
                Reward = Mathf.Max(3, Mathf.RoundToInt(count * value * Plugin.BoardRewardPercent.Value / 100f)), Id = key + "_" + day + "_" + i });
        }
        AddCraftTask(result, tier, key, day, used);
        AddClearTask(result, tier, key, day, used);
        AddHardTask(result, tier, key, day);
        // Day 0 also counts. For example, at tier 0 the stretch tier is 1, whose most valuable
        // creature is the Troll: count 1, and 1 × 40 × 5 = 200 coins at 100%.
        if (day % 3 == 0) // every third day: an elite hunt for the most valuable creature of the next tier
        {
            int stretch = Mathf.Min(tier + 1, Hunt.Length - 1);
            var pick = System.Linq.Enumerable.First(Hunt[stretch].OrderByDescending(h => h.Item4));
            if (ZNetScene.instance?.GetPrefab(pick.Item1) != null)
            {
                // Uses the table minimum, floored at 1, so the elite hunt stays a small number of
                // strong creatures.
                int count = Mathf.Max(1, pick.Item2);
                result.Add(new Task { Kind = QuestKind.Hunt, Prefab = pick.Item1, Count = count, Elite = true,
                    Reward = Mathf.RoundToInt(count * pick.Item4 * 5 * Plugin.BoardRewardPercent.Value / 100f), Bonus = Bonuses[stretch][UnityEngine.Random.Range(0, Bonuses[stretch].Length)], Id = key + "_" + day + "_e" });
            }
        }
        // Restores the caller's Random state so generating errands leaves other code's sequence
        // unaffected.
        UnityEngine.Random.state = random;
        return result;
    }

    private static void AddCraftTask(List<Task> tasks, int tier, int key, int day, HashSet<string> used)
    {
        // Leaves out anything already used today or missing from ObjectDB. When nothing is left,
        // no crafting errand is added and no random draw is made.
        var pool = Crafted[Mathf.Clamp(tier, 0, Crafted.Length - 1)].Where(c => !used.Contains(c.Item1) && ObjectDB.instance?.GetItemPrefab(c.Item1) != null).ToArray();
        if (pool.Length == 0) return;
        var pick = pool[UnityEngine.Random.Range(0, pool.Length)];
        var (prefab, min, max, value) = pick;
        used.Add(prefab);
        int count = UnityEngine.Random.Range(min, max + 1);
        tasks.Add(new Task { Kind = QuestKind.Fetch, Craft = true, Prefab = prefab, Count = count,
            Reward = Mathf.Max(5, Mathf.RoundToInt(count * value * Plugin.BoardRewardPercent.Value / 100f)), Id = key + "_" + day + "_c" });
    }

    private static void AddClearTask(List<Task> tasks, int tier, int key, int day, HashSet<string> used)
    {
        var spawners = Clear[Mathf.Clamp(tier, 0, Clear.Length - 1)].Where(c => ZNetScene.instance?.GetPrefab(c.Item1) != null).ToArray();
        if (spawners.Length == 0)
        {
            // With no spawners available, a hunt not already picked from the current tier takes
            // this slot. It keeps the "_x" id suffix, so at most one of the two is offered.
            var huntFallback = Hunt[tier].Where(h => !used.Contains(h.Item1) && ZNetScene.instance?.GetPrefab(h.Item1) != null).ToArray();
            if (huntFallback.Length == 0) return;
            var pickFallback = huntFallback[UnityEngine.Random.Range(0, huntFallback.Length)];
            used.Add(pickFallback.Item1);
            int countFallback = UnityEngine.Random.Range(pickFallback.Item2, pickFallback.Item3 + 1);
            tasks.Add(new Task { Kind = QuestKind.Hunt, Prefab = pickFallback.Item1, Count = countFallback,
                Reward = Mathf.Max(3, Mathf.RoundToInt(countFallback * pickFallback.Item4 * Plugin.BoardRewardPercent.Value / 100f)), Id = key + "_" + day + "_x" });
            return;
        }
        var pick = spawners[UnityEngine.Random.Range(0, spawners.Length)];
        var (prefab, min, max, value) = pick;
        int count = UnityEngine.Random.Range(min, max + 1);
        tasks.Add(new Task { Kind = QuestKind.Clear, Prefab = prefab, Count = count,
            Reward = Mathf.Max(10, Mathf.RoundToInt(count * value * Plugin.BoardRewardPercent.Value / 100f)), Id = key + "_" + day + "_x" });
    }

    /// <summary>The hard errand: one of the next tier's two most valuable creatures in large numbers, or one of
    /// its two most valuable materials in triple amount, with a bonus item. Hard errands have no deadline.</summary>
    private static void AddHardTask(List<Task> tasks, int tier, int key, int day)
    {
        int stretch = Mathf.Min(tier + 1, Hunt.Length - 1);
        // A coin flip chooses a hard hunt or a hard gather. It always uses one draw before the
        // branch, keeping the later draws aligned.
        if (UnityEngine.Random.value < 0.5f)
        {
            // Takes the two most valuable creatures of the stretch tier. For example, from tier 0
            // this is Troll (40) and Greydwarf_Elite (10); a Troll gives count max(3, 1×2) = 3 and
            // 3 × 40 × 6 = 720 coins.
            var bosses = Hunt[stretch].Where(h => ZNetScene.instance?.GetPrefab(h.Item1) != null).OrderByDescending(h => h.Item4).Take(2).ToArray();
            if (bosses.Length == 0) return;
            var pick = bosses[UnityEngine.Random.Range(0, bosses.Length)];
            int count = Mathf.Max(3, pick.Item3 * 2);
            tasks.Add(new Task { Kind = QuestKind.Hunt, Hard = true, Prefab = pick.Item1, Count = count,
                Reward = Mathf.RoundToInt(count * pick.Item4 * 6 * Plugin.BoardRewardPercent.Value / 100f),
                Bonus = Bonuses[stretch][UnityEngine.Random.Range(0, Bonuses[stretch].Length)], Id = key + "_" + day + "_h" });
        }
        else
        {
            // OrderByDescending is stable, so ties keep table order. For tier 1 the pair is
            // TrollHide (10) and CopperOre (3); TrollHide gives a count of 4 × 3 = 12 and 12 × 10
            // × 6 = 720 coins.
            var rares = Fetch[stretch].Where(f => ObjectDB.instance?.GetItemPrefab(f.Item1) != null).OrderByDescending(f => f.Item4).Take(2).ToArray();
            if (rares.Length == 0) return;
            var pick = rares[UnityEngine.Random.Range(0, rares.Length)];
            int count = pick.Item3 * 3;
            tasks.Add(new Task { Kind = QuestKind.Fetch, Hard = true, Prefab = pick.Item1, Count = count,
                Reward = Mathf.RoundToInt(count * pick.Item4 * 6 * Plugin.BoardRewardPercent.Value / 100f),
                Bonus = Bonuses[stretch][UnityEngine.Random.Range(0, Bonuses[stretch].Length)], Id = key + "_" + day + "_h" });
        }
    }

    /// <summary>
    /// One errand, either freshly generated or rebuilt from player data. Progress counts kills for
    /// hunt and clear errands, and Deadline holds DateTime ticks, with 0 meaning no deadline.
    /// </summary>
    internal sealed class Task
    {
        public QuestKind Kind;
        public string Prefab;
        public int Count, Progress;
        public int Reward;
        public string Bonus;
        public bool Elite;
        public long Deadline;
        public string Id;
        public bool Hard, Craft; // no deadline / crafted item to bring

        /// <summary>
        /// Writes eleven pipe-separated fields in invariant culture, so the format does not depend
        /// on the player's locale. A null Bonus or Id is written as an empty field.
        /// </summary>
        public string Serialize() => string.Join("|", new[] { ((int)Kind).ToString(CultureInfo.InvariantCulture), Prefab, Count.ToString(CultureInfo.InvariantCulture), Progress.ToString(CultureInfo.InvariantCulture), Reward.ToString(CultureInfo.InvariantCulture), Bonus ?? "", Elite ? "1" : "0", Deadline.ToString(CultureInfo.InvariantCulture), Id ?? "", Hard ? "1" : "0", Craft ? "1" : "0" });

        public static Task Parse(string raw)
        {
            var parts = (raw ?? "").Split('|');
            // At least nine fields are required; the tenth (Hard) and eleventh (Craft) are
            // optional and default to false. An empty Bonus field reads back as null.
            if (parts.Length < 9) return null;
            try
            {
                return new Task { Kind = (QuestKind)int.Parse(parts[0], CultureInfo.InvariantCulture), Prefab = parts[1], Count = int.Parse(parts[2], CultureInfo.InvariantCulture),
                    Progress = int.Parse(parts[3], CultureInfo.InvariantCulture), Reward = int.Parse(parts[4], CultureInfo.InvariantCulture), Bonus = parts[5].Length > 0 ? parts[5] : null,
                    Elite = parts[6] == "1", Deadline = long.Parse(parts[7], CultureInfo.InvariantCulture), Id = parts[8], Hard = parts.Length > 9 && parts[9] == "1", Craft = parts.Length > 10 && parts[10] == "1" };
            }
            catch (Exception) { return null; }
        }

        public string TargetToken()
        {
            // Hunt targets use the creature's name token, so kills and labels show the localized
            // name. It falls back to the raw prefab name when the prefab or Character is missing.
            if (Kind == QuestKind.Hunt) return ZNetScene.instance?.GetPrefab(Prefab)?.GetComponent<Character>()?.m_name ?? Prefab;
            if (Kind == QuestKind.Clear) return QuestBoards.SpawnerName(Prefab);
            // Gather and craft targets use the item's shared name token, because TryComplete
            // counts and removes inventory items by that name.
            return ObjectDB.instance?.GetItemPrefab(Prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? Prefab;
        }

        public bool Counted => Kind == QuestKind.Hunt || Kind == QuestKind.Clear; // progress driven by the kill flow, not the inventory check

        public string Label()
        {
            // Builds text such as "$vnpc_board_kill 3 × <name> — 720 $vnpc_coins + <bonus>". The
            // tokens are localized later by the dialog or message code.
            string what = (Kind == QuestKind.Hunt ? "$vnpc_board_kill" : Kind == QuestKind.Clear ? "$vnpc_board_clear" : Craft ? "$vnpc_board_craft" : "$vnpc_board_bring") + " " + Count + " × " + TargetToken();
            string bonus = Bonus != null ? " + " + (ObjectDB.instance?.GetItemPrefab(Bonus)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? Bonus) : "";
            // Hard errands get a red two-star tag and the no-deadline note; elite errands get an
            // orange single star. A hard tag takes precedence over elite.
            return (Hard ? "<color=#ff6a50>★★ $vnpc_board_hard</color> " : Elite ? "<color=#ffb040>★ $vnpc_board_elite</color> " : "") + what + " — " + Reward + " $vnpc_coins" + bonus + (Hard ? " ($vnpc_board_no_deadline)" : "");
        }
    }

    // --- Player assignment, stored in the player's custom data ---
    internal static List<Task> Available(Vector3 board, Player player)
    {
        // Returns an empty list once the daily limit is used up; a null player sees every errand,
        // with none filtered as taken.
        if (DailyLimitReached(player)) return new List<Task>(); // the daily limit is used up
        return TasksFor(board, Day()).Where(task => player == null || !Taken(player, task.Id)).ToList();
    }

    internal static Task Active(Player player)
    {
        // Only one errand is stored per player under DataKey, which is why the dialog disables
        // taking another while one is active.
        if (player == null || !player.m_customData.TryGetValue(DataKey, out string raw)) return null;
        return Task.Parse(raw);
    }

    internal static void Save(Player player, Task task)
    {
        // Passing null removes the key, which is how completing, abandoning and expiring all clear
        // the active errand.
        if (task == null) player.m_customData.Remove(DataKey);
        else player.m_customData[DataKey] = task.Serialize();
    }

    // Errands taken are marked per player and day; the daily limit counts today's marks. 0 = unlimited.
    internal static bool Taken(Player player, string id) => player.m_customData.ContainsKey("vnpc_board_done_" + id);

    internal static bool DailyLimitReached(Player player)
    {
        int limit = Plugin.BoardDailyLimit.Value;
        if (limit <= 0 || player == null) return false;
        string today = "_" + Day() + "_";
        // Counts today's marks by looking for "_<day>_" in the key; for example, with a limit of 3
        // and three marks on day 12, the limit is reached.
        return player.m_customData.Keys.Count(k => k.StartsWith("vnpc_board_done_") && k.Contains(today)) >= limit;
    }

    private static void MarkTaken(Player player, string id)
    {
        string today = "_" + Day() + "_";
        // Removes marks from other days before adding the new one, so the keys do not pile up in
        // the player's data and only today's marks count.
        foreach (var stale in player.m_customData.Keys.Where(k => k.StartsWith("vnpc_board_done_") && !k.Contains(today)).ToList()) player.m_customData.Remove(stale);
        player.m_customData["vnpc_board_done_" + id] = "1";
    }

    internal static void Take(Player player, Task task)
    {
        if (DailyLimitReached(player))
        {
            player.Message(MessageHud.MessageType.Center, "$vnpc_board_limit");
            return;
        }
        // Progress is reset and the deadline is set to two in-game day lengths from now in ticks;
        // 1800 s is used as the day length when EnvMan is missing. Hard errands get 0, which
        // Update skips.
        task.Progress = 0;
        task.Deadline = task.Hard ? 0 : (ZNet.instance.GetTime() + TimeSpan.FromSeconds((EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800) * 2f)).Ticks;
        // Saving before marking keeps the active errand and the taken mark set together; the mark
        // alone is what counts toward the daily limit.
        Save(player, task);
        MarkTaken(player, task.Id);
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vnpc_board_taken " + task.Label()));
    }

    internal static void Abandon(Player player)
    {
        // The taken mark stays, so an abandoned errand still counts for the day and cannot be
        // taken again.
        Save(player, null);
        player.Message(MessageHud.MessageType.Center, "$vnpc_board_abandoned");
    }

    /// <summary>Deliver bring-quests from own inventory; hunting progress is driven by the kill flow instead.</summary>
    internal static bool TryComplete(Player player, Task task)
    {
        // Fetch errands consume the items here; hunt and clear errands only check the progress
        // counted by OnKill.
        var inv = player.GetInventory();
        if (task.Kind == QuestKind.Fetch)
        {
            string want = task.TargetToken();
            // Counts by display name token, so items of that name anywhere in the inventory count
            // toward the total.
            if (inv.CountItems(want, -1, true) < task.Count)
            {
                player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vnpc_board_need " + task.Count + " × " + want + " (" + inv.CountItems(want, -1, true) + ")"));
                return false;
            }
            inv.RemoveItem(want, task.Count, -1, true);
        }
        else if (task.Progress < task.Count)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vnpc_quest_progress: " + task.Progress + "/" + task.Count + " " + task.TargetToken()));
            return false;
        }
        // Pays out only after the checks above pass, then clears the errand. Reputation rises by 5
        // for hard, 3 for elite and 1 otherwise.
        Give(player, "Coins", task.Reward);
        if (task.Bonus != null) Give(player, task.Bonus, 1);
        Save(player, null);
        Reputation.Change(player, task.Hard ? 5 : task.Elite ? 3 : 1, "$vnpc_board_reason");
        player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$vnpc_board_done " + task.Label()));
        return true;
    }

    /// <summary>
    /// Adds the amount in stack-sized chunks. For example, 250 with a stack size of 100 gives 100,
    /// 100 and 50. Any chunk the inventory cannot take is dropped one metre above the player.
    /// </summary>
    private static void Give(Player player, string prefab, int amount)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item == null || amount <= 0) return;
        // The floor of 1 prevents an endless loop when an item reports a zero stack size.
        int stack = Mathf.Max(1, item.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        int remaining = amount;
        while (remaining > 0)
        {
            int piece = Mathf.Min(remaining, stack);
            if (player.GetInventory().AddItem(prefab, piece, 1, 0, 0L, "", false, false) == null)
            {
                var drop = item.GetComponent<ItemDrop>().m_itemData.Clone();
                drop.m_dropPrefab = item;
                ItemDrop.DropItem(drop, piece, player.transform.position + Vector3.up, Quaternion.identity);
            }
            // Subtracting a full stack can take remaining below zero on the last chunk; that ends
            // the loop.
            remaining -= stack;
        }
    }

    /// <summary>Bounty progress: called with the dying character's prefab name.</summary>
    internal static void OnKill(Player player, string prefab)
    {
        var task = Active(player);
        // Ignores kills when there is no errand, the errand is gathered or crafted, the prefab
        // does not match, or the count is already met; extra kills past the count change nothing.
        if (task == null || !task.Counted || task.Prefab != prefab || task.Progress >= task.Count) return;
        task.Progress++;
        // Saves after every kill, because the errand exists only as a string in the player's data.
        Save(player, task);
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize(task.Progress >= task.Count ? "$vnpc_board_hunt_done" : ("$vnpc_quest_progress: " + task.Progress + "/" + task.Count + " " + task.TargetToken())));
    }

    /// <summary>Deadline check: drops the active errand once its deadline has passed.</summary>
    internal static void Update(Player player)
    {
        var task = Active(player);
        // Hard errands (deadline 0) and errands whose data fails to parse never expire here.
        if (task == null || task.Deadline == 0 || ZNet.instance == null) return;
        // Compares against the ticks set in Take; once exceeded, the errand is removed without any
        // reward, and the taken mark stays.
        if (ZNet.instance.GetTime().Ticks > task.Deadline)
        {
            Save(player, null);
            player.Message(MessageHud.MessageType.Center, "$vnpc_board_failed_time");
        }
    }

    // No RPCs needed yet: each client generates the board's errands identically.
    internal static void RegisterRpcs() { }

    /// <summary>
    /// Rebuilds the whole dialog. Each option's action calls Open again afterwards, so labels,
    /// taken marks and enabled states reflect the change just made.
    /// </summary>
    internal static void Open(QuestBoard board, Player player)
    {
        var options = new List<VikingDialog.Option>();
        var active = Active(player);
        if (active != null)
        {
            // Uses the same readiness test as TryComplete, so the turn-in option is enabled only
            // when handing in would succeed.
            bool ready = active.Counted ? active.Progress >= active.Count : player.GetInventory().CountItems(active.TargetToken(), -1, true) >= active.Count;
            options.Add(new VikingDialog.Option("$vnpc_board_turn_in: " + active.Label(), ready, () => { TryComplete(player, active); Open(board, player); }).WithIcon("Coins"));
            options.Add(new VikingDialog.Option("$vnpc_board_abandon", true, () => { Abandon(player); Open(board, player); }).WithIcon("sign"));
        }

        bool limitReached = DailyLimitReached(player);
        // Regenerates today's list from the board position, so the ids match those recorded by
        // MarkTaken.
        foreach (var task in TasksFor(board.transform.position, Day()))
        {
            bool taken = Taken(player, task.Id);
            var chosen = task;
            // An errand can be taken only with no active errand, the limit not reached, and the
            // errand not already taken today; taken ones stay listed with a mark.
            options.Add(new VikingDialog.Option(task.Label() + (taken ? " ($vnpc_board_taken_mark)" : ""), active == null && !taken && !limitReached, () => { Take(player, chosen); Open(board, player); }) // one errand at a time
                .WithIcon(task.Kind == QuestKind.Hunt ? "Bow|SwordIron" : task.Kind == QuestKind.Clear ? "Torch" : chosen.Prefab));
        }
        options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
        // The body text shows the active errand first, then the daily-limit notice, otherwise the
        // default text.
        string body = active != null ? "$vnpc_board_body_active" : limitReached ? "$vnpc_board_limit" : "$vnpc_board_body";
        VikingDialog.Open(board.transform, "$vnpc_board", body, options, null);
    }
}
