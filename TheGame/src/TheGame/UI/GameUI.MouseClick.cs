/*
 * HandleMouseClick routes one mouse press through a fixed chain of UI layers, each of which can
 * take the press and return. The order is: chat title bar, main menu, settings panels, NPC trader
 * and dialog scrollbars, loot panel, window toggles, backpacks, context menus, container and
 * right-click use, item drag start, close icons, friend and quest dialogs, NPC options, spell
 * dragging and casting, the use-with crosshair, and click-to-walk, with backpack interaction as
 * the final fallback. Because the checks run top to bottom, an earlier layer always wins over a
 * later one for the same press. The screen point is converted to a world tile once at the start.
 * Many fields of the partial class are read and changed along the way, such as open-window flags,
 * drag state and use-with state.
 */
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Runtime.InteropServices;
using System.Text.Json;
using TheGame.Client;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI;

namespace TheGame.UI
{
    public partial class GameUI
    {
        public void HandleMouseClick(Point mousePosition, MouseState mouseState, PlayerInput playerInput, GameTime gameTime)
        {
            // The screen point is mapped to world coordinates once, and the integer version below
            // is what every tile lookup in this method compares against, except the use-with
            // crosshair, which does its own conversion.
            Vector2 worldClickPosition = MousePosToWorldPos(mousePosition, Game1._frameArea, Game1.scaleFactor);
            // The cast truncates toward zero, so 3.7 becomes 3, and -0.5 also becomes 0 rather
            // than -1; the crosshair path further down uses Math.Floor instead.
            Point clientMousePosition = new Point((int)worldClickPosition.X, (int)worldClickPosition.Y);

            // A left press on the chat window's title bar is consumed here, so no panel or map
            // action below reacts to it.
            if (_chatUI != null && mouseState.LeftButton == ButtonState.Pressed && _chatUI.GetTitleBarRect().Contains(mousePosition))
            {
                return;
            }

            // While the main menu is open, every press ends in this block, left or right, so
            // nothing beneath the menu can react.
            if (IsMenuOpen)
            {
                Rectangle menuPanelRect = Rectangle.Empty;
                if (menuButtonRectangles.Count > 0)
                {
                    // The panel area is the bounding box of all menu buttons grown by 12 pixels on
                    // each side; buttons spanning x 100..300 and y 50..250 give a rectangle at
                    // (88, 38) with size 224 by 224.
                    int left = menuButtonRectangles.Min(r => r.X);
                    int top = menuButtonRectangles.Min(r => r.Y);
                    int right = menuButtonRectangles.Max(r => r.Right);
                    int bottom = menuButtonRectangles.Max(r => r.Bottom);
                    menuPanelRect = new Rectangle(left - 12, top - 12, (right - left) + 24, (bottom - top) + 24);
                }

                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    bool clickedMenuButton = false;
                    for (int i = 0; i < menuButtonRectangles.Count; i++)
                    {
                        if (menuButtonRectangles[i].Contains(mousePosition))
                        {
                            HandleMenuButtonClick(i);
                            clickedMenuButton = true;
                            break;
                        }
                    }

                    // The menu closes only on a left press that hit no button and lands outside
                    // the padded panel, or on any missed press when there are no buttons and the
                    // panel rectangle stays empty.
                    if (!clickedMenuButton && (menuPanelRect.IsEmpty || !menuPanelRect.Contains(mousePosition)))
                    {
                        IsMenuOpen = false;
                        return;
                    }
                }
                return;
            }

            // Only one settings panel is handled per press, checked in the order hotkeys, mouse,
            // keyboard, graphics, chat, and any press while one is open returns at the end of this
            // block.
            if (isHotkeysSettingsOpen || isKeyboardSettingsOpen || isMouseSettingsOpen || isGraphicsOptionsOpen || isChatOptionsOpen)
            {
                if (mouseState.LeftButton == ButtonState.Pressed)
                {
                    if (isHotkeysSettingsOpen)
                    {
                        // Each panel is a centred rectangle of fixed size, 400 by 330 here; a
                        // press outside it closes the panel and reopens the main menu, acting as a
                        // back action.
                        var menuRect = GetCenteredSettingsRect(400, 330);
                        if (!menuRect.Contains(mousePosition))
                        {
                            isHotkeysSettingsOpen = false;
                            IsMenuOpen = true;
                            // The hotkey and keyboard panels also clear their key-capture flags
                            // when left, so a pending rebinding does not carry over into the menu.
                            ResetChangingKeyFlags();
                        }
                        else
                        {
                            HandleHotkeysSettingsClick(mousePosition, mouseState);
                        }
                        return;
                    }
                    if (isMouseSettingsOpen)
                    {
                        // The mouse settings panel is 400 by 240; a press outside it returns to
                        // the main menu without clearing any key-capture state.
                        var menuRect = GetCenteredSettingsRect(400, 240);
                        if (!menuRect.Contains(mousePosition))
                        {
                            isMouseSettingsOpen = false;
                            IsMenuOpen = true;
                        }
                        else
                        {
                            HandleMouseSettingsClick(mousePosition, mouseState);
                        }
                        return;
                    }
                    if (isKeyboardSettingsOpen)
                    {
                        // The keyboard panel gets its bounds from GetKeyboardSettingsRect rather
                        // than a fixed 400-wide size like the other panels.
                        var menuRect = GetKeyboardSettingsRect();
                        if (!menuRect.Contains(mousePosition))
                        {
                            isKeyboardSettingsOpen = false;
                            IsMenuOpen = true;
                            ResetChangingKeyFlags();
                        }
                        else
                        {
                            HandleKeyboardSettingsClick(mousePosition, mouseState);
                        }
                        return;
                    }
                    if (isGraphicsOptionsOpen)
                    {
                        // Graphics and chat options both use a 400 by 300 centred area and return
                        // to the main menu when the press lands outside it.
                        var menuRect = GetCenteredSettingsRect(400, 300);
                        if (!menuRect.Contains(mousePosition))
                        {
                            isGraphicsOptionsOpen = false;
                            IsMenuOpen = true;
                        }
                        else
                        {
                            HandleGraphicsOptionsClick(mousePosition, mouseState);
                        }
                        return;
                    }
                    if (isChatOptionsOpen)
                    {
                        var menuRect = GetCenteredSettingsRect(400, 300);
                        if (!menuRect.Contains(mousePosition))
                        {
                            isChatOptionsOpen = false;
                            IsMenuOpen = true;
                        }
                        else
                        {
                            HandleChatOptionsClick(mousePosition, mouseState);
                        }
                        return;
                    }
                }
                return;
            }

