/*
 * A world object that players aim at and use to open a task board; Awake gathers child renderers
 * named "note_" plus a number as note slots. Update runs at most once a second while the local
 * player is within 40 units. It shows one note per task that QuestBoards.Available returns for
 * this position and gives elite tasks a gold copy of the paper material. Hover text adds the
 * player's active board task, and Use opens the board through QuestBoards.Open.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimNpc;

/// <summary>
/// Доска заданий — объект в мире, к которому игрок подходит.
///
/// Доска сделана Hoverable + Interactable, чтобы у неё было всё, что есть у
/// кровати: имя в прицеле, подсказка с клавишей, открытие по «Use».
/// </summary>
public sealed partial class QuestBoard : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Slot number parsed from the child's name, paired with its renderer; the slot indexes into
    /// the list of available tasks.
    /// </summary>
    private readonly List<(int slot, MeshRenderer note)> m_notes = [];
    /// <summary>
    /// Time.time before which Update skips refreshing the notes.
    /// </summary>
    private float m_notesAt;
    /// <summary>
    /// Material of the first note found, used as the plain paper look.
    /// </summary>
    private Material m_paper;
    /// <summary>
    /// Shared by all boards and made once, as a gold-tinted copy of the first paper material seen.
    /// </summary>
    private static Material s_gold;

    private void Awake()
    {
        // Inactive children are included, so notes that start hidden still get a slot.
        foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            // "note_3" gives slot 3, because [5..] drops the five prefix characters; a name with
            // no number after the prefix is skipped.
            if (renderer.name.StartsWith("note_") &&
                int.TryParse(renderer.name[5..], out int slot))
            {
                m_notes.Add((slot, renderer));
                m_paper ??= renderer.sharedMaterial;
            }
        }
    }

    /// <summary>
    /// Раз в секунду, пока игрок рядом: листков видно столько, сколько заданий
    /// доступно. Листок элитного задания окрашен золотым.
    /// </summary>
    private void Update()
    {
        // A board without notes never does any work.
        if (Time.time < m_notesAt || m_notes.Count == 0)
        {
            return;
        }
        m_notesAt = Time.time + 1f;

        Player player = Player.m_localPlayer;
        // Beyond 40 units the notes keep whatever state they last had.
        if (player == null || Vector3.Distance(player.transform.position, transform.position) > 40f)
        {
            return;
        }

        List<QuestBoards.Task> available = QuestBoards.Available(transform.position, player);

        // Without a paper material no gold copy can be made, and elite notes keep m_paper.
        if (s_gold == null && m_paper != null)
        {
            s_gold = new Material(m_paper) { color = new Color(1.0f, 0.78f, 0.3f) };
        }

        foreach ((int slot, MeshRenderer note) in m_notes)
        {
            // With 2 tasks available, slots 0 and 1 are shown and slot 2 and above are hidden.
            bool taken = slot < available.Count;
            // SetActive and the material are only touched when they differ from what is wanted.
            if (note.gameObject.activeSelf != taken)
            {
                note.gameObject.SetActive(taken);
            }
            if (!taken)
            {
                continue;
            }

            Material wanted = available[slot].Elite && s_gold != null ? s_gold : m_paper;
            if (note.sharedMaterial != wanted)
            {
                note.sharedMaterial = wanted;
            }
        }
    }

    public string GetHoverName()
    {
        return "$vnpc_board";
    }

    public float GetHoverOffset()
    {
        return 0f;
    }

    public string GetHoverText()
    {
        // Active may return null, which leaves the status line empty; counted tasks also show
        // progress against Count.
        QuestBoards.Task active = QuestBoards.Active(Player.m_localPlayer);
        string status = active != null
            ? $"\n{active.Label()}" + (active.Counted ? $" ({active.Progress}/{active.Count})" : "")
            : "";
        return Localization.instance.Localize(
            "<color=#ffd070>$vnpc_board</color>" + status +
            "\n[<color=yellow><b>$KEY_Use</b></color>] $vnpc_board_open");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Held presses and users that are not players are refused.
        if (hold || user is not Player player)
        {
            return false;
        }
        QuestBoards.Open(this, player);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }
}
