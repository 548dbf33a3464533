/*
 * Builds the viking prefab once vanilla prefabs exist: clones the game's Player prefab, copies the
 * public Character and Humanoid field values from its Player component into a new Humanoid,
 * removes the player control components, then adds MonsterAI, VikingNpc and an 8 by 4 Container
 * and registers the result with PrefabManager. Create unsubscribes itself first, and Prefab stays
 * null if the clone has no Player component. TuneAiAttack separately fills in AI attack settings
 * on a weapon's shared data according to its skill type.
 */
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc
{
    /// <summary>
    /// Префаб викинга: копия игрового «Player», где игрок заменён гуманоидом с ИИ монстра,
    /// сумкой (Container) и компонентом VikingNpc. Делается, когда ванильные префабы готовы.
    /// </summary>
    internal static class NpcPrefab
    {
        internal const string Name = "VNPC_Viking";

        internal static GameObject Prefab { get; private set; }

        // Подписка: PrefabManager.OnVanillaPrefabsAvailable += NpcPrefab.Create (в Plugin.Awake).
        internal static void Create()
        {
            // Unsubscribing first stops later prefab events from running Create again; the null
            // check also covers a second direct call.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            if (Prefab != null) return;
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(Name, "Player");
            Player player = prefab != null ? prefab.GetComponent<Player>() : null;
            if (player == null)
            {
                Plugin.Log.LogWarning("Не удалось создать префаб викинга: нет префаба «Player»");
                return;
            }

            // Игрок → гуманоид с теми же настройками (публичные поля Character и Humanoid).
            Humanoid humanoid = prefab.AddComponent<Humanoid>();
            // Walks from Humanoid up through its base classes, stopping before MonoBehaviour,
            // copying the public instance fields declared at each level; DeclaredOnly copies each
            // field once, and fields declared only on Player are left out because the walk starts
            // at Humanoid.
            for (System.Type type = typeof(Humanoid); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    field.SetValue(humanoid, field.GetValue(player));
            }
            humanoid.m_name = "$vnpc_viking";
            PlayerController controller = prefab.GetComponent<PlayerController>();
            // DestroyImmediate removes the components at once, so the prefab is registered without
            // them.
            if (controller != null) Object.DestroyImmediate(controller);
            Object.DestroyImmediate(player);

            prefab.AddComponent<MonsterAI>();
            // VikingNpc раньше сумки: «Использовать» игрока берёт первый Interactable на теле — разговор, не сумку.
            prefab.AddComponent<VikingNpc>();

            Container backpack = prefab.AddComponent<Container>();
            backpack.m_name = "$vnpc_backpack";
            // 8 by 4 gives 32 slots.
            backpack.m_width = 8;
            backpack.m_height = 4;

            PrefabManager.Instance.AddPrefab(prefab);
            Prefab = prefab;
            Plugin.Log.LogInfo("Префаб викинга «" + Name + "» сделан на основе Player");
        }

        // Настройки ИИ для оружия, которое викинг берёт в руки: у оружия игрока их нет.
        internal static void TuneAiAttack(ItemDrop.ItemData item)
        {
            // Null items and non-weapons are left unchanged.
            if (item == null || !item.IsWeapon()) return;
            // Writes go into the SharedData object, so every item instance referencing the same
            // object sees the new values.
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            switch (shared.m_skillType)
            {
                case Skills.SkillType.Bows:
                case Skills.SkillType.Crossbows:
                    shared.m_aiAttackRange = 30f;
                    shared.m_aiAttackRangeMin = 4f;
                    shared.m_aiAttackInterval = 2f;
                    shared.m_aiAttackMaxAngle = 10f;
                    break;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic:
                    shared.m_aiAttackRange = 25f;
                    shared.m_aiAttackRangeMin = 3f;
                    shared.m_aiAttackInterval = 3f;
                    shared.m_aiAttackMaxAngle = 10f;
                    break;
                default:
                    // Melee range is the attack's own range clamped to 1.5–3.5, e.g. 4 becomes 3.5
                    // and 1 becomes 1.5; a missing attack or a range of zero gives 2.2.
                    shared.m_aiAttackRange = shared.m_attack != null && shared.m_attack.m_attackRange > 0f
                        ? Mathf.Clamp(shared.m_attack.m_attackRange, 1.5f, 3.5f) : 2.2f;
                    shared.m_aiAttackRangeMin = 0f;
                    shared.m_aiAttackInterval = 1f;
                    shared.m_aiAttackMaxAngle = 30f;
                    break;
            }
        }
    }
}