            // Buying needs an open interaction with a "Trader" NPC and a left press; the shift
            // state is read straight from the keyboard at the moment of the click.
            if (DrawNpcinteraction && _NpcInteraction != null && _NpcInteraction.Typeofnpc == "Trader" &&
                mouseState.LeftButton == ButtonState.Pressed)
            {
                var keyboardState = Keyboard.GetState();
                bool shiftHeld = keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift);

                // The first vendor rectangle that contains the mouse and has an item mapped to its
                // slot sends one buy request, and the loop stops there.
                foreach (var kvp in vendorItemRectangles)
                {
                    Rectangle itemRect = kvp.Value;
                    if (itemRect.Contains(mousePosition))
                    {
                        VendorSlot slotType = kvp.Key;

                        if (VendoritemSlots.TryGetValue(slotType, out VendorItem? vendorItem))
                        {
                            // Stackable items bought with Shift held are requested 10 at a time;
                            // if the item type cannot be resolved, or the game data is null,
                            // IsStackable is not true and a single unit is requested.
                            var resolvedItem = _networkManager.contentLoader._gameData?.GetItemType(vendorItem.Sid);
                            if (resolvedItem?.IsStackable == true && shiftHeld)
                            {
                                SendBuyItemToServer(vendorItem, 10);
                            }
                            else
                            {
                                SendBuyItemToServer(vendorItem, 1);
                            }
                            break;
                        }
                    }
                }
            }

            // QuestGiver and Trainer dialogs have two scrollbar sets; in each set the thumb is
            // tested before the track, so pressing the thumb starts a drag instead of making it
            // jump.
            if (DrawNpcinteraction && _NpcInteraction != null &&
                (_NpcInteraction.Typeofnpc == "QuestGiver" || _NpcInteraction.Typeofnpc == "Trainer") &&
                mouseState.LeftButton == ButtonState.Pressed)
            {
                if (!_npcScrollbarThumbRect.IsEmpty && _npcScrollbarThumbRect.Contains(mousePosition))
                {
                    // This drag records the starting mouse Y and the starting scroll value, so the
                    // drag code can work out the new scroll from how far the mouse has moved.
                    _npcScrollbarDragging = true;
                    _npcScrollbarDragStartY = mousePosition.Y;
                    _npcScrollbarDragStartScroll = _npcScroll;
                    return;
                }
                else if (!_npcScrollbarTrackRect.IsEmpty && _npcScrollbarTrackRect.Contains(mousePosition) && !_npcScrollViewportRect.IsEmpty)
                {
                    // The greeting is wrapped again with the same width the viewport uses, minus
                    // 12 pixels, to get the content height; that height is never less than one
                    // line, so an empty greeting still yields a maxScroll of 0 or more.
                    string greeting = _NpcInteraction.Message ?? string.Empty;
                    var vp = _npcScrollViewportRect;
                    var lines = WrapLines(smallFont, greeting, vp.Width - 12);
                    int lineH = smallFont.LineSpacing;
                    int contentH = System.Math.Max(lineH, lines.Count * lineH);
                    int maxScroll = System.Math.Max(0, contentH - vp.Height);
                    int thumbH = _npcScrollbarThumbRect.Height;
                    // The thumb is centred on the click and clamped inside the track, and its
                    // relative position is scaled to maxScroll. For example, 10 lines of 16 pixels
                    // give 160, and a 100-pixel viewport gives maxScroll 60. With the track at Y
                    // 200, height 120 and a 20-pixel thumb, travel is 100. A click at Y 260 gives
                    // top 250, t = 0.5 and scroll 30.
                    int targetTop = System.Math.Clamp(mousePosition.Y - thumbH / 2,
                        _npcScrollbarTrackRect.Y, _npcScrollbarTrackRect.Bottom - thumbH);
                    int travel = _npcScrollbarTrackRect.Height - thumbH;
                    // When the thumb fills the whole track, travel is zero or less, so t is forced
                    // to 0 to avoid dividing by zero.
                    float t = travel <= 0 ? 0f : (float)(targetTop - _npcScrollbarTrackRect.Y) / travel;
                    _npcScroll = (int)(t * maxScroll);
                    return;
                }
                else if (!npcScrollThumbRect.IsEmpty && npcScrollThumbRect.Contains(mousePosition))
                {
                    npcScrollbarDragging = true;
                    // This second scrollbar stores the grab offset inside the thumb, not a start
                    // scroll value, so its drag handling places the thumb relative to the point
                    // that was grabbed.
                    npcScrollbarDragOffsetY = mousePosition.Y - npcScrollThumbRect.Y;
                    return;
                }
                else if (!npcScrollTrackRect.IsEmpty && npcScrollTrackRect.Contains(mousePosition))
                {
                    // Here the thumb rectangle itself is moved to the clicked spot, and the offset
                    // is derived from npcTotalContentHeight, using the same proportional mapping
                    // as the first scrollbar.
                    int thumbH = npcScrollThumbRect.Height;
                    int calculatedY = System.Math.Clamp(mousePosition.Y - thumbH / 2,
                        npcScrollTrackRect.Y, npcScrollTrackRect.Bottom - thumbH);
                    npcScrollThumbRect.Y = calculatedY;

                    int maxScroll = System.Math.Max(0, npcTotalContentHeight - npcScrollViewport.Height);
                    int travel = npcScrollTrackRect.Height - thumbH;
                    float t = travel <= 0 ? 0f : (float)(calculatedY - npcScrollTrackRect.Y) / travel;
                    npcScrollOffset = (int)(t * maxScroll);
                    return;
                }
            }

