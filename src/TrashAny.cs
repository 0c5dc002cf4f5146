/*
 * Lets the local player delete the item they are dragging in the inventory by pressing a
 * configured key, optionally after a confirmation dialog cloned from the game's split dialog. The
 * drag-update patch validates the request and RequestDelete stores item, inventory and amount in
 * static pending fields; DeletePending reads them, CloseDialog clears them, and hiding the
 * inventory closes any open dialog so no pending request survives.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Tweaks
{
    internal static class Trash
    {
        private const string DialogName = "TweaksTrashConfirm";
        private const string TitleToken = "$tweaks_trash_title";

        private static bool IsDialogOpen => _dialog != null;
        private static GameObject _dialog;
        private static ItemDrop.ItemData _pendingItem;
        private static Inventory _pendingInventory;
        private static int _pendingAmount;

        /// <summary>
        /// Only items still in the local player's own inventory qualify, and row 0 is excluded
        /// unless AllowHotbar is set; an item at grid position (3,0) is refused with that option
        /// off.
        /// </summary>
        private static bool CanDelete(ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            Player player = Player.m_localPlayer;
            return player != null
                && item != null
                && inventory != null
                && amount > 0
                && inventory == player.m_inventory
                && inventory.ContainsItem(item)
                && (TweaksPlugin.CE_TrashOnDel_AllowHotbar.Value || item.m_gridPos.y != 0);
        }

        private static void RequestDelete(ItemDrop.ItemData item, Inventory inventory, int amount)
        {
            _pendingItem = item;
            _pendingInventory = inventory;
            _pendingAmount = amount;

            if (TweaksPlugin.CE_TrashOnDel_Confirm.Value)
                ShowConfirmDialog(item, amount);
            else
                DeletePending();
        }

        /// <summary>
        /// Pending values are copied first because CloseDialog nulls them, and CanDelete runs again
        /// since the inventory may have changed while the dialog was open.
        /// </summary>
        private static void DeletePending()
        {
            var item = _pendingItem;
            var inventory = _pendingInventory;
            int amount = _pendingAmount;
            CloseDialog();

            var inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || !CanDelete(item, inventory, amount))
                return;

            Player player = Player.m_localPlayer;
            // Pending equip actions and equipped state are cleared before the item leaves the
            // inventory.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, triggerEquipEffects: false);

            // An amount equal to or above the stack removes the whole item; otherwise a stack of
            // 20 with amount 5 leaves 15.
            if (amount >= item.m_stack)
                inventory.RemoveItem(item);
            else
                inventory.RemoveItem(item, amount);

            // The drag is cleared because the dragged item is gone, and the crafting panel is
            // refreshed to reflect the changed inventory.
            inventoryGui.SetupDragItem(null, null, 0);
            inventoryGui.UpdateCraftingPanel();
        }

        private static void ShowConfirmDialog(ItemDrop.ItemData item, int amount)
        {
            var inventoryGui = InventoryGui.instance;
            if (inventoryGui == null || IsDialogOpen)
                return;
            var prefab = inventoryGui.m_splitDialog;
            if (prefab == null)
                return;

            SplitDialog dialog = UnityEngine.Object.Instantiate(prefab, inventoryGui.transform);
            _dialog = dialog.gameObject;
            _dialog.name = DialogName;
            dialog.SetActive(true);
            // The object stays active while the SplitDialog component itself is disabled, so its
            // own per-frame handling does not run.
            dialog.enabled = false;

            // Listeners added at runtime are cleared so OK and Cancel call DeletePending and
            // CloseDialog.
            dialog.m_splitOkButton.onClick.RemoveAllListeners();
            dialog.m_splitCancelButton.onClick.RemoveAllListeners();
            dialog.m_splitOkButton.onClick.AddListener(DeletePending);
            dialog.m_splitCancelButton.onClick.AddListener(CloseDialog);

            // The slider is hidden, so the dialog only displays the fixed amount; the limit is at
            // least 1.
            dialog.UpdateLimits(Mathf.Max(1, amount));
            dialog.m_splitSlider.gameObject.SetActive(false);
            string title = Localization.instance != null ? Localization.instance.Localize(TitleToken) : "Trash";
            dialog.UpdateIcon(item.GetIcon(), title);
            dialog.m_splitAmount.text = amount.ToString();
        }

        private static void CloseDialog()
        {
            if (_dialog != null)
                UnityEngine.Object.Destroy(_dialog);

            _dialog = null;
            _pendingItem = null;
            _pendingInventory = null;
            _pendingAmount = 0;
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class Patch_InventoryGui_Hide
        {
            private static void Postfix()
            {
                CloseDialog();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateItemDrag))]
        private static class Patch_InventoryGui_UpdateItemDrag
        {
            private static void Postfix(InventoryGui __instance)
            {
                // While a dialog is open further key presses are ignored, so the pending item
                // cannot be swapped; KeyCode.None turns the key off.
                if (!TweaksPlugin.CE_TrashOnDel_Enabled.Value || IsDialogOpen)
                    return;

                KeyCode key = TweaksPlugin.CE_TrashOnDel_Key.Value;
                if (key == KeyCode.None || !ZInput.GetKeyDown(key))
                    return;

                if (__instance.m_dragGo == null)
                    return;
                var item = __instance.m_dragItem;
                var inventory = __instance.m_dragInventory;
                int amount = __instance.m_dragAmount;
                if (!CanDelete(item, inventory, amount))
                    return;

                RequestDelete(item, inventory, amount);
            }
        }
    }
}
