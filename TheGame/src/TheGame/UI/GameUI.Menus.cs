/*
 * Works out which screen areas belong to GameUI's dialogs, panels, windows and HUD pieces, so that
 * clicks there are not passed to the map, and handles several menu actions. IsOverBlockingGUI and
 * IsInsideBlockingMenuArea rebuild each window's rectangle on every call from the current
 * viewport, the loaded textures and the stored window positions, so these rectangles have to stay
 * in step with where the windows are drawn. Menu buttons open settings panels or log out, and
 * ResetUiFlags returns the UI state to closed. Item dragging and throwing turn a mouse position
 * into a target tile and floor before sending move, pickup or throw commands. Party menu choices
 * become JSON party messages sent through the network manager.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using TheGame.Client;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI.Framework;
using Color = Microsoft.Xna.Framework.Color;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Viewport = Microsoft.Xna.Framework.Graphics.Viewport;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>Opaque UI areas (dialogs, menus, windows, panels) that clicks must not pass through to the map.</summary>
        private bool IsInsideBlockingMenuArea(Point mousePosition)
        {
            // While the add or edit friend dialog or the removal confirmation is shown, every
            // point counts as blocking, whatever its position, so the map gets no clicks at all.
            if (showAddFriendDialog || showEditFriendDialog || showFriendRemoveConfirmation)
                return true;
            // Context menus block only inside their recorded rectangle, and an empty rectangle is
            // skipped so that a menu that has no layout yet cannot match.
            if (showFriendContextMenu && !friendContextMenuRect.IsEmpty && friendContextMenuRect.Contains(mousePosition))
                return true;

            if (showPartyContextMenu && !partyMenuRect.IsEmpty && partyMenuRect.Contains(mousePosition))
                return true;

            // Settings panels are centred on the viewport. These sizes (400x330 hotkeys, 400x240
            // mouse, 400x300 graphics and chat) must equal the sizes the panels are drawn with, as
            // DrawMouseSettings uses 400x240, or clicks will leak through or be swallowed.
            if (isHotkeysSettingsOpen)
            {
                var rect = GetCenteredSettingsRect(400, 330);
                if (rect.Contains(mousePosition))
                    return true;
            }

            if (isMouseSettingsOpen)
            {
                var rect = GetCenteredSettingsRect(400, 240);
                if (rect.Contains(mousePosition))
                    return true;
            }

            if (isKeyboardSettingsOpen)
            {
                var rect = GetKeyboardSettingsRect();
                if (rect.Contains(mousePosition))
                    return true;
            }

            if (isGraphicsOptionsOpen || isChatOptionsOpen)
            {
                var rect = GetCenteredSettingsRect(400, 300);
                if (rect.Contains(mousePosition))
                    return true;
            }

            if (Drawequipment && FrameTexture != null)
            {
                // The equipment window is drawn at half the global scale and its top-left lies
                // left of and above the stored position. Example: scaleFactor 2 gives scale 1, and
                // with a 300x400 frame and position (500,300) the rect is (477,200,300,400),
                // because 500-22.5 is truncated to 477.
                var equipmentWindowScaleFactor = Game1.scaleFactor * 0.5f;
                var equipmentWindowSize = new Vector2(FrameTexture.Width * equipmentWindowScaleFactor, FrameTexture.Height * equipmentWindowScaleFactor);
                var equipmentWindowTopLeft = new Vector2(equipmentWindowPosition.X - FrameTexture.Width * 0.075f * equipmentWindowScaleFactor, equipmentWindowPosition.Y - 100 * equipmentWindowScaleFactor);
                var equipmentRect = new Rectangle((int)equipmentWindowTopLeft.X, (int)equipmentWindowTopLeft.Y, (int)equipmentWindowSize.X, (int)equipmentWindowSize.Y);
                if (equipmentRect.Contains(mousePosition))
                    return true;
            }

            if (DrawOpenSpellsbool && FrameTexture != null)
            {
                // The spell book uses the unscaled frame texture size at its stored position,
                // unlike the equipment window.
                var spellWindowRect = new Rectangle((int)spellBookWindowPosition.X, (int)spellBookWindowPosition.Y, FrameTexture.Width, FrameTexture.Height);
                if (spellWindowRect.Contains(mousePosition))
                    return true;
            }

            if (DrawQuestLog)
            {
                // The quest log prefers its own frame texture and falls back to the shared frame.
                // If neither is loaded the size is 0 and the test is skipped.
                var tw = QuestlogFrameTexture?.Width ?? FrameTexture?.Width ?? 0;
                var th = QuestlogFrameTexture?.Height ?? FrameTexture?.Height ?? 0;
                if (tw > 0 && th > 0)
                {
                    var questRect = new Rectangle((int)questLogWindowPosition.X, (int)questLogWindowPosition.Y, tw, th);
                    if (questRect.Contains(mousePosition))
                        return true;
                }
            }

            if (DrawFriendsList && FrameTexture != null)
            {
                var friendsRect = new Rectangle((int)friendsListWindowPosition.X, (int)friendsListWindowPosition.Y, FrameTexture.Width, FrameTexture.Height);
                if (friendsRect.Contains(mousePosition))
                    return true;
            }

            if (Drawlootopen && lootpanelTexture != null)
            {
                var lootPanelSize = new Vector2(
                    lootpanelTexture.Width,
                    lootpanelTexture.Height);
                var lootPanelTopLeft = lootWindowPosition;
                var lootPanelRect = new Rectangle((int)lootPanelTopLeft.X, (int)lootPanelTopLeft.Y, (int)lootPanelSize.X, (int)lootPanelSize.Y);
                if (lootPanelRect.Contains(mousePosition))
                    return true;
            }

            // Empty when no NPC dialog is open, see GetNpcInteractionRect.
            var npcDialogRect = GetNpcInteractionRect();
            if (!npcDialogRect.IsEmpty && npcDialogRect.Contains(mousePosition))
                return true;

            if (IsPointOverAnyOpenBackpack(mousePosition))
                return true;

            // Cached slot rectangles. The null check covers the time before they have been filled.
            if (spellSlotRectangles != null)
            {
                foreach (var slotRect in spellSlotRectangles)
                {
                    if (slotRect.Contains(mousePosition))
                        return true;
                }
            }

            if (_chatUI != null && _chatUI.ContainsPoint(mousePosition))
                return true;

            if (_minimapUI != null && _minimapUI.ContainsPoint(mousePosition))
                return true;

            if (IsOverContainer(mousePosition))
                return true;

            // The orb helpers return false when the textures or the graphics device are missing,
            // and then the orbs are not tested.
            if (TryGetHealthOrbRect(out var healthOrbRect) && healthOrbRect.Contains(mousePosition))
                return true;

            if (TryGetManaOrbRect(out var manaOrbRect) && manaOrbRect.Contains(mousePosition))
                return true;

            if (backpackRectangles != null)
            {
                foreach (var rect in backpackRectangles)
                {
                    if (rect.Contains(mousePosition))
                        return true;
                }
            }

            if (TryGetBackpacksAnchor(out Vector2 backpacksAnchor))
            {
                // Recomputing the toggle-button layout from the current backpack anchor before
                // reading the three button rectangles keeps this hit test in line with the present
                // layout. The Width > 0 checks skip buttons that have no layout.
                UpdateWindowToggleButtonLayout(backpacksAnchor);
                if (equipmentWindowButtonRect.Width > 0 && equipmentWindowButtonRect.Contains(mousePosition))
                    return true;
                if (questLogWindowButtonRect.Width > 0 && questLogWindowButtonRect.Contains(mousePosition))
                    return true;
                if (spellBookWindowButtonRect.Width > 0 && spellBookWindowButtonRect.Contains(mousePosition))
                    return true;
            }

            // Equipment slots count only while the equipment window is shown, even if their
            // rectangles are still cached.
            if (Drawequipment && equipmentSlotRectangles != null)
            {
                foreach (var slotRect in equipmentSlotRectangles.Values)
                {
                    if (slotRect.Contains(mousePosition))
                        return true;
                }
            }

            // No UI area matched, so the point belongs to the map.
            return false;
        }

        /// <summary>
        /// The health orb sits at the top-left corner of the bottom panel, which is centred
        /// horizontally and flush with the bottom of the viewport. Example: viewport 1280x720 and
        /// panel 800x200 give top-left (240,520). newuipanel.Width / 2 is integer division before
        /// it is subtracted from the float.
        /// </summary>
        private bool TryGetHealthOrbRect(out Rectangle rect)
        {
            rect = Rectangle.Empty;
            Viewport? viewport = spriteBatch?.GraphicsDevice?.Viewport;
            // On failure rect stays Rectangle.Empty, so callers must check the return value.
            if (newuipanel == null || orbBorderTexture == null || !viewport.HasValue)
                return false;

            Viewport vp = viewport.Value;
            Vector2 panelTopLeft = new Vector2(vp.Width / 2f - newuipanel.Width / 2, vp.Height - newuipanel.Height);
            rect = new Rectangle((int)panelTopLeft.X, (int)panelTopLeft.Y, orbBorderTexture.Width, orbBorderTexture.Height);
            return true;
        }

        private bool TryGetManaOrbRect(out Rectangle rect)
        {
            rect = Rectangle.Empty;
            Viewport? viewport = spriteBatch?.GraphicsDevice?.Viewport;
            if (newuipanel == null || orbBorderTexture == null || !viewport.HasValue)
                return false;

            Viewport vp = viewport.Value;
            Vector2 panelTopLeft = new Vector2(vp.Width / 2f - newuipanel.Width / 2, vp.Height - newuipanel.Height);
            // The mana orb is on the same row, shifted right by the panel width minus the orb
            // width minus 235. Example: panel 800 and orb 150 give an offset of 415, so with
            // top-left (240,520) the orb rect starts at (655,520).
            Vector2 manaOrbOffset = new Vector2(newuipanel.Width - orbBorderTexture.Width - 235, 0f);
            rect = new Rectangle((int)(panelTopLeft.X + manaOrbOffset.X), (int)(panelTopLeft.Y + manaOrbOffset.Y), orbBorderTexture.Width, orbBorderTexture.Height);
            return true;
        }

        /// <summary>
        /// Centres a rectangle of the given size. Example: viewport 1280x720 and 400x330 give
        /// (440,195,400,330). Integer division rounds an odd remainder down. Unlike the orb helpers
        /// this needs spriteBatch to be set.
        /// </summary>
        private Rectangle GetCenteredSettingsRect(int width, int height)
        {
            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            int x = (viewport.Width - width) / 2;
            int y = (viewport.Height - height) / 2;
            return new Rectangle(x, y, width, height);
        }

        private Rectangle GetKeyboardSettingsRect()
        {
            // Uses the background texture's size, or 400x430 when it is not loaded.
            int panelWidth = menu1BackgroundTexture?.Width ?? 400;
            int panelHeight = menu1BackgroundTexture?.Height ?? 430;
            return GetCenteredSettingsRect(panelWidth, panelHeight);
        }

        internal bool IsSettingsOverlayOpen()
        {
            // Includes IsMenuOpen, which the blocking-area hit test does not check, so the main
            // menu counts as an overlay here without being a blocking rectangle there.
            return IsMenuOpen || isHotkeysSettingsOpen || isKeyboardSettingsOpen || isMouseSettingsOpen || isGraphicsOptionsOpen || isChatOptionsOpen;
        }

        private Rectangle GetNpcInteractionRect()
        {
            // Returns Rectangle.Empty when the dialog is closed, so callers can skip the Contains
            // test.
            if (!DrawNpcinteraction || _NpcInteraction == null)
                return Rectangle.Empty;

            Rectangle windowRect = Rectangle.Empty;
            Rectangle contentRect = Rectangle.Empty;

            // Traders are centred on the viewport and sized by the vendor texture while the shop
            // is open, otherwise by the letter texture. Example: viewport 1280x720 and texture
            // 400x300 give panel top-left (440,210) and content rect (450,245,400,300).
            if (_NpcInteraction.Typeofnpc == "Trader")
            {
                Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
                var vendorTex = showVendorWindow
                    ? VendorTexture
                    : LetterTexture;
                if (vendorTex == null)
                    return Rectangle.Empty;

                Vector2 panelTopLeft = new Vector2(
                    viewport.Width / 2f - vendorTex.Width / 2f,
                    viewport.Height / 2f - vendorTex.Height / 2f);
                Vector2 contentPadding = new Vector2(10f, 35);
                Vector2 contentTopLeft = panelTopLeft + contentPadding;
                contentRect = new Rectangle((int)contentTopLeft.X, (int)contentTopLeft.Y, vendorTex.Width, vendorTex.Height);

                // The frame rectangle is added only when the letter is shown. With the vendor
                // window open only the content rectangle is returned.
                if (!showVendorWindow && FrameTexture != null)
                    windowRect = new Rectangle((int)panelTopLeft.X, (int)panelTopLeft.Y, FrameTexture.Width, FrameTexture.Height);
            }
            else
            {
                // Other NPCs use the stored dialog position, with the letter inset by (10,35) as
                // for traders.
                if (FrameTexture != null)
                    windowRect = new Rectangle((int)npcDialogWindowPosition.X, (int)npcDialogWindowPosition.Y, FrameTexture.Width, FrameTexture.Height);
                if (LetterTexture != null)
                {
                    Vector2 letterPosition = new Vector2(npcDialogWindowPosition.X + 10f, npcDialogWindowPosition.Y + 35);
                    contentRect = new Rectangle((int)letterPosition.X, (int)letterPosition.Y, LetterTexture.Width, LetterTexture.Height);
                }
            }

            // When both parts exist the result covers both. Example: frame (100,100,300,400) and
            // letter (110,135,300,400) give (100,100,310,435).
            if (windowRect.IsEmpty)
                return contentRect;
            if (contentRect.IsEmpty)
                return windowRect;

            return Rectangle.Union(windowRect, contentRect);
        }

        private void HandleMenuButtonClick(int buttonIndex)
        {
            // The indices follow the order of the menu buttons. Any value outside 0 to 5 does
            // nothing.
            switch (buttonIndex)
            {
            case 0: // Hotkeys
                OpenHotkeysSettings();
                break;
            case 1: // Keyboard
                OpenKeyboardSettings();
                break;
            case 2: // Graphics
                OpenGraphicsOptions();
                break;
            case 3: // Mouse
                OpenMouseSettings();
                break;
            case 4: // Chat
                OpenChatOptions();
                break;
            case 5: // Logout
                // After the logout message is sent, local UI state is cleared at once through
                // ResetUiFlags.
                _networkManager.SendMessageAsync("LOGOUT");
                ResetUiFlags();
                break;
            }
        }

        /// <summary>
        /// Closes every window, dialog and menu and cancels each pending interaction mode,
        /// including use-with, dragging, hotkey assignment, spell casting and every key-rebinding
        /// capture, so no half-finished input survives a logout.
        /// </summary>
        private void ResetUiFlags()
        {
            ClearPlayerSessionState(); // no party/friends after logout or any UI reset path
            showPartyContextMenu = false;
            showDeathPopup = false;
            ClearPartyInvite();
            Drawequipment = false;
            DrawNpcinteraction = false;
            DrawOpenSpellsbool = false;
            DrawFriendsList = false;
            CloseAddFriendDialog();
            CloseFriendRemoveConfirmation();
            CloseFriendContextMenu();
            DrawOpenFramebool = false;
            CloseAllBackpackWindows();
            Drawlootopen = false; // Reset loot panel UI state
            isUsingWith = false;
            selectedUseWithItem = null;
            _useWithFromMap = null;
            npcScrollbarDragging = false;
            // These isChanging flags mark a pending key capture. Leaving one set would make the
            // next key press rebind that action.
            isAssigningHotkey = false;
            isCastingSpell = false;
            isChangingOpenEquipmentHotkey = false;
            isChangingOpenInventoryHotkey = false;
            isChangingOpenSpellsHotkey = false;
            isChangingOpenQuestLogHotkey = false;
            isChangingOpenFriendsListHotkey = false;
            isChangingMoveUpKey = false;
            isChangingMoveUpKeySecondary = false;
            isChangingMoveDownKey = false;
            isChangingMoveDownKeySecondary = false;
            isChangingMoveLeftKey = false;
            isChangingMoveLeftKeySecondary = false;
            isChangingMoveRightKey = false;
            isChangingMoveRightKeySecondary = false;
            isChatOptionsOpen = false;
            isDragging = false;
            isGraphicsOptionsOpen = false;
            isHotkeysSettingsOpen = false;
            isKeyboardSettingsOpen = false;
            isHoveringOverEquipmentSlot = false;
            isHoveringOverVendorItem = false;
            IsMenuOpen = false;
            isMouseSettingsOpen = false;
            showVendorWindow = false;
            showContextMenu = false;
            showPartyContextMenu = false;
            showFireBallIcon = false;
            // Note: Don't reset _chatUI.IsActiveMainChat - preserve chat state
        }

        public void SetUseWithMode(bool value, InventoryItem item = null)
        {
            // The map source is kept only when the mode is turned on with no item. That way
            // SetUseWithFromMap followed by SetUseWithMode(true) keeps the ground tile as the
            // source, while turning the mode off or choosing a backpack item clears it.
            isUsingWith = value;
            selectedUseWithItem = item;
            if (!value || item != null)
                _useWithFromMap = null; // clear when from backpack
        }

        /// <summary>Use-with mode with item from map (ground); use map tile as source for UseOnTile.</summary>
        private void SetUseWithFromMap(int tileX, int tileY, int z, int itemTypeId)
        {
            // Clearing the backpack item leaves the map tuple as the only source.
            selectedUseWithItem = null;
            _useWithFromMap = (tileX, tileY, z, itemTypeId);
            isUsingWith = true;
        }

        /// <summary>Count for a ground item transfer: 1 unless more was chosen at click, then the top stack count at the source tile.</summary>
        private int ResolveGroundItemTransferCount(int x, int y, int z, int itemId, int countChosenAtClick)
        {
            // Example: countChosenAtClick 1 returns 1. A count of 5 returns the whole top stack at
            // the tile, say 20 rather than 5, and a stack count of 0 still gives 1.
            if (countChosenAtClick <= 1)
                return 1;
            int top = _networkManager.contentLoader.GetTopStackCountAt(x, y, z, itemId);
            return Math.Max(1, top);
        }

        /// <param name="canPickup">If true, dropping onto an open backpack window sends a ground item pickup.</param>
        /// <param name="canMove">If false, item stays put but can still be picked into an open backpack.</param>
        public void SetMoveItemMode(bool value, int itemId = 0, int fromX = 0, int fromY = 0, int fromZ = 0, int count = 1, bool canPickup = false, bool canMove = true)
        {
            // SetMoveItemMode(false) resets every field to its default: id and coordinates 0,
            // count 1, no pickup, movable.
            isMovingItem = value;
            movingItemId = itemId;
            movingItemFromX = fromX;
            movingItemFromY = fromY;
            movingItemFromZ = fromZ;
            movingItemCount = count;
            movingItemCanPickup = canPickup;
            movingItemCanMove = canMove;
        }

        private void CompleteItemMove(Point mousePosition)
        {
            // Pending tile updates are applied first so that the top-item lookups below read the
            // current tile contents.
            SuppressClickToMoveAfterCloseButtonHandled();
            _networkManager?.contentLoader?.ApplyPendingTileUpdates();
            // Without a player there is no floor to resolve, so the drag is simply cancelled.
            if (_networkManager?.contentLoader?._player == null)
            {
                SetMoveItemMode(false);
                return;
            }

            // This pickup branch runs before the canMove check, so a ground item that cannot be
            // moved can still be dropped into an open backpack.
            if (IsPointOverAnyOpenBackpack(mousePosition) && movingItemCanPickup)
            {
                // Picks up the current top pickupable item at the source. The stored id is used
                // only when the lookup returns 0.
                int pickupId = _networkManager.contentLoader.GetTopPickupableItemInLocation(movingItemFromX, movingItemFromY, movingItemFromZ);
                if (pickupId == 0)
                    pickupId = movingItemId;
                int pickupCount = ResolveGroundItemTransferCount(movingItemFromX, movingItemFromY, movingItemFromZ, pickupId, movingItemCount);
                _playerInput?.SendPickupGroundItemCommand(pickupId, movingItemFromX, movingItemFromY, movingItemFromZ, pickupCount);
                SetMoveItemMode(false);
                return;
            }

            if (!movingItemCanMove)
            {
                SetMoveItemMode(false);
                return;
            }

            Vector2 crosshairPosition;
            // The target point is the crosshair centre rather than the cursor. Example: mouse
            // (100,100) with a 32x32 crosshair and offset (0,0) gives (116,116), which is then
            // converted to world tiles.
            if (crosshairTexture != null)
            {
                float halfW = crosshairTexture.Width / 2f;
                float halfH = crosshairTexture.Height / 2f;
                crosshairPosition = new Vector2(mousePosition.X + halfW, mousePosition.Y + halfH);
            }
            else
            {
                crosshairPosition = new Vector2(mousePosition.X, mousePosition.Y);
            }
            Point adjustedCrosshair = new Point((int)(crosshairPosition.X + crosshairOffset.X), (int)(crosshairPosition.Y + crosshairOffset.Y));
            Vector2 worldPosition = MousePosToWorldPos(adjustedCrosshair, Game1._frameArea, Game1.scaleFactor);
            // Math.Floor keeps fractional negative world coordinates on the correct tile, which a
            // plain int cast would round toward zero.
            Point targetTile = new Point((int)Math.Floor(worldPosition.X), (int)Math.Floor(worldPosition.Y));
            int playerZ = _networkManager.contentLoader._player.PosZ;
            var tileMgr = _networkManager.contentLoader.Renderer?.TileRenderManager;
            int firstFloor = tileMgr?.FirstVisibleFloor ?? playerZ;
            int lastFloor = tileMgr?.LastVisibleFloor ?? playerZ;
            bool showAllFloors = tileMgr?.ShowAllFloors ?? false;
            bool transparentFloors = tileMgr?.TransparentFloorsEnabled ?? false;

            // Floor choice: among tiles at the target X,Y on a visible floor, or on any floor when
            // all floors or transparent floors are shown, the player's floor wins at once.
            // Otherwise the first matching tile in list order is used.
            int? targetZ = null;
            // Iterates a ToList copy of the tile collection.
            foreach (var tile in _networkManager.contentLoader._tiles.ToList())
            {
                if (tile.X == targetTile.X && tile.Y == targetTile.Y)
                {
                    int z = tile.Z;
                    if (showAllFloors || transparentFloors || (z >= firstFloor && z <= lastFloor))
                    {
                        if (z == playerZ)
                        {
                            targetZ = z;
                            break;
                        }
                        if (!targetZ.HasValue)
                            targetZ = z;
                    }
                }
            }

            // If no tile matched, no command is sent, but the drag is still cleared below.
            if (targetZ.HasValue)
            {
                // Sends the item now on top of the source tile rather than the id stored when the
                // drag began. A result of 0 means nothing movable is left, and the move is
                // dropped.
                int topId = _networkManager.contentLoader.GetTopItemIdForMoveCommand(movingItemFromX, movingItemFromY, movingItemFromZ);
                _networkManager.contentLoader.LogInteractionStack(movingItemFromX, movingItemFromY, movingItemFromZ,
                    $"CompleteItemMove storedId={movingItemId} sendId={topId} -> ({targetTile.X},{targetTile.Y},{targetZ.Value})");
                if (topId == 0)
                {
                    SetMoveItemMode(false);
                    return;
                }
                int cnt = ResolveGroundItemTransferCount(movingItemFromX, movingItemFromY, movingItemFromZ, topId, movingItemCount);
                _playerInput?.SendMoveItemCommand(topId, movingItemFromX, movingItemFromY, movingItemFromZ, targetTile.X, targetTile.Y, targetZ.Value, cnt);
            }

            SetMoveItemMode(false);
        }

        private void CompleteThrowItem(Point mousePosition)
        {
            // A throw needs a player, an item and a source backpack name. When any is missing, all
            // throw state is cleared without sending anything.
            if (_networkManager?.contentLoader?._player == null || throwingItem == null || string.IsNullOrEmpty(throwingFromBackpack))
            {
                isThrowingItem = false;
                throwingItem = null;
                throwingFromBackpack = null;
                return;
            }

            Vector2 crosshairPosition;
            if (crosshairTexture != null)
            {
                float halfW = crosshairTexture.Width / 2f;
                float halfH = crosshairTexture.Height / 2f;
                crosshairPosition = new Vector2(mousePosition.X + halfW, mousePosition.Y + halfH);
            }
            else
            {
                crosshairPosition = new Vector2(mousePosition.X, mousePosition.Y);
            }
            Point adjustedCrosshair = new Point((int)(crosshairPosition.X + crosshairOffset.X), (int)(crosshairPosition.Y + crosshairOffset.Y));
            Vector2 worldPosition = MousePosToWorldPos(adjustedCrosshair, Game1._frameArea, Game1.scaleFactor);
            Point targetTile = new Point((int)Math.Floor(worldPosition.X), (int)Math.Floor(worldPosition.Y));
            int playerZ = _networkManager.contentLoader._player.PosZ;
            // The target floor is always the player's floor, sent as an "x,y,z" string such as
            // "12,-3,7".
            string targetPosition = $"{targetTile.X},{targetTile.Y},{playerZ}";

            // A stack count of 0 or less is sent as 1.
            _playerInput?.SendThrowItemCommand(throwingFromBackpack, targetPosition, throwingItem.Sid, throwingItem.Count > 0 ? throwingItem.Count : 1);
            SuppressClickToMoveAfterCloseButtonHandled();
            isThrowingItem = false;
            throwingItem = null;
            throwingFromBackpack = null;
        }

        private void ExecutePartyMenuChoice(string option)
        {
            string action;
            // Maps the visible menu label to the action name sent in the message. Any other label
            // returns without sending anything.
            switch (option)
            {
                case "Invite to Party":
                    action = "invite";
                    break;
                case "Revoke invite":
                    action = "revoke";
                    break;
                case "Leave Party":
                    action = "leave";
                    break;
                case "Accept Invite":
                    action = "accept";
                    break;
                case "Party Chat":
                    action = "chat";
                    break;
                default:
                    return;
            }
            string message;
            if (action == "chat")
            {
                // Ask the server to include the message in our party channel
                message = JsonConvert.SerializeObject(new
                {
                    type = "party",
                    action = action,
                    message = "Hello, party!"
                });
            }
            else if (action == "leave" || action == "accept")
            {
                message = JsonConvert.SerializeObject(new
                {
                    type = "party",
                    action = action
                });
            }
            else
            {
                // Revoke falls back to the pending invite target when no player is under the
                // context menu. Invite has no fallback.
                var target = _contextMenuTargetPlayer?.name;
                if (string.IsNullOrWhiteSpace(target) && action == "revoke")
                    target = pendingSentPartyInviteTarget;
                // Without a target name nothing is sent and no local state changes.
                if (string.IsNullOrWhiteSpace(target))
                    return;
                message = JsonConvert.SerializeObject(new
                {
                    type = "party",
                    action = action,
                    target_name = target
                });
            }
            _networkManager.SendMessageAsync(message);
            // Local bookkeeping follows the send: leave clears the party and invite state, accept
            // clears invites, invite records the pending target and revoke clears it for the
            // context-menu player's name.
            if (action == "leave")
            {
                _networkManager?.ClearPartyLocally();
                ClearPartyInvite();
                ClearPendingSentPartyInvite(null, "leave");
            }
            else if (action == "accept")
            {
                ClearPartyInvite();
                ClearPendingSentPartyInvite(null, "accept");
            }
            else if (action == "invite")
            {
                TrackPendingSentPartyInvite(_contextMenuTargetPlayer?.name);
            }
            else if (action == "revoke")
            {
                ClearPendingSentPartyInvite(_contextMenuTargetPlayer?.name, "revoke");
            }
        }

        internal bool TryGetMinimapWalkTarget(Point screenPoint, out Point tile)
        {
            // On false, tile is default, that is (0,0), and must not be used.
            tile = default;
            return _minimapUI != null && _minimapUI.TryGetTileAtScreenPoint(screenPoint, out tile);
        }

        /// <summary>Use this for input logic: true when the mouse is over UI that blocks map clicks.</summary>
        internal bool IsOverBlockingGUI(Point mousePosition)
        {
            // While either context menu is open, every point counts as blocking, not only points
            // inside the menu, so a click outside it cannot reach the map.
            if (showPartyContextMenu)
                return true;
            if (showFriendContextMenu)
                return true;
            return IsInsideBlockingMenuArea(mousePosition);
        }

        private void DrawMouseSettings()
        {
            // Opens and closes its own sprite batch, so it must not be called between another
            // Begin and End on the same batch.
            spriteBatch.Begin();
            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            int windowWidth = 400;
            int windowHeight = 240;
            // Same 400x240 centred box as the hit test for the mouse settings panel. Example: on
            // 1280x720 it starts at (440,240).
            Vector2 windowPosition = new Vector2((screenWidth - windowWidth) / 2, (screenHeight - windowHeight) / 2);

            // One grey rect = window layer
            spriteBatch.Draw(CreateRectangleTexture(windowWidth, windowHeight, Color.DarkGray), new Rectangle((int)windowPosition.X, (int)windowPosition.Y, windowWidth, windowHeight), Color.White);
            // Title drawn 10px inside the top-left corner.
            spriteBatch.DrawString(StandardFont, "Mouse Settings", new Vector2(windowPosition.X + 10f, windowPosition.Y + 10f), Color.White);

            // Option rows start 50px below the window top and are spaced 30px apart.
            int contentY = 50;
            int lineHeight = 30;

            string lootButton = "Loot Button: " + _settings.LootButton + " (Click to toggle)";
            Vector2 lootButtonPos = new Vector2(windowPosition.X + 10f, windowPosition.Y + contentY);
            spriteBatch.DrawString(StandardFont, lootButton, lootButtonPos, Color.White);
            Vector2 lootButtonSize = StandardFont.MeasureString(lootButton);
            // The clickable rectangle is the measured text bounds, recomputed on each draw so that
            // it follows changes in text length, for example when the value shown changes.
            lootButtonRect = new Rectangle((int)lootButtonPos.X, (int)lootButtonPos.Y, (int)lootButtonSize.X, (int)lootButtonSize.Y);
            contentY += lineHeight;

            string mapClick = "Map Click: " + (_settings.MapClickEnabled ? "On" : "Off") + " (Click to toggle)";
            Vector2 mapClickPos = new Vector2(windowPosition.X + 10f, windowPosition.Y + contentY);
            spriteBatch.DrawString(StandardFont, mapClick, mapClickPos, Color.White);
            Vector2 mapClickSize = StandardFont.MeasureString(mapClick);
            // Map click has the same measured-text rectangle, one row below.
            mapClickRect = new Rectangle((int)mapClickPos.X, (int)mapClickPos.Y, (int)mapClickSize.X, (int)mapClickSize.Y);

            // Back button
            int buttonWidth = 100;
            int buttonHeight = 40;
            // The Back button is centred horizontally, 20px above the window bottom. Example:
            // window at (440,240) gives button (590,420,100,40).
            Vector2 buttonPosition = new Vector2(windowPosition.X + (windowWidth - buttonWidth) / 2, windowPosition.Y + windowHeight - buttonHeight - 20);
            mouseBackButtonRect = new Rectangle((int)buttonPosition.X, (int)buttonPosition.Y, buttonWidth, buttonHeight);
            // The background texture and a grey rectangle are both drawn into the button
            // rectangle, followed by the label.
            spriteBatch.Draw(menuBackgroundTexture, mouseBackButtonRect, Color.White);
            spriteBatch.Draw(CreateRectangleTexture(buttonWidth, buttonHeight, Color.Gray), mouseBackButtonRect, Color.White);
            spriteBatch.DrawString(StandardFont, "Back", new Vector2(buttonPosition.X + 10f, buttonPosition.Y + 10f), Color.White);

            spriteBatch.End();
        }
    }
}
