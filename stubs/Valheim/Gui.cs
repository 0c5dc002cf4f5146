// Stand-in for Valheim's HUD, message HUD, inventory screen and split dialog (assembly_valheim, public as the
// publicised assembly is): plain bodies that do what their names say. Texts with $ tokens are localised where shown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud? instance;
    public List<string> m_shownMessages = new();

    public void Awake() => instance = this;
    /// <summary>
    /// Records the localised text in m_shownMessages and draws nothing, whereas the game queues the
    /// message for display on screen; the type argument is ignored here.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => m_shownMessages.Add(Localization.instance.Localize(text));
}

public class Hud : MonoBehaviour
{
    public static Hud? instance;
    public GameObject m_rootObject = null!;
    public RectTransform m_statusEffectListRoot = null!;
    public RectTransform m_statusEffectTemplate = null!;
    public float m_statusEffectSpacing = 55f;
    public List<RectTransform> m_statusEffects = new();

    public void Awake() => instance = this;

    public void Update()
    {
        if (Player.m_localPlayer != null) UpdateStatusEffects(Player.m_localPlayer.GetSEMan().GetStatusEffects());
    }

    public void UpdateStatusEffects(List<StatusEffect> statusEffects)
    {
        while (m_statusEffects.Count > statusEffects.Count)
        {
            Destroy(m_statusEffects[^1].gameObject);
            m_statusEffects.RemoveAt(m_statusEffects.Count - 1);
        }
        while (m_statusEffects.Count < statusEffects.Count)
            m_statusEffects.Add(Instantiate(m_statusEffectTemplate, m_statusEffectListRoot));
        for (int i = 0; i < statusEffects.Count; i++)
        {
            m_statusEffects[i].anchoredPosition = new Vector2(-4f - i * m_statusEffectSpacing, 0f);
            m_statusEffects[i].GetComponentInChildren<Image>().sprite = statusEffects[i].m_icon;
        }
    }
}

public class SplitDialog : MonoBehaviour
{
    public Button m_splitOkButton = null!;
    public Button m_splitCancelButton = null!;
    public Slider m_splitSlider = null!;
    public Text m_splitAmount = null!;
    public Text m_splitText = null!;
    public Image m_splitIcon = null!;

    public void SetActive(bool active) => gameObject.SetActive(active);

    public void UpdateLimits(int maxAmount)
    {
        m_splitSlider.minValue = 1f;
        m_splitSlider.maxValue = maxAmount;
    }

    public void UpdateIcon(Sprite? icon, string text)
    {
        m_splitIcon.sprite = icon;
        m_splitText.text = Localization.instance.Localize(text);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui? instance;
    public SplitDialog? m_splitDialog;
    public Container? m_currentContainer;
    public bool m_visible;
    public float m_autoCloseDistance = 4f;
    public GameObject? m_dragGo;
    public ItemDrop.ItemData? m_dragItem;
    public Inventory? m_dragInventory;
    public int m_dragAmount;

    public void Awake() => instance = this;

    public void Update()
    {
        Player? player = Player.m_localPlayer;
        if (m_visible && m_currentContainer != null && player != null &&
            Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance)
            Hide();
        UpdateItemDrag();
    }

    public void Show(Container? container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_visible = true;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 0);
    }

    // Drops the drag when its item has left the inventory that it was taken from.
    public void UpdateItemDrag()
    {
        if (m_dragGo != null && (m_dragInventory == null || !m_dragInventory.ContainsItem(m_dragItem!))) SetupDragItem(null, null, 0);
    }

    public void SetupDragItem(ItemDrop.ItemData? item, Inventory? inventory, int amount)
    {
        if (m_dragGo != null) Destroy(m_dragGo);
        m_dragGo = item == null ? null : new GameObject("DragItem");
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void UpdateCraftingPanel()
    {
        // The stand-in has no crafting panel to redraw.
    }

    /// <summary>
    /// Any item below its maximum durability counts as repairable here at any station, whereas the
    /// game also requires the item to be repairable at the current station's type and level.
    /// </summary>
    public bool HaveRepairableItems()
    {
        Player? player = Player.m_localPlayer;
        return player != null && player.GetCurrentCraftingStation() != null &&
               player.GetInventory().GetAllItems().Exists(i => i.m_durability < i.GetMaxDurability());
    }

    public void RepairOneItem()
    {
        Player? player = Player.m_localPlayer;
        CraftingStation? station = player?.GetCurrentCraftingStation();
        if (player == null || station == null) return;
        ItemDrop.ItemData? item = player.GetInventory().GetAllItems().Find(i => i.m_durability < i.GetMaxDurability());
        if (item == null) return;
        item.m_durability = item.GetMaxDurability();
        station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity);
    }
}
