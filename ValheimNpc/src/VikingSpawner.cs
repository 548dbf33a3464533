namespace ValheimNpc;

using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

// Спавн викингов перед игроком.
internal static class VikingSpawner
{
    // Только сервер или админ.
    public static bool CanSpawn() => ZNet.instance != null
        && (ZNet.instance.IsServer() || SynchronizationManager.Instance.PlayerIsAdmin);

    // В трёх метрах впереди, веером, чтобы не сложились в одну точку.
    public static int SpawnInFront(Player player, int count)
    {
        // Returns 0 and spawns nothing without a player or prefab.
        if (player == null || NpcPrefab.Prefab == null) return 0;
        // The clamped count, 1 to 30, is what gets returned.
        count = Mathf.Clamp(count, 1, 30);
        for (int i = 0; i < count; i++)
        {
            // For example, count 3 gives sideways offsets of -1.5, 0 and 1.5 m. The row is centred
            // on the player's facing, 3 m ahead.
            Vector3 offset = player.transform.rotation * new Vector3((i - (count - 1) / 2f) * 1.5f, 0f, 3f);
            Vector3 pos = player.transform.position + offset + Vector3.up * 0.5f;
            // Each viking is lifted 0.5 m and turned to face the player.
            Object.Instantiate(NpcPrefab.Prefab, pos, Quaternion.LookRotation(-player.transform.forward));
        }
        return count;
    }

    // Клавиша не должна срабатывать, пока открыто меню или игрок что-то пишет.
    public static bool IsTypingOrInMenu() =>
        Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
            || Minimap.IsOpen() || Minimap.InTextInput() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()
            || (Chat.instance != null && Chat.instance.HasFocus()) || IsTextFieldFocused();

    // Обычные и ТМП текстовые поля. Если в фокусе нет ни того, ни другого, значит, не пишут.
    private static bool IsTextFieldFocused()
    {
        // A missing EventSystem or no selected object counts as not typing.
        GameObject focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        if (focused == null) return false;
        var input = focused.GetComponent<InputField>();
        var tmp = focused.GetComponent<TMP_InputField>();
        return (input != null && input.isFocused) || (tmp != null && tmp.isFocused);
    }
}
