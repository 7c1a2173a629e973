/*
 * Builds and runs a window that lists one orbital ring's stored items for the planet the player is
 * on. _OnCreate builds every widget once from borrowed game prefabs. OpenWindow binds a planet and
 * ring index, opens the player inventory and places the window beside it. _OnUpdate closes the
 * window when the ring's storage disappears or escape is pressed, re-lays it out when the screen
 * size changes, and otherwise calls RefreshStorage every 15 frames to rebuild the paged list,
 * overflow panel, held-item preview and limit editor. In multiplayer, deposits, withdrawals and
 * limit changes go through transfer and sync calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ProjectOrbitalRing.Patches.Logic.OrbitalRing;
using ProjectOrbitalRing.Patches.Logic;
using ProjectOrbitalRing.Utils;
using EventTrigger = UnityEngine.EventSystems.EventTrigger;
using InputField = UnityEngine.UI.InputField;
using ProjectOrbitalRing.Patches.UI.Utils;

namespace ProjectOrbitalRing.Patches.UI.UIOrbitalRingStorageWindow
{
    /// <summary>
    /// Also implements IPointerDownHandler, so a left press anywhere inside the transparent deposit
    /// surface drops the held item into storage, not only a press on the small empty slot.
    /// </summary>
    public class UIOrbitalRingStorageWindow : ManualBehaviour, UnityEngine.EventSystems.IPointerDownHandler
    {
        /// <summary>
        /// The layout constants are in unscaled window units. The whole window is scaled afterwards
        /// by LayoutWindow, so these values never change with screen size.
        /// </summary>
        private const float WindowPadding = 30f;
        private const float ScreenMargin = 12f;
        private const float MinimumHeight = 480f;
        private const float CargoTop = 184f;
        private const float FooterGap = 12f;
        private const float FooterControlsHeight = 28f;
        private const float FooterHeight = 70f;
        private const int CargoColumns = 10;
        private const int MaxPageSize = 100;
        private const float CargoSize = 50f;
        private const float CargoGap = 8f;
        /// <summary>
        /// CargoStride is CargoSize plus CargoGap (50 + 8 = 58). It is the distance between tile
        /// origins both across and down the grid.
        /// </summary>
        private const float CargoStride = 58f;
        private const float CargoPadding = 4f;
        private const float SelectionSize = 56f;
        private const float ListWidth = 580f;
        /// <summary>
        /// SideLeft is WindowPadding + ListWidth + WindowPadding (30 + 580 + 30 = 640), so the side
        /// panels start one padding to the right of the item list.
        /// </summary>
        private const float SideLeft = 640f;
        private const float SideWidth = 204f;
        /// <summary>
        /// Width is SideLeft + SideWidth + WindowPadding (640 + 204 + 30 = 874). LayoutWindow and
        /// GetPageSize rely on it matching the drawn content.
        /// </summary>
        private const float Width = 874f;

        /// <summary>
        /// Every user-facing string is looked up under a single key prefix, so T("Title") reads the
        /// "OrbitalRingStorageWindowTitle" entry.
        /// </summary>
        private static string T(string suffix) => TranslateUtils.TranslateFromJson("OrbitalRingStorageWindow" + suffix);

        internal static UIOrbitalRingStorageWindow CreateWindow()
        {
            return MyWindowCtl.CreateWindow<UIOrbitalRingStorageWindow>(
                nameof(UIOrbitalRingStorageWindow),
                T("Title"));
        }

        /// <summary>
        /// Resets per-opening state before showing the window. The last-hand fields are set to -1,
        /// a value a real hand never reports, so the next UpdateHeldItem call always rebinds. The
        /// saved page anchor for this planet and ring is restored, or 0 when there is none, which
        /// means the first page.
        /// </summary>
        internal void OpenWindow(int planetId, int ringIndex)
        {
            _planetId = planetId;
            _ringIndex = ringIndex;
            _refreshFrame = 0;
            _selectedItemId = 0;
            _pageAnchors.TryGetValue((_planetId, _ringIndex), out _pageAnchorItemId);
            _lastHandItemId = _lastHandCount = _lastHandInc = -1;
            // SetTextWithoutNotify clears the search without firing ChangeSearch, which would
            // otherwise discard the page anchor restored just above.
            _search.SetTextWithoutNotify("");
            MyWindowCtl.OpenWindow(this);
            // The inventory must be open before LayoutWindow runs, because layout places this
            // window next to the inventory when it is active.
            OpenInventory();
            LayoutWindow();
            // A multiplayer client asks the host to load the planet's ring data. Until that data
            // arrives, GetCurrentStorage may return null and _OnUpdate would close the window.
            if (MultiplayerSync.IsClient)
                MultiplayerSync.Send(new OrbitalRingPlanetLoadRequest(planetId));
        }

        /// <summary>
        /// Runs once per window instance. The window is anchored at the parent's center with a
        /// top-left pivot, so anchoredPosition is the top-left corner measured from the parent
        /// center. This is why LayoutWindow and ClampWindowPosition convert positions using
        /// bounds.center.
        /// </summary>
        public override void _OnCreate()
        {
            _window = MyWindowCtl.GetRectTransform(this);
            _window.anchorMax = _window.anchorMin = new Vector2(.5f, .5f);
            _window.pivot = new Vector2(0, 1);
            _window.sizeDelta = new Vector2(Width, MinimumHeight);
            UIGame uiGame = UIRoot.instance.uiGame;
            UIControlPanelWindow controlPanel = uiGame.controlPanelWindow;
            UIControlPanelStationStorage storagePrefab = controlPanel.stationInspector.storageUIPrefab;
            // Takes the first station entry's storage slot as the template for every cargo tile.
            // The station inspector supplies the spray-level marks and the body font.
            foreach (UIControlPanelObjectEntry e in controlPanel.objectEntryPrefabs)
                if (e is UIControlPanelStationEntry station)
                {
                    _cargoPrefab = station.storageItem0;
                    break;
                }
            _incPrefabs = storagePrefab.itemIncs;
            _bodyFont = storagePrefab.orderLabelText.font;
            _inputPrefab = uiGame.monitorWindow.cargoFlowInputField;
            Text title = MyWindowCtl.GetTitleText(this);
            if (title) title.font = _bodyFont;
            UIGenericMenuButton menu = GetComponentInChildren<UIGenericMenuButton>(true);
            if (menu) menu.gameObject.SetActive(false);

            // The transparent Image makes the surface a raycast target, so presses on empty areas
            // reach OnPointerDown. Its 44-unit top margin keeps the title bar out of the deposit
            // area.
            _depositSurface = Panel("deposit-surface", _window, 0, 0, 0, 0);
            _depositSurface.NormalizeRectWithMargin(top: 44, left: 14, right: 14, bottom: 14);
            _depositSurface.gameObject.AddComponent<Image>().color = Color.clear;

            _search = CreateInput(_window, "item-search", T("Search"), WindowPadding, 54, ListWidth, false);
            _search.onValueChanged.AddListener(_ => ChangeSearch());

            RectTransform vacantSlot = Panel("vacant-slot", _window, WindowPadding, 104, ListWidth, 66);
            Util.CreateSignalIcon("", "", out _emptySlot, out Image _);
            _emptySlot.name = "empty-item-slot";
            RectTransform emptyIcon = _emptySlot.NormalizeRectWithTopLeft(top: 12, left: 12, parent: vacantSlot);
            emptyIcon.sizeDelta = new Vector2(40, 40);
            emptyIcon.localScale = Vector3.one;
            // Replacing onClick drops any listeners the button template carried. Deposits are then
            // driven only by the left mouse-down handler below.
            if (_emptySlot.button) _emptySlot.button.onClick = new();
            _emptySlot.onMouseDown += (_, button) => {
                if (button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) DepositHeldItem();
            };
            Label(emptyIcon, "+", 20, 0, 0, 40, 40, Accent, TextAnchor.MiddleCenter);
            // The held-item slot's item callback always returns 0. A left press on it therefore
            // skips selection in the slot's click handler and falls through to DepositHeldItem.
            _heldCargo = CreateCargoSlot(vacantSlot, 12, 12, 1, () => 0);
            _depositTitle = Label(vacantSlot, "", 16, 68, 6, 500, FooterControlsHeight, TextColor);
            _depositHint = Label(vacantSlot, "", 13, 68, 34, 500, 24, Secondary);

            CreateItemList();
            CreateQianKunPanel();
            CreateLimitPanel();
        }

        private void CreateItemList()
        {
            // The list starts at zero height. ResizeCargoArea sets its real height once the page's
            // tile count is known.
            _cargoContent = Panel("inventory-list", _window, WindowPadding, CargoTop, ListWidth, 0);
            _cargoContent.gameObject.AddComponent<Image>();
            // The Mask clips tiles to the list rectangle. Because showMaskGraphic is false, the
            // Image only defines the clip area and is not drawn.
            _cargoContent.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            _selectionFill = Panel("selected-cargo-fill", _cargoContent, 0, 0, SelectionSize, SelectionSize);
            Image selectionFill = _selectionFill.gameObject.AddComponent<Image>();
            selectionFill.color = SelectionFill;
            // The fill ignores raycasts, so clicks over the selected tile still reach the tile's
            // slot underneath.
            selectionFill.raycastTarget = false;
            _selectionFill.gameObject.SetActive(false);
            _selectionFrame = Panel("selected-cargo-frame", _cargoContent, 0, 0, SelectionSize, SelectionSize);
            CreateFrame(_selectionFrame, SelectionSize, SelectionSize, SelectionOutline, 2);
            _selectionFrame.gameObject.SetActive(false);
            _listEmptyTitle = Label(_cargoContent, "", 19, 28, 74, 524, 36, TextColor, TextAnchor.MiddleCenter);
            _listEmptyBody = Label(_cargoContent, "", 15, 28, 118, 524, 88, Secondary, TextAnchor.UpperCenter);

            // The footer's y position here is provisional. ResizeCargoArea moves it below the last
            // tile row whenever the window height changes.
            _cargoFooter = Panel("cargo-footer", _window, WindowPadding, 0, ListWidth, FooterControlsHeight);
            _previousPage = CreateButton(_cargoFooter, T("PreviousPage"), 0, 0, 82, () => ChangePage(-1), FooterControlsHeight);
            _itemCount = Label(_cargoFooter, "", 13, 90, 0, 400, FooterControlsHeight, Secondary, TextAnchor.MiddleCenter);
            _nextPage = CreateButton(_cargoFooter, T("NextPage"), 498, 0, 82, () => ChangePage(1), FooterControlsHeight);
        }

        private void CreateQianKunPanel()
        {
            RectTransform panel = CreateSidePanel("qiankun-status", T("QianKunTitle"), 54, 132);
            // The help button has no click action and exists only to carry a tooltip. The tooltip
            // text embeds the storage hard limit, formatted with thousands separators.
            UIButton help = CreateButton(panel, "?", 180, 8, 24, null, 24).GetComponent<UIButton>();
            help.name = "qiankun-help";
            SetButtonTooltip(
                help,
                T("QianKunHelpTitle"),
                string.Format(T("QianKunHelp"), OrbitalRingStorageCalculate.StorageHardLimit.ToString("N0")));
            // Best-fit sizing lets long item names shrink from 16 down to 11 points instead of
            // overflowing the 204-unit side column.
            _qianKunTitle = Label(panel, "", 16, 0, 44, SideWidth, 26, Accent);
            _qianKunTitle.resizeTextForBestFit = true;
            _qianKunTitle.resizeTextMinSize = 11;
            _qianKunTitle.resizeTextMaxSize = 16;
            _qianKunCount = Label(panel, "", 13, 0, 71, SideWidth, 21, Secondary);
            _qianKunHeld = Label(panel, "", 13, 0, 97, SideWidth, 29, Secondary, TextAnchor.UpperLeft);
        }

        private void CreateLimitPanel()
        {
            // The limit panel shows either _editorIdle or _editor. UpdateEditor switches between
            // them depending on whether an item is selected.
            RectTransform panel = CreateSidePanel("limit-panel", T("LimitColumn"), CargoTop, 254);
            UIButton pick = CreateButton(panel, T("PickItem"), 100, 8, 104, PickItem, 24).GetComponent<UIButton>();
            pick.name = "pick-limit-item";
            SetButtonTooltip(pick, T("PickItem"), T("PickItemHint"));
            _editorIdle = Label(panel, T("LimitIdle"), 14, 0, 48, SideWidth, 104, Secondary, TextAnchor.UpperLeft);
            _editor = Panel("limit-editor", panel, 0, 44, SideWidth, 206);
            _editorIcon = Panel("selected-item-icon", _editor, 0, 0, 32, 32).gameObject.AddComponent<Image>();
            _editorIcon.raycastTarget = false;
            _editorIcon.preserveAspect = true;
            _editorTitle = Label(_editor, "", 16, 40, 0, 164, 32, TextColor);
            _editorTitle.resizeTextForBestFit = true;
            _editorTitle.resizeTextMinSize = 11;
            _editorTitle.resizeTextMaxSize = 16;
            Label(_editor, T("CurrentLimit"), 13, 0, 40, 96, 20, Secondary);
            Label(_editor, T("DefaultLimit"), 13, 108, 40, 96, 20, Secondary);
            _currentLimit = Label(_editor, "", 16, 0, 58, 96, 30, Accent);
            _defaultLimit = Label(_editor, "", 16, 108, 58, 96, 30, TextColor);
            // Overflow wrapping keeps large limit values on one line even when "N0" formatting
            // makes them wider than the 96-unit column.
            _currentLimit.horizontalOverflow = HorizontalWrapMode.Overflow;
            _defaultLimit.horizontalOverflow = HorizontalWrapMode.Overflow;
            _currentLimit.verticalOverflow = VerticalWrapMode.Overflow;
            _defaultLimit.verticalOverflow = VerticalWrapMode.Overflow;
            Line(_editor, 0, 89, SideWidth, 1, Divider);
            Label(_editor, T("NewLimit"), 13, 0, 94, SideWidth, 20, Secondary);
            _limitInput = CreateInput(_editor, "limit-input", T("InputLimit"), 0, 115, SideWidth, true);
            // Every keystroke re-evaluates the Apply button, so it turns on only when the typed
            // value, after clamping, differs from the applied limit.
            _limitInput.onValueChanged.AddListener(_ => RefreshApplyButton());
            // Default passes the item's default limit to SetLimit. SetLimit recognizes that value
            // and sends -1 instead of a number.
            _reset = CreateButton(_editor, T("Default"), 0, 154, 96, () => SetLimit(
                OrbitalRingStorageCalculate.GetDefaultItemStorageLimit(_selectedItemId)), FooterControlsHeight);
            _apply = CreateButton(_editor, T("Apply"), 108, 154, 96, ApplyLimit, FooterControlsHeight);
            _editorHint = Label(_editor, "", 12, 0, 185, SideWidth, 20, Secondary);
        }

        /// <summary>
        /// Each side panel shares the same header: a 16-point title and a divider 36 units down.
        /// Callers place their own content below that divider.
        /// </summary>
        private RectTransform CreateSidePanel(string name, string title, float top, float height)
        {
            RectTransform panel = Panel(name, _window, SideLeft, top, SideWidth, height);
            Label(panel, title, 16, 0, 8, 172, 24, TextColor);
            Line(panel, 0, 36, SideWidth, 1, Divider);
            return panel;
        }

        /// <summary>
        /// Cancels an open split dialog and closes the item picker this window opened. The player
        /// inventory is shut only if this window opened it, so an inventory the player already had
        /// open stays open.
        /// </summary>
        public override void _OnClose()
        {
            CancelSplit();
            if (_pickerOpen)
            {
                UIItemPicker.Close();
                _pickerOpen = false;
            }
            if (_ownsInventory)
            {
                _ownsInventory = false;
                UIRoot.instance.uiGame.ShutPlayerInventory();
            }
        }

        /// <summary>
        /// Only acts while a split is pending. It marks the escape press as used and cancels just
        /// the split. Without a pending split it does nothing, and _OnUpdate's own escape check
        /// closes the window as usual.
        /// </summary>
        internal void HandleSplitEscape()
        {
            if (_splitItemId == 0 || !VFInput.escape) return;
            VFInput.UseEscape();
            CancelSplit();
        }

        public override void _OnUpdate()
        {
            HandleSplitEscape();
            OrbitalRingStorage storage = GetCurrentStorage();
            // A missing ring, a player who left the planet, or an escape press closes the window.
            // The escape is marked as used first so the same press does not act again elsewhere.
            if (storage == null || VFInput.escape)
            {
                if (VFInput.escape) VFInput.UseEscape();
                _Close();
                return;
            }
            if (_splitItemId != 0)
            {
                // The split panel leaves its target in the player's hand.
                // Resolve that result before gameplay sees Enter or a pending
                // right-click cancellation on the next frame.
                if (!UIRoot.instance.uiGame.gridSplit.active) _splitItemId = 0;
                else if (Input.GetMouseButtonUp(1) || Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    FinishSplit();
            }
            // Comparing the parent size with the size stored by LayoutWindow detects screen or
            // canvas resizes. LayoutWindow already calls RefreshStorage, so the frame counter
            // restarts to avoid a second refresh right away.
            if (((RectTransform)_window.parent).rect.size != _layoutBoundsSize)
            {
                LayoutWindow();
                _refreshFrame = 0;
            }
            else if (++_refreshFrame % 15 == 0)
                RefreshStorage();
            // Runs every frame, but it is cheap: UpdateHeldItem returns early unless the hand's
            // item, count or spray value changed.
            UpdateHeldItem(storage);
            // If the player closed the inventory themselves, ownership is dropped so _OnClose does
            // not shut an inventory the player may reopen later.
            if (!UIRoot.instance.uiGame.inventoryWindow.active) _ownsInventory = false;
        }

        /// <summary>
        /// Returns null whenever the panel's target is no longer valid: the player's factory is on
        /// another planet, the ring index is outside the planet's ring list, or the ring is not
        /// complete.
        /// </summary>
        private OrbitalRingStorage GetCurrentStorage()
        {
            if (GameMain.mainPlayer?.factory?.planetId != _planetId) return null;
            PlanetOrbitalRingData data = OrbitalStationManager.Instance.GetPlanetOrbitalRingData(_planetId);
            if (data == null || _ringIndex < 0 || _ringIndex >= data.Rings.Count) return null;
            EquatorRing ring = data.Rings[_ringIndex];
            // Keep an open panel safe if its ring was dismantled or otherwise removed.
            return ring.IsOneFull() ? ring.orbitalRingStorage : null;
        }

        /// <summary>
        /// Rebuilds _entries from the live storage and then refreshes every dependent view in
        /// order. resetLimitInput is true only after a new selection or a saved limit, so text the
        /// player is typing survives the periodic refresh.
        /// </summary>
        private void RefreshStorage(bool resetLimitInput = false)
        {
            OrbitalRingStorage storage = GetCurrentStorage();
            if (storage == null) return;

            _entries.Clear();
            // Keep the side panel bound to the live data that the simulation and
            // other clients mutate after the user makes an explicit selection.
            StorageEntry selectedEntry = default;
            // Both dictionaries are read under the lock on storageItem, so the entry list and the
            // selected entry come from one consistent snapshot.
            lock (storage.storageItem)
            {
                foreach (KeyValuePair<int, int[]> item in storage.storageItem)
                {
                    // Hides ids of zero or less, and empty stacks without a custom limit. An empty
                    // stack that has a custom limit stays listed.
                    if (item.Key <= 0 || (item.Value[0] <= 0 && !storage.storageLimit.ContainsKey(item.Key)))
                        continue;
                    _entries.Add(new StorageEntry(storage, item.Key, item.Value));
                }
                // A configured item can have complete storage re-added. Keep its limit
                // discoverable even while the ring currently holds none of the item.
                foreach (int itemId in storage.storageLimit.Keys)
                {
                    if (itemId <= 0 || storage.storageItem.ContainsKey(itemId)) continue;
                    _entries.Add(new StorageEntry(storage, itemId, null));
                }
                if (_selectedItemId != 0)
                {
                    storage.storageItem.TryGetValue(_selectedItemId, out int[] selectedStack);
                    // The selected entry is built even when the item is not in the list. A picked
                    // item with no stock and no custom limit can still be edited, with its count
                    // shown as 0.
                    selectedEntry = new StorageEntry(storage, _selectedItemId, selectedStack);
                }
            }
            // Sorting by item id keeps tile order stable between refreshes. It is also what makes
            // the id-based page anchor in RefreshList work.
            _entries.Sort((a, b) => a.ItemId.CompareTo(b.ItemId));

            RefreshList();
            UpdateQianKunStatus();
            UpdateHeldItem(storage, true);
            UpdateEditor(selectedEntry, resetLimitInput);
        }

        /// <summary>
        /// Filters, pages and binds the entry list. A search matches the item name
        /// case-insensitively or any part of the item id, so "11" matches id 1101.
        /// </summary>
        private void RefreshList()
        {
            _filteredEntries.Clear();
            string search = _search.text.Trim();
            foreach (StorageEntry item in _entries)
            {
                if (search.Length > 0
                    && ItemName(item.ItemId).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0
                    && item.ItemId.ToString().IndexOf(search, StringComparison.Ordinal) < 0) continue;
                _filteredEntries.Add(item);
            }

            int total = _filteredEntries.Count;
            _pageSize = GetPageSize();
            // Rounds up and never drops below one page. For example, 45 entries with a page size
            // of 20 give (45 + 19) / 20 = 3 pages, and 0 entries give 1 page.
            int pageCount = Math.Max(1, (total + _pageSize - 1) / _pageSize);
            // The page is found from the anchor item id, not from a stored page number, so it
            // stays on the same items when entries are added or removed. With a page size of 20
            // and the first id at or above the anchor at index 25, the page is 25 / 20 = 1.
            int focusedIndex = _filteredEntries.FindIndex(
                entry => entry.ItemId >= _pageAnchorItemId);
            // If no entry reaches the anchor id, the last page is shown. With no entries, Max(0,
            // -1) gives page 0.
            _page = (focusedIndex < 0 ? Math.Max(0, total - 1) : focusedIndex) / _pageSize;
            int first = _page * _pageSize;
            int count = Math.Min(_pageSize, total - first);
            ResizeCargoArea(count);
            BindPage(first, count);

            _listEmptyTitle.gameObject.SetActive(total == 0);
            _listEmptyBody.gameObject.SetActive(total == 0);
            if (total == 0)
            {
                bool filtered = search.Length > 0;
                _listEmptyTitle.text = filtered ? T("NoMatches") : T("Empty");
                _listEmptyBody.text = filtered ? T("NoMatchesHint") : T("EmptyHint");
            }
            // Paging buttons appear only when there is more than one page. The footer then shows
            // the total plus page position; otherwise it shows only the item count.
            _previousPage.gameObject.SetActive(pageCount > 1);
            _nextPage.gameObject.SetActive(pageCount > 1);
            _previousPage.interactable = _page > 0;
            _nextPage.interactable = _page + 1 < pageCount;
            _itemCount.text = pageCount > 1
                ? string.Format(T("Page"), total, _page + 1, pageCount)
                : string.Format(T("ItemCount"), total);
        }

        /// <summary>
        /// A new search starts from the first page of matches (anchor 0). Clearing the search
        /// restores the anchor saved for this planet and ring, returning the player to their
        /// unfiltered position.
        /// </summary>
        private void ChangeSearch()
        {
            _pageAnchorItemId = 0;
            if (string.IsNullOrWhiteSpace(_search.text))
            {
                _pageAnchors.TryGetValue((_planetId, _ringIndex), out _pageAnchorItemId);
            }
            RefreshList();
        }

        private void ChangePage(int delta)
        {
            // target is the index of the first entry on the requested page. If it falls outside
            // the filtered list, the click is ignored and nothing changes.
            int target = (_page + delta) * _pageSize;
            if (target < 0 || target >= _filteredEntries.Count) return;
            _pageAnchorItemId = _filteredEntries[target].ItemId;
            if (string.IsNullOrWhiteSpace(_search.text))
            {
                // A filtered result is temporary. Restore the owner's full inventory
                // context instead of using that temporary position as a new anchor.
                _pageAnchors[(_planetId, _ringIndex)] = _pageAnchorItemId;
            }
            RefreshList();
        }

        /// <summary>
        /// Fits whole rows into the parent height after the 24-unit margin and the window scale. At
        /// a height of 1080 and scale 1: (1056 - 184 - 70) / 58 = 13.8, so 13 rows, clamped to 10,
        /// gives 100 items. At a height of 600 this gives 5 rows, or 50 items.
        /// </summary>
        private int GetPageSize()
        {
            RectTransform parent = (RectTransform)_window.parent;
            float visibleHeight = (parent.rect.height - 24) / _window.localScale.y;
            int rows = Mathf.FloorToInt((visibleHeight - CargoTop - FooterHeight) / CargoStride);
            // Rows are clamped between 1 and CargoColumns, so a page holds 10 to 100 items. The
            // upper bound matches MaxPageSize.
            return Mathf.Clamp(rows, 1, CargoColumns) * CargoColumns;
        }

        /// <summary>
        /// An empty page reserves 226 units so the empty-state labels fit. Otherwise each row takes
        /// 58 units. The window never shrinks below MinimumHeight: 3 rows give 184 + 174 + 70 =
        /// 428, raised to 480, while 10 rows give 834.
        /// </summary>
        private void ResizeCargoArea(int itemCount)
        {
            int rows = (itemCount + CargoColumns - 1) / CargoColumns;
            float listHeight = rows == 0 ? 226 : rows * CargoStride;
            _cargoContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, listHeight);
            float windowHeight = Mathf.Max(MinimumHeight, CargoTop + listHeight + FooterHeight);
            if (_window.rect.height != windowHeight)
            {
                _window.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, windowHeight);
                // A taller window can extend past the bottom of the screen, so its position is
                // clamped again right after the resize.
                ClampWindowPosition();
            }
            // The footer's y offset tracks the window height. For an 834-unit window it is 58 -
            // 834 = -776.
            _cargoFooter.anchoredPosition = new Vector2(WindowPadding, 58 - windowHeight);
        }

        /// <summary>
        /// Tiles are created only as needed and reused across pages. Tiles beyond this page's count
        /// are hidden, not destroyed.
        /// </summary>
        private void BindPage(int first, int count)
        {
            while (_tiles.Count < count) _tiles.Add(CreateCargoTile(_tiles.Count));

            CargoTile selectedTile = null;
            for (int index = 0; index < _tiles.Count; index++)
            {
                CargoTile tile = _tiles[index];
                bool visible = index < count;
                tile.Rect.gameObject.SetActive(visible);
                if (!visible) continue;
                BindTile(tile, _filteredEntries[first + index]);
                if (tile.ItemId == _selectedItemId) selectedTile = tile;
            }
            if (selectedTile != null)
            {
                // The 56-unit selection box is offset by 2 units from the 50-unit tile's origin so
                // it surrounds the tile. If the selected item is not on this page, both selection
                // parts are hidden.
                _selectionFill.anchoredPosition = _selectionFrame.anchoredPosition =
                    selectedTile.Rect.anchoredPosition + new Vector2(-2, 2);
            }
            _selectionFill.gameObject.SetActive(selectedTile != null);
            _selectionFrame.gameObject.SetActive(selectedTile != null);
        }

        /// <summary>
        /// Lays tiles out row by row from a 4-unit inset. Tile 13 is in column 3 and row 1, so it
        /// sits at (4 + 174, 4 + 58) = (178, 62).
        /// </summary>
        private CargoTile CreateCargoTile(int index)
        {
            float x = CargoPadding + (index % CargoColumns) * CargoStride;
            float y = CargoPadding + (index / CargoColumns) * CargoStride;
            RectTransform rect = Panel("item-tile-" + index, _cargoContent, x, y, CargoSize, CargoSize);
            // Sibling index + 1 places each tile after the selection fill and before the selection
            // frame, so the fill draws behind the tiles and the frame draws over them.
            rect.SetSiblingIndex(index + 1);
            CargoTile tile = new() { Rect = rect };
            // The callback reads tile.ItemId when clicked, not when created, so a reused tile
            // always reports the item it currently shows.
            tile.Cargo = CreateCargoSlot(rect, 4, 4, 1, () => tile.ItemId);
            return tile;
        }

        private void BindTile(CargoTile tile, in StorageEntry entry)
        {
            tile.ItemId = entry.ItemId;
            BindCargoSlot(tile.Cargo, entry.ItemId, entry.Count, entry.Inc, entry.Limit);
        }

        /// <summary>
        /// Shows the first overflowing entry in id order and, if there are more, how many others
        /// overflow. With three overflowing items the status names the lowest id and adds "2
        /// others".
        /// </summary>
        private void UpdateQianKunStatus()
        {
            StorageEntry overflow = default;
            int overflowCount = 0;
            foreach (StorageEntry item in _entries)
            {
                if (!item.IsOverflow) continue;
                if (overflowCount++ == 0) overflow = item;
            }
            _qianKunTitle.text = overflowCount == 0 ? T("NoOverflow")
                : string.Format(T("CurrentOverflow"), ItemName(overflow.ItemId));
            _qianKunCount.text = overflowCount == 0 ? "" : string.Format(
                T("OverflowQuantity"), overflow.Count.ToString("N0"));
            if (overflowCount > 1)
                _qianKunCount.text += string.Format(T("OtherOverflow"), overflowCount - 1);
            _qianKunTitle.color = overflowCount == 0 ? TextColor : Warning;
        }

        /// <summary>
        /// Rebinds the held-item preview and the QianKun hint only when the hand changed, unless
        /// force is set. An empty hand is reported as item 0 with a spray value of 0.
        /// </summary>
        private void UpdateHeldItem(OrbitalRingStorage storage, bool force = false)
        {
            Player player = GameMain.mainPlayer;
            int heldCount = player?.inhandItemCount ?? 0;
            int heldId = heldCount > 0 ? player.inhandItemId : 0;
            int heldInc = heldCount > 0 ? player.inhandItemInc : 0;
            if (!force && heldId == _lastHandItemId && heldCount == _lastHandCount && heldInc == _lastHandInc) return;
            _lastHandItemId = heldId;
            _lastHandCount = heldCount;
            _lastHandInc = heldInc;
            _emptySlot.gameObject.SetActive(heldId == 0);
            _heldCargo.View.gameObject.SetActive(heldId != 0);
            _depositTitle.text = heldId == 0 ? T("DepositTitle") : string.Format(T("DepositHeldTitle"), ItemName(heldId));
            _depositHint.text = heldId == 0 ? T("DepositHint") : T("DepositHeldHint");
            if (heldId != 0) BindCargoSlot(_heldCargo, heldId, heldCount, heldInc, 0);

            // If GetOreId maps the held item to the same id, there is no QianKun conversion and
            // the hint line stays blank.
            int storedId = TheMountainMovingMappings.GetOreId(heldId);
            _qianKunHeld.text = "";
            if (storedId == heldId) return;
            int capacity;
            lock (storage.storageItem)
            {
                // Reserve the exact overflow it can still accept, giving the player
                // a precise QianKun request size instead of a vague before/after estimate.
                int target = OrbitalRingStorageCalculate.GetQianKunDepositLimit(storage, storedId);
                storage.storageItem.TryGetValue(storedId, out int[] current);
                // capacity is how much of the stored item the QianKun deposit limit still allows.
                // A target of 1000 with 700 stored gives 300, so holding 500 shows the partial
                // message "300 of 500".
                capacity = target - (current?[0] ?? 0);
            }
            _qianKunHeld.text = capacity > 0 && capacity < heldCount
                ? string.Format(T("HeldQianKunPartial"), capacity.ToString("N0"), heldCount.ToString("N0"))
                : string.Format(
                    capacity > 0 ? T("HeldQianKunAllowed") : T("HeldQianKunBlocked"),
                    ItemName(heldId));
            // Any positive capacity uses the accent color. Zero or negative capacity shows the
            // blocked message in the warning color.
            _qianKunHeld.color = capacity > 0 ? Accent : Warning;
        }

        /// <summary>
        /// Reselecting the same item, or selecting id 0, does nothing. A real change refreshes with
        /// resetLimitInput so the editor loads the new item's limit.
        /// </summary>
        private void SelectItem(int itemId)
        {
            if (itemId == 0 || itemId == _selectedItemId) return;
            _selectedItemId = itemId;
            RefreshStorage(true);
        }

        /// <summary>
        /// A second press while the picker is open closes it. Otherwise the picker opens centered
        /// on this window, with its center clamped so the picker stays fully inside its canvas.
        /// </summary>
        private void PickItem()
        {
            if (_pickerOpen) { UIItemPicker.Close(); return; }
            RectTransform picker = UIRoot.instance.uiGame.itemPicker.pickerTrans;
            RectTransform canvas = (RectTransform)picker.parent;
            Rect canvasRect = canvas.rect;
            // The window is scaled within its parking rect; clamp the scaled rect
            // and map back to the picker's unscaled size to keep it within bounds.
            Vector3 centerInCanvas = canvas.InverseTransformPoint(_window.TransformPoint(_window.rect.center));
            Vector2 clamped = (Vector2)centerInCanvas - canvasRect.center;
            // halfOverflow is how far the picker center may move from the canvas center in each
            // direction. It is zero when the picker is as large as the canvas or larger.
            Vector2 halfOverflow = Vector2.Max(Vector2.zero, (canvasRect.size - picker.rect.size) / 2);
            clamped.x = Mathf.Clamp(clamped.x, -halfOverflow.x, halfOverflow.x);
            clamped.y = Mathf.Clamp(clamped.y, -halfOverflow.y, halfOverflow.y);
            Vector2 toPickerCenter = (Vector2)canvas.InverseTransformPoint(picker.TransformPoint(picker.rect.center));
            // Converts the desired center into the picker's anchoredPosition by adding the offset
            // between the clamped target and the picker's current center.
            Vector2 origin = picker.anchoredPosition + (canvasRect.center + clamped - toPickerCenter);
            _pickerOpen = true;
            UIItemPicker.Popup(origin, item => {
                _pickerOpen = false;
                if (_pickerDragHandle != null) _pickerDragHandle.SetActive(false);
                // The selection is applied only if this window is still active when the player
                // picks. Closing the picker always resets the open flag and hides the drag handle.
                if (active && item != null) SelectItem(item.ID);
            });
            // The icon picker has no built-in drag. Add a title handle that is
            // inert when docked, then enable it for this temporary modal panel.
            if (_pickerOpen)
            {
                if (_pickerDragHandle == null) _pickerDragHandle = CreatePickerDragHandle(picker, canvas);
                _pickerDragHandle.SetActive(true);
            }
        }

        /// <summary>
        /// Creates the drag handle once and attaches it to the game's shared picker. It starts
        /// inactive so the picker's normal use is unaffected, and the drag stays within the given
        /// canvas bounds.
        /// </summary>
        private static GameObject CreatePickerDragHandle(RectTransform picker, RectTransform bounds)
        {
            RectTransform rect = Panel("storage-picker-drag", picker, 0, 0, 0, 40);
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = new Vector2(-48, 40); // Leave the close button isolated.
            GameObject handle = rect.gameObject;
            handle.SetActive(false);
            // A transparent Image is needed so the handle receives the raycasts that drive the
            // drag trigger.
            handle.AddComponent<Image>().color = Color.clear;
            EventTrigger trigger = handle.AddComponent<EventTrigger>();
            UIWindowDrag drag = handle.AddComponent<UIWindowDrag>();
            drag.dragTrigger = trigger;
            drag.dragTrans = drag.refTrans = picker;
            drag.screenRect = bounds;
            drag.hasPopupAudio = false;
            return handle;
        }

        void UnityEngine.EventSystems.IPointerDownHandler.OnPointerDown(
            UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left
                && RectTransformUtility.RectangleContainsScreenPoint(_depositSurface, eventData.position, eventData.pressEventCamera))
                DepositHeldItem();
        }

        /// <summary>
        /// Deposits the whole held stack. In multiplayer the transfer goes through
        /// MultiplayerTransfers and the view refreshes immediately. In single player, a deposit of
        /// zero items shows a "blocked" tip and skips the refresh.
        /// </summary>
        private void DepositHeldItem()
        {
            Player player = GameMain.mainPlayer;
            OrbitalRingStorage storage = GetCurrentStorage();
            if (storage == null || player == null || player.inhandItemId <= 0 || player.inhandItemCount <= 0) return;
            if (NebulaAPI.NebulaModAPI.IsMultiplayerActive)
            {
                MultiplayerTransfers.Deposit(_planetId, _ringIndex, player);
                RefreshStorage();
                return;
            }
            if (OrbitalRingStorageCalculate.DepositHandItems(storage, player) == 0)
            {
                UIRealtimeTip.Popup(T("DepositBlocked"), true);
                return;
            }
            RefreshStorage();
        }

        /// <summary>
        /// Opens the game's split dialog for the item's full stored count. It requires an empty
        /// hand and no split already open. _splitItemId is set only if the dialog actually opened,
        /// so _OnUpdate only waits for a split that exists.
        /// </summary>
        private void StartSplit(int itemId, Vector2 position)
        {
            Player player = GameMain.mainPlayer;
            OrbitalRingStorage storage = GetCurrentStorage();
            UIGame uiGame = UIRoot.instance.uiGame;
            if (storage == null || player == null || player.inhandItemCount > 0 || uiGame.gridSplit.active) return;
            int count;
            lock (storage.storageItem)
            {
                // Missing or empty stacks are rejected under the lock, so the dialog never opens
                // with a zero count.
                if (!storage.storageItem.TryGetValue(itemId, out int[] stack) || stack[0] <= 0) return;
                count = stack[0];
            }
            uiGame.OpenGridSplit(itemId, count, position);
            if (uiGame.gridSplit.active) _splitItemId = itemId;
        }

        /// <summary>
        /// The pending id is cleared before withdrawing, so this split can only finish once. The
        /// value CloseGridSplit returns becomes the requested withdrawal count.
        /// </summary>
        private void FinishSplit()
        {
            int itemId = _splitItemId;
            _splitItemId = 0;
            UIGame uiGame = UIRoot.instance.uiGame;
            if (itemId != 0 && uiGame.gridSplit.active)
                WithdrawToHand(itemId, uiGame.CloseGridSplit());
        }

        private void CancelSplit()
        {
            if (_splitItemId == 0) return;
            _splitItemId = 0;
            if (UIRoot.instance.uiGame.gridSplit.active) UIRoot.instance.uiGame.CloseGridSplit();
        }

        /// <summary>
        /// Withdraws only into an empty hand. In single player, whatever WithdrawItem actually
        /// removes, together with its spray value, becomes the hand stack. If nothing is removed,
        /// the hand is left unchanged.
        /// </summary>
        private void WithdrawToHand(int itemId, int requestedCount)
        {
            Player player = GameMain.mainPlayer;
            OrbitalRingStorage storage = GetCurrentStorage();
            if (storage == null || player == null || player.inhandItemCount > 0) return;
            if (NebulaAPI.NebulaModAPI.IsMultiplayerActive)
            {
                MultiplayerTransfers.Withdraw(_planetId, _ringIndex, itemId, requestedCount, player);
                RefreshStorage();
            }
            else
            {
                int removed = OrbitalRingStorageCalculate.WithdrawItem(storage, itemId, requestedCount, out int inc);
                if (removed <= 0) return;
                player.SetHandItemId_Unsafe(itemId);
                player.SetHandItemCount_Unsafe(removed);
                player.SetHandItemInc_Unsafe(inc);
                RefreshStorage();
            }
        }

        /// <summary>
        /// Binds the limit editor to the selected entry. Overflowing items show the overflow hint
        /// and have both the input and Default disabled. Default is also disabled when the item has
        /// no custom limit.
        /// </summary>
        private void UpdateEditor(in StorageEntry item, bool resetInput)
        {
            bool hasSelection = item.ItemId != 0;
            _editorIdle.gameObject.SetActive(!hasSelection);
            _editor.gameObject.SetActive(hasSelection);
            if (!hasSelection) return;
            // Items unknown to the item table get no icon, and their title falls back to the
            // numeric id through ItemName.
            _editorIcon.sprite = LDB.items.Select(item.ItemId)?.iconSprite;
            _editorIcon.enabled = _editorIcon.sprite != null;
            _editorTitle.text = ItemName(item.ItemId);
            _appliedLimit = item.Limit;
            _currentLimit.text = _appliedLimit.ToString("N0");
            _defaultLimit.text = OrbitalRingStorageCalculate.GetDefaultItemStorageLimit(item.ItemId).ToString("N0");
            _editorHint.text = item.IsOverflow
                ? T("Overflow") : string.Format(T("LimitRange"), OrbitalRingStorageCalculate.StorageHardLimit.ToString("N0"));
            _editorHint.color = item.IsOverflow ? Warning : Secondary;
            if (resetInput) _limitInput.SetTextWithoutNotify(_appliedLimit.ToString());
            _limitInput.interactable = !item.IsOverflow;
            _reset.interactable = !item.IsOverflow && item.HasCustomLimit;
            RefreshApplyButton();
        }

        /// <summary>
        /// Non-numeric or empty text disables Apply. So does a typed value whose clamped result
        /// equals the current limit, such as any value above the hard limit when the limit already
        /// equals it.
        /// </summary>
        private void RefreshApplyButton()
        {
            _apply.interactable = _limitInput.interactable && long.TryParse(_limitInput.text, out long typed)
                && ClampLimit(typed) != _appliedLimit;
        }

        private void ApplyLimit()
        {
            if (!_limitInput.interactable) return;
            if (!long.TryParse(_limitInput.text, out long typed))
            {
                UIRealtimeTip.Popup(T("InvalidLimit"), true);
                return;
            }
            SetLimit(ClampLimit(typed));
        }

        /// <summary>
        /// The input allows 10 digits, which can exceed int, so it is parsed as long and then
        /// clamped. Negative values become 0, and values above StorageHardLimit become the hard
        /// limit.
        /// </summary>
        private static int ClampLimit(long limit) =>
            (int)Math.Max(0, Math.Min(OrbitalRingStorageCalculate.StorageHardLimit, limit));

        /// <summary>
        /// Sends -1 instead of the number when the limit equals the item's default. A default of
        /// 5000 with limit 5000 therefore sends -1.
        /// </summary>
        private void SetLimit(int limit)
        {
            OrbitalRingStorage storage = GetCurrentStorage();
            if (storage == null || _selectedItemId == 0) return;
            var request = new SyncOrbitalStorageSetting {
                Kind = 1, PlanetId = _planetId, RingId = _ringIndex,
                ItemId = _selectedItemId, Value = limit == OrbitalRingStorageCalculate.GetDefaultItemStorageLimit(_selectedItemId) ? -1 : limit
            };
            // A client changes no local storage. It shows the requested value in the input and
            // sends the request; the change appears when storage is updated from the sync.
            if (MultiplayerSync.IsClient)
            {
                _limitInput.SetTextWithoutNotify(limit.ToString());
                RefreshApplyButton();
                MultiplayerSync.Send(request);
                return;
            }
            // The host or a single player applies the limit locally and broadcasts it only if it
            // was saved. The editor input resets only after a successful save.
            bool saved = OrbitalRingStorageCalculate.TrySetItemStorageLimit(
                storage, _selectedItemId, limit, true);
            if (saved) MultiplayerSync.Send(request);
            RefreshStorage(saved);
        }

        /// <summary>
        /// Records ownership only when this call actually opened the inventory, so an inventory
        /// that was already open is left alone on close.
        /// </summary>
        private void OpenInventory()
        {
            UIGame uiGame = UIRoot.instance.uiGame;
            if (!uiGame.inventoryWindow.active)
            {
                uiGame.OpenPlayerInventory();
                _ownsInventory = uiGame.inventoryWindow.active;
            }
        }

        /// <summary>
        /// Scales the window to fit the parent with 24 units of margin, never above 1. A parent 800
        /// units wide gives 776 / 874 = 0.888. When the inventory is open, the window is placed on
        /// whichever side of the inventory has more room, top-aligned with it; otherwise it is
        /// centered.
        /// </summary>
        private void LayoutWindow()
        {
            RectTransform parent = (RectTransform)_window.parent;
            UIInventoryWindow inventory = UIRoot.instance.uiGame.inventoryWindow;
            Rect parentRect = parent.rect;
            _layoutBoundsSize = parentRect.size;
            float scale = Mathf.Min(1, (parentRect.width - 24) / Width, (parentRect.height - 24) / MinimumHeight);
            float left = parentRect.xMin + ScreenMargin;
            float x = parentRect.center.x - Width * scale / 2;
            float centerY = parentRect.center.y;
            if (inventory.active)
            {
                Rect inventoryRect = ClampInventoryPosition(parent, inventory.windowTrans, parentRect);
                float gapOnRight = parentRect.xMax - inventoryRect.xMax - 24;
                float gapOnLeft = inventoryRect.xMin - left - 12;
                bool preferRight = gapOnRight >= gapOnLeft;
                float gap = preferRight ? gapOnRight : gapOnLeft;
                float remainingOnOppositeSide = parentRect.width - inventoryRect.width - 36;
                float autoMoveWidth = 611.8f;
                // If the chosen side is narrower than the fixed threshold and the opposite side is
                // wide enough, the inventory moves to the far edge. Its freed width becomes this
                // window's gap.
                if (gap < autoMoveWidth && remainingOnOppositeSide >= autoMoveWidth)
                {
                    // Move the inventory to the opposite edge when this panel needs its side.
                    float movedInventoryX = preferRight ? left : parentRect.xMax - ScreenMargin - inventoryRect.width;
                    float offset = movedInventoryX - inventoryRect.xMin;
                    inventory.windowTrans.position += parent.TransformVector(new Vector3(offset, 0, 0));
                    inventoryRect.x = movedInventoryX;
                    gap = remainingOnOppositeSide;
                }
                // The scale is limited to the gap only when the gap meets the threshold. A
                // narrower gap keeps the screen-fit scale, and the final clamp then handles any
                // overlap.
                if (gap >= autoMoveWidth) scale = Mathf.Min(scale, gap / Width);
                x = preferRight ? inventoryRect.xMax + ScreenMargin : inventoryRect.xMin - ScreenMargin - Width * scale;
                centerY = inventoryRect.yMax;
            }
            _window.localScale = Vector3.one * scale;
            // The default layout is qualified by measured heights.
            RefreshStorage();
            // With the top-left pivot, raising the top edge by half the scaled height centers the
            // window vertically around the parent center.
            if (!inventory.active) centerY += _window.rect.height * scale / 2;
            _window.anchoredPosition = new Vector2(x, centerY) - parentRect.center;
            ClampWindowPosition();
        }

        // Keep the inventory window inside the screen bounds before placing this panel next to it.
        private Rect ClampInventoryPosition(RectTransform parent, RectTransform inventory, Rect bounds)
        {
            inventory.GetWorldCorners(_inventoryCorners);
            Vector2 bottomLeft = parent.InverseTransformPoint(_inventoryCorners[0]);
            Vector2 topRight = parent.InverseTransformPoint(_inventoryCorners[2]);
            Vector2 size = topRight - bottomLeft;
            Vector2 minimum = bounds.min + Vector2.one * ScreenMargin;
            Vector2 maximum = Vector2.Max(minimum, bounds.max - size - Vector2.one * ScreenMargin);
            Vector2 clamped = new(Mathf.Clamp(bottomLeft.x, minimum.x, maximum.x),
                Mathf.Clamp(bottomLeft.y, minimum.y, maximum.y));
            Vector2 offset = clamped - bottomLeft;
            if (offset != Vector2.zero) inventory.position += parent.TransformVector(offset);
            return new Rect(clamped, size);
        }

        /// <summary>
        /// With a top-left pivot, x is clamped so the right edge stays 12 units inside the parent
        /// and y so the bottom stays 12 units inside. The x scale is used for both axes because
        /// LayoutWindow always scales uniformly.
        /// </summary>
        private void ClampWindowPosition()
        {
            Rect bounds = ((RectTransform)_window.parent).rect;
            Vector2 scaledSize = _window.rect.size * _window.localScale.x;
            Vector2 position = _window.anchoredPosition + bounds.center;
            position.x = Mathf.Clamp(position.x, bounds.xMin + ScreenMargin, bounds.xMax - scaledSize.x - ScreenMargin);
            position.y = Mathf.Clamp(position.y, bounds.yMin + scaledSize.y + ScreenMargin, bounds.yMax - ScreenMargin);
            _window.anchoredPosition = position - bounds.center;
        }

        /// <summary>
        /// Unknown item ids fall back to their number, so search and titles still show something.
        /// </summary>
        private static string ItemName(int itemId) => LDB.items.Select(itemId)?.name ?? itemId.ToString();

        /// <summary>
        /// Clones the station storage slot and hides the parts this window doesn't use. A left
        /// press on a slot with an item and an empty hand selects the item; any other left press
        /// deposits the held item. A right press opens the split dialog.
        /// </summary>
        private CargoSlot CreateCargoSlot(RectTransform parent, float x, float y, float scale, Func<int> itemId)
        {
            UIControlPanelStorageItem slot = UnityEngine.Object.Instantiate(
                _cargoPrefab, parent, false);
            slot.enabled = false; // Prevent its OnDestroy from dereferencing its prefab.
            slot.name = "cargo-slot";
            slot.rectTransform.NormalizeRectWithTopLeft(top: y, left: x);
            slot.rectTransform.localScale = Vector3.one * scale;
            slot.SetVisible(true);
            slot.inTransitImage.gameObject.SetActive(false);
            slot.logiStateText.gameObject.SetActive(false);
            slot.itemIconImage.raycastTarget = true;
            slot.itemAmountText.raycastTarget = false;
            if (slot.itemButton.button) slot.itemButton.button.onClick = new();
            slot.itemButton.onMouseDown += (_, button) => {
                if (button == UnityEngine.EventSystems.PointerEventData.InputButton.Left)
                {
                    int clicked = itemId();
                    if (clicked != 0 && GameMain.mainPlayer?.inhandItemCount == 0)
                    {
                        SelectItem(clicked);
                        return;
                    }
                    DepositHeldItem();
                }
                if (button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
                    StartSplit(itemId(), Input.mousePosition);
            };
            slot.gameObject.SetActive(true);

            // Clones every spray-level mark into the top-left corner, shrinking it to fit 17
            // units. A 34 by 20 mark scales by 0.5 to 17 by 10. The marks stay hidden until
            // BindCargoSlot enables the matching one.
            Image[] marks = new Image[_incPrefabs.Length];
            for (int i = 0; i < marks.Length; i++)
            {
                Image mark = UnityEngine.Object.Instantiate(_incPrefabs[i], slot.rectTransform, false);
                Vector2 natural = _incPrefabs[i].rectTransform.rect.size;
                float markScale = Mathf.Min(1, 17 / Mathf.Max(natural.x, natural.y));
                RectTransform markRect = mark.rectTransform.NormalizeRectWithTopLeft(top: 1, left: 1);
                markRect.sizeDelta = natural * markScale;
                mark.raycastTarget = false;
                mark.enabled = false;
                mark.gameObject.SetActive(true);
                marks[i] = mark;
            }
            return new CargoSlot { View = slot, IncMarks = marks };
        }

        /// <summary>
        /// Updates a slot in place. A limit of 0 hides the fill bar, which is how the held-item
        /// slot shows no capacity. Otherwise the fill height is the count's fraction of the limit:
        /// 500 of 2000 fills a quarter of the slot.
        /// </summary>
        private static void BindCargoSlot(CargoSlot cargo, int itemId, int count, int inc, int limit)
        {
            UIControlPanelStorageItem slot = cargo.View;
            slot.itemIconImage.sprite = LDB.items.Select(itemId)?.iconSprite;
            slot.itemIconImage.enabled = slot.itemIconImage.sprite != null;
            slot.itemAmountText.text = count > 0 ? count.ToString() : "";

            RectTransform fill = slot.currentStorageImage.rectTransform;
            fill.gameObject.SetActive(limit > 0);
            if (limit > 0)
            {
                fill.sizeDelta = new Vector2(fill.sizeDelta.x,
                    Mathf.Clamp01((float)count / limit) * slot.rectTransform.rect.height);
            }

            // The average spray per item is inc / count in integer division, clamped to 0 through
            // 10. For example, inc 40 over 10 items gives 4, which fastIncArrowTable maps to a
            // mark. A mapped value of 0 shows no mark.
            int avgSpray = count > 0 ? Mathf.Clamp(inc / count, 0, 10) : 0;
            int activeMark = Cargo.fastIncArrowTable[avgSpray];
            for (int i = 0; i < cargo.IncMarks.Length; i++)
                cargo.IncMarks[i].enabled = activeMark == i + 1;

            // Keep ItemTips live while the game reuses each storage slot.
            UIButton tipButton = slot.itemButton;
            bool changed = tipButton.tips.itemId != itemId || tipButton.tips.itemCount != count || tipButton.tips.itemInc != inc;
            tipButton.tips.itemId = itemId;
            tipButton.tips.itemCount = count;
            tipButton.tips.itemInc = inc;
            tipButton.tips.type = UIButton.ItemTipType.Popup;
            // Refreshes a tooltip that is already showing only when its item, count or spray value
            // changed, so hovering a slot during periodic refreshes keeps a stable tip.
            if (changed && tipButton.tipShowing) tipButton.UpdateTip();
        }

        /// <summary>
        /// Reuses the game's cargo-flow input with a flat background and a 1-unit frame, adding an
        /// 8-unit inner text margin on whichever object holds the text. Fresh event objects drop
        /// the template's listeners. Numeric inputs take at most 10 digits and apply on Enter.
        /// </summary>
        private InputField CreateInput(RectTransform parent, string name, string placeholder, float x, float y, float width, bool numeric)
        {
            RectTransform host = Panel(name, parent, x, y, width, 32);
            InputField input = UnityEngine.Object.Instantiate(_inputPrefab, host, false);
            if (input.targetGraphic is Image background)
            {
                background.sprite = null;
                background.overrideSprite = null;
                background.type = Image.Type.Simple;
                background.material = Graphic.defaultGraphicMaterial;
                background.color = InputFill;
                input.transition = Selectable.Transition.None;
            }
            CreateFrame(host, width, 32, Border);
            input.NormalizeRectWithMargin(top: 0, left: 0, bottom: 0, right: 0);
            RectTransform inputRect = (RectTransform)input.transform;
            RectTransform textArea = input.textComponent.rectTransform.parent as RectTransform;
            if (textArea != inputRect) textArea.NormalizeRectWithMargin(top: 0, left: 8, bottom: 0, right: 8, parent: inputRect);
            float textMargin = textArea == inputRect ? 8 : 0;
            input.textComponent.NormalizeRectWithMargin(top: 0, left: textMargin, bottom: 0, right: textMargin, parent: textArea);
            input.textComponent.alignment = TextAnchor.MiddleLeft;
            if (input.placeholder) input.placeholder.gameObject.SetActive(false);
            input.placeholder = Label(inputRect, placeholder, 14, 8, 0, width - 16, 32, Secondary);
            input.onValueChanged = new InputField.OnChangeEvent();
            input.onEndEdit = new InputField.EndEditEvent();
            input.lineType = InputField.LineType.SingleLine;
            input.characterLimit = numeric ? 10 : 40;
            input.contentType = numeric ? InputField.ContentType.IntegerNumber : InputField.ContentType.Standard;
            input.SetTextWithoutNotify("");
            if (numeric)
            {
                input.onEndEdit.AddListener(_ => {
                    // Ending an edit by clicking away or cancelling does not apply the value. Only
                    // an end-edit that coincides with Enter does.
                    if (!input.wasCanceled && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
                        ApplyLimit();
                });
            }
            return input;
        }

        /// <summary>
        /// Creates an empty rectangle positioned from the parent's top-left. Every other widget
        /// helper builds on it.
        /// </summary>
        private static RectTransform Panel(string name, RectTransform parent, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.NormalizeRectWithTopLeft(top: y, left: x, parent: parent);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        private void Line(RectTransform parent, float x, float y, float width, float height, Color color)
        {
            Image line = Panel("line", parent, x, y, width, height).gameObject.AddComponent<Image>();
            line.color = color;
            line.raycastTarget = false;
        }

        /// <summary>
        /// Draws the top and bottom edges at full width, and the side edges between them, so the
        /// corners are not drawn twice.
        /// </summary>
        private void CreateFrame(RectTransform parent, float width, float height, Color color, float thickness = 1)
        {
            Line(parent, 0, 0, width, thickness, color);
            Line(parent, 0, height - thickness, width, thickness, color);
            Line(parent, 0, thickness, thickness, height - 2 * thickness, color);
            Line(parent, width - thickness, thickness, thickness, height - 2 * thickness, color);
        }

        /// <summary>
        /// Labels ignore raycasts so clicks reach the widgets under them. Rich text is off so item
        /// names are always shown as plain text.
        /// </summary>
        private Text Label(RectTransform parent, string value, int size, float x, float y, float width, float height,
            Color color, TextAnchor alignment = TextAnchor.MiddleLeft)
        {
            RectTransform rect = Panel("text", parent, x, y, width, height);
            Text text = rect.gameObject.AddComponent<Text>();
            text.font = _bodyFont;
            text.fontSize = size;
            text.text = value;
            text.alignment = alignment;
            text.color = color;
            text.raycastTarget = false;
            text.supportRichText = false;
            return text;
        }

        /// <summary>
        /// A new click event discards any listeners from the button template. A null action leaves
        /// the button with no handler, which the tooltip-only help button relies on.
        /// </summary>
        private Button CreateButton(RectTransform parent, string label, float x, float y, float width, Action action, float height = 32)
        {
            UIButton button = Util.CreateButton(label, width, height);
            button.NormalizeRectWithTopLeft(top: y, left: x, parent: parent);
            Text text = button.transform.Find("Text").GetComponent<Text>();
            text.font = _bodyFont;
            text.fontSize = 14;
            button.button.onClick = new Button.ButtonClickedEvent();
            if (action != null) button.button.onClick.AddListener(() => action());
            return button.button;
        }

        private static void SetButtonTooltip(UIButton button, string title, string content)
        {
            button.tips.tipTitle = title;
            button.tips.tipText = content;
            button.tips.corner = 1;
            button.tips.offset = new Vector2(-8, -4);
            button.tips.width = 310;
            button.tips.delay = .25f;
            button.tips.topLevel = true;
        }

        /// <summary>
        /// A snapshot of one item taken under the storage lock. A null stack means the item has a
        /// limit but no stock, giving a count and spray value of 0. IsOverflow is evaluated each
        /// time it is read, using the snapshot count.
        /// </summary>
        private readonly struct StorageEntry
        {
            internal StorageEntry(OrbitalRingStorage storage, int itemId, int[] stack)
            {
                ItemId = itemId;
                Count = stack?[0] ?? 0;
                Inc = stack?[1] ?? 0;
                Limit = OrbitalRingStorageCalculate.GetEffectiveItemStorageLimit(storage, itemId);
                HasCustomLimit = storage.storageLimit.ContainsKey(itemId);
            }
            internal int ItemId { get; }
            internal int Count { get; }
            internal int Inc { get; }
            internal int Limit { get; }
            internal bool HasCustomLimit { get; }
            internal bool IsOverflow => OrbitalRingStorageCalculate.IsQianKunOverflow(ItemId, Count);
        }

        private sealed class CargoTile
        {
            internal RectTransform Rect;
            internal CargoSlot Cargo;
            internal int ItemId;
        }

        private sealed class CargoSlot
        {
            internal UIControlPanelStorageItem View;
            internal Image[] IncMarks;
        }

        /// <summary>
        /// Capacity matches the largest possible page, so the tile list never needs to grow its
        /// backing array.
        /// </summary>
        private readonly List<CargoTile> _tiles = new(MaxPageSize);
        private readonly List<StorageEntry> _entries = new();
        private readonly List<StorageEntry> _filteredEntries = new();
        /// <summary>
        /// Saved page anchors keyed by (planet id, ring index). They persist across openings of
        /// this window instance and are written only while no search is active.
        /// </summary>
        private readonly Dictionary<(int, int), int> _pageAnchors = new();

        /// <summary>
        /// The parent size measured at the last layout. _OnUpdate compares against it to detect
        /// resizes.
        /// </summary>
        private Vector2 _layoutBoundsSize;
        private RectTransform _window;
        private Font _bodyFont;
        private InputField _inputPrefab;
        private UIControlPanelStorageItem _cargoPrefab;
        private Image[] _incPrefabs;
        private InputField _search;
        private RectTransform _depositSurface;
        private CargoSlot _heldCargo;
        private UIButton _emptySlot;
        private Text _depositTitle, _depositHint;
        private RectTransform _cargoContent, _selectionFill, _selectionFrame;
        private Text _listEmptyTitle, _listEmptyBody;
        private RectTransform _cargoFooter;
        private Text _itemCount;
        private Button _previousPage, _nextPage;
        private Text _qianKunTitle, _qianKunCount, _qianKunHeld;
        private RectTransform _editor;
        private Text _editorIdle;
        private Image _editorIcon;
        private Text _editorTitle;
        private Text _currentLimit, _defaultLimit, _editorHint;
        private InputField _limitInput;
        private Button _apply, _reset;
        private int _appliedLimit, _planetId, _ringIndex, _page, _pageSize;
        /// <summary>
        /// _splitItemId is nonzero only while a split dialog opened by this window is pending.
        /// _selectedItemId is 0 when no item is being edited.
        /// </summary>
        private int _pageAnchorItemId, _selectedItemId, _splitItemId;
        /// <summary>
        /// The last-hand fields cache what UpdateHeldItem last drew. Their -1 starting value forces
        /// a redraw.
        /// </summary>
        private int _lastHandItemId, _lastHandCount, _lastHandInc, _refreshFrame;
        private bool _ownsInventory, _pickerOpen;
        private GameObject _pickerDragHandle;
        private readonly Vector3[] _inventoryCorners = new Vector3[4];

        private static readonly Color TextColor = new(.88f, .92f, .96f),
            Secondary = new(.68f, .76f, .83f), Accent = new(.55f, .83f, .92f),
            SelectionOutline = new(.65f, .94f, 1f),
            SelectionFill = new(.26f, .59f, .73f, .22f), Warning = new(1f, .77f, .48f),
            Border = new(.48f, .62f, .70f, .48f), Divider = new(.48f, .62f, .70f, .26f),
            InputFill = new(.07f, .12f, .16f, .80f);

    }
}
