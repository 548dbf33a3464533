/*
 * Builds a house part by part from a schematic stored in a container's ZDO. The ZDO holds the
 * template text, progress (Done), a quarter-turn count, an offset, a floor index and a free flag.
 * Template parses the text once per change of that text. On every client, Update redraws a ghost
 * of the unbuilt parts when its state key changes. Only the ZDO owner builds: at most once per
 * BuildStep, it places the next part in Order when the box pays for it or the site is free.
 * Settings methods claim ownership before writing. Two Harmony patches route alt-use on the box to
 * the dialog and add progress to the hover text.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Стройка по чертежу: ящик «Чертёж стройки» (Blueprints) хранит выбранный схематик, поворот, сдвиг
/// и уровень пола в своём ZDO. Кто кладёт в ящик материалы (игрок или ремонтники поселения),
/// тот и строит: хозяин ящика ставит следующую часть, как только на неё хватает материалов.
/// Несостроенное видно синим призраком.
/// </summary>
internal sealed class BlueprintSite : MonoBehaviour
{
    /// <summary>
    /// At most one part is placed per second.
    /// </summary>
    private const float BuildStep = 1f;

    /// <summary>
    /// Item prefabs cached by shared name. A stored null is treated as a miss, so a name not found
    /// yet is searched again on the next call.
    /// </summary>
    private static readonly Dictionary<string, GameObject> s_itemPrefabs = new Dictionary<string, GameObject>();
    private static Material s_ghostMaterial;

    private ZNetView m_nview;
    private Container m_box;
    private GameObject m_ghost;
    /// <summary>
    /// The state key of the last ghost build. The ghost is rebuilt only when this key changes.
    /// </summary>
    private string m_ghostState;
    private float m_buildAt;
    private float m_ghostAt;
    /// <summary>
    /// The cached text and its parsed template. They are reused while the ZDO text is unchanged.
    /// </summary>
    private string m_templateText;
    private HouseTemplates.Template m_template;

    internal Container Box => m_box;
    /// <summary>
    /// Also requires the Container, because both building and cost checks use its inventory.
    /// </summary>
    internal bool Valid => m_nview != null && m_nview.IsValid() && m_box != null;

    private ZDO Zdo => m_nview.GetZDO();
    private string Text => Valid ? Zdo.GetString(Blueprints.DataKey, "") : "";

    internal HouseTemplates.Template Template
    {
        get
        {
            string text = Text;
            if (text.Length == 0) return null;
            if (text != m_templateText)
            {
                // Разобранная схема — до смены текста в ZDO.
                m_templateText = text;
                m_template = HouseTemplates.Parse(text);
                // Normalize runs once per parse, on the cached object.
                HouseTemplates.Normalize(m_template);
            }
            return m_template;
        }
    }

    /// <summary>
    /// Build order of the parts. Done is an index into it, so Next is order[Done].
    /// </summary>
    private List<HouseTemplates.Part> Order => Text.Length > 0 ? BlueprintItems.OrderOf(Text) : new List<HouseTemplates.Part>();

    internal int Done => Valid ? Zdo.GetInt(Blueprints.DoneKey, 0) : 0;
    internal int FloorIndex => Valid ? Zdo.GetInt(Blueprints.FloorKey, 0) : 0;
    private bool Free => Valid && Zdo.GetBool(Blueprints.FreeKey, false);

    /// <summary>Следующая часть постройки или null (нет схемы или всё построено).</summary>
    internal HouseTemplates.Part Next
    {
        get
        {
            List<HouseTemplates.Part> order = Order;
            int done = Done;
            return done < order.Count ? order[done] : null;
        }
    }

    private List<(float Elevation, string Ground)> Floors => HouseTemplates.FloorLevels(Template);

    /// <summary>
    /// The floor can only be changed before the first part is placed.
    /// </summary>
    internal bool CanRaiseFloor => Done == 0 && FloorIndex + 1 < Floors.Count;

    private float Lowered
    {
        get
        {
            List<(float Elevation, string Ground)> floors = Floors;
            // A stored index outside the list is clamped, and 0 is used when there are no floor
            // levels.
            return floors.Count == 0 ? 0f : floors[Mathf.Clamp(FloorIndex, 0, floors.Count - 1)].Elevation;
        }
    }

    /// <summary>Поворот дома относительно ящика.</summary>
    private Quaternion Turn90 => Quaternion.Euler(0f, 90f * Zdo.GetInt(Blueprints.TurnKey, 0), 0f);

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_box = GetComponent<Container>();
        // Only the owner of a box with no schematic yet takes a pending one, matched by this
        // position, so existing boxes are never overwritten.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || Zdo.GetString(Blueprints.DataKey, "").Length > 0) return;
        // Поставлен из молота схематиков: схема, бесплатность и сдвиг призрака приходят оттуда.
        string text = BlueprintItems.TakePending(transform.position, out bool free, out Vector3 offset);
        if (text == null) return;
        Zdo.Set(Blueprints.DataKey, text);
        Zdo.Set(Blueprints.FreeKey, free);
        Zdo.Set(Blueprints.OffsetKey, offset);
        Plugin.Log.LogInfo("Чертёж стройки: поставлен со схемой из молота" + (free ? " (без затрат)" : ""));
    }

    private void OnDestroy()
    {
        if (m_ghost != null) Destroy(m_ghost);
    }

    private void Update()
    {
        if (!Valid) return;
        // The ghost runs on every client. Building runs only on the owner, which keeps progress
        // from being advanced twice.
        UpdateGhost();
        if (!m_nview.IsOwner() || Time.time < m_buildAt) return;
        m_buildAt = Time.time + BuildStep;
        HouseTemplates.Part next = Next;
        // Only the next part's materials are checked, so building can start before the whole house
        // is paid for.
        if (next != null && (Free || Missing(false).Count == 0)) Build(next);
    }

    // ---- постройка ----

    private Vector3 Origin => transform.position + transform.rotation * Zdo.GetVec3(Blueprints.OffsetKey, Vector3.zero);

    private void Build(HouseTemplates.Part part)
    {
        GameObject prefab = NpcModules.Prefab(part.Prefab);
        if (Done == 0)
        {
            // Перед первой частью земля под домом ровняется по полу.
            Rect footprint = BlueprintItems.FootprintOf(Text);
            // Ground is flattened once, before the first part, with a radius of 0.6 × the larger
            // footprint side. A 10×6 footprint gives 6.
            float flat = Mathf.Max(footprint.width, footprint.height) * 0.6f;
            NpcTerrain.Shape(Origin, Origin.y, flat, 3f, null);
        }
        // If the prefab is not found, nothing is placed, but Done still advances so the build does
        // not stall on that part.
        if (prefab != null)
        {
            if (!Free)
                foreach (Piece.Requirement need in Blueprints.Cost(part.Prefab))
                    m_box.GetInventory().RemoveItem(need.m_resItem.m_itemData.m_shared.m_name, need.m_amount);
            Quaternion rotation = transform.rotation * Turn90;
            // The part is lowered by the chosen floor's elevation in turned house axes. With
            // Lowered 0.5, a part at (1,0,2) goes to (1,−0.5,2) before rotation.
            Vector3 at = Origin + rotation * (part.Position + Vector3.down * Lowered);
            Object.Instantiate(prefab, at, rotation * Quaternion.Euler(part.Euler));
        }
        // Done advances only after the part is placed, so the next Update targets the following
        // part.
        Zdo.Set(Blueprints.DoneKey, Done + 1);
        if (Next == null) Plugin.Log.LogInfo($"Чертёж стройки: дом «{Template?.Name}» достроен");
    }

    /// <summary>Чего не хватает в ящике: на следующую часть или (whole) на весь остаток дома. Ключ — имя предмета.</summary>
    internal Dictionary<string, int> Missing(bool whole = true)
    {
        // An invalid or free site needs nothing, so the result is empty.
        Dictionary<string, int> need = new Dictionary<string, int>();
        if (!Valid || Free) return need;
        IEnumerable<HouseTemplates.Part> parts = Order.Skip(Done);
        if (!whole) parts = parts.Take(1);
        foreach (HouseTemplates.Part part in parts)
            foreach (Piece.Requirement requirement in Blueprints.Cost(part.Prefab))
            {
                string name = requirement.m_resItem.m_itemData.m_shared.m_name;
                need.TryGetValue(name, out int sum);
                // Costs are summed per item name across all parts counted.
                need[name] = sum + requirement.m_amount;
            }
        foreach (string name in need.Keys.ToList())
        {
            // Each total is reduced by what the box holds, and only shortfalls remain. Needing 10
            // wood with 4 in the box leaves 6.
            int left = need[name] - m_box.GetInventory().CountItems(name);
            if (left > 0) need[name] = left;
            else need.Remove(name);
        }
        return need;
    }

    /// <summary>Префаб предмета по его имени ("$item_wood").</summary>
    internal static GameObject ItemPrefabFor(string name)
    {
        if (string.IsNullOrEmpty(name) || ObjectDB.instance == null) return null;
        if (s_itemPrefabs.TryGetValue(name, out GameObject cached) && cached != null) return cached;
        GameObject found = ObjectDB.instance.m_items.FirstOrDefault(item => item != null
            && item.GetComponent<ItemDrop>() is ItemDrop drop && drop.m_itemData.m_shared.m_name == name);
        s_itemPrefabs[name] = found;
        return found;
    }

    // ---- настройки из диалога ----

    internal void Choose(HouseTemplates.Template template)
    {
        if (!Valid) return;
        m_nview.ClaimOwnership();
        // Choosing a template or clearing it restarts progress and the floor choice.
        Zdo.Set(Blueprints.DataKey, template != null ? HouseTemplates.Serialize(template, false) : "");
        Zdo.Set(Blueprints.DoneKey, 0);
        Zdo.Set(Blueprints.FloorKey, 0);
    }

    internal void Turn()
    {
        if (!Valid) return;
        m_nview.ClaimOwnership();
        // Cycles 0→1→2→3→0.
        Zdo.Set(Blueprints.TurnKey, (Zdo.GetInt(Blueprints.TurnKey, 0) + 1) % 4);
    }

    /// <summary>Сдвиг дома в осях ящика (вперёд — куда смотрит ящик).</summary>
    internal void Shift(Vector3 delta)
    {
        if (!Valid) return;
        m_nview.ClaimOwnership();
        // Offsets add up, so repeated shifts move the house step by step.
        Zdo.Set(Blueprints.OffsetKey, Zdo.GetVec3(Blueprints.OffsetKey, Vector3.zero) + delta);
    }

    internal void ShiftFloor(int step)
    {
        if (!Valid || Done > 0) return;
        m_nview.ClaimOwnership();
        // Ignored once building has started. Otherwise the index stays within the available
        // floors.
        Zdo.Set(Blueprints.FloorKey, Mathf.Clamp(FloorIndex + step, 0, Mathf.Max(0, Floors.Count - 1)));
    }

    // ---- тексты ----

    private static string NeedList(Dictionary<string, int> need) =>
        string.Join(", ", need.Select(pair => pair.Key + " ×" + pair.Value));

    internal string StatusText(bool full)
    {
        HouseTemplates.Template template = Template;
        if (template == null) return "$vnpc_bp_empty";
        int total = Order.Count;
        // Values are joined into a token string that the hover patch localises.
        string text = $"$vnpc_bp_house: {template.Name} · $vnpc_bp_progress {Done}/{total}" + (Free ? " ($vnpc_bp_free)" : "");
        if (Next == null) return text + " · $vnpc_bp_finished";
        // Only the next part's shortfall is shown always. The rest of the house is added only when
        // full is true.
        Dictionary<string, int> next = Missing(false);
        if (next.Count > 0) text += "\n$vnpc_bp_next: " + NeedList(next);
        if (full)
        {
            Dictionary<string, int> rest = Missing(true);
            if (rest.Count > 0) text += "\n$vnpc_bp_total: " + NeedList(rest);
        }
        return text;
    }

    internal string FloorText()
    {
        List<(float Elevation, string Ground)> floors = Floors;
        if (floors.Count == 0) return "";
        var floor = floors[Mathf.Clamp(FloorIndex, 0, floors.Count - 1)];
        // Uses the ground piece's display name when its prefab is known, and the raw prefab name
        // otherwise.
        string ground = NpcModules.Prefab(floor.Ground)?.GetComponent<Piece>()?.m_name ?? floor.Ground;
        return string.Format(Localization.instance.Localize("$vnpc_bp_floor"), Localization.instance.Localize(ground), floor.Elevation.ToString("0.##"));
    }

    // ---- призрак ----

    private void UpdateGhost()
    {
        // Checks for changes at most every 0.3 s.
        if (Time.time < m_ghostAt) return;
        m_ghostAt = Time.time + 0.3f;
        // Any change to text, progress, turn, floor or offset changes this key and triggers a
        // rebuild.
        string state = Text.GetStableHashCode() + ":" + Done + ":" + Zdo.GetInt(Blueprints.TurnKey, 0) + ":" + FloorIndex + ":" + Zdo.GetVec3(Blueprints.OffsetKey, Vector3.zero);
        if (state == m_ghostState) return;
        m_ghostState = state;
        if (m_ghost != null) Destroy(m_ghost);
        m_ghost = null;
        List<HouseTemplates.Part> left = Order.Skip(Done).ToList();
        // Once everything is built, the ghost is removed and not recreated.
        if (left.Count == 0) return;
        m_ghost = MakeGhost(left, transform, Turn90, null, true);
        // Uses the same offset, turn and lowering as Build, so each ghost part sits where its real
        // part will be placed.
        m_ghost.transform.localPosition = Zdo.GetVec3(Blueprints.OffsetKey, Vector3.zero) + Turn90 * (Vector3.down * Lowered);
    }

    /// <summary>
    /// Модель дома из частей схемы под parent (локальный поворот rotation): копии построек без логики и сети.
    /// ghostly — полупрозрачный синий призрак без коллайдеров (material — свой материал вместо синего).
    /// </summary>
    internal static GameObject MakeGhost(List<HouseTemplates.Part> parts, Transform parent, Quaternion rotation, Material material, bool ghostly)
    {
        // The root is inactive while the copies are made, so their components do not start until
        // NpcModules.StripPart has run.
        GameObject root = new GameObject("vnpc_bp_ghost");
        // Неактивный корень: у копий не просыпаются ZNetView и прочее, пока их не разобрали.
        root.SetActive(false);
        root.transform.SetParent(parent, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = rotation;
        // A ghostly model with no material given uses the shared translucent blue material,
        // created once.
        if (ghostly && material == null)
        {
            if (s_ghostMaterial == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                s_ghostMaterial = shader != null ? new Material(shader) { color = new Color(0.35f, 0.6f, 1f, 0.35f) } : null;
            }
            material = s_ghostMaterial;
        }
        foreach (HouseTemplates.Part part in parts)
        {
            GameObject prefab = NpcModules.Prefab(part.Prefab);
            if (prefab == null) continue;
            // Copies keep the prefab name, because the "(Clone)" suffix is replaced.
            GameObject copy = Object.Instantiate(prefab, root.transform);
            copy.name = prefab.name;
            copy.transform.localPosition = part.Position;
            copy.transform.localRotation = Quaternion.Euler(part.Euler);
            NpcModules.StripPart(copy);
            if (!ghostly) continue;
            // Ghostly copies lose every collider, so they do not block players or building.
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(collider);
            if (material != null)
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                    renderer.sharedMaterials = Enumerable.Repeat(material, Mathf.Max(1, renderer.sharedMaterials.Length)).ToArray();
        }
        // The root is activated only after all copies are stripped.
        root.SetActive(true);
        return root;
    }
}

/// <summary>Shift+E на ящике чертежа — выбор схемы и настройка стройки; в подсказке — ход стройки.</summary>
[HarmonyPatch(typeof(Container), "Interact")]
internal static class BlueprintSiteInteractPatch
{
    private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        BlueprintSite site = __instance.GetComponent<BlueprintSite>();
        // Returns true so the normal container use runs, except for alt-use by a player on a
        // blueprint box without holding.
        if (site == null || !alt || hold || !(character is Player player)) return true;
        Blueprints.OpenDialog(site, player);
        __result = true;
        // Sets the result as handled and returns false, so Container.Interact is skipped and the
        // box does not open.
        return false;
    }
}

[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class BlueprintSiteHoverPatch
{
    private static void Postfix(Container __instance, ref string __result)
    {
        BlueprintSite site = __instance.GetComponent<BlueprintSite>();
        // Adds the site's status and the dialog key hint only to valid blueprint boxes.
        if (site == null || !site.Valid) return;
        __result += Localization.instance.Localize("\n" + site.StatusText(false) + "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $vnpc_bp_choose");
    }
}
