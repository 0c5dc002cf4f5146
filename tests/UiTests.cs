/*
 * Covers the interface features: deleting the dragged item with a key, with an optional confirm
 * dialog; the clock on the HUD; and the compact layout of status-effect icons. Each test either
 * drives the InventoryGui drag state and a Delete key press, then runs a frame, or builds a
 * minimal Hud and runs frames to let its update apply the settings.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tweaks.Tests;

public sealed class UiTests : WorldTest
{
    /// <summary>
    /// Starts dragging amount units of the item, presses Delete, and runs one frame so the key is
    /// handled.
    /// </summary>
    private void PressDelete(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        Gui.SetupDragItem(item, inventory, amount);
        Input.PressKey(KeyCode.Delete);
        PlayerLoop.RunFrame();
    }

    [Fact]
    public void Trash_TheKeyDeletesTheDraggedItem_AfterAnOptionalConfirmDialog()
    {
        // Row 1 is used because row 0 is the hotbar, which is refused by default.
        ItemDrop.ItemData item = Item(Player.m_inventory, row: 1);
        PressDelete(item, Player.m_inventory, 1);
        Assert.Empty(Player.m_inventory.m_inventory);
        // The drag object is cleared together with the item.
        Assert.True(Gui.m_dragGo == null);

        TweaksPlugin.CE_TrashOnDel_Confirm.Value = true;
        // The confirm dialog is built from Gui.m_splitDialog, so an inactive SplitDialog template
        // is put together from named child controls.
        var prefab = new GameObject("SplitDialog");
        prefab.SetActive(false);
        SplitDialog template = prefab.AddComponent<SplitDialog>();
        (template.m_splitOkButton, template.m_splitCancelButton) = (Child<Button>(template, "Ok"), Child<Button>(template, "Cancel"));
        (template.m_splitAmount, template.m_splitText) = (Child<Text>(template, "Amount"), Child<Text>(template, "Text"));
        (template.m_splitSlider, template.m_splitIcon) = (Child<Slider>(template, "Slider"), Child<Image>(template, "Icon"));
        Gui.m_splitDialog = template;
        item = Item(Player.m_inventory, row: 1);
        PressDelete(item, Player.m_inventory, 1);
        SplitDialog dialog = Gui.GetComponentInChildren<SplitDialog>();
        // The copy is named TweaksTrashConfirm and shows the localised title.
        Assert.Equal(("TweaksTrashConfirm", "Delete this item?"), (dialog.name, dialog.m_splitText.text));
        // Cancel removes the dialog and keeps the item; a second press followed by Ok deletes it.
        dialog.m_splitCancelButton.onClick.Invoke();
        Assert.Equal(0, Count("TweaksTrashConfirm"));
        Assert.Contains(item, Player.m_inventory.m_inventory);

        PressDelete(item, Player.m_inventory, 1);
        Gui.GetComponentInChildren<SplitDialog>().m_splitOkButton.onClick.Invoke();
        Assert.Empty(Player.m_inventory.m_inventory);
        Object.Destroy(prefab);
    }

    [Fact]
    public void Trash_RefusesTheHotbarAndOtherInventories_AndDeletesAPartStack()
    {
        // A hotbar item and an item in a foreign inventory both survive Delete by default.
        ItemDrop.ItemData hotbar = Item(Player.m_inventory, row: 0);
        PressDelete(hotbar, Player.m_inventory, 1);
        Assert.Contains(hotbar, Player.m_inventory.m_inventory);
        var chest = new Inventory();
        ItemDrop.ItemData stored = Item(chest, row: 1);
        PressDelete(stored, chest, 1);
        Assert.Contains(stored, chest.m_inventory);

        // With the hotbar allowed, dragging 4 of a stack of 10 deletes only those 4 and leaves 6.
        TweaksPlugin.CE_TrashOnDel_AllowHotbar.Value = true;
        hotbar.m_stack = 10;
        PressDelete(hotbar, Player.m_inventory, 4);
        Assert.Equal(6, hotbar.m_stack);
    }

    /// <summary>
    /// Builds a Hud with only the parts these tests need: a root object, a status-effect list, and
    /// an icon template with RectTransform and Image. They are set before Awake.
    /// </summary>
    private static Hud MakeHud()
    {
        var template = new GameObject("StatusEffect", typeof(RectTransform), typeof(Image));
        return Spawn<Hud>(setup: hud =>
        {
            hud.m_rootObject = new GameObject("Root", typeof(RectTransform));
            hud.m_statusEffectListRoot = (RectTransform)new GameObject("StatusEffects", typeof(RectTransform)).transform;
            hud.m_statusEffectTemplate = (RectTransform)template.transform;
        });
    }

    [Fact]
    public void ClockHud_ShowsDayGameTimeRealTimeAndIcon_EachAsSet()
    {
        Hud hud = MakeHud();
        Spawn<EnvMan>();
        // The day length is 1200 s and the net time is 3 × 1200 + 600, which is day 3 at 600 /
        // 1200 × 24 h = 12:00. Real time varies, so it is matched as two two-digit fields.
        Net.m_netTime = 3 * 1200 + 600;
        PlayerLoop.RunFrame();
        Text text = hud.m_rootObject.GetComponentInChildren<Text>();
        Image icon = hud.m_rootObject.GetComponentInChildren<Image>();
        Assert.Matches(@"^Day 3  12:00  \d\d:\d\d$", text.text);
        // The defaults are a font size of 28, the day icon, and an icon width of 34.
        Assert.Equal((28, "clock_day", 34f), (text.fontSize, icon.sprite!.name, icon.rectTransform.sizeDelta.x));

        TweaksPlugin.CE_ClockHud_ShowDay.Value = TweaksPlugin.CE_ClockHud_ShowRealTime.Value = false;
        TweaksPlugin.CE_ClockHud_FontSize.Value = 12;
        TweaksPlugin.CE_ClockHud_IconSize.Value = 20f;
        // 100 s into the day is 100 / 1200 × 24 = 2 h, so only 02:00 is shown, with the night
        // icon, since day and real time are off.
        Net.m_netTime = 3 * 1200 + 100;
        PlayerLoop.RunFrame();
        Assert.Equal(("02:00", 12, "clock_night", 20f), (text.text, text.fontSize, icon.sprite!.name, icon.rectTransform.sizeDelta.x));

        TweaksPlugin.CE_ClockHud_ShowIcon.Value = false;
        PlayerLoop.RunFrame();
        // Hiding the icon deactivates its object; turning the clock off removes the TweaksClock
        // object entirely.
        Assert.False(icon.gameObject.activeSelf);
        TweaksPlugin.CE_ClockHud_Enabled.Value = false;
        PlayerLoop.RunFrame();
        Assert.Equal(0, Count("TweaksClock"));
    }

    [Fact]
    public void SmallStatusEffect_LaysTheIconsOutCompactly_AndOffLeavesTheGamesLayout()
    {
        Hud hud = MakeHud();
        Player.GetSEMan().AddStatusEffect(new StatusEffect { name = "Rested" });
        Player.GetSEMan().AddStatusEffect(new StatusEffect { name = "Wet" });
        PlayerLoop.RunFrame();
        // The second icon sits at -4 - 55 × 0.7 = -42.5 at scale 0.7, while the spacing field
        // keeps 55.
        Assert.Equal(-4f - 55f * 0.7f, hud.m_statusEffects[1].anchoredPosition.x, 3);
        Assert.Equal((0.7f, 55f), (hud.m_statusEffects[1].localScale.x, hud.m_statusEffectSpacing));

        TweaksPlugin.CE_SmallStatusEffect_Enabled.Value = false;
        PlayerLoop.RunFrame();
        // With the feature off, the icon is at full scale, at -4 - 55 = -59.
        Assert.Equal((-59f, 1f), (hud.m_statusEffects[1].anchoredPosition.x, hud.m_statusEffects[1].localScale.x));
    }
}