            // Loot close button OR loot panel close button
            if (Drawlootopen && mouseState.LeftButton == ButtonState.Pressed)
            {
                // The loot-specific close icon only counts when it has a real size, while the
                // shared closeIconRectangle is tested without a size check.
                if ((closeIconRectangle_Loot.Width > 0 && closeIconRectangle_Loot.Height > 0 && closeIconRectangle_Loot.Contains(mousePosition)) ||
                     closeIconRectangle.Contains(mousePosition))
                {
                    SuppressClickToMoveAfterCloseButtonHandled();
                    Drawlootopen = false;
                    return;
                }
            }
          

            // Close loot/container when clicking outside panel.
            if (Drawlootopen && (mouseState.LeftButton == ButtonState.Pressed || mouseState.RightButton == ButtonState.Pressed))
            {
                // A left or right press closes the loot view only when it lands in the loot
                // container's world slot, some open container rectangle contains the mouse, and
                // the loot panel texture area does not.
                bool containerOpen = _networkManager.OpenContainer != null && _networkManager.OpenContainer.Count > 0 &&
                                     _networkManager.OpenContainer.Any(r => r.Contains(mousePosition));
                // IsMouseInInteractionArea is given the loot container's world position together
                // with the frame area and scale, so this test works in world space while the other
                // two use screen rectangles.
                bool inLootContainerSlot = IsMouseInInteractionArea(mousePosition,
                    new Vector2(lootContainerPosition.X, lootContainerPosition.Y), Game1._frameArea, Game1.scaleFactor);
                bool overLootPanel = lootpanelTexture != null &&
                                     new Rectangle((int)lootWindowPosition.X, (int)lootWindowPosition.Y,
                                                   lootpanelTexture.Width, lootpanelTexture.Height).Contains(mousePosition);
                if (inLootContainerSlot && containerOpen && !overLootPanel)
                {
                    Drawlootopen = false;
                    return;
                }
            }

            if (Drawlootopen && IsLootButtonPressed(mouseState))
            {
                // The matching container is found by exact X and Y of lootContainerPosition; Z is
                // not compared.
                var container = _networkManager.UpdateContainers.FirstOrDefault(c => c.Location != null && c.Location.X == lootContainerPosition.X && c.Location.Y == lootContainerPosition.Y);
                List<(ContainerItem Slot, LootItem Item)>? containerLootFlat = null;
                if (container != null)
                {
                    // All loot entries of all slots are flattened in order, so the index of each
                    // item rectangle maps to one (slot, loot) pair. For example, slot A with 2
                    // items and slot B with 1 item map indices 0 and 1 to A and index 2 to B.
                    containerLootFlat = container.Items
                        .SelectMany(slot => slot.ContainerItemsLoot.Select(li => (slot, li)))
                        .ToList();
                }

                for (int i = 0; i < ItemRectangles.Count; i++)
                {
                    var rect = ItemRectangles[i];
                    if (rect.Contains(mousePosition))
                    {
                        if (containerLootFlat != null)
                        {
                            // An index past the flattened list ends the search without sending
                            // anything, and the method then goes on to the later handlers.
                            if (i >= containerLootFlat.Count) break;
                            var (slot, loot) = containerLootFlat[i];
                            // A pickup from a known container sends the container's location and
                            // the slot's ids, while the fallback below uses each lootItems entry's
                            // own location and ids.
                            _playerInput.SendPickupitemCommand(container.Location, slot.UniqueId, loot.Id, loot.Count, slot.otcontainerint);
                        }
                        else
                        {
                            // When no container matches the position, the flat lootItems list is
                            // indexed directly by rectangle order instead.
                            if (i >= lootItems.Count) break;
                            var item = lootItems[i];
                            _playerInput.SendPickupitemCommand(item.Location, item.Uid, item.Id, item.Count, item.otcontainerint);
                        }
                        return;
                    }
                }
            }

