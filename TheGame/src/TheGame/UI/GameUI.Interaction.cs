/*
 * Part of the game's UI class that handles world interaction. openitem arms a loot window when the
 * player clicks a container tile next to them, and DrawLoot then draws that container's contents
 * as a grid, storing the hit rectangles in ItemRectangles. Mouse-to-world conversion and the
 * interaction click rectangles decide which creature or NPC a click hits. Small Send helpers
 * serialize anonymous objects to JSON and pass them to the network manager. Party context-menu
 * options come from shared invite fields that the Track, Clear and Has helpers keep consistent. A
 * scrollable, word-wrapped NPC text view keeps its scroll offset and wheel baseline in fields
 * between frames.
 */
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;
using Color = Microsoft.Xna.Framework.Color;
using IOPath = System.IO.Path;
using TheGame.GameFolder;
using TheGame.Game;
using TheGame.Protocol;
using TheGame.Client;
using TheGame.Network;


namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Draws the loot window each frame while Drawlootopen is set. The container is found by
        /// matching its X and Y against lootContainerPosition, and Z is not compared. Each entry in
        /// ContainerItemsLoot becomes one grid cell, tagged with its parent's UniqueId and
        /// otcontainerint. ItemRectangles is replaced every call, so its index i lines up with
        /// lootItems[i] from this frame.
        /// </summary>
        public void DrawLoot(NetworkManager networkManager, GameTime gameTime)
        {
            if (!Drawlootopen) return;

            var viewport = spriteBatch.GraphicsDevice.Viewport;

            // Set default position if not set yet
            if (!lootWindowPositionSet)
            {
                lootWindowPosition = new Vector2(
                    viewport.Width / 2f - lootpanelTexture.Width / 2,
                    viewport.Height / 2f - lootpanelTexture.Height / 2
                );
                lootWindowPositionSet = true;
            }

            var windowPos = lootWindowPosition;
            var container = networkManager.UpdateContainers
                .FirstOrDefault(c => c.Location != null && c.Location.X == lootContainerPosition.X && c.Location.Y == lootContainerPosition.Y);
            spriteBatch.Begin();
            spriteBatch.Draw(lootpanelTexture, windowPos, Color.White);
            // Read loot under lock
            List<Item> lootItems;
            // The lock covers only building the flattened list, so drawing works on a private
            // copy. With no matching container the list stays empty and the window shows only the
            // panel and close icon.
            lock (lootItemsLock)
            {
                lootItems = new List<Item>();
                if (container != null)
                    lootItems = container.Items
                   .SelectMany(ci => ci.ContainerItemsLoot, (ci, li) => new Item
                   {
                       Id = li.Id,
                       Name = li.Name,
                       Count = li.Count,
                       Uid = ci.UniqueId,
                       otcontainerint = ci.otcontainerint
                   })
                   .ToList();
            }
            // Grid of 6 columns, 50x50 cells
            float scale = Game1.scaleFactor; // scale factor for sprite size
            Vector2 gridOrigin = windowPos + new Vector2(20, 50);
            int columns = 6;
            float cellSize = 50;
            var hitAreas = new List<Rectangle>();

            for (int i = 0; i < lootItems.Count; i++)
            {
                // Cells fill row by row. For example, item 7 gives row 1, col 1, so its cell sits
                // at gridOrigin + (50, 50), which is windowPos + (70, 100).
                int row = i / columns;
                int col = i % columns;
                Vector2 cellPos = gridOrigin + new Vector2(col * cellSize, row * cellSize);
                var item = lootItems[i];

                DrawItemSprite(spriteBatch, cellPos, item, gameTime, scale);
                if (item.Count > 1)
                {
                    string stackText = $"x{item.Count}";
                    Vector2 textSize = smallFont.MeasureString(stackText);
                    // Centres the count label under the sprite, 5 pixels below its scaled 32-pixel
                    // height. At scale 1.5 the label starts 53 pixels below the cell top.
                    Vector2 textPos = cellPos + new Vector2((32 * scale - textSize.X) / 2, 32 * scale + 5);
                    spriteBatch.DrawString(smallFont, stackText, textPos, Color.White);
                }

                // The hit area is the scaled sprite square, not the whole 50-pixel cell. At scale
                // 1.5 it is 48x48, so clicks in the gap between cells hit nothing.
                var itemRect = new Rectangle((int)cellPos.X, (int)cellPos.Y, (int)(32 * scale), (int)(32 * scale));
                hitAreas.Add(itemRect);
            }
            ItemRectangles = hitAreas;
            DrawCloseicon(windowPos);

            spriteBatch.End();

        }
        /// <summary>
        /// mousePosition is compared directly with tile X/Y here, so the caller must already pass
        /// tile coordinates. A matching tile on the player's floor opens the loot window only if
        /// its item type has a sprite, is a container, and lies within one tile on both axes, which
        /// means the player's own tile or one of the eight around it.
        /// </summary>
        public void openitem(Point mousePosition)
        {
            var _loader = _networkManager?.contentLoader;
            var player = _loader?._player;
            if (_loader == null || player == null) return;

            List<TileData> currentTiles;
            // Takes a snapshot under TilesLock so that the loop below does not iterate the shared
            // tile list while another thread changes it.
            lock (_loader.TilesLock)
                currentTiles = _loader._tiles?.ToList();

            if (currentTiles == null || currentTiles.Count == 0) return;

            foreach (var tile in currentTiles)
            {
                if (tile == null) continue;

                if (tile.X == mousePosition.X && tile.Y == mousePosition.Y && tile.Z == player.PosZ)
                {
                    // Check if tile is a container and reachable
                    var itemData = _loader._gameData.GetItemType(tile.Id);
                    if (itemData?.Sprite != null && itemData.IsContainer)
                    {
                        int distanceX = Math.Abs(tile.X - player.PosX);
                        int distanceY = Math.Abs(tile.Y - player.PosY);
                        if (distanceX <= 1 && distanceY <= 1)
                        {
                            // If a loot window is already open, the search stops without moving
                            // lootContainerPosition, so a second container click does not switch
                            // the window to the new container.
                            if (Drawlootopen) break;

                            Drawlootopen = true;
                            lootContainerPosition = mousePosition;
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns a screen point into world tile coordinates relative to the player, who is drawn at
        /// the frame centre. Example: with frame (0,0,800,600), scale 1, mouse (432,332) and the
        /// player at (100,100), the offset is (64,64)/32 = (2,2), giving (102,102). The result is
        /// not rounded. With no player it returns (0,0).
        /// </summary>
        public Vector2 MousePosToWorldPos(Point mousePosition, Rectangle frameArea, float scale)
        {
            if (_networkManager.contentLoader._player != null)
            {
                // Compute frame center
                Vector2 frameCenter = new Vector2(
                frameArea.Width / 2f + frameArea.X,
                frameArea.Height / 2f + frameArea.Y);

                // Convert player position to Vector2
                Vector2 playerPos = new Vector2(
                _networkManager.contentLoader._player.PosX,
                _networkManager.contentLoader._player.PosY);

                // Convert mouse position to Vector2
                Vector2 mouseScreenPos = new Vector2(mousePosition.X, mousePosition.Y);

                // Compute world position
                Vector2 worldPos = (mouseScreenPos - frameCenter + new Vector2(32, 32)) / (32f * scale);

                return playerPos + worldPos;
            }
            else
            {
                return new Vector2(0, 0);
            }
        }

        /// <summary>
        /// Decides whether using an item should wait for a target. Any item with a non-empty
        /// WeaponType is excluded first. Otherwise the item qualifies if it is marked use-with, or
        /// if it is a fluid container that can be picked up.
        /// </summary>
        private static bool ItemTypeWantsUseWithTarget(ItemType? itemData)
        {
            if (itemData == null)
                return false;
            if (!string.IsNullOrEmpty(itemData.WeaponType))
                return false; // weapons = equip, never usewith target
            return itemData.IsUseableWith || (itemData.IsFluidContainer && itemData.CanPickup);
        }
        private void SendUseItemToServer(Point tilePosition, int z, int itemId)
        {
            // The server receives the position as one comma-separated string in x,y,z order, for
            // example "10,20,7".
            var location = $"{tilePosition.X},{tilePosition.Y},{z}";
            var requestObj = new { clientRequest = "useItem", location, itemId };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }

        private void SendUsewithToServer(Point tilePosition, int z, int itemId, string fromLocation = null)
        {
            var location = $"{tilePosition.X},{tilePosition.Y},{z}";
            // Two anonymous shapes are used so that the fromLocation key is left out of the JSON
            // entirely when it is null or empty, instead of being sent as null.
            object requestObj = !string.IsNullOrEmpty(fromLocation)
                ? new { clientRequest = "usewith", location, itemId, fromLocation }
                : new { clientRequest = "usewith", location, itemId };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }
        private void SendUseInventoryItemToServer(int itemId)
        {
            var requestObj = new
            {
                clientRequest = "useItem",
                location = "Inventory",
                itemId = itemId
            };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }
        private void SendUseEquipmentItemToServer(EquipmentSlot slot, int itemId)
        {
            // The slot enum name is lowercased for the target field, so a slot named Head is sent
            // as "head".
            string slotName = slot.ToString().ToLowerInvariant();
            var requestObj = new
            {
                clientRequest = "useItem",
                location = "equipment",
                target = slotName, // server: equipment slot target
                itemId = itemId
            };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }
        /// <summary>
        /// The first slot rectangle that contains the mouse decides the result. If that slot is
        /// empty, the method returns false at once without checking the other rectangles. Out
        /// values are reset first, so callers see default/0 on failure.
        /// </summary>
        private bool TryGetClickedEquipmentSlot(Point mousePosition, out EquipmentSlot slot, out int itemId)
        {
            slot = default;
            itemId = 0;
            foreach (var entry in equipmentSlotRectangles)
            {
                if (!entry.Value.Contains(mousePosition))
                    continue;
                if (!TryGetPlayerEquipment(entry.Key, out var equipment) || equipment == null)
                    return false;
                slot = entry.Key;
                itemId = equipment.Sid;
                return true;
            }
            return false;
        }
        private void SendNpcClickToServer(string npcName)
        {
            var requestObj = new { clientRequest = "npc", npcName = npcName };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }

        private void SendOptionClickToServer(string option)
        {
            var requestObj = new { clientRequest = "npcResponse", option = option };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }
        /// <summary>
        /// Clears any pending key-rebind flags before switching panels. The hotkeys and keyboard
        /// panels are made mutually exclusive here.
        /// </summary>
        private void OpenHotkeysSettings()
        {
            ResetChangingKeyFlags();
            isHotkeysSettingsOpen = true;
            isKeyboardSettingsOpen = false;
            IsMenuOpen = false; // Close menu first
        }

        private void OpenKeyboardSettings()
        {
            ResetChangingKeyFlags();
            isKeyboardSettingsOpen = true;
            isHotkeysSettingsOpen = false;
            IsMenuOpen = false; // Close menu first
        }

        private void OpenGraphicsOptions()
        {
            isGraphicsOptionsOpen = true;
            IsMenuOpen = false; // Close menu first
        }

        private void OpenMouseSettings()
        {
            isMouseSettingsOpen = true;
            IsMenuOpen = false; // Close menu first
        }

        private void OpenChatOptions()
        {
            isChatOptionsOpen = true;
            IsMenuOpen = false; // Close menu first
        }

        /// <summary>
        /// Builds the right-click party menu for _contextMenuTargetPlayer. Inviting is allowed when
        /// the player has no party or leads one, the target is not the player, and the target has
        /// not invited the player. The menu then offers Invite, or Revoke if an invite to that
        /// target is already pending. Leave appears only when right-clicking yourself while in a
        /// party. Accept appears whenever an invite with a party id is active, whoever the target
        /// is.
        /// </summary>
        internal List<string> GetPartyContextOptions()
        {
            var options = new List<string>();
            bool canInvite = (!PlayerHasActiveParty() || IsPartyLeader())
                && !IsContextMenuTargetSelf()
                && !HasInviteFromTargetPlayer();
            bool alreadyInvitedTarget = HasPendingInviteToTargetPlayer();

            if (canInvite && !alreadyInvitedTarget)
                options.Add("Invite to Party");
            else if (canInvite && alreadyInvitedTarget)
                options.Add("Revoke invite");

            if (PlayerHasActiveParty() && IsContextMenuTargetSelf())
                options.Add("Leave Party");

            if (hasActivePartyInvite && !string.IsNullOrWhiteSpace(partyInvitePartyId))
                options.Add("Accept Invite");

            return options;
        }

        private bool IsPartyLeader()
        {
            // CurrentParty from the network manager takes precedence over the player's own
            // PartyInfo. The same lookup order is used in PlayerHasActiveParty.
            var partyInfo = _networkManager?.CurrentParty ?? _networkManager?.contentLoader?._player?.PartyInfo;
            if (partyInfo == null)
                return false;

            int? localPlayerId = _networkManager?.contentLoader?._player?.PlayerId;
            if (!localPlayerId.HasValue)
                return false;

            // A LeaderId of 0 or below is treated as unset, so the check falls through to the
            // name-based member lookup instead of failing.
            if (partyInfo.LeaderId > 0 && partyInfo.LeaderId == localPlayerId.Value)
                return true;

            // Fallback when LeaderId was omitted in update payload
            if (partyInfo.Members != null)
            {
                string localPlayerName = _networkManager?.contentLoader?._player?.Name;
                if (!string.IsNullOrWhiteSpace(localPlayerName))
                {
                    var self = partyInfo.Members.FirstOrDefault(m =>
                        string.Equals(m.Name, localPlayerName, StringComparison.OrdinalIgnoreCase));
                    if (self != null && self.IsLeader)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True only when there is an active invite and its sender name matches the context-menu
        /// target, ignoring case.
        /// </summary>
        private bool HasInviteFromTargetPlayer()
        {
            if (!hasActivePartyInvite || string.IsNullOrWhiteSpace(partyInviteFromPlayer))
                return false;

            string targetPlayerName = _contextMenuTargetPlayer?.name;
            if (string.IsNullOrWhiteSpace(targetPlayerName))
                return false;

            return string.Equals(targetPlayerName, partyInviteFromPlayer, StringComparison.OrdinalIgnoreCase);
        }

        private bool HasPendingInviteToTargetPlayer()
        {
            if (!hasPendingSentPartyInvite || string.IsNullOrWhiteSpace(pendingSentPartyInviteTarget))
                return false;

            string targetPlayerName = _contextMenuTargetPlayer?.name;
            if (string.IsNullOrWhiteSpace(targetPlayerName))
                return false;

            return string.Equals(targetPlayerName, pendingSentPartyInviteTarget, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Records one outgoing invite. A new call overwrites the previous target, so only the
        /// latest invite counts as pending. Blank names are ignored.
        /// </summary>
        private void TrackPendingSentPartyInvite(string targetName)
        {
            if (string.IsNullOrWhiteSpace(targetName))
                return;

            hasPendingSentPartyInvite = true;
            pendingSentPartyInviteTarget = targetName;
        }

        /// <summary>
        /// Called without a name, it clears the pending invite unconditionally. Called with a name,
        /// it clears only if that name matches the stored target, ignoring case, so a response
        /// about a different player leaves the pending invite in place.
        /// </summary>
        private void ClearPendingSentPartyInvite(string targetName = null, string reason = "unknown")
        {
            if (!hasPendingSentPartyInvite)
                return;

            if (!string.IsNullOrWhiteSpace(targetName) &&
                !string.Equals(targetName, pendingSentPartyInviteTarget, StringComparison.OrdinalIgnoreCase))
                return;

            hasPendingSentPartyInvite = false;
            pendingSentPartyInviteTarget = "";
        }

        /// <summary>
        /// Lets a party update show that the invited player has joined, by matching member names
        /// against the pending target, ignoring case. Null members and blank names are skipped.
        /// </summary>
        private bool IsPendingInviteTargetNowPartyMember(PartyInfo partyInfo)
        {
            if (!hasPendingSentPartyInvite || string.IsNullOrWhiteSpace(pendingSentPartyInviteTarget))
                return false;
            if (partyInfo?.Members == null || partyInfo.Members.Count == 0)
                return false;

            return partyInfo.Members.Any(member =>
                !string.IsNullOrWhiteSpace(member?.Name) &&
                string.Equals(member.Name, pendingSentPartyInviteTarget, StringComparison.OrdinalIgnoreCase));
        }

        public bool HasInviteFromCreature(string creatureName)
        {
            if (!hasActivePartyInvite || string.IsNullOrWhiteSpace(partyInviteFromPlayer))
                return false;

            if (string.IsNullOrWhiteSpace(creatureName))
                return false;

            return string.Equals(creatureName, partyInviteFromPlayer, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsContextMenuTargetSelf()
        {
            string targetPlayerName = _contextMenuTargetPlayer?.name;
            string localPlayerName = _networkManager?.contentLoader?._player?.Name;
            if (string.IsNullOrWhiteSpace(targetPlayerName) || string.IsNullOrWhiteSpace(localPlayerName))
                return false;

            return string.Equals(targetPlayerName, localPlayerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A party counts as active if it has a non-blank Id, or, failing that, at least one
        /// member.
        /// </summary>
        private bool PlayerHasActiveParty()
        {
            var partyInfo = _networkManager?.CurrentParty ?? _networkManager?.contentLoader?._player?.PartyInfo;
            if (partyInfo == null)
                return false;

            if (!string.IsNullOrWhiteSpace(partyInfo.Id))
                return true;

            return partyInfo.Members != null && partyInfo.Members.Count > 0;
        }

        /// <summary>
        /// Recomputes the option list on each call, so the height always matches what
        /// DrawPartyContextMenu would draw right now.
        /// </summary>
        internal int GetPartyContextMenuHeight()
        {
            return GetPartyContextOptions().Count * FriendContextLineHeight;
        }

        /// <summary>
        /// If the current state yields no options, the menu closes itself here. Its rectangle
        /// height is resized to the option count every frame, because options can change while the
        /// menu is open.
        /// </summary>
        private void DrawPartyContextMenu()
        {
            if (!showPartyContextMenu)
                return;

            var options = GetPartyContextOptions();
            if (options.Count == 0)
            {
                showPartyContextMenu = false;
                return;
            }

            int lineHeight = FriendContextLineHeight;
            partyMenuRect.Height = options.Count * lineHeight;
            spriteBatch.Begin();
            spriteBatch.Draw(CreateRectangleTexture(partyMenuRect.Width, partyMenuRect.Height, Color.DarkSlateGray * 0.9f), partyMenuRect, Color.White);

            for (int i = 0; i < options.Count; i++)
            {
                Vector2 textPos = partyMenuPos + new Vector2(5, i * lineHeight + 5);
                spriteBatch.DrawString(smallFont, options[i], textPos, Color.White);

                // Separators are drawn only between entries, so three options get two black lines
                // at lineHeight and 2 × lineHeight below the menu top.
                if (i < options.Count - 1)
                {
                    int lineY = (int)partyMenuPos.Y + (i + 1) * lineHeight;
                    spriteBatch.Draw(CreateRectangleTexture(partyMenuRect.Width, 1, Color.Black), new Vector2(partyMenuPos.X, lineY), Color.White);
                }
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Purchases are sent as NPC dialogue responses. Only stackable items with a count above 1
        /// add a quantity suffix, for example "choice x5". In every other case the bare choice
        /// string is sent and count is ignored.
        /// </summary>
        private void SendBuyItemToServer(VendorItem vendorItem, int count = 1)
        {
            bool allowsCountRequest = _networkManager.contentLoader._gameData?.GetItemType(vendorItem.Sid)?.IsStackable == true;
            if (allowsCountRequest && count > 1)
            {
                var baseChoice = vendorItem.ChoiceString;
                string response = $"{baseChoice} x{count}";
                SendOptionClickToServer(response);
                return;
            }

            SendOptionClickToServer(vendorItem.ChoiceString);
        }

        private void SendRemoveQuestToServer(string questName)
        {
            var requestObj = new { clientRequest = "removeQuest", questName = questName };
            string jsonMessage = JsonConvert.SerializeObject(requestObj);
            _networkManager.SendMessageAsync(jsonMessage);
        }

        private void ShowConfirmationDialog(string message, Action onConfirm)
        {
            onConfirm();
        }
        /// <summary>
        /// Builds a square of InteractionClickAreaSize centred on the creature's screen position,
        /// then moved by the configured X/Y offsets. This is the base hit box that the mouse test
        /// and display rectangle share.
        /// </summary>
        public Rectangle GetInteractionClickRect(Vector2 worldPosition, Rectangle frameArea, float scale)
        {
            var screenPos = _networkManager.contentLoader.Renderer.WorldToScreenPosition(worldPosition, frameArea, scale);
            int offsetX = InteractionClickOffsetX;
            int offsetY = InteractionClickOffsetY;
            return new Rectangle(
                (int)(screenPos.X - InteractionClickAreaSize / 2f + offsetX),
                (int)(screenPos.Y - InteractionClickAreaSize / 2f + offsetY),
                InteractionClickAreaSize,
                InteractionClickAreaSize
            );
        }

        public Rectangle GetInteractionClickDisplayRect(Vector2 worldPosition, Rectangle frameArea, float scale)
        {
            var rect = GetInteractionClickRect(worldPosition, frameArea, scale);
            // Moved up by the same amount that IsMouseInInteractionArea adds to the mouse Y.
            // Testing the shifted mouse against the base rectangle is therefore the same as
            // testing the raw mouse against this display rectangle.
            rect.Y -= InteractionMouseYAdjust;
            return rect;
        }

        public bool IsMouseInInteractionArea(Point mousePosition, Vector2 worldPosition, Rectangle frameArea, float scale)
        {
            var adjustedMouse = new Point(mousePosition.X, mousePosition.Y + InteractionMouseYAdjust);
            return GetInteractionClickRect(worldPosition, frameArea, scale).Contains(adjustedMouse);
        }

        /// <summary>
        /// Same hit geometry as NPC interaction (player sprite vs cursor). Used for right-click creature menu.
        /// </summary>
        public Creature? FindCreatureAtMouse(Point mousePosition, int floorZ, Func<Creature, bool>? filter = null)
        {
            var list = _networkManager?.contentLoader?.CurrentCreatures;
            if (list == null)
                return null;

            Creature? best = null;
            float bestDist = float.MaxValue;
            foreach (var creature in list.ToList())
            {
                if (creature?.Location == null || creature.Location.Z != floorZ)
                    continue;
                if (filter != null && !filter(creature))
                    continue;
                if (!IsMouseInInteractionArea(mousePosition, creature.CurrentPosition, Game1._frameArea, Game1.scaleFactor))
                    continue;

                var click = GetInteractionClickDisplayRect(creature.CurrentPosition, Game1._frameArea, Game1.scaleFactor);
                float d = Vector2.Distance(
                    new Vector2(click.Center.X, click.Center.Y),
                    new Vector2(mousePosition.X, mousePosition.Y));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = creature;
                }
            }
            return best;
        }

        private bool TryHandleNpcInteraction(Point mousePosition, Point intWorldPosition)
        {
            // Takes the first creature in list order that passes the checks, not the nearest. Dead
            // creatures, players and creatures on other floors are skipped, and the hit test uses
            // the creature's tile Location.
            var closestNPC = _networkManager.contentLoader.CurrentCreatures.FirstOrDefault(npc =>
            {
                if (npc.IsDead)
                    return false;
                if (_networkManager.IsPlayer(npc))
                    return false;
                if (npc.Location?.Z != _networkManager.contentLoader._player?.PosZ)
                    return false;
                var worldPos = new Vector2(npc.Location.X, npc.Location.Y);
                return IsMouseInInteractionArea(mousePosition, worldPos, Game1._frameArea, Game1.scaleFactor);
            });

            if (closestNPC != null)
            {
                var player = _networkManager?.contentLoader?._player;
                // If the player is missing at this point, the NPC dialogue flag is cleared and the
                // click is reported as not handled.
                if (player == null || closestNPC.Location.Z != player.PosZ)
                {
                    DrawNpcinteraction = false;
                    return false;
                }

                // The name is stored before the request is sent so that later dialogue handling
                // knows which NPC is active.
                _activeNpcName = closestNPC.name;
                SendNpcClickToServer(closestNPC.name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Opens the shared context menu at the cursor when the click lands on a spell slot. The
        /// rectangle uses the fixed menu width and height fields.
        /// </summary>
        private bool TryHandleSpellSlotContextMenu(Point mousePosition)
        {
            if (!TryGetSpellSlotIndexAt(mousePosition, out int spellSlotIndex))
                return false;
            showContextMenu = true;
            contextMenuPosition = new Vector2(mousePosition.X, mousePosition.Y);
            contextMenuRectangle = new Rectangle(
                (int)contextMenuPosition.X,
                (int)contextMenuPosition.Y,
                contextMenuWidth,
                contextMenuHeight);
            return true;
        }
        private void DrawScrollableNpcText(
            Rectangle viewport,
            string text,
            SpriteFont font,
            Color color)
        {
            // Recorded first so that the current viewport is known during drawing. It is reset to
            // Rectangle.Empty at the end when the text fits, so it stays set only while scrolling
            // is possible.
            _npcScrollViewportRect = viewport;
            // --- scroll wheel ---
            MouseState ms = Mouse.GetState();
            if (viewport.Contains(ms.Position))
            {
                // The wheel value is cumulative, so only the change since the last frame is used,
                // halved. A delta of +120 scrolls 60 pixels toward the top.
                int delta = ms.ScrollWheelValue - _prevWheel;
                if (delta != 0)
                    _npcScroll -= delta / 2;
            }
            // The baseline is updated even when the mouse is outside the viewport, so wheel
            // movement made elsewhere is not applied on re-entry.
            _prevWheel = ms.ScrollWheelValue;

            // The wrap width is 12 pixels less than the viewport, which leaves room for the
            // 10-pixel scrollbar drawn at the right edge.
            var lines = WrapLines(font, text, viewport.Width - 12);
            int lineH = font.LineSpacing;
            int totalH = Math.Max(lineH, lines.Count * lineH);

            // Example: 20 lines at 16 pixels give totalH 320. In a 200-pixel viewport, maxScroll
            // is 120, and the clamp keeps the offset between 0 and 120.
            int maxScroll = Math.Max(0, totalH - viewport.Height);
            _npcScroll = Math.Clamp(_npcScroll, 0, maxScroll);

            var gd = spriteBatch.GraphicsDevice;
            var oldScissor = gd.ScissorRectangle;
            // The scissor rectangle must be set before Begin with the scissor-enabled rasterizer
            // state, so partly visible lines are clipped to the viewport. It is restored after End
            // so that later draws are not clipped.
            gd.ScissorRectangle = viewport;

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp,
                              null, _rsScissorOn);

            float y = viewport.Y - _npcScroll;   // may be negative
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines that lie fully above the viewport are skipped but still advance y, so each
                // remaining line keeps its correct offset.
                if (y + lineH < viewport.Y)
                {
                    y += lineH;
                    continue;          // still above
                }
                if (y > viewport.Bottom)
                    break;             // we are below – stop drawing

                spriteBatch.DrawString(font, lines[i],
                      new Vector2(viewport.X, (int)y),
                      color);
                y += lineH;
            }
            spriteBatch.End();
            gd.ScissorRectangle = oldScissor;
            if (totalH > viewport.Height)
            {
                int barW = 10;
                Rectangle track = new(
                    viewport.Right - barW,     // x
                    viewport.Y,                 // y
                    barW,                       // width
                    viewport.Height);            // height

                // Continuing the example: the ratio is 200/320 = 0.625, so the thumb is 125 pixels
                // high (at least 20) and thumbMaxY is 75. A scroll of 60 out of 120 puts the thumb
                // 37 pixels down the track.
                float ratio = viewport.Height / (float)totalH;   // visible height / total
                int thumbH = Math.Max(20, (int)(track.Height * ratio));
                int thumbMaxY = track.Height - thumbH;
                int thumbY = track.Y + (maxScroll == 0 ? 0 : (int)(_npcScroll / (float)maxScroll * thumbMaxY));

                Rectangle thumb = new(track.X, thumbY, barW, thumbH);
                _npcScrollbarTrackRect = track;
                _npcScrollbarThumbRect = thumb;

                spriteBatch.Begin();
                spriteBatch.Draw(_px, track, new Color(0, 0, 0, 90));   // semi‑transparent rail
                spriteBatch.Draw(_px, thumb, Color.White * 0.9f);    // thumb
                spriteBatch.End();
            }
            else
            {
                _npcScrollbarTrackRect = Rectangle.Empty;
                _npcScrollbarThumbRect = Rectangle.Empty;
                _npcScrollViewportRect = Rectangle.Empty;
            }
        }

        /// <summary>
        /// Greedy word wrap. The text is split into paragraphs on newlines, with CRLF normalised to
        /// LF, and a blank paragraph becomes an empty line. Words are added while the measured line
        /// fits within maxWidth minus 2.
        /// </summary>
        private static List<string> WrapLines(SpriteFont font, string text, float maxWidth)
        {
            var lines = new List<string>();
            float wrapWidth = maxWidth - 2f; // allow slight under-wrap to avoid looking overflowed
            foreach (string paragraph in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (string.IsNullOrWhiteSpace(paragraph))
                {
                    lines.Add(string.Empty);
                    continue;
                }
                string[] words = paragraph.Split(' ');
                string current = "";
                foreach (string w in words)
                {
                    string test = string.IsNullOrEmpty(current) ? w : current + " " + w;
                    if (font.MeasureString(test).X <= wrapWidth)
                        current = test;
                    else
                    {
                        if (!string.IsNullOrEmpty(current))
                            lines.Add(current);
                        // A single word wider than the limit is broken character by character. Its
                        // last piece becomes the current line, so the following words can still
                        // join it.
                        if (font.MeasureString(w).X > wrapWidth)
                        {
                            string piece = "";
                            foreach (char c in w)
                            {
                                string candidate = piece + c;
                                if (font.MeasureString(candidate).X > wrapWidth)
                                {
                                    if (!string.IsNullOrEmpty(piece))
                                        lines.Add(piece);
                                    piece = c.ToString();
                                }
                                else
                                    piece = candidate;
                            }
                            current = piece;
                        }
                        else
                            current = w;
                    }
                }
                if (!string.IsNullOrEmpty(current))
                    lines.Add(current);
            }
            return lines;
        }
    }
}
