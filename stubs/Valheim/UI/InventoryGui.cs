// Stand-in for the game itself: InventoryGui (the inventory and container window, closed here) and InventoryGrid.
using TMPro;
using UnityEngine;
using System.Runtime.CompilerServices;

/// <summary>
/// Stores only the container given to Show; while one is set, Update writes its inventory's total
/// weight, rounded up, to the weight label, and IsVisible is true.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }

    public RectTransform m_container;
    public TextMeshProUGUI m_containerWeight;

    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_container = new GameObject("Container", typeof(RectTransform)).GetComponent<RectTransform>();
        m_container.SetParent(transform, false);
        GameObject weight = new GameObject("Weight", typeof(RectTransform));
        weight.transform.SetParent(m_container, false);
        m_containerWeight = weight.AddComponent<TextMeshProUGUI>();
    }

    private void Update()
    {
        if (m_currentContainer != null)
            UpdateContainerWeight();
    }

    public static bool IsVisible() => instance != null && instance.m_currentContainer != null;

    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        m_currentContainer = container;
    }

    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private void UpdateContainerWeight()
    {
        if (m_currentContainer == null) return;
        m_containerWeight.text = Mathf.CeilToInt(m_currentContainer.GetInventory().GetTotalWeight()).ToString();
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;

    /// <summary>Drops a dragged item onto a slot of this grid's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
    private bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}