            if (Drawlootopen && IsUseButtonPressed(mouseState))
            {
                // The use action repeats the lookup and flattening of the pickup path above, so
                // rectangle index i picks out the same item in both.
                var container = _networkManager.UpdateContainers.FirstOrDefault(c => c.Location != null && c.Location.X == lootContainerPosition.X && c.Location.Y == lootContainerPosition.Y);
                List<(ContainerItem Slot, LootItem Item)>? containerLootFlat = null;
                if (container != null)
                {
                    containerLootFlat = container.Items
                        .SelectMany(slot => slot.ContainerItemsLoot.Select(li => (slot, li)))
                        .ToList();
                }

                for (int i = 0; i < ItemRectangles.Count; i++)
                {
                    var rect = ItemRectangles[i];
                    if (rect.Contains(mousePosition))
                    {
                        if (containerLootFlat != null)
                        {
                            if (i >= containerLootFlat.Count) break;
                            var (slot, loot) = containerLootFlat[i];
                            // A use request sends the loot id along with the slot's unique id and
                            // container number, but no location.
                            _playerInput.SendUseItemCommand(loot.Id, slot.UniqueId, slot.otcontainerint);
                        }
                        else
                        {
                            if (i >= lootItems.Count) break;
                            var item = lootItems[i];
                            _playerInput.SendUseItemCommand(item.Id, item.Uid, item.otcontainerint);
                        }
                        return;
                    }
                }
            }


            if (isHotkeysSettingsOpen)
            {
                HandleHotkeysSettingsClick(mousePosition, mouseState);
                if (hotkeysBackButtonRect.Contains(mousePosition) ||
                    openSpellsHotkeyRect.Contains(mousePosition) ||
                    openInventoryHotkeyRect.Contains(mousePosition) ||
                    openEquipmentHotkeyRect.Contains(mousePosition) ||
                    openQuestLogHotkeyRect.Contains(mousePosition) ||
                    openFriendsListHotkeyRect.Contains(mousePosition))
                {
                    return;
                }
            }

            if (isKeyboardSettingsOpen)
            {
                HandleKeyboardSettingsClick(mousePosition, mouseState);
                if (keyboardBackButtonRect.Contains(mousePosition) ||
                    moveUpKeyRect.Contains(mousePosition) || moveUpKeySecondaryRect.Contains(mousePosition) ||
                    moveDownKeyRect.Contains(mousePosition) || moveDownKeySecondaryRect.Contains(mousePosition) ||
                    moveLeftKeyRect.Contains(mousePosition) || moveLeftKeySecondaryRect.Contains(mousePosition) ||
                    moveRightKeyRect.Contains(mousePosition) || moveRightKeySecondaryRect.Contains(mousePosition))
                {
                    return;
                }
            }
            if (isGraphicsOptionsOpen)
            {
                HandleGraphicsOptionsClick(mousePosition, mouseState);
                if (graphicsBackButtonRect.Width > 0 && graphicsBackButtonRect.Height > 0 &&
                    graphicsBackButtonRect.Contains(mousePosition))
                {
                    return;
                }
            }
            if (isMouseSettingsOpen)
            {
                HandleMouseSettingsClick(mousePosition, mouseState);
                if ((mouseBackButtonRect.Width > 0 && mouseBackButtonRect.Height > 0 &&
                     mouseBackButtonRect.Contains(mousePosition)) ||
                    (lootButtonRect.Width > 0 && lootButtonRect.Height > 0 &&
                     lootButtonRect.Contains(mousePosition)) ||
                    (mapClickRect.Width > 0 && mapClickRect.Height > 0 &&
                     mapClickRect.Contains(mousePosition)))
                {
                    return;
                }
            }
            if (isChatOptionsOpen)
            {
                HandleChatOptionsClick(mousePosition, mouseState);
                if (mouseBackButtonRect.Width > 0 && mouseBackButtonRect.Height > 0 &&
                    mouseBackButtonRect.Contains(mousePosition))
                {
                    return;
                }
            }
            // Window toggle buttons are handled after all the loot and settings checks, and they
            // take the press whenever the helper reports that it handled it.
            if (TryHandleWindowToggleButtonClick(mousePosition, mouseState))
            {
                return;
            }

            // Toggle open/close when clicking on a backpack in equipment panel
            for (int i = 0; i < backpackRectangles.Count; i++)
            {
                if (backpackRectangles[i].Contains(mousePosition))
                {
                    // Backpack rectangles 0 to 3 map to Backpack1 to Backpack4, and any higher
                    // index falls back to Backpack1.
                    var slot = i switch { 0 => EquipmentSlot.Backpack1, 1 => EquipmentSlot.Backpack2, 2 => EquipmentSlot.Backpack3, 3 => EquipmentSlot.Backpack4, _ => EquipmentSlot.Backpack1 };
                    // The window only toggles when that equipment slot holds an item, but the
                    // press is consumed either way, so clicking an empty backpack slot does
                    // nothing else.
                    if (TryGetPlayerEquipment(slot, out var pe) && pe != null)
                    {
                        ToggleBackpackWindow(i);
                    }
                    return;
                }
            }

            // Any left press while the friend context menu is open closes it, and the option under
            // the cursor, if any, runs first.
            if (showFriendContextMenu && mouseState.LeftButton == ButtonState.Pressed)
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                if (friendContextMenuRect.Contains(mousePosition))
                {
                    // The row comes from integer division of the offset from the menu top by the
                    // line height. For example, with a 20-pixel line height, a press 45 pixels
                    // down picks index 2; indexes outside the options array are ignored.
                    int index = (mousePosition.Y - friendContextMenuRect.Y) / FriendContextLineHeight;
                    if (index >= 0 && index < FriendContextOptions.Length)
                        ExecuteFriendMenuChoice(FriendContextOptions[index]);
                }

