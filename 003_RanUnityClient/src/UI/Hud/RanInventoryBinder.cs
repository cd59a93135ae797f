/*
 * Keeps the inventory window in step with GameSession. Attach subscribes to the session's change
 * events, Refresh repaints the gear images, bag cells and preview character, and presses on the
 * window or item panel become WorldNet requests or open other HUD windows. Refresh hooks the
 * window's callbacks on its first call; while the window is closed it only marks a pending
 * repaint, which Update performs once the window shows again. The wearing, cells, fashionShown and
 * wishShown collections record what was painted so a later press can map a cell or image back to
 * its item. The shown* fields record what the item panel displays so RefreshOpenPanel can refill
 * or close it after a change.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using RanUnityClient.Network;
using RanUnityClient.World;

namespace RanUnityClient.UI.Hud
{
    // Drives the inventory window from the session: the character's gear and the bag.
    public sealed class RanInventoryBinder : MonoBehaviour
    {
        // The wear slot behind each image of the equipment panel, in image order.
        private static readonly int[] WearSlotForImage = { 0, 7, 1, 6, 8, 3, 2, 10, 5, 4, 9, 13, 14, 16, 15, 17, 18 };

        // Wear slots that can carry a costume look.
        private static readonly int[] FashionSlots = { 0, 1, 2, 3, 4, 5, 14, 15 };

        /// <summary>
        /// Indexed by equipment image, so its length matches the 17 entries of WearSlotForImage. It
        /// is filled only by a gear-mode repaint and stays empty after a fashion-mode repaint.
        /// </summary>
        private readonly GameSession.OwnedItem[] wearing = new GameSession.OwnedItem[17];
        /// <summary>
        /// Indexed by the bag cell number carried on each row (row.Cell), and filled only on the
        /// general tab. On the wishlist and costume tabs it stays cleared, so presses there go
        /// through wishShown and fashionShown instead.
        /// </summary>
        private readonly GameSession.OwnedItem[] cells = new GameSession.OwnedItem[300];
        /// <summary>
        /// Rows in draw order: drawn cell i on the costume tab is fashionShown[i], whatever cell
        /// number the row carries in the bag.
        /// </summary>
        private readonly List<GameSession.OwnedItem> fashionShown = new List<GameSession.OwnedItem>();
        /// <summary>
        /// Item ids in draw order for the wishlist tab, filled the same way as fashionShown.
        /// </summary>
        private readonly List<(int MainId, int SubId)> wishShown = new List<(int MainId, int SubId)>();

        /// <summary>
        /// Set once in Attach. Every method reaches the inventory, item panel and other windows
        /// through it, and most treat a missing built window as a reason to do nothing.
        /// </summary>
        private RanHudWindows windows;
        /// <summary>
        /// Guards the one-time subscription to the window's callbacks in Refresh. OnDestroy only
        /// unhooks when this is set.
        /// </summary>
        private bool hooked;

        // Bag dragging names a cell when the stroke's press is resolved, but by then
        // the same cell may have refilled with another item. The held item's guid is
        // therefore checked again before the drop.
        private long heldGuid;
        /// <summary>
        /// Trash, split and move are armed one at a time: each arm method clears the other two
        /// before toggling its own flag, and empty-cell presses, long presses and drags clear all
        /// three.
        /// </summary>
        private bool trashArmed;
        private bool splitArmed;
        /// <summary>
        /// 0 is the general bag, 2 the wishlist and 3 the costume list. 1 never stays set, because
        /// BagTabRequested turns it into opening the mail window and returns to 0.
        /// </summary>
        private int bagTab;

        // A refresh while the window is closed is deferred and repainted from the first
        // frame it is showing again.
        private bool dirtyWhileClosed;
        /// <summary>
        /// When set, the next press on a filled bag cell picks that item up as if it were
        /// long-pressed.
        /// </summary>
        private bool moveArmed;

        // The item the panel is currently showing.
        private GameSession.OwnedItem shownOwned;
        /// <summary>
        /// True when the panel shows a worn item; shownSlot then holds the wear slot it came from,
        /// otherwise -1.
        /// </summary>
        private bool shownWorn;
        /// <summary>
        /// True only when the panel shows a costume opened from a fashion-mode equip image.
        /// UnequipRequested uses it to choose between a costume unwear and a gear unequip.
        /// </summary>
        private bool shownFashion;
        private int shownSlot = -1;
        /// <summary>
        /// Guards the one-time subscription to the item panel's buttons in OpenInfo.
        /// </summary>
        private bool infoHooked;

        // The panel's display generation when this binder last painted it; -1 forces the first paint.
        private int panelGeneration = -1;

        /// <summary>
        /// Maps an equipment image to the slot value used for gear lookups and unequip requests by
        /// passing the table entry through GameSession.HandSlot. For example, image 1 reads table
        /// entry 7 and returns HandSlot(7). Fashion-mode code uses the raw table entry instead.
        /// </summary>
        private static int WearSlotOf(int image) => GameSession.HandSlot(WearSlotForImage[image]);

        /// <summary>
        /// The binder most recently created by Attach. OnDestroy clears it only if it still points
        /// at the instance being destroyed.
        /// </summary>
        public static RanInventoryBinder Instance { get; private set; }

        /// <summary>
        /// Polls every frame, but does work only after a repaint was deferred because the window
        /// was closed. Refresh clears the flag once it actually paints.
        /// </summary>
        private void Update()
        {
            if (!dirtyWhileClosed) return;
            var inventory = windows != null ? windows.InventoryIfBuilt : null;
            if (inventory != null && inventory.IsOpen) Refresh();
        }

        // Uses an item the same way the panel's Use button does.
        public void UseItem(GameSession.OwnedItem owned) => UseRequested(owned);

        /// <summary>
        /// Called when the PvP client reports a new bright point. It writes only the bright value,
        /// so no full repaint is needed.
        /// </summary>
        private void RefreshBright()
        {
            var inventory = windows != null ? windows.InventoryIfBuilt : null;
            if (inventory != null) inventory.SetBright(RanPvpClient.BrightPoint);
        }

        /// <summary>
        /// Creates the binder on the HUD windows object and wires it to the static session events.
        /// Five of these events trigger a full Refresh; appearance changes only redraw the preview.
        /// Because the events are static, they hold the binder until OnDestroy removes each
        /// handler. The final Refresh paints at once, or defers the paint if the window is closed.
        /// </summary>
        public static RanInventoryBinder Attach(RanHudWindows windows)
        {
            var binder = windows.gameObject.AddComponent<RanInventoryBinder>();
            binder.windows = windows;
            Instance = binder;
            GameSession.ItemsChanged += binder.Refresh;
            GameSession.MoneyChanged += binder.Refresh;
            GameSession.InvenLineChanged += binder.Refresh;
            GameSession.AppearanceChanged += binder.RefreshPreview;
            GameSession.FashionChanged += binder.Refresh;
            GameSession.ArmSetChanged   += binder.Refresh;
            RanPvpClient.BrightChanged += binder.RefreshBright;
            binder.Refresh();
            return binder;
        }

        /// <summary>
        /// Removes every static subscription made in Attach, so no handler keeps running on a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            GameSession.ItemsChanged -= Refresh;
            GameSession.MoneyChanged -= Refresh;
            GameSession.InvenLineChanged -= Refresh;
            GameSession.AppearanceChanged -= RefreshPreview;
            GameSession.FashionChanged -= Refresh;
            GameSession.ArmSetChanged -= Refresh;
            RanPvpClient.BrightChanged -= RefreshBright;

            // The window may outlive this component, so detach its slot callbacks.
            var window = windows != null ? windows.InventoryIfBuilt : null;
            // The window's callbacks are only removed if Refresh ever added them, as recorded by
            // hooked.
            if (window != null && hooked)
            {
                window.ItemSlotPressed     -= CellPressed;
                window.ItemSlotLongPressed -= CellLongPressed;
                window.HoldCancelled       -= CancelHold;
                window.EquipSlotPressed    -= EquipPressed;
                window.SortPressed         -= SortPressed;
                window.TrashPressed        -= TrashArm;
                window.MovePressed          -= MoveArm;
                window.SplitPressed        -= SplitArm;
                window.LockerPressed       -= LockerRequested;
                window.ExtendPressed       -= ExtendRequested;
                window.BagTabPressed       -= BagTabRequested;
                window.ArmSwapPressed      -= ArmSwapRequested;
                RanWishList.Changed        -= Refresh;
            }
        }

        /// <summary>
        /// Full repaint. Each call first empties the gear and bag caches, then fills them again
        /// from the session for the current equip mode and bag tab. Presses resolved after this
        /// call therefore see the same items the player sees.
        /// </summary>
        public void Refresh()
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            // The window may be built after Attach, so subscriptions are made lazily on the first
            // Refresh that finds it. They are made exactly once.
            if (!hooked)
            {
                hooked = true;
                window.ItemSlotPressed  += CellPressed;
                window.ItemSlotLongPressed += CellLongPressed;
                window.ItemSlotRightPressed += CellRightPressed;
                // The tooltip shows on hover for any non-empty cell of the general bag tab.
                window.ItemSlotHoverEntered += (cell) => {
                    // Cell numbers only refer to real items on the general tab. On the other tabs,
                    // and for empty or out-of-range cells, any tooltip still showing is hidden.
                    if (bagTab != 0 || cell < 0 || cell >= cells.Length || cells[cell].Count <= 0)
                    { RanItemTooltip.Hide(); return; }
                    RanItemTooltip.Show(cells[cell]);
                };
                window.ItemSlotHoverExited += RanItemTooltip.Hide;

                // Right-clicking an equipment image. Out-of-range images are ignored, and an empty
                // gear image does nothing.
                window.EquipSlotRightPressed += (image) => {
                    if (image < 0 || image >= wearing.Length) return;
                    // In fashion mode a right-click opens the costume at that slot.
                    var inv = windows != null ? windows.InventoryIfBuilt : null;
                    if (inv != null && inv.EquipMode == 1)
                    {
                        EquipPressed(image);
                        return;
                    }
                    if (wearing[image].Count <= 0) return;
                    // A right-click in gear mode always unequips gear, whatever the panel showed last.
                    shownFashion = false;
                    UnequipRequested(WearSlotOf(image));
                };
                window.HoldCancelled += CancelHold;
                window.EquipSlotPressed += EquipPressed;
                // Switching between gear and fashion mode repaints, because the images then show
                // different things.
                window.EquipModeChanged += _ => Refresh();
                window.SortPressed      += SortPressed;
                window.TrashPressed     += TrashArm;
                window.MovePressed      += MoveArm;
                window.SplitPressed     += SplitArm;
                window.LockerPressed    += LockerRequested;
                window.ExtendPressed    += ExtendRequested;
                window.BagTabPressed    += BagTabRequested;
                window.ArmSwapPressed   += ArmSwapRequested;
                RanWishList.Changed     += Refresh;
                // A drag between two bag cells goes to DragMoved, which sends the move without
                // arming or holding.
                window.ItemDragMoved    += DragMoved;

                // An item dragged out of the window is handed to the HUD drop target.
                window.ItemDroppedOutside += (from, e) => {
                    // Only a filled cell of the general tab can be dropped on the HUD, because
                    // only there does the cell index name a real item.
                    if (bagTab != 0 || from < 0 || from >= cells.Length || cells[from].Count <= 0) return;
                    ItemDragSource.DropOnHud(e, cells[from]);
                };
            }
            // The caches below are not touched while the window is closed, so presses still
            // resolve against the last painted state.
            if (!window.IsOpen)
            {
                dirtyWhileClosed = true;   // repaint this the moment the window is open again
                return;
            }
            dirtyWhileClosed = false;
            // Empty every image first, then paint what came in.
            System.Array.Clear(wearing, 0, wearing.Length);
            // Equip mode 1 is the fashion view, and every other value is the gear view. This flag
            // decides what each image shows below.
            bool fashionMode = window.EquipMode == 1;
            // The first flag passed is forced to false in fashion mode, so it only follows
            // GameSession.IsExtreme in gear mode.
            window.SetArmSet(GameSession.IsExtreme && !fashionMode,
                             GameSession.UseArmSub, GameSession.ReqSwapArms);
            // Walks the images in table order. Image i shows the wear slot in WearSlotForImage[i].
            for (int image = 0; image < WearSlotForImage.Length; image++)
            {
                int slot = WearSlotForImage[image];
                if (fashionMode)
                {
                    // Fashion mode shows each slot's costume look, never the worn equipment itself.
                    bool hasLook = System.Array.IndexOf(FashionSlots, slot) >= 0
                        && GameSession.HasFashionAt(slot);
                    // A slot with no look, or a slot outside FashionSlots, gets ids (0, 0), no
                    // definition, and therefore a null icon, which leaves the image blank.
                    var (lookMain, lookSub) = hasLook ? GameSession.FashionAt(slot) : (0, 0);
                    var lookDef = hasLook ? RanItemTable.Get(lookMain, lookSub) : null;
                    window.SetEquip(image, lookDef?.Icon, 0, false);
                }
                else
                {
                    // Gear mode records the worn item so later presses on this image can open or
                    // unequip it.
                    var owned = GameSession.WornAt(WearSlotOf(image));
                    wearing[image] = owned;
                    // An empty slot is drawn with no icon and grade 0.
                    window.SetEquip(image, owned.Count > 0 ? IconFor(owned) : null,
                        owned.Count > 0 ? RanItemCustom.DisplayGrade(owned) : 0, false);
                }
            }
            // The usable cell count is set before the items are placed.
            window.SetUsableCells(GameSession.UsableCells);
            window.ClearItems();
            // Clearing the cache on every tab keeps a general-tab index from resolving to a stale
            // item after the tab changes.
            System.Array.Clear(cells, 0, cells.Length);
            window.SetBagTab(bagTab);
            // Category filtering applies only on the general tab. BagView may be absent, hence the
            // null-conditional call.
            window.BagView?.SetCategoriesEnabled(bagTab == 0);
            if (bagTab == 3)
            {
                // Costume tab: the costumes in the bag, and gear parts with a look slot when
                // the fashion gear pass is held. The shown list maps each drawn cell back to its row.
                fashionShown.Clear();
                bool hasPass = RanItemTable.HasFashionGearPass();
                foreach (var row in GameSession.Bag)
                {
                    var def = RanItemTable.Get(row.MainId, row.SubId);
                    if (def == null) continue;
                    // A row is listed if it is a costume, or if the fashion gear pass is held and
                    // its definition has a look slot. Rows with no definition are skipped.
                    if (!def.IsFashion && !(hasPass && RanItemTable.LookSlotOf(def) >= 0)) continue;
                    // The drawn cell is the current list length, so the costumes are packed from
                    // cell 0 with no gaps.
                    window.SetItem(fashionShown.Count, IconFor(row), row.Count, GradeFor(row), 5, null, row.IsBound);
                    fashionShown.Add(row);
                    // At most 60 entries are drawn. CellPressed maps presses back with cell % 60,
                    // so this cap keeps that mapping valid.
                    if (fashionShown.Count >= 60) break;
                }
            }
            else if (bagTab == 2)
            {
                // Wishlist tab, drawn from the locally kept list.
                wishShown.Clear();
                foreach (var (mainId, subId) in RanWishList.Rows)
                {
                    var def = RanItemTable.Get(mainId, subId);
                    if (def == null) continue;
                    // Wishlist entries are not owned items: they are drawn with count 1, grade 0
                    // and not bound.
                    window.SetItem(wishShown.Count, def.Icon, 1, 0, 5, null, false);
                    wishShown.Add((mainId, subId));
                    if (wishShown.Count >= 60) break;
                }
            }
            else if (bagTab == 0)
            {
                var rows = GameSession.Bag;
                for (int row = 0; row < rows.Count; row++)
                {
                    int cell = rows[row].Cell;
                    // A row whose cell is negative or 300 or more cannot be stored in cells, so it
                    // is logged and left off the grid.
                    if (cell < 0 || cell >= cells.Length)
                    {
                        Debug.LogWarning($"[items] bag row ({rows[row].MainId},{rows[row].SubId}) came with cell {cell} - not drawn.");
                        continue;
                    }
                    // The row is cached under its own cell number, so empty cells keep Count 0 and
                    // presses on them do nothing.
                    cells[cell] = rows[row];
                    var bagDef = RanItemTable.Get(rows[row].MainId, rows[row].SubId);
                    window.SetItem(cell, IconFor(rows[row]), rows[row].Count, GradeFor(rows[row]),
                        RanBagView.CategoryOf(bagDef), RanBagView.FashionTag(bagDef), rows[row].IsBound);
                }
            }

            // A hold is only checked on the general tab, because only there does cells hold the
            // items.
            if (bagTab == 0 && window.HeldCell >= 0)
            {
                // The held highlight is only kept while the same record still sits in its cell.
                if (cells[window.HeldCell].Count <= 0 || cells[window.HeldCell].Guid != heldGuid)
                    CancelHold();
            }
            // RefreshPreview repeats the window-open check, so an appearance-only event also
            // respects the deferred repaint.
            RefreshPreview();
            // The class label is looked up through ShopSearchClassOf, so classes that share a shop
            // search column also share a label.
            window.SetIdentity(GameSession.Name, GameSession.Level,
                RanItemColors.SchoolName(GameSession.School),
                RanGameWord.Get("ITEM_SHOP_SEARCH_CLASS", ShopSearchClassOf(GameSession.ClassIndex)),
                GameSession.Bright, 0, 0);
            // The bright value shown is the client's own point, as RefreshBright keeps it.
            if (window != null) window.SetBright(RanPvpClient.BrightPoint);
            window.SetMoney(GameSession.Money);
            window.SetPoint(GameSession.Point);

            // Called after every repaint, so an open item panel follows the same session state the
            // grid now shows.
            RefreshOpenPanel();
        }

        // Redraws the preview character from the session's looks.
        private void RefreshPreview()
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            // A closed window defers this redraw the same way Refresh does. The next full Refresh
            // also redraws the preview.
            if (!window.IsOpen) { dirtyWhileClosed = true; return; }   // repaint when it opens again
            // The weapon look goes through GameSession.HandSlot(5), while the other looks are read
            // from fixed slots 0 to 4.
            var (weaponMain, weaponSub) = GameSession.LookAt(GameSession.HandSlot(5));
            var (look1Main, look1Sub) = GameSession.LookAt(1);
            var (look2Main, look2Sub) = GameSession.LookAt(2);
            var (look4Main, look4Sub) = GameSession.LookAt(4);
            var (look0Main, look0Sub) = GameSession.LookAt(0);
            var (look3Main, look3Sub) = GameSession.LookAt(3);

            // The arguments follow SetPreviewAppearance's parameter order, which groups main ids
            // ahead of sub ids. Reordering these locals would dress the preview wrongly.
            window.SetPreviewAppearance(GameSession.Sex, GameSession.ClassIndex,
                GameSession.Face, GameSession.Hair,
                weaponMain, look1Main, look2Main, look4Main,
                GameSession.HairColor,
                look1Sub, look2Sub, look4Sub, weaponSub,
                look0Main, look0Sub, look3Main, look3Sub);
        }

        // Bag press: drops a held item, runs an armed trash or split, or opens the item panel.
        private void CellPressed(int cell)
        {
            if (cell < 0 || cell >= cells.Length) return;
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            // On the wishlist and costume tabs a press only opens details. Holding, arming and bag
            // actions apply only to the general tab.
            if (bagTab != 0)
            {
                if (bagTab == 2)
                {
                    // Wishlist tab: show the wished item's details.
                    int row = cell % 60;
                    if (row < wishShown.Count)
                    {
                        // This overload shows an item definition rather than an owned item. It
                        // does not update panelGeneration, so RefreshOpenPanel leaves this panel
                        // alone.
                        windows.ItemInfo.Display(wishShown[row].MainId, wishShown[row].SubId, true);
                        return;
                    }
                }
                else if (bagTab == 3)
                {
                    int row = cell % 60;
                    // Costume rows are opened as bag items (not worn, slot -1), so the panel's
                    // item actions apply to them.
                    if (row < fashionShown.Count) OpenInfo(fashionShown[row], false, -1);
                }
                return;
            }
            // While an item is held, any press on a general-tab cell is treated as the drop
            // target, even if trash or split is armed.
            if (window.HeldCell >= 0) { DropHeld(window, cell); return; }
            // Locked cells give a notice and never open the panel, even when they hold an item.
            if (window.IsLocked(cell)) { RanHudMobile.Instance?.ShowNotice(RanGameText.Get("INVENTORY_INVALID_SLOT")); return; }

            var owned = cells[cell];
            // Pressing an empty cell also disarms trash, split and move, and refreshes the strip.
            if (owned.Count <= 0) { trashArmed = splitArmed = moveArmed = false; SyncArmedVisual(); return; }

            // With move armed, the press picks the item up. CellLongPressed clears the armed
            // flags, so the next press becomes the drop.
            if (moveArmed)  { CellLongPressed(cell); return; }

            if (trashArmed)
            {
                trashArmed = false;
                SyncArmedVisual();
                GarbageRequested(owned);
                return;
            }
            if (splitArmed)
            {
                splitArmed = false;
                SyncArmedVisual();
                SplitRequested(owned);
                return;
            }
            // With nothing armed, the press only opens the item panel. Acting on the item is left
            // to the panel's buttons.
            OpenInfo(owned, false, -1);
        }

        /// <summary>
        /// Picks up the item in a general-tab cell by highlighting it and remembering its guid. A
        /// second long press on the held cell releases it. Items without a guid cannot be held,
        /// because a later drop could not confirm it is the same record.
        /// </summary>
        private void CellLongPressed(int cell)
        {
            if (bagTab != 0) return;
            if (cell < 0 || cell >= cells.Length) return;
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;

            trashArmed = splitArmed = moveArmed = false;
            SyncArmedVisual();

            // Long-pressing the held cell again works as a toggle.
            if (window.HeldCell == cell) { CancelHold(); return; }

            var source = cells[cell];
            if (source.Count <= 0 || !source.HasGuid) return;
            heldGuid = source.Guid;
            // Show the general category while an item is held, so every target cell is visible.
            window.BagView?.SetCategory(0);
            window.SetHeld(cell);
            // The panel is closed so it does not keep describing an item that is about to move.
            CloseItemPanel();
        }

        // A slot-to-slot drag moves the item straight to the target cell.
        private void DragMoved(int from, int to)
        {
            // Both indices must be valid, distinct general-tab cells. A drag onto its own cell is
            // ignored.
            if (bagTab != 0 || from < 0 || from >= cells.Length || to < 0 || to >= cells.Length || from == to) return;
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            trashArmed = splitArmed = moveArmed = false;
            SyncArmedVisual();
            // A drag replaces any pending hold, so a later press is not taken as a drop.
            CancelHold();
            var source = cells[from];
            if (source.Count <= 0 || !source.HasGuid) return;
            if (window.IsLocked(to)) { RanHudMobile.Instance?.ShowNotice(RanGameText.Get("INVENTORY_INVALID_SLOT")); return; }
            CloseItemPanel();
            // The target's contents are not checked here, so a stack dragged onto an empty cell
            // moves whole without the split prompt DropHeld would show.
            WorldNet.Instance?.SendInvenMove(source.Guid, to);
        }

        /// <summary>
        /// Resets the remembered guid to 0 and removes the highlight. It is safe to call when
        /// nothing is held or the window is not built.
        /// </summary>
        private void CancelHold()
        {
            heldGuid = 0L;
            windows?.InventoryIfBuilt?.ClearHeld();
        }

        // Target press while an item is held. A stack dropped on an empty cell asks how many
        // to move and splits off that count; anything else is a direct move.
        private void DropHeld(RanInventoryWindow window, int cell)
        {
            int held = window.HeldCell;
            var source = (held >= 0 && held < cells.Length) ? cells[held] : default;
            // If the held cell emptied or now holds another record since the pick-up, the drop is
            // abandoned instead of moving the wrong item.
            if (source.Count <= 0 || source.Guid != heldGuid) { CancelHold(); return; }
            // Dropping onto the held cell itself just releases it.
            if (cell == held)         { CancelHold(); return; }
            if (window.IsLocked(cell))
            { RanHudMobile.Instance?.ShowNotice(RanGameText.Get("INVENTORY_INVALID_SLOT")); return; }

            var target = cells[cell];
            var def = RanItemTable.Get(source.MainId, source.SubId);
            // A prompt is needed only for a real stack: an item that piles above 1 and currently
            // has more than one in the cell.
            bool stackOf = def != null && def.PileMax > 1 && source.Count > 1;

            // A stack dropped on an occupied cell falls through to a plain move.
            if (target.Count <= 0 && stackOf)
            {
                // The guid, count and target cell are copied into locals, so the numpad callback
                // sends for the item picked up even if the caches are repainted meanwhile.
                long guid = source.Guid;
                int count = source.Count;
                window.Numpad.Open(RanGameText.Get("SPLIT_ITEM"), count, count,
                    v => {
                        // For a stack of 20, entering 20 sends a whole move and entering 5 splits
                        // 5 into the target cell. A value below 1 sends nothing. The hold is
                        // released either way.
                        if (v >= count) WorldNet.Instance?.SendInvenMove(guid, cell); // taking it all = a move
                        else if (v >= 1) WorldNet.Instance?.SendInvenSplit(guid, (int)v, cell);
                        CancelHold();
                    },
                    1L, CancelHold);
                return;
            }

            // Any other drop is a single move request, which also covers drops onto an occupied
            // cell.
            WorldNet.Instance?.SendInvenMove(source.Guid, cell);
            CancelHold();
        }

        private void MoveArm()
        {
            // Pressing Move while an item is held cancels the hold.
            if (windows?.InventoryIfBuilt != null && windows.InventoryIfBuilt.HeldCell >= 0) { CancelHold(); return; }
            // Arming move clears trash and split first, so at most one function stays armed.
            trashArmed = splitArmed = false;
            moveArmed = !moveArmed;
            if (moveArmed)
                RanHudMobile.Instance?.ShowNotice(Tr.T("แตะไอเทมที่จะย้าย แล้วเลื่อนหาช่องปลายทางและแตะ (หรือกดค้างที่ไอเทมแล้วลากไปวางได้เลย)"));
            SyncArmedVisual();
        }
        /// <summary>
        /// Toggles trash arming. The next press on a filled cell then asks to destroy it.
        /// </summary>
        private void TrashArm()
        {
            splitArmed = moveArmed = false;
            trashArmed = !trashArmed;
            if (trashArmed)
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("ITEM_GARBAGE_INFO"));
            SyncArmedVisual();
        }

        /// <summary>
        /// Toggles split arming. The next press on a filled cell then asks how much to split off.
        /// </summary>
        private void SplitArm()
        {
            trashArmed = moveArmed = false;
            splitArmed = !splitArmed;
            if (splitArmed)
                RanHudMobile.Instance?.ShowNotice(RanGameText.Get("SPLIT_ITEM"));
            SyncArmedVisual();
        }

        // The header strip shows which function is armed.
        private void SyncArmedVisual()
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            window.SetStripArmed(trashArmed, splitArmed, moveArmed);

            // Dimming applies only while split is armed. Disarming it clears every dim at once.
            if (!splitArmed)
            {
                window.ClearCellDims();
                return;
            }

            // Splitting is only possible on a countable stack, so the cells that cannot be
            // split are dimmed rather than left to refuse on use.
            for (int i = 0; i < cells.Length; i++)
            {
                // Empty cells are skipped. A filled cell is left bright only if it has a
                // definition, piles above 1, holds more than one and has a guid, which are the
                // same rules SplitRequested checks.
                if (cells[i].Count <= 0) continue;
                var def = RanItemTable.Get(cells[i].MainId, cells[i].SubId);
                bool splittable = def != null && def.PileMax > 1 && cells[i].Count > 1
                                  && cells[i].HasGuid;
                window.SetCellDim(i, !splittable);
            }
        }

        /// <summary>
        /// Splits part of a stack into a new bag cell, chosen by the numpad. It refuses with a
        /// notice unless the item is a countable stack with a guid.
        /// </summary>
        private void SplitRequested(GameSession.OwnedItem owned)
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (window == null || def == null || def.PileMax <= 1 || owned.Count <= 1 || !owned.HasGuid)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้แยกไม่ได้"));
                return;
            }

            CloseItemPanel();

            long guid = owned.Guid;
            // At least one item must stay behind. A stack of 10 accepts 1 to 9, and a value
            // outside that range sends nothing.
            int max = owned.Count - 1;
            window.Numpad.Open(RanGameText.Get("SPLIT_ITEM"), 1L, max, v =>
            {
                // A target cell of -1 is sent because no cell was chosen; the split is sent with
                // no target.
                if (v >= 1 && v <= max) WorldNet.Instance?.SendInvenSplit(guid, (int)v, -1);
            }, 1L, null);
        }

        // Destroying an item always asks first. A garbage card in the bag makes it free;
        // without one the destruction costs gold.
        private void GarbageRequested(GameSession.OwnedItem owned)
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            // Items with no definition or no guid are ignored silently, because the request needs
            // the guid.
            if (window == null || def == null || !owned.HasGuid) return;

            // RanItemInfoWindow.CanDestroy decides what may be destroyed, so this dialog and the
            // item panel apply the same rule.
            if (!RanItemInfoWindow.CanDestroy(def, owned))
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ไอเทมนี้ทำลายไม่ได้"));
                return;
            }

            CloseItemPanel();
            var guid = owned.Guid;

            // A card guid of 0 means no garbage card was found. The confirm callback then sends
            // the request without a card.
            long pickedCard = 0;
            string pickedName = null;

            // Takes the first garbage card in bag order. Only its guid and name are kept, so a
            // single card is named in the dialog.
            foreach (var row in GameSession.Bag)
            {
                // The item being destroyed is never picked as its own card.
                if (row.Count <= 0 || row.Guid == guid) continue;
                var asItem = RanItemTable.Get(row.MainId, row.SubId);
                if (asItem == null || !asItem.IsGarbageCard) continue;
                pickedCard = row.Guid;
                pickedName = asItem.Name;
                break;
            }

            // The guid and chosen card are captured when the dialog opens, so the confirm acts on
            // them even if the bag changes before the player answers.
            var request = new RanConfirmDialog.Request
            {
                Title = Tr.T("ทำลายไอเทม"),
                Item = owned,
                ShowItem = true,
                Change = Tr.F("x{0}  →  ทำลายทิ้ง", owned.Count),
                ConfirmLabel = Tr.T("ทำลาย"),
                Danger = true,
                OnConfirm = () => {
                    if (pickedCard != 0) WorldNet.Instance?.SendGarbageReq(guid, pickedCard);
                    else WorldNet.Instance?.SendGarbageReq(guid);
                },
            };
            // Both parts of the game's confirmation question are shown as a single line.
            request.Line(RanGameText.Get("ITEM_GARBAGE_OKQUESTION", 0) + " " + RanGameText.Get("ITEM_GARBAGE_OKQUESTION", 1));
            // One of two lines is added: an Ok line naming the card that will be used, or a
            // Missing line stating that the destruction is paid.
            if (pickedCard != 0) request.Ok(Tr.F("ใช้ {0} 1 ใบ - ทำลายฟรี", pickedName));
            else request.Missing(Tr.T("ไม่มีบัตรทิ้งขยะ - เสียค่าทำลาย 10,000"));

            // The warning gains a line when this copy carries anything worth keeping.
            string valuableNote = ValuableReason(owned, def);
            // The valuable reason, if any, is drawn in an orange color tag so it stands out from
            // the plain lines.
            if (valuableNote != null) request.Line("<color=#FFB35C>" + valuableNote + "</color>");
            request.Risk = Tr.T("ไอเทมจะหายถาวร กู้คืนไม่ได้");

            RanConfirmDialog.Show(request);
        }

        // What makes this copy worth keeping: its grade, random options, a wrap or a
        // permanent top-up costume. Null when there is nothing to warn about.
        internal static string ValuableReason(GameSession.OwnedItem owned, RanItemTable.Item def)
        {
            if (def == null) return null;
            // Grade counts only for wearables. Other item kinds are treated as grade 0, even if
            // their data carries a grade.
            int grade = def.IsWearable ? RanItemCustom.DisplayGrade(owned) : 0;
            var reasons = new List<string>();
            if (grade > 0) reasons.Add(Tr.F("ตีบวก +{0}", grade));
            if (RanItemCustom.HasRandomOptions(owned)) reasons.Add(Tr.T("มีออปชันสุ่ม"));
            if (owned.IsWrapped) reasons.Add(Tr.T("ห่อของขวัญอยู่"));
            if (RanItemTable.IsPermanentTopupFashion(owned.MainId, owned.SubId))
                reasons.Add(Tr.T("เป็นแฟชั่นถาวรจากยอดสะสม"));
            // Reasons are joined with " · " inside one translated sentence. For example, a wrapped
            // wearable at grade 3 gives the grade reason and the wrap reason in one string. With
            // no reason the method returns null, and callers use null to mean there is no warning.
            return reasons.Count > 0 ? Tr.F("ชิ้นนี้{0}", string.Join(" · ", reasons)) : null;
        }

        /// <summary>
        /// A left press on an equipment image. In fashion mode it opens the costume at that slot,
        /// and in gear mode it opens the worn item.
        /// </summary>
        private void EquipPressed(int image)
        {
            if (image < 0 || image >= wearing.Length) return;
            var inv = windows != null ? windows.InventoryIfBuilt : null;

            // Fashion mode: a click opens the costume worn at that slot.
            if (inv != null && inv.EquipMode == 1)
            {
                int fslot = WearSlotForImage[image];
                // Fashion mode rejects images whose raw wear slot is not in FashionSlots, because
                // only those slots can carry a look.
                if (System.Array.IndexOf(FashionSlots, fslot) < 0)
                { RanHudMobile.Instance?.ShowNotice(Tr.T("ช่องนี้ใส่แฟชั่นไม่ได้ - แฟชั่นมีแค่ หมวก เสื้อ กางเกง ถุงมือ รองเท้า อาวุธ ปีก ออร่ามังกร")); return; }
                // The costume is built as a one-count item from the look ids, using the raw
                // fashion slot rather than the HandSlot-mapped gear slot.
                var (look, looksHash) = GameSession.FashionAt(fslot);
                if (GameSession.HasFashionAt(fslot))
                {
                    shownFashion = true;
                    OpenInfo(new GameSession.OwnedItem(fslot, look, looksHash, 1), true, fslot);
                    // OpenInfo always resets shownFashion to false, so the flag must be set again
                    // after the call. Otherwise an unequip from this panel would be sent as a gear
                    // unequip.
                    shownFashion = true;
                    return;
                }
                RanHudMobile.Instance?.ShowNotice(Tr.T("ช่องแฟชั่นว่าง - เปิดของสวมในเป้แล้วกดปุ่ม 'แฟชั่น'"));
                return;
            }

            // Gear mode reads the cache filled by the last repaint, so an empty image does
            // nothing.
            var owned = wearing[image];
            if (owned.Count <= 0) return;
            OpenInfo(owned, true, WearSlotOf(image));
        }

        private void ArmSwapRequested()
        {
            // The swap is requested, and the window is repainted at once. ArmSetChanged repaints
            // again when the session reports the change.
            WorldNet.RequestArmSwap();
            Refresh();
        }

        // Clicking an item first says what it is and what it does, and only then offers the
        // action that applies.
        private void OpenInfo(GameSession.OwnedItem owned, bool worn, int slot = -1)
        {
            // Opens the item panel for a bag or worn item. It records what is shown so
            // RefreshOpenPanel can keep it current.
            var info = windows.ItemInfo;
            if (!infoHooked)
            {
                // The panel's buttons are routed to this binder on the first open only. Every
                // later open reuses the same handlers and reads shownOwned through their
                // arguments.
                infoHooked = true;
                info.UsePressed       += UseRequested;
                info.EquipPressed     += EquipRequested;
                info.UnequipPressed   += UnequipRequested;
                info.DropPressed      += DropRequested;
                info.SellPressed      += SellRequested;
                info.GrindPressed     += GrindRequested;
                info.SplitPressed     += SplitRequested;
                info.GarbagePressed   += GarbageRequested;
                info.FashionPressed   += FashionRequested;
                info.RefundPressed    += RefundRequested;
            }
            shownOwned = owned;
            shownWorn  = worn;
            shownSlot  = slot;
            // Every open starts in gear terms. EquipPressed sets the fashion flag again afterwards
            // when it opens a costume.
            shownFashion = false;
            // Selling is only offered while the NPC shop window is open.
            var shop = windows.NpcShopIfBuilt;
            // The Sell button depends on the NPC shop being open at the moment the panel opens.
            // SellRequested checks this again before selling.
            info.ShopOpen = shop != null && shop.IsOpen;
            info.Display(owned, worn, slot, false, WornCounterpart(owned, worn), null, null);
            // The generation is stored so RefreshOpenPanel can tell whether the panel still shows
            // this binder's item or has been reused by someone else.
            panelGeneration = info.DisplayGeneration;
        }

        // The worn item a bag wearable would be compared against; empty for worn items,
        // costumes and anything that is not wearable.
        internal static GameSession.OwnedItem WornCounterpart(GameSession.OwnedItem owned, bool worn)
        {
            // Worn items, items with no definition, non-wearables and costumes all get an empty
            // item, which means there is nothing to compare against.
            if (worn) return default;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null || !def.IsWearable) return default;
            if (def.IsFashion) return default;
            // Returns the first occupied slot the suit can use. For a suit with two slots, the
            // first slot wins when both are filled.
            foreach (int slot in RanItemTable.SlotsForSuit(def.SuitSlot))
            {
                var current = GameSession.WornAt(slot);
                if (current.Count > 0) return current;
            }
            return default;
        }

        // Re-fills the item panel from the session after an inventory change, so a new grade,
        // durability or stack count shows at once. The panel closes when its item is gone.
        private void RefreshOpenPanel()
        {
            // Only an open item panel whose content this binder painted last is touched.
            var info = windows != null ? windows.ItemInfoIfBuilt : null;
            if (info == null || !info.IsOpen) return;
            // If another caller redisplayed the panel, its generation differs and the panel is
            // left as it is.
            if (info.DisplayGeneration != panelGeneration) return;

            // A costume panel stays open while the look at its slot still matches the shown ids.
            // Otherwise it is closed.
            if (shownWorn && shownFashion)
            {
                var (look, looksHash) = GameSession.FashionAt(shownSlot);
                if (look == shownOwned.MainId && looksHash == shownOwned.SubId) return;
                shownFashion = false;
                CloseItemPanel();
                return;
            }
            if (shownWorn)
            {
                // A worn item is kept on screen while the same ids remain in that slot. It is
                // redisplayed from the fresh record so grade and durability updates show.
                var current = GameSession.WornAt(shownSlot);
                if (current.Count > 0 && current.MainId == shownOwned.MainId
                    && current.SubId == shownOwned.SubId)
                { info.Display(current, true, shownSlot, false, default, null, null); panelGeneration = info.DisplayGeneration; return; }
            }
            else
            {
                // For a bag item, the first row with the same ids is accepted if the shown item
                // had no guid, or if the guids match. The panel then switches to that row's
                // current data.
                foreach (var row in GameSession.Bag)
                    if (row.MainId == shownOwned.MainId && row.SubId == shownOwned.SubId)
                    {
                        if (!shownOwned.HasGuid || row.Guid == shownOwned.Guid)
                        {
                            shownOwned = row;
                            info.Display(row, false, -1, false, WornCounterpart(row, false), null, null);
                            panelGeneration = info.DisplayGeneration;
                            return;
                        }
                    }
            }
            // Reached when the shown item is no longer found where it was. The panel is hidden
            // instead of showing stale data.
            info.Hide();
        }

        // A right-click acts directly: a costume is worn as fashion, other wearables are
        // equipped and everything else is used.
        private void CellRightPressed(int cell)
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            if (window == null) return;
            RanItemTooltip.Hide();
            // Off the general tab, or while a hold, a locked cell or trash or split arming is in
            // play, a right-click acts like a left press so those modes keep working.
            if (bagTab != 0 || window.HeldCell >= 0 || window.IsLocked(cell) || trashArmed || splitArmed)
            { CellPressed(cell); return; }
            // The range check comes before the cache read, because cells has only 300 entries.
            if (cell < 0 || cell >= cells.Length) return;

            var owned = cells[cell];
            if (owned.Count <= 0) return;
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            // Without a definition the item cannot be classified, so the panel is opened instead
            // of acting on it.
            if (def == null) { CellPressed(cell); return; }
            if (def.IsWearable)
            {
                // Costumes go to the fashion slot, other wearables are equipped, and all remaining
                // items go through UseRequested.
                if (CanBeFashion(def)) { FashionRequested(owned); return; }
                EquipRequested(owned);
            }
            else UseRequested(owned);
        }

        /// <summary>
        /// Only the IsFashion flag is checked. Gear that merely has a look slot is not treated as a
        /// costume here.
        /// </summary>
        private static bool CanBeFashion(RanItemTable.Item item)
        {
            return item != null && item.IsFashion;
        }

        // Suits whose item can go into either of two slots.
        private static bool IsPairSuit(int suit) => suit == 8 || suit == 21;

        /// <summary>
        /// The panel's Fashion button uses this overload, which shows the default notice.
        /// </summary>
        private void FashionRequested(GameSession.OwnedItem owned) => FashionRequested(owned, null);

        /// <summary>
        /// Sends the costume wear request with the item's ids and guid. It then shows the given
        /// notice, or a default one when the notice is null, and closes the panel.
        /// </summary>
        private void FashionRequested(GameSession.OwnedItem owned, string notice)
        {
            WorldNet.Instance?.SendFashionWear(owned.MainId, owned.SubId, owned.Guid);
            var inventory = windows != null ? windows.InventoryIfBuilt : null;
            // Keep the player in fashion mode, where the worn costume shows.
            if (inventory != null) inventory.SetEquipMode(1);
            RanHudMobile.Instance?.ShowNotice(notice ?? Tr.T("สวมแฟชั่นแล้ว"));
            CloseItemPanel();
        }

        /// <summary>
        /// Routes an equip request: costumes go to their fashion slot, pet accessories go to the
        /// summoned pet, and pair suits ask which slot to use. Everything else is sent with no
        /// slot, through SendEquip.
        /// </summary>
        private void EquipRequested(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);

            // A costume cannot wear as equipment; route it to its costume slot instead.
            if (CanBeFashion(def))
            {
                FashionRequested(owned, Tr.T("ของแฟชั่นใส่ในแท็บแฟชั่นเท่านั้น - ย้ายไปช่องแฟชั่นแล้ว"));
                return;
            }
            // Pet accessories (suit slots 9 and 10) go onto the summoned pet.
            if (def != null && (def.SuitSlot == 9 || def.SuitSlot == 10))
            {
                // With no pet summoned nothing is sent, and the panel stays open.
                if (!RanPetClient.HasPet)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อนถึงจะใส่ชุดให้ได้"));
                    return;
                }
                RanPetClient.PutOnAccessory(owned.Guid, def.SuitSlot);
                CloseItemPanel();
                return;
            }

            // A pair suit asks which of its slots to use.
            int[] slots = def != null && IsPairSuit(def.SuitSlot) ? RanItemTable.SlotsForSuit(def.SuitSlot) : null;
            // A missing definition, a suit that is not a pair, or a pair with fewer than two slots
            // is sent with slot -1.
            if (slots == null || slots.Length < 2)
            {
                SendEquip(owned, -1);
                return;
            }
            // SendEquip runs only after the side picker answers. The level checks therefore happen
            // after the choice.
            windows.EquipSide.Ask(owned, slots, slot => SendEquip(owned, slot));
        }

        /// <summary>
        /// Checks the definition's level bounds before sending. A bound of 0 means no limit, so an
        /// item with ReqLevelMin 30 and ReqLevelMax 0 stops only characters below level 30.
        /// </summary>
        private void SendEquip(GameSession.OwnedItem owned, int slot)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def != null)
            {
                if (def.ReqLevelMax != 0 && GameSession.Level > def.ReqLevelMax)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ใส่ไม่ได้ - ไอเทมนี้ใช้ได้ถึงเลเวล {0} (ตัวละครเลเวล {1})", def.ReqLevelMax, GameSession.Level));
                    return;
                }
                if (def.ReqLevelMin != 0 && GameSession.Level < def.ReqLevelMin)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.F("ใส่ไม่ได้ - ต้องมีเลเวล {0} ขึ้นไป (ตัวละครเลเวล {1})", def.ReqLevelMin, GameSession.Level));
                    return;
                }
            }

            // A slot of -1 is passed through unchanged when no side was chosen.
            WorldNet.Instance?.SendEquipItem(owned.MainId, owned.SubId, slot, owned.Guid);
            CloseItemPanel();
        }

        /// <summary>
        /// Searches the worn list for the given slot and returns null when nothing is worn there,
        /// unlike WornAt, which returns an item value.
        /// </summary>
        private static GameSession.OwnedItem? WornInSlot(int slot)
        {
            foreach (var owned in GameSession.Worn)
                if (owned.Slot == slot) return owned;
            return null;
        }

        private void GrindRequested(GameSession.OwnedItem stone)
        {
            CloseItemPanel();
            // The stone is handed to the grind window, which takes over from here.
            windows.Grind.Open(stone);
        }

        private void UnequipRequested(int slot)
        {
            // A negative slot sends nothing and leaves the panel open.
            if (slot < 0) return;
            // The choice between costume unwear and gear unequip rests only on shownFashion, which
            // is set by EquipPressed and cleared by OpenInfo and the right-click handler.
            if (shownFashion) WorldNet.Instance?.SendFashionUnwear(slot);
            else WorldNet.Instance?.SendUnequipItem(slot);
            // The flag is cleared after each unequip, so it cannot carry over to the next panel.
            shownFashion = false;
            CloseItemPanel();
        }

        // A single item asks for confirmation before it goes to the ground; a stack asks how many.
        private void DropRequested(GameSession.OwnedItem owned)
        {
            var window = windows != null ? windows.InventoryIfBuilt : null;
            var def    = RanItemTable.Get(owned.MainId, owned.SubId);
            int count  = owned.Count;
            // A stack prompt also needs the window for its numpad. Without the window, a stack is
            // handled like a single item.
            bool stack = window != null && def != null && def.PileMax > 1 && count > 1;

            CloseItemPanel();

            if (!stack)
            {
                // A zero or negative count is sent as 1. All values are copied into locals for the
                // confirm callback.
                int dropMid = owned.MainId, dropSid = owned.SubId, num = count > 0 ? count : 1;
                long dropGuid = owned.Guid;
                string reason = ValuableReason(owned, def);
                var dropRequest = new RanConfirmDialog.Request
                {
                    Title    = Tr.T("ทิ้งไอเทมลงพื้น"),
                    Item     = owned,
                    ShowItem = true,
                    Change   = Tr.T("กระเป๋า  →  พื้น"),
                    ConfirmLabel = Tr.T("ทิ้ง"),
                    OnConfirm = () => WorldNet.Instance?.SendDropItem(dropMid, dropSid, dropGuid, num),
                };
                if (reason != null) dropRequest.Line("<color=#FFB35C>" + reason + "</color>");
                dropRequest.Risk = Tr.T("ของที่ตกพื้น คนอื่นเก็บไปได้ และหายเองเมื่อเวลาผ่านไป");
                // The "don't ask again" option is offered only for plain items. An item with a
                // valuable reason asks every time.
                if (reason == null) { dropRequest.DontAskKey = "drop_item"; dropRequest.DontAskLabel = Tr.T("การทิ้งของธรรมดา"); }
                RanConfirmDialog.Show(dropRequest);
                return;
            }

            int mid = owned.MainId;
            int sid = owned.SubId;
            long guid = owned.Guid;
            // The numpad starts at the full stack. A value of 1 or more is sent as the drop count,
            // and anything smaller sends nothing.
            window.Numpad.Open(Tr.T("ทิ้งกี่ชิ้น"), count, count, v =>
            {
                if (v >= 1) WorldNet.Instance?.SendDropItem(mid, sid, guid, (int)v);
            }, 1L, null);
        }

        private void SellRequested(GameSession.OwnedItem owned)
        {
            // Selling needs an open NPC shop, because the request is addressed to that shop's NPC.
            var shop = windows.NpcShopIfBuilt;
            if (shop == null || !shop.IsOpen) return;   // only sold while the shop window is open

            CloseItemPanel();

            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            // The NPC id is read now and captured, so the sale goes to the NPC whose shop was open
            // when Sell was pressed.
            int gaea = shop.CurrentNpcGaeaId;
            // A single item is sold per press, through the valuable-item check.
            AskSellValuable(owned, def, 1, () =>
                WorldNet.Instance?.SendSaleToNpc(gaea, owned.MainId, owned.SubId, 1, owned.Guid));
        }

        // One ask before any item with something worth keeping is sold to an NPC.
        internal static void AskSellValuable(GameSession.OwnedItem owned, RanItemTable.Item def, int count,
                                             System.Action sell)
        {
            // Plain items are sold immediately, with no dialog.
            string reason = ValuableReason(owned, def);
            if (reason == null) { sell?.Invoke(); return; }
            var request = new RanConfirmDialog.Request
            {
                Title        = Tr.T("ขายไอเทมมีค่า"),
                Item         = owned,
                ShowItem     = true,
                Change       = def != null && def.SellPrice > 0 ? Tr.F("x{0}  →  ประมาณ {1:N0} เงิน", count, def.SellPrice * count) : Tr.F("x{0}  →  ขายให้ NPC", count),
                ConfirmLabel = Tr.T("ขาย"),
                OnConfirm    = sell,
            };
            // A permanent top-up costume always asks; other items may be set not to.
            bool permanentTopup = RanItemTable.IsPermanentTopupFashion(owned.MainId, owned.SubId);
            // The "don't ask again" key is set only for items that are not permanent top-up
            // costumes, so those costumes can never skip this dialog.
            if (!permanentTopup)
            {
                request.DontAskKey   = "sell_valuable";
                request.DontAskLabel = Tr.T("การขายของมีค่าให้ NPC");
            }
            request.Line("<color=#FFB35C>" + reason + "</color>");
            request.Risk = permanentTopup
                ? Tr.T("แฟชั่นถาวรจากยอดสะสม - ขายแล้วกดรับชิ้นนี้ใหม่จากเว็บไม่ได้")
                : Tr.T("NPC รับซื้อตามราคาฐาน - ค่าตีบวกและออปชันไม่ถูกนับ");
            request.Note = Tr.T("ขายพลาดยังซื้อคืนได้ที่แท็บซื้อคืนของร้าน ถ้ายังอยู่ในรายการ");
            RanConfirmDialog.Show(request);
        }

        // Asks before using an enchant potion, an element cleanser or an EXP capsule. The first
        // two act on the right-hand weapon; without one there is nothing to ask about.
        private static bool AskUseSpecial(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            int mid = owned.MainId;
            int sid = owned.SubId;
            long guid = owned.Guid;
            var request = new RanConfirmDialog.Request
            {
                Item         = owned,
                ShowItem     = true,
                ConfirmLabel = Tr.T("ใช้"),
                OnConfirm    = () => WorldNet.Instance?.SendUseItem(mid, sid, guid),
            };
            // Both weapon-bound items read wear slot 5 directly, without GameSession.HandSlot.
            if (item.IsTempEnchant || item.IsCleanser)
            {
                var weapon = GameSession.WornAt(5);
                var weaponDef = weapon.Count > 0 ? RanItemTable.Get(weapon.MainId, weapon.SubId) : null;
                // Returning false does not cancel the use. TryUsePetVehicleOrTransportCard then reaches its direct-send
                // branch, and the item is used without any dialog.
                if (weaponDef == null) return false;
                string weaponName = RanItemCustom.GradedName(weaponDef, weapon);
                if (item.IsTempEnchant)
                {
                    // The dialog shows the weapon's current grade and that grade plus one, for
                    // example +4 → +5.
                    int grade = RanItemCustom.GetGrade(weapon, 1, weaponDef);
                    request.Title  = Tr.T("ใช้ยาตีบวก");
                    request.Change = Tr.F("{0}:  +{1} → +{2}", weaponName, grade, grade + 1);
                    request.Line(Tr.T("เพิ่มระดับโจมตีให้อาวุธมือขวาที่ถืออยู่ 1 ระดับ"));
                    request.Note = Tr.T("ตรวจว่าถืออาวุธชิ้นที่ต้องการอยู่ในมือขวาก่อนกดใช้");
                }
                else
                {
                    request.Title  = Tr.T("ใช้น้ำยาล้างธาตุ");
                    request.Change = Tr.F("{0}:  ค่าตีธาตุ → 0", weaponName);
                    request.Risk   = Tr.T("ค่าตีต้านทานธาตุทั้ง 5 ของอาวุธชิ้นนี้จะถูกล้างเป็น 0 ถาวร");
                    request.Danger = true;
                }
                RanConfirmDialog.Show(request);
                return true;
            }
            // Every other item reaching this point, including EXP compressors, gets the EXP
            // capsule dialog with the option to stop asking.
            request.Title  = Tr.T("ใช้แคปซูล EXP");
            // Without a cure volume the change line is left null.
            request.Change = item.CureVolume > 0 ? Tr.F("+{0:N0} EXP", item.CureVolume) : null;
            request.Line(Tr.T("ใช้แล้วแคปซูลหายไป 1 ชิ้น"));
            request.DontAskKey   = "exp_capsule";
            request.DontAskLabel = Tr.T("แคปซูล EXP");
            RanConfirmDialog.Show(request);
            return true;
        }

        private void CloseItemPanel()
        {
            windows?.ItemInfoIfBuilt?.Hide();
        }

        private void RefundRequested(GameSession.OwnedItem owned)
        {
            RanItemRefund.AskBag(owned);
        }

        /// <summary>
        /// Decides what a use press does from the item's flags. The checks run in a fixed order,
        /// and the first match wins, so an item that has several flags takes the earliest branch.
        /// Most branches close the panel. Refusals show a notice and leave it open.
        /// </summary>
        private void UseRequested(GameSession.OwnedItem owned)
        {
            var item = RanItemTable.Get(owned.MainId, owned.SubId);
            if (item != null && (item.IsBox || item.IsRandomBox))
            {
                // The fashion line window may handle the box itself. Only when it does not is the
                // box opened through the server.
                if (RanFashionLineWindow.TryOpenFor(owned, item, CloseItemPanel)) return;
                WorldNet.Instance?.SendOpenBox(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (item != null && item.IsLunchBox)
            {
                RanBuffClient.SendLunchBoxUse(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (item != null && item.IsStorageCard)
            {
                CloseItemPanel();
                windows.StorageCard.ShowFor(owned);
                return;
            }
            if (item != null && item.IsStorageConnect)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            if (item != null && item.IsInvenCard)
            {
                // With every inventory line already unlocked, the card is not sent and the panel
                // stays open.
                if (GameSession.InvenLine >= GameSession.InvenMaxLine)
                {
                    RanHudMobile.Instance?.ShowNotice(RanGameText.Get("EMREQ_INVENLINE_FB_MAXLINE"));
                    return;
                }
                WorldNet.Instance?.SendInvenLineCardUse(owned.Guid);
                CloseItemPanel();
                return;
            }
            if (item != null && item.IsQuestionItem)
            {
                // A blocked use shows the reason from RanQBoxOption and sends nothing.
                if (RanQBoxOption.BlocksUse(item, out string blockedBy))
                {
                    RanHudMobile.Instance?.ShowNotice(blockedBy);
                    return;
                }
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return;
            }
            // Each helper returns true once it has handled the item, whether by sending, opening a
            // window or refusing with a notice.
            if (item != null && TryUsePetVehicleOrTransportCard(item, owned)) return;
            if (item != null && TryUseMarketOrPostCard(item, owned)) return;
            if (item != null && TryUseServiceCard(item, owned)) return;

            // Anything left that is not a drug is only logged, so the panel stays open.
            if (item == null || !item.IsDrug)
            {
                Debug.Log("[items] '" + item?.Name + "' is a " + item?.Type + ", not something to use. Equipping is not wired yet.");
                return;
            }

            // General drug restrictions are checked before any resource-specific test.
            string blocked = RanConsumables.DrugBlockedReason(item, false);
            if (blocked != null)
            {
                RanHudMobile.Instance?.ShowNotice(blocked);
                return;
            }
            if (item.RestoresCp)
            {
                // A full CP bar refuses the use. A MaxCp of 0 or less counts as not full, so the
                // drug is sent.
                if (GameSession.MaxCp > 0 && GameSession.Cp >= GameSession.MaxCp)
                {
                    RanHudMobile.Instance?.ShowNotice(Tr.T("CP เต็มแล้ว"));
                    return;
                }
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                return;
            }
            if (item.DrugId == 18)
            {
                WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
                return;
            }

            // A drug is only used when it would restore or cure something.
            bool helps = (item.RestoresHp && GameSession.Hp < GameSession.MaxHp)
                || (item.RestoresMp && GameSession.Mp < GameSession.MaxMp)
                || (item.RestoresSp && GameSession.Sp < GameSession.MaxSp)
                || (item.IsCureDrug && RanStateBlow.AnyActive)
                || (item.RestoresCpToo && (GameSession.MaxCp <= 0 || GameSession.Cp < GameSession.MaxCp));
            // The drug is sent only when at least one effect applies. For RestoresCpToo a MaxCp of
            // 0 or less counts as useful. An HP potion at full HP with nothing else to restore is
            // refused with a notice.
            if (!helps)
            {
                RanHudMobile.Instance?.ShowNotice(item.DrugId == 7 ? Tr.T("ไม่มีอาการผิดปกติ") : RanGameText.Get("EMREGEN_CURE_FAIL"));
                return;
            }
            WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid);
        }

        // The class column of the item shop search for a character class index.
        internal static int ShopSearchClassOf(int classIndex)
        {
            // Class indices are folded in pairs onto shop search columns, for example 7 → 1 and 16
            // → 9. Indices 4 and 5 both map to 4.
            switch (classIndex)
            {
                case 0:
                case 6:
                    return 0;
                case 1:
                case 7:
                    return 1;
                case 2:
                case 8:
                    return 2;
                case 3:
                case 9:
                    return 3;
                case 4:
                case 5:
                    return 4;
                case 10:
                case 11:
                    return 5;
                case 12:
                case 13:
                    return 6;
                case 14:
                case 15:
                    return 7;
                case 16:
                case 17:
                    return 9;
                default:
                    // Any index not listed, such as 18 or a negative one, falls to column 8.
                    return 8;
            }
        }

        // Pet, vehicle, consumable card and transport items.
        private bool TryUsePetVehicleOrTransportCard(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // Returns true when the item was handled here, including refusals with a notice.
            // Returns false so UseRequested can try the next group.
            if (item.IsPetCard)
            {
                RanPetClient.UseCard(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetFood)
            {
                // Feeds the summoned pet, else the first pet card in the bag.
                long card = RanPetClient.HasPet ? RanPetClient.CardGuid : RanPetWindow.FirstCardGuid();
                // A guid of 0 means there is no summoned pet and no pet card in the bag, so
                // nothing is fed.
                if (card == 0) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่มีบัตรสัตว์เลี้ยง")); return true; }
                RanPetClient.GiveFood(card, owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetSkillBook)
            {
                if (!RanPetClient.HasPet) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); return true; }
                RanPetClient.LearnSkill(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetRename)
            {
                if (!RanPetClient.HasPet) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); return true; }
                CloseItemPanel();
                windows.PetRename.ShowFor(owned);
                return true;
            }
            if (item.IsPetDualSkill)
            {
                if (!RanPetClient.HasPet) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); return true; }
                RanPetClient.UseDualSkillCard(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetSkinPack)
            {
                if (!RanPetClient.HasPet) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); return true; }
                RanPetClient.OpenSkinPack(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPetColorCard || item.IsPetStyleCard)
            {
                if (!RanPetClient.HasPet) { RanHudMobile.Instance?.ShowNotice(Tr.T("ต้องเรียกสัตว์เลี้ยงออกมาก่อน")); return true; }
                CloseItemPanel();
                if (item.IsPetColorCard) windows.OpenPetColorPicker(owned);
                else windows.OpenPetStylePicker(owned);
                return true;
            }
            if (item.IsVehicleOil)
            {
                if (!RanVehicleClient.HasVehicle) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่ได้สวมใส่ยานพาหนะ")); return true; }
                RanVehicleClient.GiveBattery(owned.Guid, 0L);
                CloseItemPanel();
                return true;
            }
            if (item.IsBikeBoostCard)
            {
                if (!RanVehicleClient.HasVehicle) { RanHudMobile.Instance?.ShowNotice(Tr.T("ไม่ได้สวมใส่ยานพาหนะ")); return true; }
                RanVehicleClient.LearnBoost(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsFriendCard)
            {
                CloseItemPanel();
                windows?.ToggleFriend();
                return true;
            }
            if (item.IsTempEnchant || item.IsCleanser || item.IsExpCapsule || item.IsExpCompressor)
            {
                // When the dialog is shown, the send waits for the confirm. When AskUseSpecial
                // returns false, execution falls through to the direct send below.
                if (AskUseSpecial(item, owned))
                {
                    CloseItemPanel();
                    return true;
                }
            }
            // This list also covers stamp cards and number-entry charges, which are sent at once
            // with no dialog.
            if (item.IsTempEnchant || item.IsExpCapsule || item.IsExpCompressor
                || item.IsCleanser || item.IsStampCard || item.IsEnterNumCharge)
            { WorldNet.Instance?.SendUseItem(owned.MainId, owned.SubId, owned.Guid); CloseItemPanel(); return true; }

            if (item.IsTeleportCard)
            {
                RanTransportClient.Teleport(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsRecall)
            {
                RanTransportClient.Recall(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsTaxiCard)
            {
                RanTransportClient.TaxiOpen(owned.Guid);
                CloseItemPanel();
                return true;
            }
            return false;
        }

        // Private market, market search and post box cards.
        private bool TryUseMarketOrPostCard(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            if (item.IsPrivateMarketLicense)
            {
                CloseItemPanel();
                // The inventory is hidden before the stall setup opens, so the two windows do not
                // overlap.
                windows.Inventory.Hide();
                windows.StallSetup.ShowFor(owned);
                return true;
            }
            if (item.IsPMarketSearchCard)
            {
                RanMarketClient.SendSearchOpen(owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsPostBoxCard)
            {
                RanPostClient.SendBoxOpen(0, owned.Guid);
                CloseItemPanel();
                return true;
            }
            return false;
        }

        // Wrapped items, books, reset, box, look, rename and other service cards.
        private bool TryUseServiceCard(RanItemTable.Item item, GameSession.OwnedItem owned)
        {
            // The wrap check comes first, so any wrapped item is offered for unwrapping whatever
            // its kind.
            if (owned.IsWrapped)
            {
                long wg = owned.Guid;
                CloseItemPanel();
                var unwrap = new RanConfirmDialog.Request
                {
                    Title        = Tr.T("แกะของขวัญ"),
                    Item         = owned,
                    ShowItem     = true,
                    Change       = Tr.T("ห่ออยู่  →  แกะออก"),
                    ConfirmLabel = Tr.T("แกะ"),
                    OnConfirm    = () => WorldNet.Instance?.SendUnwrapItem(wg),
                    DontAskKey   = "unwrap",
                    DontAskLabel = Tr.T("การแกะของขวัญ"),
                };
                unwrap.Line(Tr.T("ของที่ห่อไว้จะกลับเป็นไอเทมปกติ"));
                unwrap.Note = Tr.T("ถ้าจะห่อกลับเพื่อส่งต่อ ต้องใช้กระดาษห่อของขวัญใบใหม่");
                RanConfirmDialog.Show(unwrap);
                return true;
            }
            if (item.IsSkillBook)
            {
                WorldNet.Instance?.SendLearnSkillBook(owned.MainId, owned.SubId, owned.Guid);
                CloseItemPanel();
                return true;
            }
            if (item.IsResetA || item.IsResetB)
            {
                CloseItemPanel();
                windows.StatsReset.ShowFor(owned);
                return true;
            }
            if (item.IsSelectBox)
            {
                CloseItemPanel();
                windows.SelectBox.ShowFor(owned);
                return true;
            }
            if (item.IsLockBox)
            {
                UseLockBox(item, owned);
                return true;
            }
            if (item.IsWrapper)
            {
                CloseItemPanel();
                windows.WrapPick.Open(owned);
                return true;
            }
            if (item.IsHairCard || item.IsHairStyleCard || item.IsHairColorCard || item.IsFaceStyleCard)
            {
                // The card kind is passed as an index: 0 for hair, 1 for hair style, 2 for hair
                // color and 3 for face style.
                int kind = item.IsHairCard ? 0 : item.IsHairStyleCard ? 1 : item.IsHairColorCard ? 2 : 3;
                CloseItemPanel();
                windows.LookCard.ShowFor(owned, kind);
                return true;
            }
            if (item.IsRenameCard)
            {
                CloseItemPanel();
                windows.Rename.ShowFor(owned);
                return true;
            }
            if (item.IsGenderCard)
            {
                CloseItemPanel();
                windows.LookCard.ShowForGender(owned);
                return true;
            }
            if (item.IsTravelPass)
            {
                CloseItemPanel();
                windows.TravelPass.ShowFor(owned);
                return true;
            }
            if (item.IsVipRoomPass)
            {
                CloseItemPanel();
                windows.VipRoom.ShowFor(owned);
                return true;
            }
            if (item.IsBuffBox)
            {
                CloseItemPanel();
                windows.BuffBox.ShowFor(owned);
                return true;
            }
            if (item.IsClassChangeCard)
            {
                CloseItemPanel();
                windows.ClassChange.ShowFor(owned);
                return true;
            }
            if (item.IsSchoolCard)
            {
                // The school and guid are captured before the panel closes, so the confirm
                // callback sends them as they were. The school is cast to ushort for the request.
                int school = item.SchoolOfCard;
                long guid = owned.Guid;
                CloseItemPanel();
                windows.Inventory.Confirm(
                    Tr.F("ย้ายไปสถาบัน {0}?\n", RanItemColors.SchoolName(school))
                        + Tr.T("ต้องไม่อยู่ชมรม และทำได้เฉพาะแผนที่ที่กำหนด\nจะกลับสู่หน้าเลือกตัวละครเมื่อสำเร็จ"),
                    () => WorldNet.Instance?.SendSchoolChange(guid, (ushort)school));
                return true;
            }
            if (item.IsFireCracker)
            {
                WorldNet.Instance?.SendFireCracker(owned.Guid);
                CloseItemPanel();
                return true;
            }
            // Speaker and garbage cards are not sent. Pressing Use only shows a notice explaining
            // how they are used elsewhere.
            if (item.IsLoudSpeaker)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("พิมพ์ /y ตามด้วยข้อความ เพื่อประกาศทั่วเซิร์ฟเวอร์ (ใช้ลำโพง 1 อันต่อครั้ง)"));
                CloseItemPanel();
                return true;
            }
            if (item.IsGarbageCard)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("บัตรทิ้งขยะจะถูกใช้อัตโนมัติเมื่อกดทำลายไอเทม (ทำลายฟรี ใช้บัตร 1 ใบ)"));
                CloseItemPanel();
                return true;
            }
            return false;
        }

        // An unlocked box opens at once; a locked one needs a key from its contents list in the bag.
        private void UseLockBox(RanItemTable.Item box, GameSession.OwnedItem owned)
        {
            // An unlocked box is opened with a single request, and no key is needed.
            if (!owned.Locked)
            {
                WorldNet.Instance?.SendLockBoxOpen(owned.Guid);
                CloseItemPanel();
                return;
            }
            // Walks the box's listed entries in order, then the bag rows in order. The first bag
            // row that matches an entry, has items and is a lock-box key decides the outcome.
            foreach (var entry in box.Box)
            {
                foreach (var row in GameSession.Bag)
                {
                    if (row.MainId != entry.MainId || row.SubId != entry.SubId || row.Count <= 0) continue;
                    var keyDef = RanItemTable.Get(entry.MainId, entry.SubId);
                    if (keyDef == null || !keyDef.IsLockBoxKey) continue;
                    // An entry count of 0 or less still needs one key.
                    int needed = System.Math.Max(1, entry.Count);
                    // Too few keys ends the search with a notice, without trying other entries.
                    if (row.Count < needed)
                    {
                        RanHudMobile.Instance?.ShowNotice(Tr.F("ต้องใช้ {0} x{1} (มี {2})", keyDef.Name, needed, row.Count));
                        return;
                    }
                    long boxGuid = owned.Guid;
                    long keyGuid = row.Guid;
                    string question = Tr.F("ปลดล็อก {0} ด้วย {1} x{2}?", box.Name, keyDef.Name, needed);
                    CloseItemPanel();
                    // The box and key guids are captured for the confirm callback, which sends the
                    // unlock request.
                    windows.Inventory.Confirm(question, () => WorldNet.Instance?.SendLockBoxUnlock(boxGuid, keyGuid));
                    return;
                }
            }
            // Reached when no listed key is in the bag.
            RanHudMobile.Instance?.ShowNotice(Tr.T("กล่องนี้ล็อกอยู่ ต้องใช้กุญแจปลดล็อกก่อน"));
        }

        // Tab 1 is the mailbox: it opens the mail window and the bag stays on the general tab.
        private void BagTabRequested(int tab)
        {
            // Pressing the current tab again does nothing, except tab 1, which reopens the mail
            // each time.
            if (tab == bagTab && tab != 1) return;
            // Out-of-range tabs are clamped, so a request for tab 5 shows tab 3.
            bagTab = Mathf.Clamp(tab, 0, 3);
            if (bagTab == 1)
            {
                RanHudMobile.Instance?.ShowNotice(Tr.T("ของรางวัลและของที่ซื้อจากเว็บ จะส่งเข้ากล่องจดหมาย - เปิดจดหมายเพื่อกดรับ"));
                windows?.ToggleMail();
                // The bag returns to the general tab before the repaint, so bagTab never stays 1.
                bagTab = 0;
            }
            Refresh();
        }

        private void LockerRequested()
        {
            if (windows == null) return;
            // A second press closes an open storage window, so the button works as a toggle.
            if (windows.StorageIfBuilt != null && windows.StorageIfBuilt.IsOpen)
            {
                windows.StorageIfBuilt.Hide();
                return;
            }
            // The storage window opens for the nearest storage NPC id reported by WorldNet, or 0
            // when WorldNet is absent.
            windows.Storage.OpenFor(NearestStorageNpcGaeaId());
        }

        private static int NearestStorageNpcGaeaId()
        {
            if (WorldNet.Instance == null) return 0;
            return WorldNet.Instance.NearestStorageNpc();
        }

        private void ExtendRequested()
        {
            RanHudMobile.Instance?.ShowNotice(Tr.T("ขยายเป้ด้วย \"บัตรขยายช่องเก็บของ\" - ซื้อจากไอเทมมอลล์แล้วกดใช้ในเป้"));
            RanItemMallWindow.ToggleFromMenu();
        }

        private void SortPressed()
        {
            // WorldNet is preferred. The raw packet through NetworkManager is used only when no
            // WorldNet instance exists, and nothing is sent when neither exists.
            if (WorldNet.Instance != null)
            {
                WorldNet.Instance.SendSortInventory();
                return;
            }
            if (NetworkManager.Instance != null)
                NetworkManager.Instance.SendData(PacketHandler.CreatePacket(9146u, null));
        }

        private static int GradeFor(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            // Non-wearables and items without a definition are painted with grade 0.
            if (def == null || !def.IsWearable) return 0;
            return RanItemCustom.GetGrade(owned, 0, def);
        }

        /// <summary>
        /// Always returns a sprite. An unknown item, or a definition without an icon, falls back to
        /// RanItemTable.UnknownIcon and is logged, so the cell is still drawn.
        /// </summary>
        private static Sprite IconFor(GameSession.OwnedItem owned)
        {
            var def = RanItemTable.Get(owned.MainId, owned.SubId);
            if (def == null)
            {
                Debug.LogWarning($"[items] ({owned.MainId},{owned.SubId}) is not in items.json - " +
                                 "the character owns an item this build's item.isf does not have.");
                return RanItemTable.UnknownIcon;
            }
            var icon = def.Icon;
            if (icon == null)
            {
                Debug.Log("[items] '" + def.Name + "' has no icon in this build (" + (def.IconResource ?? "none") + ").");
                icon = RanItemTable.UnknownIcon;
            }
            return icon;
        }
    }
}
