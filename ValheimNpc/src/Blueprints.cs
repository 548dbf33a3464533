/*
 * Registers a chest-based blueprint piece on the hammer and runs its dialogs for choosing,
 * turning, moving and cancelling a house schematic. RegisterPiece clones the wooden chest into a
 * public 8x4 container with a BlueprintSite component and a cost of 10 wood. It keeps the prefab
 * and its original crafting station in static fields, then applies the workbench setting and adds
 * the prefab to the hammer. BuildOrder and Cost turn a template into an ordered list of buildable
 * parts and their non-empty requirements. Each dialog action reopens a dialog, so the status text
 * shown is rebuilt after every change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Чертёж стройки: сундук-заглушка, который ставится молотком, хранит материалы
/// и позволяет выбрать схему постройки, повернуть её и сдвинуть.
/// </summary>
internal static class Blueprints
{
    internal const string PrefabName = "vnpc_blueprint";

    /// <summary>
    /// Each key is a stable hash of its string, so its int value is the same on every run, unlike
    /// string.GetHashCode.
    /// </summary>
    internal static readonly int DataKey = "vnpc_bp_data".GetStableHashCode();
    internal static readonly int DoneKey = "vnpc_bp_done".GetStableHashCode();
    internal static readonly int TurnKey = "vnpc_bp_turn".GetStableHashCode();
    internal static readonly int FreeKey = "vnpc_bp_free".GetStableHashCode();
    internal static readonly int OffsetKey = "vnpc_bp_offset".GetStableHashCode();
    internal static readonly int FloorKey = "vnpc_bp_floor".GetStableHashCode();
    internal static readonly int HoldKey = "vnpc_bp_hold".GetStableHashCode();
    private static GameObject s_prefab;
    private static CraftingStation s_workbench;

    // --- регистрация в руке сборщика ---

    internal static void RegisterPiece()
    {
        // Unsubscribing first stops the handler from firing again on later events. Once the prefab
        // exists, a call only re-adds it to the hammer of the current ObjectDB.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPiece;
        if (s_prefab != null)
        {
            AddToHammer(ObjectDB.instance);
            return;
        }

        GameObject wood = PrefabManager.Instance.GetPrefab("Wood");
        // If the source chest or the wood item is missing, s_prefab stays null, and
        // ApplyWorkbenchRule and AddToHammer then do nothing.
        if (PrefabManager.Instance.GetPrefab("piece_chest_wood") == null || wood == null)
        {
            Plugin.Log.LogWarning("Не удалось создать чертёж стройки");
            return;
        }

        // Клон сундука: модель и логика сундука берутся готовыми.
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "piece_chest_wood");
        Container chest = prefab.GetComponent<Container>();
        chest.m_name = "$vnpc_blueprint";
        chest.m_width = 8;
        chest.m_height = 4;
        chest.m_privacy = Container.PrivacySetting.Public;
        prefab.AddComponent<BlueprintSite>();

        Piece piece = prefab.GetComponent<Piece>();
        piece.m_name = "$vnpc_blueprint";
        piece.m_description = "$vnpc_blueprint_desc";
        piece.m_category = Piece.PieceCategory.Misc;
        piece.m_enabled = true;
        piece.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 10, m_recover = true }
        };
        PrefabManager.Instance.AddPrefab(prefab);
        s_prefab = prefab;
        // Keeps the chest's own station so the setting can be switched back on later;
        // ApplyWorkbenchRule swaps between this value and null.
        s_workbench = piece.m_craftingStation;
        ApplyWorkbenchRule();
        AddToHammer(ObjectDB.instance);
    }

    /// <summary>Рабочая скамья нужна чертежу только при включённой настройке.</summary>
    internal static void ApplyWorkbenchRule()
    {
        Piece piece = s_prefab != null ? s_prefab.GetComponent<Piece>() : null;
        if (piece != null)
        {
            // Safe to call again when the setting changes; before registration there is no piece,
            // so nothing happens.
            piece.m_craftingStation = Plugin.SchematicsNeedWorkbench.Value ? s_workbench : null;
        }
    }

    internal static void AddToHammer(ObjectDB db)
    {
        if (s_prefab == null || db == null) return;
        PieceTable hammer = db.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces;
        // The Contains check keeps repeated calls for the same ObjectDB from adding duplicate
        // entries.
        if (hammer != null && !hammer.m_pieces.Contains(s_prefab)) hammer.m_pieces.Add(s_prefab);
    }

    internal static bool IsSite(Container container) =>
        container != null && container.GetComponent<BlueprintSite>() != null;

    // --- порядок и затраты схемы ---

    /// <summary>Последовательность постройки: сначала рабочая скамья, затем от земли к крыше, от центра к краям.</summary>
    internal static System.Collections.Generic.List<HouseTemplates.Part> BuildOrder(HouseTemplates.Template template) =>
        template.Static.Concat(template.Live)
            .Where(part => HouseTemplates.IsBuildPiece(part.Prefab))
            .OrderBy(part => IsWorkbench(part.Prefab) ? 0 : 1)
            .ThenBy(part => Mathf.Round(part.Position.y * 2f))
            .ThenBy(part => new Vector2(part.Position.x, part.Position.z).sqrMagnitude)
            .ToList();

    /// <summary>
    /// A workbench is recognised by its station name rather than its prefab name; an unknown prefab
    /// gives false.
    /// </summary>
    internal static bool IsWorkbench(string prefabName) =>
        NpcModules.Prefab(prefabName)?.GetComponent<CraftingStation>() is { m_name: "$piece_workbench" };

    /// <summary>
    /// Entries with no item or a non-positive amount are dropped, and an unknown prefab or one with
    /// no resources gives an empty sequence.
    /// </summary>
    internal static IEnumerable<Piece.Requirement> Cost(string prefabName)
    {
        Piece piece = NpcModules.Prefab(prefabName)?.GetComponent<Piece>();
        return piece != null && piece.m_resources != null
            ? piece.m_resources.Where(r => r != null && r.m_resItem != null && r.m_amount > 0)
            : Enumerable.Empty<Piece.Requirement>();
    }

    // --- диалог ---

    internal static void OpenMoveDialog(BlueprintSite site, Player player, int page)
    {
        if (site == null || !site.Valid || player == null) return;
        // Horizontal steps move 1 unit along x or z and vertical ones 0.5 units. Floor down is
        // only offered while Done is zero and FloorIndex is above zero. Back returns to the main
        // dialog on the same template page.
        var options = new List<VikingDialog.Option>
        {
            new VikingDialog.Option("$vnpc_bp_move_forward", true, () => Move(new(0f, 0f, 1f))),
            new VikingDialog.Option("$vnpc_bp_move_back", true, () => Move(new(0f, 0f, -1f))),
            new VikingDialog.Option("$vnpc_bp_move_left", true, () => Move(new(-1f, 0f, 0f))),
            new VikingDialog.Option("$vnpc_bp_move_right", true, () => Move(new(1f, 0f, 0f))),
            new VikingDialog.Option("$vnpc_bp_move_up", true, () => Move(new(0f, 0.5f, 0f))),
            new VikingDialog.Option("$vnpc_bp_move_down", true, () => Move(new(0f, -0.5f, 0f))),
            new VikingDialog.Option("$vnpc_bp_floor_up", site.CanRaiseFloor, () => { site.ShiftFloor(1); OpenMoveDialog(site, player, page); }),
            new VikingDialog.Option("$vnpc_bp_floor_down", site.Done == 0 && site.FloorIndex > 0, () => { site.ShiftFloor(-1); OpenMoveDialog(site, player, page); }),
            new VikingDialog.Option("$vnpc_opt_back", true, () => OpenDialog(site, player, page)),
        };
        VikingDialog.Open(site.transform, "$vnpc_blueprint", site.StatusText(false) + "\n" + site.FloorText() + "\n$vnpc_bp_move_hint", options);

        // Shifts the site and reopens this dialog with the same page, so the status and floor text
        // show the new position.
        void Move(Vector3 delta)
        {
            site.Shift(delta);
            OpenMoveDialog(site, player, page);
        }
    }

    internal static void OpenDialog(BlueprintSite site, Player player, int page = 0)
    {
        if (site == null || !site.Valid || player == null) return;

        var options = new List<VikingDialog.Option>();
        HouseTemplates.Template current = site.Template;
        if (current != null)
        {
            options.Add(new VikingDialog.Option("$vnpc_bp_turn", true, () => { site.Turn(); OpenDialog(site, player, page); }).WithIcon("Hammer"));
            // Moving is only allowed before any step is done, while Done is zero.
            options.Add(new VikingDialog.Option("$vnpc_bp_move", site.Done == 0, () => OpenMoveDialog(site, player, page)).WithIcon("Hammer"));
            // Choosing null clears the selected template; the dialog then reopens without the
            // turn, move and cancel options.
            options.Add(new VikingDialog.Option("$vnpc_bp_cancel", true, () => { site.Choose(null); OpenDialog(site, player, page); }).WithIcon("Rested"));
        }

        var all = HouseTemplates.All.OrderBy(t => t.Name).ToList();
        // Eight templates fit on a page. For example, 17 templates give ceil(2.125) = 3 pages, and
        // zero templates still give 1 page, so the clamp below has a valid range.
        int pages = Mathf.Max(1, Mathf.CeilToInt(all.Count / 8f));
        // A stale or out-of-range page, such as one left after templates were removed, is pulled
        // back into 0..pages-1.
        page = Mathf.Clamp(page, 0, pages - 1);
        foreach (HouseTemplates.Template template in all.Skip(page * 8).Take(8))
        {
            // The local copy is the value captured by this option's callback.
            HouseTemplates.Template chosen = template;
            // The number shown after the name is the count of parts BuildOrder would place,
            // including the workbench.
            int steps = BuildOrder(template).Count;
            // Templates are matched by Name. The current one is shown with a check mark and
            // disabled, so it cannot be chosen again.
            bool isCurrent = current != null && current.Name == template.Name;
            options.Add(new VikingDialog.Option($"{template.Name} ({steps}){(isCurrent ? " ✔" : "")}", !isCurrent,
                () => { site.Choose(chosen); OpenDialog(site, player, page); })
                .WithIcon("piece_workbench"));
        }
        if (page > 0) options.Add(new VikingDialog.Option("$vnpc_resource_prev", true, () => OpenDialog(site, player, page - 1)));
        if (page + 1 < pages) options.Add(new VikingDialog.Option("$vnpc_resource_next", true, () => OpenDialog(site, player, page + 1)));

        // Папка со схемами открывается в проводнике.
        options.Add(new VikingDialog.Option("$vnpc_bp_folder", true, () =>
        {
            // The folder is created first so the URL never points to a missing path. Backslashes
            // become forward slashes to form a file URL.
            Directory.CreateDirectory(HouseTemplates.Folder);
            Application.OpenURL("file:///" + HouseTemplates.Folder.Replace('\\', '/'));
        }).WithIcon("sign"));
        // A null action means the option only closes the dialog.
        options.Add(new VikingDialog.Option("$vnpc_opt_leave", true, null));
        // When no templates exist, a notice is put before the status text.
        string text = (all.Count == 0 ? "$vnpc_bp_none\n" : "") + site.StatusText(true) + "\n$vnpc_bp_hint";
        VikingDialog.Open(site.transform, "$vnpc_blueprint", text, options);
    }

}