                CloseFriendContextMenu();
                return;
            }

            if (showPartyContextMenu && mouseState.LeftButton == ButtonState.Pressed)
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                if (partyMenuRect.Contains(mousePosition))
                {
                    // The party menu builds its options on each press and uses the same line
                    // height as the friend menu to find the chosen row.
                    List<string> options = GetPartyContextOptions();
                    int index = (mousePosition.Y - partyMenuRect.Y) / FriendContextLineHeight;
                    if (index >= 0 && index < options.Count)
                        ExecutePartyMenuChoice(options[index]);
                }

                showPartyContextMenu = false;
                return;
            }

            // Right-clicking a friend row opens the friend menu at the cursor, but only while no
            // add, edit, remove or context overlay is showing, and it also closes any open party
            // menu.
            if (mouseState.RightButton == ButtonState.Pressed && DrawFriendsList && !showAddFriendDialog && !showEditFriendDialog &&
                !showFriendRemoveConfirmation && !showFriendContextMenu)
            {
                foreach (var (rowRect, fe) in friendEntryRectangles)
                {
                    if (!rowRect.Contains(mousePosition))
                        continue;
                    showPartyContextMenu = false;
                    friendContextTargetName = fe.Name;
                    friendContextMenuPos = new Vector2(mousePosition.X, mousePosition.Y);
                    showFriendContextMenu = true;
                    return;
                }
            }

            // Check if a container is open
            bool containerIsOpen = _networkManager.OpenContainer != null && _networkManager.OpenContainer.Count > 0;
            // The equipment-slot check comes first, so a right press on equipment skips the
            // container path and reaches the equipment-use branch below.
            bool clickedOnEquipmentSlotFirst = IsOverEquipmentSlot(mousePosition);
            if (containerIsOpen && mouseState.RightButton == ButtonState.Pressed && !clickedOnEquipmentSlotFirst)
            {
                // Container handling is also skipped over blocking menus or a living creature,
                // leaving those presses to the NPC and use logic that follows.
                bool blockingMenuHit = IsInsideBlockingMenuArea(mousePosition);
                bool livingHitLoot = HasLivingCreatureAtMouse(mousePosition);
                if (!blockingMenuHit && !livingHitLoot && HandleContainerInteraction(mousePosition, clientMousePosition))
                {
                    return;
                }
            }

            // The right-click targets are tried in a fixed order: NPC, spell-slot context menu,
            // equipment slot, backpack item, then map tile. The flag stops the later ones once one
            // has acted.
            if (mouseState.RightButton == ButtonState.Pressed)
            {
                bool handledRightClickTarget = false;

                if (TryHandleNpcInteraction(mousePosition, clientMousePosition))
                {
                    handledRightClickTarget = true;
                }

                if (!handledRightClickTarget && TryHandleSpellSlotContextMenu(mousePosition))
                {
                    handledRightClickTarget = true;
                }
                // An equipment slot is only used by right-click while the equipment panel is
                // drawn, and the helper supplies the amount that is sent.
                if (!handledRightClickTarget && Drawequipment && TryGetClickedEquipmentSlot(mousePosition, out var rightClickEquipSlot, out int rightClickAmount))
                {
                    SendUseEquipmentItemToServer(rightClickEquipSlot, rightClickAmount);
                    handledRightClickTarget = true;
                }

                if (!handledRightClickTarget)
                {
                    bool clickedInsideWindow = false;
                    if (DrawInventory)
                    {
                        foreach (var backpackWindow in openBackpackWindows)
                        {
                            // Once a press falls inside a backpack window, the map-tile lookup is
                            // skipped even if no item was hit, because windows cover the map
                            // behind them.
                            if (backpackWindow.WindowRect.Contains(mousePosition))
                            {
                                clickedInsideWindow = true;
                                foreach (var (rect, item) in backpackWindow.ItemRectangles)
                                {
                                    if (rect.Contains(mousePosition))
                                    {
                                        var itemType = _networkManager.contentLoader._gameData.GetItemType(item.Sid);
                                        // An unknown item type leaves the press unhandled, yet the
                                        // map lookup is still skipped because the press was inside
                                        // a window.
                                        if (itemType == null) break;
                                        // Items that need a target enter use-with mode for the
                                        // crosshair step, and all other items are used right away
                                        // by their item id.
                                        if (ItemTypeWantsUseWithTarget(itemType))
                                        {
                                            handledRightClickTarget = true;
                                            SetUseWithMode(true, item);
                                        }
                                        else
                                        {
                                            SendUseInventoryItemToServer(item.Sid);
                                            handledRightClickTarget = true;
                                        }
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    if (!clickedInsideWindow)
                    {
                        // Floor visibility comes from the tile renderer when one exists; otherwise
                        // the player's own floor is the only visible floor.
                        PlayerData currentPlayer = _networkManager.contentLoader._player;
                        int playerFloor = currentPlayer.PosZ;
                        TileRenderManager? renderManager = _networkManager.contentLoader.Renderer?.TileRenderManager;
                        int currentViewBottom = renderManager?.FirstVisibleFloor ?? playerFloor;
                        int currentViewTop = renderManager?.LastVisibleFloor ?? playerFloor;
                        bool showAllFloors = renderManager?.ShowAllFloors ?? false;
                        bool transparentFloors = renderManager?.TransparentFloorsEnabled == true;
                        List<TileData> tilesSnapshot;
                        // The tile list is copied while TilesLock is held, so the loop below works
                        // on a list that other code holding the lock cannot change.
                        lock (_networkManager.contentLoader.TilesLock)
                            tilesSnapshot = _networkManager.contentLoader._tiles.ToList();
                        foreach (var tile in tilesSnapshot)
                        {
                            // With all floors shown or transparent floors on, a tile on any Z at
                            // the clicked X and Y matches; otherwise Z must lie between
                            // FirstVisibleFloor and LastVisibleFloor. The first match in list
                            // order is the one used.
                            if (tile.X == clientMousePosition.X && tile.Y == clientMousePosition.Y &&
                                (showAllFloors || transparentFloors || (tile.Z >= currentViewBottom && tile.Z <= currentViewTop)))
                            {
                                int clickedItemId = _networkManager.contentLoader.GetTopInteractionItemInLocation(tile.X, tile.Y, tile.Z);
                                // An item id of 0 means the tile has nothing to interact with; the
                                // search stops and the press stays unhandled.
                                if (clickedItemId == 0) break;

                                var clickedItemType = _networkManager.contentLoader._gameData.GetItemType(clickedItemId);
                                if (ItemTypeWantsUseWithTarget(clickedItemType))
                                {
                                    // A map item that needs a target keeps its tile coordinates,
                                    // and the crosshair step later sends them as the use-with
                                    // source.
                                    SetUseWithFromMap(tile.X, tile.Y, tile.Z, clickedItemId);
                                }
                                else
                                {
                                    SendUseItemToServer(clientMousePosition, tile.Z, clickedItemId);
                                }
                                handledRightClickTarget = true;
                                break;
                            }
                        }
                    }
                }
                if (handledRightClickTarget)
                {
                    return;
                }
            }

            // Start item move
            if (DrawInventory && !isDraggingInventory && mouseState.LeftButton == ButtonState.Pressed)
            {
                foreach (var backpackWindow in openBackpackWindows)
                {
                    if (backpackWindow.WindowRect.Contains(mousePosition))
                    {
                        if (isThrowingItem)
                        {
                            isThrowingItem = false;
                            throwingItem = null;
                            throwingFromBackpack = null;
                            return;
                        }

                        foreach (var (rect, item) in backpackWindow.ItemRectangles)
                        {
                            if (rect.Contains(mousePosition))
                            {
                                isThrowingItem = true;
                                throwingItem = item;
                                throwingFromBackpack = GetBackpackStorageName(backpackWindow.BackpackIndex);
                                return;
                            }
                        }
                    }
                }
            }

            // The vendor close icon is checked before the general NPC close icon, so it also
            // clears showVendorWindow.
            if (DrawNpcinteraction && showVendorWindow && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_VendorItems.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                CloseNpcInteraction();
                showVendorWindow = false;
                return;
            }
            if (DrawNpcinteraction && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_NpcInteraction.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                CloseNpcInteraction();
                return;
            }
            // Each panel close icon only counts while its panel is drawn, and each one goes
            // through the same suppression call before its flag is cleared.
            if (Drawequipment && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_Equipment.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                Drawequipment = false;
                return;
            }
            if (DrawOpenSpellsbool && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_SpellBook.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                DrawOpenSpellsbool = false;
                return;
            }

            // Close button: close specific backpack window by close icon
            if (DrawInventory && mouseState.LeftButton == ButtonState.Pressed)
            {
                // Only the backpack window whose close icon was hit is closed; the others stay
                // open.
                foreach (var backpackWindow in openBackpackWindows)
                {
                    if (backpackWindow.CloseIconRect.Contains(mousePosition))
                    {
                        SuppressClickToMoveAfterCloseButtonHandled();
                        CloseBackpackWindow(backpackWindow.BackpackIndex);
                        return;
                    }
                }
            }

            // While the remove-friend confirmation is open, every left press stops here. Confirm
            // sends the removal and asks for a fresh friend list only when a name is set, and both
            // buttons close the dialog.
            if (showFriendRemoveConfirmation && mouseState.LeftButton == ButtonState.Pressed)
            {
                if (friendRemoveConfirmButtonRect.Contains(mousePosition))
                {
                    if (!string.IsNullOrEmpty(friendToRemove))
                    {
                        SendRemoveFriendToServer(friendToRemove);
                        RequestFriendListRefresh();
                    }

                    CloseFriendRemoveConfirmation();
                    return;
                }
                if (friendRemoveCancelButtonRect.Contains(mousePosition))
                {
                    CloseFriendRemoveConfirmation();
                    return;
                }
                return;
            }

            // The edit dialog also captures every left press. Icon picks only change the selected
            // icon id, and the dialog stays open until confirm or cancel is pressed.
            if (showEditFriendDialog && mouseState.LeftButton == ButtonState.Pressed)
            {
                foreach (var (iconRect, iconId) in editFriendIconPickerRects)
                {
                    if (iconRect.Contains(mousePosition))
                    {
                        editFriendSelectedIconId = iconId;
                        return;
                    }
                }
                if (editFriendDialogConfirmRect.Contains(mousePosition))
                {
                    ConfirmEditFriend();
                    return;
                }
                if (editFriendDialogCancelRect.Contains(mousePosition))
                {
                    CloseEditFriendDialog();
                    return;
                }
                return;
            }

            // The add-friend dialog acts as a modal in the same way, so presses elsewhere do
            // nothing while it is showing.
            if (showAddFriendDialog && mouseState.LeftButton == ButtonState.Pressed)
            {
                if (addFriendDialogConfirmRect.Contains(mousePosition))
                {
                    ConfirmAddFriend();
                    return;
                }
                if (addFriendDialogCancelRect.Contains(mousePosition))
                {
                    CloseAddFriendDialog();
                    return;
                }
                return;
            }

            // Unlike the friend dialogs, the quest confirmation does not capture other presses,
            // and both of its buttons clear questToRemove.
            if (showQuestRemoveConfirmation && mouseState.LeftButton == ButtonState.Pressed)
            {
                if (removeButtonRect.Contains(mousePosition))
                {
                    if (!string.IsNullOrEmpty(questToRemove))
                    {
                        SendRemoveQuestToServer(questToRemove);
                    }
                    showQuestRemoveConfirmation = false;
                    questToRemove = null;
                    return;
                }
                if (cancelButtonRect.Contains(mousePosition))
                {
                    showQuestRemoveConfirmation = false;
                    questToRemove = null;
                    return;
                }
            }

            // Close quest log via close icon
            if (DrawQuestLog && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_QuestLog.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                DrawQuestLog = false;
                return;
            }

            // Closing the friends list also closes its add and edit dialogs, so neither is left
            // open without its list.
            if (DrawFriendsList && mouseState.LeftButton == ButtonState.Pressed && closeIconRectangle_FriendsList.Contains(mousePosition))
            {
                SuppressClickToMoveAfterCloseButtonHandled();
                CloseAddFriendDialog();
                CloseEditFriendDialog();
                DrawFriendsList = false;
                return;
            }

            // The add button and double-click handling only respond when no friend overlay is
            // open, matching the right-click rule above.
            if (DrawFriendsList && !showAddFriendDialog && !showEditFriendDialog && !showFriendRemoveConfirmation &&
                !showFriendContextMenu &&
                mouseState.LeftButton == ButtonState.Pressed && addFriendButtonRect.Contains(mousePosition))
            {
                OpenAddFriendDialog();
                return;
            }

            if (DrawFriendsList && !showAddFriendDialog && !showEditFriendDialog && !showFriendRemoveConfirmation &&
                !showFriendContextMenu && mouseState.LeftButton == ButtonState.Pressed &&
                TryHandleFriendListDoubleClick(mousePosition, gameTime))
            {
                return;
            }

            if (DrawQuestLog && mouseState.LeftButton == ButtonState.Pressed)
            {
                // The completed-quests toggle only responds when at least one quest is completed
                // and the button has been given a width.
                var completedQuests = quests.Where(q => q.IsCompleted).ToList();
                if (completedQuests.Count > 0 &&
                    completedQuestsToggleButtonRect.Width > 0 &&
                    completedQuestsToggleButtonRect.Contains(mousePosition))
                {
                    showCompletedQuests = !showCompletedQuests;
                    return;
                }
            }

            if (DrawQuestLog && !showQuestRemoveConfirmation && mouseState.LeftButton == ButtonState.Pressed)
            {
                var nonCompletedQuests = quests.Where(q => !q.IsCompleted).ToList();

                // Remove button i goes with questRectangles[i]; the index is checked against the
                // number of unfinished quests, and quests that are both completed and rewarded
                // never get a confirmation.
                for (int i = 0; i < removeQuestButtonRectangles.Count; i++)
                {
                    var buttonRect = removeQuestButtonRectangles[i];
                    if (buttonRect.Contains(mousePosition))
                    {
                        if (i < nonCompletedQuests.Count)
                        {
                            var quest = questRectangles[i].Quest;
                            if (!(quest.IsCompleted && quest.IsRewarded))
                            {
                                showQuestRemoveConfirmation = true;
                                questToRemove = quest.QuestName;
                            }
                        }
                        return;
                    }
                }

                // Selecting a row ignores presses that also fall on a remove button, and it resets
                // the description scroll so the new quest starts at the top.
                foreach (var (rect, quest) in questRectangles)
                {
                    if (rect.Contains(mousePosition))
                    {
                        bool isRemoveClick = false;
                        foreach (var removeRect in removeQuestButtonRectangles)
                        {
                            if (removeRect.Contains(mousePosition))
                            {
                                isRemoveClick = true;
                                break;
                            }
                        }
                        if (isRemoveClick) continue;

                        selectedQuest = quest;
                        questDescriptionScrollOffset = 0;
                        break;
                    }
                }
            }

            // While an NPC interaction is open, every left press that got this far goes to the
            // option handler and returns, so none of the spell, walk or backpack handlers below
            // run.
            if (DrawNpcinteraction && _NpcInteraction != null && mouseState.LeftButton == ButtonState.Pressed)
            {
                HandleNpcOptionClick(mousePosition);
                return;
            }

            // Start/cancel spell icon move
            if (!isDragging && mouseState.LeftButton == ButtonState.Pressed)
            {
                // Holding Ctrl with a left press tries to drag an action-bar slot; it only returns
                // if a drag actually began, otherwise it falls through to casting.
                KeyboardState kstateHotkeys = Keyboard.GetState();
                if (kstateHotkeys.IsKeyDown(Keys.LeftControl) || kstateHotkeys.IsKeyDown(Keys.RightControl))
                {
                    HandleActionBarSlotDragging(mousePosition);
                    if (isDragging)
                    {
                        return;
                    }
                }
            }
            // While the spellbook is open, a left press that is not already dragging always goes
            // to spell-icon dragging and returns, so action-bar casting only happens with the
            // spellbook closed.
            if (!isDragging && DrawOpenSpellsbool && mouseState.LeftButton == ButtonState.Pressed)
            {
                HandleSpellIconDragging(mousePosition);
                return;
            }

            //Spells on Hotkeys
            if (!isDragging && mouseState.LeftButton == ButtonState.Pressed)
            {
                for (int i = 0; i < spellSlotRectangles.Count; i++)
                {
                    var slotRect = spellSlotRectangles[i];
                    if (slotRect.Contains(mousePosition))
                    {
                        // A slot casts only when a non-empty spell name is assigned, a player
                        // input object was passed in, and CanStartSpellCast allows it; otherwise
                        // the press moves on.
                        if (assignedSpellNames.TryGetValue(i, out string? spellName) && !string.IsNullOrEmpty(spellName) && playerInput != null)
                        {
                            if (CanStartSpellCast(spellName))
                            {
                                playerInput.CastSpellFromActionBar(spellName);
                                return;
                            }
                        }
                    }
                }
            }

            if (mouseState.LeftButton == ButtonState.Pressed || mouseState.RightButton == ButtonState.Pressed)
            {
                // Presses over blocking menu areas stop here, before the use-with and walk logic
                // can treat them as map clicks.
                if (IsInsideBlockingMenuArea(mousePosition))
                {
                    return;
                }
            }

            // Use with crosshair (e.g. rope on tile)
            if (isUsingWith && mouseState.LeftButton == ButtonState.Pressed)
            {
                // The crosshair target is the mouse position plus half the crosshair texture plus
                // crosshairOffset. For example, mouse (100, 80), a 32 by 32 texture and a zero
                // offset give (116, 96) before the world conversion.
                Vector2 crosshairScreenPos = new Vector2(mousePosition.X, mousePosition.Y);
                if (crosshairTexture != null)
                {
                    crosshairScreenPos = new Vector2(mousePosition.X + crosshairTexture.Width / 2f, mousePosition.Y + crosshairTexture.Height / 2f);
                }
                Point crosshairScreenPoint = new Point((int)(crosshairScreenPos.X + crosshairOffset.X), (int)(crosshairScreenPos.Y + crosshairOffset.Y));
                Vector2 crosshairTilePosition = MousePosToWorldPos(crosshairScreenPoint, Game1._frameArea, Game1.scaleFactor);
                // Floor rather than the integer cast is used here, so negative world coordinates
                // round down to the correct tile.
                Point tileClickPosition = new Point((int)System.Math.Floor(crosshairTilePosition.X), (int)System.Math.Floor(crosshairTilePosition.Y));

                if (_useWithFromMap != null)
                {
                    var tile = _useWithFromMap.Value;
                    // A map source is sent as a "x,y,z" text with the player's floor as the target
                    // Z, while an inventory source sends its item id and no source text.
                    string useWith = $"{tile.tileX},{tile.tileY},{tile.tileZ}";
                    SendUsewithToServer(tileClickPosition, _networkManager.contentLoader._player.PosZ, tile.itemId, useWith);
                    _useWithFromMap = null;
                    isUsingWith = false;
                    SuppressClickToMoveAfterCloseButtonHandled();
                }
                else if (selectedUseWithItem != null)
                {
                    SendUsewithToServer(tileClickPosition, _networkManager.contentLoader._player.PosZ, selectedUseWithItem.Sid, null);
                    selectedUseWithItem = null;
                    isUsingWith = false;
                    SuppressClickToMoveAfterCloseButtonHandled();
                }
                // Any left press in use-with mode returns, even when neither source is set, so a
                // stray crosshair press never turns into a walk.
                return;
            }

            // Click-to-walk needs a loaded player and no active move, throw or use-with action,
            // and the press must not be over a container or any open backpack window.
            if (_networkManager.contentLoader._player != null && mouseState.LeftButton == ButtonState.Pressed &&
                !isMovingItem && !isThrowingItem && !isUsingWith && !IsOverContainer(mousePosition) &&
                !IsPointOverAnyOpenBackpack(mousePosition))
            {
                if (_networkManager?.contentLoader?._player == null)
                    return;

                // Pending tile updates are applied before the snapshot, so the walk check sees the
                // newest map.
                _networkManager.contentLoader.ApplyPendingTileUpdates();

                int playerFloor = _networkManager.contentLoader._player.PosZ;
                TileRenderManager? renderManager = _networkManager.contentLoader.Renderer?.TileRenderManager;
                int firstVisibleFloor = renderManager?.FirstVisibleFloor ?? playerFloor;
                int lastVisibleFloor = renderManager?.LastVisibleFloor ?? playerFloor;
                bool showAllFloors = renderManager?.ShowAllFloors ?? false;
                bool transparentFloors = renderManager?.TransparentFloorsEnabled ?? false;

                List<TileData> tilesSnapshot;
                lock (_networkManager.contentLoader.TilesLock)
                {
                    tilesSnapshot = _networkManager.contentLoader._tiles.ToList();
                }

                int clickX = clientMousePosition.X;
                int clickY = clientMousePosition.Y;

                // The player's floor is tried first; after that, every other floor that has a tile
                // at the clicked X and Y is tried in snapshot order until one walk succeeds.
                if (TryWalkToClickedTile(clickX, clickY, playerFloor, firstVisibleFloor, lastVisibleFloor, showAllFloors, transparentFloors))
                {
                    return;
                }

                foreach (var tile in tilesSnapshot)
                {
                    if (tile.X != clickX || tile.Y != clickY)
                        continue;
                    if (tile.Z == playerFloor)
                        continue;

                    if (TryWalkToClickedTile(clickX, clickY, tile.Z, firstVisibleFloor, lastVisibleFloor, showAllFloors, transparentFloors))
                    {
                        return;
                    }
                }
            }

            // Left presses that no earlier handler took, and that are not over a container, reach
            // backpack interaction as long as equipment slot positions exist.
            if (equipmentSlotPositions != null && mouseState.LeftButton == ButtonState.Pressed && !IsOverContainer(mousePosition))
            {
                HandlebackpackInteraction(mousePosition, clientMousePosition, gameTime);
            }
        }
    }
}
