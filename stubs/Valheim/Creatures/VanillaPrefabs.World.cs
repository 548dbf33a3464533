// Stand-in for the game itself: the vanilla objects of the world beyond the start that the project names — the creature
// spawners (nests, piles, totems) its quest board sends players to clear, the bosses with their "defeated_" keys — and the
// pieces whose shape or effect it measures: the burning part of the fire pit and hearth, the sloped 45° roof, the stake
// wall and the wooden stair.
using UnityEngine;

public static partial class VanillaPrefabs
{
    // Spawners: prefab, hover token, its English word, health.
    private static readonly (string name, string token, string word, float health)[] Spawners =
    {
        ("Spawner_GreydwarfNest", "$enemy_greydwarfspawner", "Greydwarf nest", 100f),
        ("BonePileSpawner", "$enemy_bonepilespawner", "Bone pile", 100f),
        ("Spawner_DraugrPile", "$enemy_draugrspawner", "Body pile", 100f),
        ("goblin_totempole", "$enemy_goblintotem", "Fuling totem", 200f),
        ("Spawner_Tick", "$enemy_tickspawner", "Tick nest", 300f),
        ("Spawner_CharredCross", "$enemy_charredcross", "Charred cross", 400f),
        ("Spawner_CharredStone", "$enemy_charredstone", "Charred stone", 400f),
    };

    // Bosses: prefab, English name, health, the world's key set when it falls.
    private static readonly (string name, string word, float health, string key)[] Bosses =
    {
        ("Eikthyr", "Eikthyr", 500f, "defeated_eikthyr"),
        ("gd_king", "The Elder", 2500f, "defeated_gdking"),
        ("Bonemass", "Bonemass", 5000f, "defeated_bonemass"),
        ("Dragon", "Moder", 7500f, "defeated_dragon"),
        ("GoblinKing", "Yagluth", 10000f, "defeated_goblinking"),
        ("SeekerQueen", "The Queen", 12500f, "defeated_queen"),
        ("Fader", "Fader", 15000f, "defeated_fader"),
    };

    private static void BuildWorld()
    {
        BuildSpawners();
        BuildBosses();
        BuildFires();
        BuildShapedPieces();
    }

    /// <summary>Spawners: a destructible object with its name on a hover text.</summary>
    private static void BuildSpawners()
    {
        foreach ((string name, string token, string word, float health) in Spawners)
        {
            GameObject go = NewPrefab(name);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 1f, 0f);
            box.size = new Vector3(2f, 2f, 2f);
            go.AddComponent<HoverText>().m_text = token;
            Localization.instance.AddWord(token.Substring(1), word);
            go.AddComponent<Destructible>().m_health = health;
            go.AddComponent<SpawnArea>();
            AddToScene(go);
        }
    }

    /// <summary>Bosses: creatures with the boss flag, which set their key in the world when they die.</summary>
    private static void BuildBosses()
    {
        foreach ((string name, string word, float health, string key) in Bosses)
        {
            GameObject go = Body(name, 4f, 1.5f);
            Humanoid boss = go.AddComponent<Humanoid>();
            boss.m_name = "$enemy_" + name.Replace("_", "").ToLowerInvariant();
            Localization.instance.AddWord(boss.m_name.Substring(1), word);
            boss.m_boss = true;
            boss.m_defeatSetGlobalKey = key;
            boss.m_faction = Character.Faction.Boss;
            boss.m_health = health;
            boss.m_walkSpeed = 1.5f;
            boss.m_speed = 2f;
            boss.m_runSpeed = 5f;
            // Bosses here fight only with the player's bare-hand item, unlike the game's bosses,
            // which carry their own attack items.
            boss.m_unarmedWeapon = Item("PlayerUnarmed");
            MonsterAI ai = go.AddComponent<MonsterAI>();
            ai.m_viewRange = 30f;
            ai.m_alertRange = 9999f;
            go.AddComponent<CharacterDrop>();
            AddToScene(go);
        }
    }

    /// <summary>The fire pit and the hearth burn: their flames (the fireplace's enabled object) hold an area of fire that burns and warms.</summary>
    private static void BuildFires()
    {
        foreach ((string name, float radius) in new[] { ("fire_pit", 0.75f), ("hearth", 1.25f) })
        {
            Fireplace fireplace = s_scene.GetPrefab(name).GetComponent<Fireplace>();
            Transform flames = Child(fireplace.gameObject, "_enabled", Vector3.zero);
            flames.gameObject.SetActive(false);
            fireplace.m_enabledObject = flames.gameObject;
            Aoe fire = Child(flames.gameObject, "FireAreaDamage", new Vector3(0f, 0.25f, 0f)).gameObject.AddComponent<Aoe>();
            fire.m_damage.m_fire = 5f;
            fire.m_radius = radius;
            fire.m_ttl = 0f;
            fire.m_hitInterval = 1f;
            // the game's fire area of the flames, beside their damage
            EffectArea area = fire.gameObject.AddComponent<EffectArea>();
            area.m_type = EffectArea.Type.Fire | EffectArea.Type.Heat;
            area.m_radius = radius;
        }
    }

    /// <summary>Pieces with their real shape: the 45° roof slopes, the stake wall and the wooden stair (2 m up over 2 m).</summary>
    private static void BuildShapedPieces()
    {
        GameObject roof = s_scene.GetPrefab("wood_roof_45");
        Object.DestroyImmediate(roof.GetComponent<BoxCollider>());
        Ramp(roof, 2f, 2f, 2f);

        PieceTable hammer = s_db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        CraftingStation bench = s_scene.GetPrefab("piece_workbench").GetComponent<CraftingStation>();

        GameObject stakes = NewPiece("stake_wall", "$piece_stakewall", Piece.PieceCategory.BuildingWorkbench, 400f, ("RoundLog", 4));
        BoxCollider wall = stakes.GetComponent<BoxCollider>();
        wall.center = new Vector3(0f, 1.25f, 0f);
        wall.size = new Vector3(2f, 2.5f, 0.5f);
        stakes.GetComponent<Piece>().m_craftingStation = bench;
        hammer.m_pieces.Add(stakes);

        GameObject stair = NewPiece("wood_stair", "$piece_woodstair", Piece.PieceCategory.BuildingWorkbench, 200f, ("Wood", 2));
        Object.DestroyImmediate(stair.GetComponent<BoxCollider>());
        Ramp(stair, 1f, 2f, 2f);
        stair.GetComponent<Piece>().m_craftingStation = bench;
        hammer.m_pieces.Add(stair);
    }

    /// <summary>A sloped collider: width across, rising by rise over run towards the piece's forward.</summary>
    private static void Ramp(GameObject piece, float width, float run, float rise)
    {
        Transform slope = Child(piece, "collider", new Vector3(0f, rise * 0.5f, 0f));
        slope.localRotation = Quaternion.Euler(-Mathf.Atan2(rise, run) * Mathf.Rad2Deg, 0f, 0f);
        BoxCollider box = slope.gameObject.AddComponent<BoxCollider>();
        box.size = new Vector3(width, 0.1f, Mathf.Sqrt(run * run + rise * rise));
        slope.gameObject.layer = piece.layer;
    }
}

/// <summary>The creature spawner of a nest, pile or totem; here it spawns nothing, the project only looks it up.</summary>
public class SpawnArea : MonoBehaviour
{
}
