/*
 * Draws the player's equipment window, the open backpack windows and item tooltips, and tracks
 * which key binding is being changed. Each draw records the rectangles it lays out (slots,
 * windows, close icons, items) in shared fields, and hover and hit tests such as HandleMouseHover
 * and IsPointOverAnyOpenBackpack read them later. Open backpacks live in openBackpackWindows:
 * toggles add or remove entries, LayoutOpenBackpackWindows cascades them when any lacks a
 * position, and DrawBackpackWindow drops entries whose backpack is no longer equipped. Rebinding
 * uses one isChanging flag per binding, which marks the setting that AssignSelectedKeyBinding
 * overwrites before it clears every flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.Client;
using TheGame.GameFolder;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>Item-Details im Hover-Overlay; dieselbe Hintergrundbox und Proportionen wie der Gegenstandstooltip.</summary>
        private void DrawVendorItemTooltip(GameFolder.VendorItem vendorItem, Vector2 position)
        {
            // Without a font nothing can be measured, so the method returns before Begin and no
            // Begin/End pair is left open.
            if (StandardFont == null) return;
            // Opens and closes its own batch, so the caller must not have a batch open when it
            // calls this method.
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);

            // Null name or description becomes an empty string so MeasureString and DrawString get
            // a valid string; an empty string measures zero width.
            string itemName = vendorItem.Name ?? "";
            string itemDescription = vendorItem.Description ?? "";
            Vector2 nameSize = StandardFont.MeasureString(itemName);
            Vector2 descriptionSize = StandardFont.MeasureString(itemDescription);
            int padding = 10;
            // The box is as wide as the longer text plus padding on both sides, and as tall as
            // both text lines plus padding above, between and below. Example: name 100x20,
            // description 150x20, padding 10 give a 170x70 box.
            int tooltipWidth = (int)Math.Max(nameSize.X, descriptionSize.X) + padding * 2;
            int tooltipHeight = (int)(nameSize.Y + descriptionSize.Y) + padding * 3;
            Rectangle backgroundRect = new Rectangle((int)position.X, (int)position.Y, tooltipWidth, tooltipHeight);
            // A new black texture of the tooltip's size is made on every call and tinted to 80 %
            // opacity by the multiplied colour.
            spriteBatch.Draw(CreateRectangleTexture(tooltipWidth, tooltipHeight, Color.Black * 0.8f), backgroundRect, Color.White);
            Vector2 textPosition = position + new Vector2(padding, padding);
            spriteBatch.DrawString(StandardFont, itemName, textPosition, Color.White);
            // The description starts half a padding below the name. With the example sizes it is
            // drawn at y = position.Y + 10 + 20 + 5.
            textPosition.Y += nameSize.Y + padding / 2;
            spriteBatch.DrawString(StandardFont, itemDescription, textPosition, Color.LightGray);

            spriteBatch.End();
        }

        /// <summary>Hover-Erkennung für das Ausrüstungsfenster (Tooltip bei Gegenständen).</summary>
        private void HandleMouseHover()
        {
            // Hover state is reset before the scan, so a frame whose mouse is over no filled slot
            // clears the tooltip that DrawEquipmentWindow would show.
            MouseState mouseState = Mouse.GetState();
            var mousePosition = mouseState.Position;
            isHoveringOverEquipmentSlot = false;
            hoveredEquipmentItem = null;

            // equipmentSlotRectangles is filled by DrawEquipmentWindow, so this test uses the
            // rectangles from the latest equipment draw.
            foreach (var slot in equipmentSlotRectangles)
            {
                var equipmentSlot = slot.Key;
                var rectangle = slot.Value;

                // A slot counts only when the mouse is inside it and it holds an item whose Sid is
                // positive; empty slots and Sid 0 or below show no tooltip.
                if (rectangle.Contains(mousePosition) && TryGetPlayerEquipment(equipmentSlot, out var item) && item != null && item.Sid > 0)
                {
                    hoveredEquipmentItem = item;

                    var viewport = spriteBatch.GraphicsDevice.Viewport;
                    var screenWidth = viewport.Width;
                    var screenHeight = viewport.Height;

                    // If the font is missing, hoveredEquipmentItem has already been set but
                    // isHoveringOverEquipmentSlot stays false, so DrawEquipmentWindow draws no
                    // tooltip.
                    if (StandardFont == null) return;
                    string itemName = item.Name ?? "";
                    string itemDescription = item.Description ?? "";
                    Vector2 nameSize = StandardFont.MeasureString(itemName);
                    Vector2 descriptionSize = StandardFont.MeasureString(itemDescription);
                    int padding = 10;
                    // Same size rule as DrawVendorItemTooltip, so this position matches the box
                    // the tooltip draw will produce.
                    int tooltipWidth = (int)Math.Max(nameSize.X, descriptionSize.X) + padding * 2;
                    int tooltipHeight = (int)(nameSize.Y + descriptionSize.Y) + padding * 3;
                    // The tooltip sits 10px below and right of the cursor and is pulled back
                    // inside the viewport when it would overflow. Example: width 800, tooltip 200,
                    // mouse x 700 gives x 710, and 910 > 800 moves it to 800 − 200 − 10 = 590.
                    Vector2 tooltipPos = new Vector2(mousePosition.X + 10, mousePosition.Y + 10);
                    if (tooltipPos.X + tooltipWidth > screenWidth)
                        tooltipPos.X = screenWidth - tooltipWidth - 10;
                    if (tooltipPos.Y + tooltipHeight > screenHeight)
                        tooltipPos.Y = screenHeight - tooltipHeight - 10;

                    tooltipPosition = tooltipPos;
                    isHoveringOverEquipmentSlot = true;
                    // The first matching slot wins and the scan stops; the slots do not overlap,
                    // so only one can match.
                    break;
                }
            }
        }

        /// <summary>
        /// True while any binding is waiting for a new key; each flag stands for exactly one
        /// setting in _settings.
        /// </summary>
        internal bool IsChangingAnyKeyBinding()
        {
            return isChangingOpenSpellsHotkey 
                || isChangingOpenInventoryHotkey
                || isChangingOpenEquipmentHotkey 
                || isChangingOpenQuestLogHotkey 
                || isChangingOpenFriendsListHotkey 
                || isChangingMoveUpKey 
                || isChangingMoveUpKeySecondary 
                || isChangingMoveDownKey 
                || isChangingMoveDownKeySecondary 
                || isChangingMoveLeftKey 
                || isChangingMoveLeftKeySecondary 
                || isChangingMoveRightKey 
                || isChangingMoveRightKeySecondary;
        }

        /// <summary>
        /// Returns the key currently bound to the setting being changed. If several flags were set,
        /// the first in this order wins; null means no rebinding is active.
        /// </summary>
        private Keys? GetCurrentKeyBeingChanged()
        {
            if (isChangingOpenSpellsHotkey) return _settings.OpenSpellsHotkey;
            if (isChangingOpenInventoryHotkey) return _settings.OpenInventoryHotkey;
            if (isChangingOpenEquipmentHotkey) return _settings.OpenEquipmentHotkey;
            if (isChangingOpenQuestLogHotkey) return _settings.OpenQuestLogHotkey;
            if (isChangingOpenFriendsListHotkey) return _settings.OpenFriendsListHotkey;
            if (isChangingMoveUpKey) return _settings.MoveUpKey;
            if (isChangingMoveUpKeySecondary) return _settings.MoveUpKeySecondary;
            if (isChangingMoveDownKey) return _settings.MoveDownKey;
            if (isChangingMoveDownKeySecondary) return _settings.MoveDownKeySecondary;
            if (isChangingMoveLeftKey) return _settings.MoveLeftKey;
            if (isChangingMoveLeftKeySecondary) return _settings.MoveLeftKeySecondary;
            if (isChangingMoveRightKey) return _settings.MoveRightKey;
            if (isChangingMoveRightKeySecondary) return _settings.MoveRightKeySecondary;

            return null;
        }

        /// <summary>
        /// True when some binding already uses key. A match equal to ignoreExistingKey is skipped,
        /// so when key equals ignoreExistingKey every match is skipped and the result is false.
        /// </summary>
        private bool IsKeyAssigned(Keys key, Keys? ignoreExistingKey = null)
        {
            // The array lists all thirteen bindings, the same ones the isChanging flags cover. A
            // new binding has to be added here, to the flags and to every method in this group.
            return new[]
            {
                _settings.OpenSpellsHotkey,
                _settings.OpenInventoryHotkey,
                _settings.OpenEquipmentHotkey,
                _settings.OpenQuestLogHotkey,
                _settings.OpenFriendsListHotkey,
                _settings.MoveUpKey,
                _settings.MoveUpKeySecondary,
                _settings.MoveDownKey,
                _settings.MoveDownKeySecondary,
                _settings.MoveLeftKey,
                _settings.MoveLeftKeySecondary,
                _settings.MoveRightKey,
                _settings.MoveRightKeySecondary
            }.Any(assignedKey => assignedKey == key && (!ignoreExistingKey.HasValue || assignedKey != ignoreExistingKey.Value));
        }

        /// <summary>
        /// Clears every rebinding flag, ending any rebinding; AssignSelectedKeyBinding calls it
        /// after it writes the new key.
        /// </summary>
        private void ResetChangingKeyFlags()
        {
            isChangingOpenSpellsHotkey = false;
            isChangingOpenInventoryHotkey = false;
            isChangingOpenEquipmentHotkey = false;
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
        }

        /// <summary>
        /// Writes newKey into the setting whose flag is set, checking in the same order as
        /// GetCurrentKeyBeingChanged; nothing here checks for a clash with IsKeyAssigned.
        /// </summary>
        private void AssignSelectedKeyBinding(Keys newKey)
        {
            if (isChangingOpenSpellsHotkey) _settings.OpenSpellsHotkey = newKey;
            else if (isChangingOpenInventoryHotkey) _settings.OpenInventoryHotkey = newKey;
            else if (isChangingOpenEquipmentHotkey) _settings.OpenEquipmentHotkey = newKey;
            else if (isChangingOpenQuestLogHotkey) _settings.OpenQuestLogHotkey = newKey;
            else if (isChangingOpenFriendsListHotkey) _settings.OpenFriendsListHotkey = newKey;
            else if (isChangingMoveUpKey) _settings.MoveUpKey = newKey;
            else if (isChangingMoveUpKeySecondary) _settings.MoveUpKeySecondary = newKey;
            else if (isChangingMoveDownKey) _settings.MoveDownKey = newKey;
            else if (isChangingMoveDownKeySecondary) _settings.MoveDownKeySecondary = newKey;
            else if (isChangingMoveLeftKey) _settings.MoveLeftKey = newKey;
            else if (isChangingMoveLeftKeySecondary) _settings.MoveLeftKeySecondary = newKey;
            else if (isChangingMoveRightKey) _settings.MoveRightKey = newKey;
            if (isChangingMoveRightKeySecondary) _settings.MoveRightKeySecondary = newKey;

            // Clearing every flag afterwards makes IsChangingAnyKeyBinding false, so the next key
            // press is no longer captured as a binding.
            ResetChangingKeyFlags();
        }

        /// <summary>
        /// Draws only and does not call Begin, so the caller must have begun the sprite batch.
        /// </summary>
        public void DrawCloseicon(Vector2 drawLootPos)
        {         
            // The icon sits 70px right of drawLootPos and is centred vertically on drawLootPos.Y +
            // 15; the integer half-height rounds down for odd heights.
            Vector2 closeIconPosition = new Vector2(drawLootPos.X + 70 , drawLootPos.Y + 15 - closeTexture.Height / 2);
            spriteBatch.Draw(closeTexture, closeIconPosition, Color.White);

            closeIconRectangle = new Rectangle((int)closeIconPosition.X, (int)closeIconPosition.Y, closeTexture.Width, closeTexture.Height);
            // Both closeIconRectangle and closeIconRectangle_Loot get the same rectangle, so hit
            // tests on either field see this icon.
            closeIconRectangle_Loot = closeIconRectangle;
        }

        public void DrawEquipmentWindow(GameTime gameTime)
        {
            var vp = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = vp.Width;
            int screenHeight = vp.Height;

            // The window is drawn at half the global scale factor; every slot offset below is a
            // fraction of this scaled size, so the layout scales with the window.
            float scale = Game1.scaleFactor * 0.5f;

            // Size of the window when displayed
            float scaledWidth = EquipmentwindowTexture.Width * scale;
            float scaledHeight = EquipmentwindowTexture.Height * scale;

            // The window is centred on screen only once; after that equipmentWindowPosition is
            // kept, so a changed position persists over later draws.
            if (!equipmentWindowPositionSet)
            {
                equipmentWindowPosition = new Vector2(screenWidth / 2f - scaledWidth / 2f, screenHeight / 2f - scaledHeight / 2f);
                equipmentWindowPositionSet = true;
            }

            Vector2 equipmentWindowDrawPos = equipmentWindowPosition;

            // The frame sits left of the window by 7.5 % of the scaled frame width and 100 scaled
            // pixels above it.
            Vector2 openFrameWindowPos = new Vector2(equipmentWindowDrawPos.X - FrameTexture.Width * 0.075f * scale, equipmentWindowDrawPos.Y - 100f * scale);

            // Nothing is drawn or recorded unless the window is open and a player is loaded.
            // equipmentSlotRectangles then keeps its last contents for HandleMouseHover.
            if (Drawequipment == true && _networkManager.contentLoader._player != null)
            {
                float windowWidth = scaledWidth;
                float windowHeight = scaledHeight;

                // Proportions based on the original image
                float leftColumnX = windowWidth * 0.95f;   // Left column (Gloves, etc.)
                // The 0.10 column holds Head through Bracer and the 0.95 column holds Gloves
                // through Trinket. Both hands share row7Y and are placed by the hand X values.
                float rightColumnX = windowWidth * 0.10f;  // Right column (Head, Necklace, ...)
                float rightHandX = windowWidth * 0.62f;    // Right hand
                float leftHandX = windowWidth * 0.41f;     // Left hand

                float row1Y = windowHeight * 0.35f;        // erste Reihe mehr Platz nach unten zur Kopfzeile
                float row2Y = windowHeight * 0.52f;
                float row3Y = windowHeight * 0.66f;
                float row4Y = windowHeight * 0.81f;
                float row5Y = windowHeight * 0.96f;
                // Rows 6 and 7 use factors above 1, so before dragOffset they lie below the scaled
                // window height; dragOffset then shifts every slot up by 100 scaled pixels.
                float row6Y = windowHeight * 1.12f;        // 6. Reihe (Bracer, Trinket)
                float row7Y = windowHeight * 1.23f;        // Hände

                // Adding dragOffset to equipmentWindowDrawPos gives openFrameWindowPos, so every
                // slot is actually placed relative to the frame position.
                Vector2 dragOffset = openFrameWindowPos - equipmentWindowDrawPos;

                // The dictionary is rebuilt on each draw, so slot positions follow any change of
                // equipmentWindowPosition or window size.
                equipmentSlotPositions = new Dictionary<EquipmentSlot, Vector2>
                    {
                        // left side
                        { EquipmentSlot.Head,     equipmentWindowDrawPos + new Vector2(rightColumnX, row1Y) + dragOffset },
                        { EquipmentSlot.Necklace, equipmentWindowDrawPos + new Vector2(rightColumnX, row2Y) + dragOffset },
                        { EquipmentSlot.Shoulder, equipmentWindowDrawPos + new Vector2(rightColumnX, row3Y) + dragOffset },
                        { EquipmentSlot.Chest,    equipmentWindowDrawPos + new Vector2(rightColumnX, row4Y) + dragOffset },
                        { EquipmentSlot.Cape,     equipmentWindowDrawPos + new Vector2(rightColumnX, row5Y) + dragOffset },
                        { EquipmentSlot.Bracer,   equipmentWindowDrawPos + new Vector2(rightColumnX, row6Y) + dragOffset },

                        // right side
                        { EquipmentSlot.Gloves,   equipmentWindowDrawPos + new Vector2(leftColumnX, row1Y) + dragOffset },
                        { EquipmentSlot.Belt,     equipmentWindowDrawPos + new Vector2(leftColumnX, row2Y) + dragOffset },
                        { EquipmentSlot.Pants,    equipmentWindowDrawPos + new Vector2(leftColumnX, row3Y) + dragOffset },
                        { EquipmentSlot.Boots,    equipmentWindowDrawPos + new Vector2(leftColumnX, row4Y) + dragOffset },
                        { EquipmentSlot.Ring,     equipmentWindowDrawPos + new Vector2(leftColumnX, row5Y) + dragOffset },
                        { EquipmentSlot.Trinket,  equipmentWindowDrawPos + new Vector2(leftColumnX, row6Y) + dragOffset },

                        // hands at bottom center
                        { EquipmentSlot.RightHand, equipmentWindowDrawPos + new Vector2(rightHandX, row7Y) + dragOffset },
                        { EquipmentSlot.LeftHand,  equipmentWindowDrawPos + new Vector2(leftHandX, row7Y) + dragOffset }
                    };

                Vector2 equipmentLabelPosition = new Vector2(equipmentWindowDrawPos.X + FrameTexture.Width * 0.2f * scale, equipmentWindowDrawPos.Y - FrameTexture.Height * 0.08f * scale);
                string playerLevelVocation = $"Level {_networkManager.contentLoader._player.Level.Value} {_networkManager.contentLoader._player.Vocation}";
                Vector2 labelSize = smallFont.MeasureString(playerLevelVocation);
                // The label is moved left by a tenth of its measured width, a fixed fraction of
                // its own size rather than an exact centre.
                Vector2 centeredLabelPosition = new Vector2(equipmentLabelPosition.X - labelSize.X * 0.1f, equipmentLabelPosition.Y);

                // DrawOpenFrame gets closeIconRectangle_Equipment by ref. It is called before this
                // method's Begin, outside the batch opened below.
                DrawOpenFrame(Drawequipment, openFrameWindowPos, ref closeIconRectangle_Equipment, _networkManager.contentLoader._player.Name, scale);

                spriteBatch.Begin();

                spriteBatch.Draw(EquipmentwindowTexture, equipmentWindowDrawPos, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);
                spriteBatch.DrawString(smallFont, playerLevelVocation, centeredLabelPosition, Color.White, 0f, Vector2.Zero, 0.8f, SpriteEffects.None, 0f);

                // Slot rectangles are cleared and filled again during this draw, so removed or
                // moved slots leave no stale hit areas.
                equipmentSlotRectangles.Clear();
                // Example: slotSize 40 at scale 0.5 gives 20px slots, and an item is centred at
                // slotPosition + 10.
                int slotSizeScaled = (int)(slotSize * scale);

                foreach (var slotPair in equipmentSlotPositions)
                {
                    EquipmentSlot slot = slotPair.Key;
                    Vector2 slotPosition = slotPair.Value;

                    // draw slot
                    spriteBatch.Draw(CreateRectangleTexture(slotSizeScaled, slotSizeScaled, Color.Transparent),
                                     slotPosition, Color.White);

                    // animated item, if present
                    if (TryGetPlayerEquipment(slot, out var item) && item != null)
                    {
                        var centerPosition = new Vector2(
                            slotPosition.X + slotSizeScaled / 2,
                            slotPosition.Y + slotSizeScaled / 2);

                        DrawEquipmentSprites(spriteBatch, centerPosition, item.Sid, gameTime, scale);
                    }

                    // store slot rectangle for hover/click
                    var slotRectangle = new Rectangle((int)slotPosition.X, (int)slotPosition.Y, slotSizeScaled, slotSizeScaled);
                    // The rectangle is stored for every slot, filled or not; HandleMouseHover then
                    // checks whether the slot holds an item.
                    equipmentSlotRectangles[slot] = slotRectangle;
                }

                // Check for hover & draw tooltip 
                if (isHoveringOverEquipmentSlot && hoveredEquipmentItem != null && hoveredEquipmentItem.Sid > 0)
                {
                    // The tooltip is drawn inside this batch after all slots, so it appears above
                    // the item sprites, at the position HandleMouseHover chose.
                    DrawTooltip(hoveredEquipmentItem, tooltipPosition);
                }

                spriteBatch.End();
            }
        }

        /// <summary>
        /// Backpack indices 0–3 map to the four backpack slots; any other index falls back to
        /// Backpack1.
        /// </summary>
        private static EquipmentSlot GetEquipmentSlotForBackpackIndex(int index) => index switch
        {
            0 => EquipmentSlot.Backpack1,
            1 => EquipmentSlot.Backpack2,
            2 => EquipmentSlot.Backpack3,
            3 => EquipmentSlot.Backpack4,
            _ => EquipmentSlot.Backpack1,
        };

        /// <summary>
        /// Same mapping as the slot lookup, returning storage names; out-of-range indices also fall
        /// back to the first backpack.
        /// </summary>
        private static string GetBackpackStorageName(int index) => index switch
        {
            0 => "backpack1",
            1 => "backpack2",
            2 => "backpack3",
            3 => "backpack4",
            _ => "backpack1",
        };

        /// <summary>
        /// Unlike the two lookups above, an unknown index returns null, and DrawBackpackWindow then
        /// draws no items.
        /// </summary>
        private static List<InventoryItem>? GetBackpackItems(InventoryData inventory, int index) => index switch
        {
            0 => inventory.Backpack1,
            1 => inventory.Backpack2,
            2 => inventory.Backpack3,
            3 => inventory.Backpack4,
            _ => null,
        };

        /// <summary>
        /// Opens the window for this backpack, or closes it if it is already open, so each index
        /// appears at most once through this method.
        /// </summary>
        private void ToggleBackpackWindow(int backpackIndex)
        {
            var existing = openBackpackWindows.Find(w => w.BackpackIndex == backpackIndex);
            if (existing != null)
            {
                openBackpackWindows.Remove(existing);
                return;
            }
            // A new window starts with PositionInitialized false, which makes the next
            // DrawBackpackWindow run the layout.
            openBackpackWindows.Add(new OpenBackpackWindow { BackpackIndex = backpackIndex });
        }

        private void CloseBackpackWindow(int backpackIndex) =>
            openBackpackWindows.RemoveAll(w => w.BackpackIndex == backpackIndex);

        private void CloseAllBackpackWindows() => openBackpackWindows.Clear();

        private bool IsPointOverAnyOpenBackpack(Point point)
        {
            foreach (var w in openBackpackWindows)
            {
                // A window not yet drawn has an empty WindowRect and is skipped, so it cannot
                // capture the point.
                if (w.WindowRect.Width > 0 && w.WindowRect.Height > 0 && w.WindowRect.Contains(point))
                    return true;
            }
            return false;
        }

        private bool TryGetBackpackScaledSize(int backpackIndex, out int scaledWidth, out int scaledHeight)
        {
            scaledWidth = scaledHeight = 0;
            var equipSlot = GetEquipmentSlotForBackpackIndex(backpackIndex);
            if (!TryGetPlayerEquipment(equipSlot, out var item) || item == null)
                return false;
            // A container size of 6 or 12 picks the matching slot texture; any other size uses the
            // generic inventory texture. DrawBackpackWindow applies the same rule.
            Texture2D? tex = item.ContainerSize == 6 ? backpackSlot6Texture
                : item.ContainerSize == 12 ? backpackSlot12Texture
                : InventorywindowTexture;
            if (tex == null) return false;
            // Backpacks use 0.75 of the scale factor. Example: a 300x200 texture at scale factor 1
            // gives 225x150.
            float s = Game1.scaleFactor * 0.75f;
            scaledWidth = (int)(tex.Width * s);
            scaledHeight = (int)(tex.Height * s);
            return true;
        }

        /// <summary>Cascade from bottom-right: each new open is placed up and left (base, then stack above).</summary>
        private void LayoutOpenBackpackWindows(int screenWidth, int screenHeight)
        {
            // The anchor is 10px from the right edge and 150px above the bottom, leaving room
            // below the windows.
            int right = screenWidth - 10;
            int bottom = screenHeight - 150;
            var sizes = new Dictionary<int, (int W, int H)>();
            foreach (var w in openBackpackWindows)
            {
                if (TryGetBackpackScaledSize(w.BackpackIndex, out int bw, out int bh))
                    sizes[w.BackpackIndex] = (bw, bh);
            }
            // Windows without an equipped backpack or texture get no size, and with none at all
            // the positions stay as they are.
            if (sizes.Count == 0) return;

            var pos = new Dictionary<int, Vector2>();
            // Backpack 0 sits at the bottom-right, 3 to its left with a 12px gap, 1 above 0, and 2
            // above 1 (or above 0 if 1 is closed). Example on 1280x720 with 200x150 windows: 0 at
            // (1070,420), 3 at (858,420), 1 at (1070,258), 2 at (1070,96).
            if (sizes.TryGetValue(0, out var s0))
                pos[0] = new Vector2(right - s0.W, bottom - s0.H);
            if (sizes.TryGetValue(3, out var s3))
            {
                // If backpack 0 is closed, backpack 3 lines up against the right anchor instead.
                float px = pos.TryGetValue(0, out var p0) ? p0.X : right;
                pos[3] = new Vector2(px - 12f - s3.W, bottom - s3.H);
            }
            if (sizes.TryGetValue(1, out var s1))
            {
                float above = pos.TryGetValue(0, out var p0) ? p0.Y - 12f : bottom;
                pos[1] = new Vector2(right - s1.W, above - s1.H);
            }
            if (sizes.TryGetValue(2, out var s2))
            {
                float above = pos.TryGetValue(1, out var p1) ? p1.Y - 12f : pos.TryGetValue(0, out var p0) ? p0.Y - 12f : bottom;
                pos[2] = new Vector2(right - s2.W, above - s2.H);
            }

            // Every open window with a size is repositioned, including ones already placed, so a
            // new window resets the whole cascade.
            foreach (var w in openBackpackWindows)
            {
                if (pos.TryGetValue(w.BackpackIndex, out var p))
                {
                    w.Position = p;
                    w.PositionInitialized = true;
                }
            }
        }

        public void ToggleAllBackpacksHotkey()
        {
            // Opens or closes all at once: if any window is open, all are closed; otherwise every
            // equipped backpack is opened in index order.
            if (openBackpackWindows.Count > 0)
            {
                CloseAllBackpackWindows();
                return;
            }
            for (int i = 0; i < 4; i++)
            {
                var slot = GetEquipmentSlotForBackpackIndex(i);
                if (TryGetPlayerEquipment(slot, out var item) && item != null && !openBackpackWindows.Exists(w => w.BackpackIndex == i))
                    openBackpackWindows.Add(new OpenBackpackWindow { BackpackIndex = i });
            }
        }

        public void DrawBackpackWindow(GameTime gameTime)
        {
            if (openBackpackWindows.Count == 0) return;
            var vp = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = vp.Width;
            int screenHeight = vp.Height;

            // Layout runs only while some window lacks a position, so positions stay fixed until a
            // window is added.
            if (openBackpackWindows.Any(w => !w.PositionInitialized))
                LayoutOpenBackpackWindows(screenWidth, screenHeight);

            // Runs backwards so RemoveAt does not skip the next entry. Earlier windows are drawn
            // last and end up on top.
            for (int wi = openBackpackWindows.Count - 1; wi >= 0; wi--)
            {
                var openWin = openBackpackWindows[wi];
                var equipmentSlot = GetEquipmentSlotForBackpackIndex(openWin.BackpackIndex);
                // A window whose backpack was unequipped is removed here rather than drawn.
                if (!TryGetPlayerEquipment(equipmentSlot, out var backpackItem) || backpackItem == null)
                {
                    openBackpackWindows.RemoveAt(wi);
                    continue;
                }

                Texture2D tex = backpackItem.ContainerSize == 6 ? backpackSlot6Texture
                    : backpackItem.ContainerSize == 12 ? backpackSlot12Texture
                    : InventorywindowTexture;
                float scale = Game1.scaleFactor * 0.75f;
                int w = (int)(tex.Width * scale);
                int h = (int)(tex.Height * scale);
                Vector2 pos = openWin.Position;
                // WindowRect and CloseIconRect are refreshed each frame and are what
                // IsPointOverAnyOpenBackpack and close clicks test against.
                openWin.WindowRect = new Rectangle((int)pos.X, (int)pos.Y, w, h);

                // Each window has its own Begin/End, so one window is fully drawn before the next.
                spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, null);
                int closeW = (int)(closeTexture.Width * scale);
                int closeH = (int)(closeTexture.Height * scale);
                // The close icon sits 26 scaled pixels in from the right edge and 10 scaled pixels
                // down from the top.
                Vector2 closePos = new Vector2(pos.X + w - closeW - 26f * scale, pos.Y + 10f * scale);
                openWin.CloseIconRect = new Rectangle((int)closePos.X, (int)closePos.Y, closeW, closeH);
                spriteBatch.Draw(tex, openWin.WindowRect, Color.White);

                spriteBatch.Draw(closeTexture, openWin.CloseIconRect, Color.White);

                var inventory = _networkManager.contentLoader._player?.Inventory;
                if (inventory != null)
                {
                    var items = GetBackpackItems(inventory, openWin.BackpackIndex);
                    if (items != null)
                    {
                        // Item rectangles are rebuilt on each draw and paired with their
                        // InventoryItem, so a hit test gets back the stored entry.
                        openWin.ItemRectangles.Clear();
                        Vector2 gridStart = pos + new Vector2(20 * scale, 55 * scale);
                        // Items fill six columns left to right, then wrap. Example: index 7 gives
                        // row 1, column 1, at gridStart + (cell, cell).
                        const int gridCols = 6;
                        float cell = 40 * scale;
                        float iconScale = 1f * scale;
                        for (int i = 0; i < items.Count; i++)
                        {
                            int row = i / gridCols;
                            int col = i % gridCols;
                            Vector2 drawPos = gridStart + new Vector2(col * cell, row * cell);
                            GameFolder.Item gameItem = ConvertInventoryItemToItem(items[i]);
                            DrawItemSprite(spriteBatch, drawPos, gameItem, gameTime, iconScale);
                            string nameText = gameItem.Name ?? "";
                            Vector2 nameSize = smallFont.MeasureString(nameText);
                            // The name is centred under the 32px icon footprint, 5px below it.
                            Vector2 namePos = new Vector2(drawPos.X + (32 * iconScale - nameSize.X) / 2, drawPos.Y + 32 * iconScale + 5);
                            Rectangle itemRect = new Rectangle((int)drawPos.X, (int)drawPos.Y, (int)(32 * iconScale), (int)(32 * iconScale));
                            openWin.ItemRectangles.Add((itemRect, items[i]));
                            spriteBatch.DrawString(smallFont, nameText, namePos, Color.White);
                            // A count label appears only for stacks above one and is centred at
                            // the icon's bottom edge.
                            if (gameItem.Count > 1)
                            {
                                nameText = $"x{gameItem.Count}";
                                nameSize = smallFont.MeasureString(nameText);
                                namePos = new Vector2(itemRect.X + (32 * iconScale - nameSize.X) / 2, itemRect.Y + 32 * iconScale);
                                spriteBatch.DrawString(smallFont, nameText, namePos, Color.White);
                            }
                        }
                    }
                }
                spriteBatch.End();
            }
        }

        /// <summary>Bestimmt die Position des Backpack-Rahmens rechts neben dem Orb-Rahmen.</summary>
        /// <returns>Falls <see langword="true"/>, ist <paramref name="backpacksPosition"/> die obere linke Ecke des Backpack-Rahmens.</returns>
        private bool TryGetBackpacksAnchor(out Vector2 backpacksPosition)
        {
            // The output is zero whenever the method returns false, so callers must check the
            // result.
            backpacksPosition = Vector2.Zero;
            if (orbBorderTexture == null)
                return false;

            // Position des Rahmens bestimmen (manaOrbPosition oder manaOrbRect)
            Vector2 framePosition = manaOrbPosition;
            // A zero manaOrbPosition counts as unset, and the mana-orb rectangle is used instead;
            // if that is missing too, there is no anchor.
            if (framePosition == Vector2.Zero)
            {
                if (!TryGetManaOrbRect(out var manaRect))
                    return false;
                framePosition = new Vector2(manaRect.X, manaRect.Y);
            }

            // Backpacks-Rahmen liegt rechts vom Rahmen, 170px unter dessen Oberkante.
            const int backpacksTopOffsetPx = 170;
            // Example: frame at (100,400) with a 120px-wide border gives the backpack frame at
            // (230,570).
            float backpacksFrameX = framePosition.X + 10f;
            float backpacksFrameY = framePosition.Y + backpacksTopOffsetPx;
            backpacksPosition = new Vector2(
                backpacksFrameX + orbBorderTexture.Width,
                backpacksFrameY);
            return true;
        }

        /// <summary>
        /// Drei Fenster-Schaltflächen oben in der Grafik des Backpack-Rahmens, leicht nach oben abgesetzt (Abstand entspricht 2 Spielpixeln).
        /// </summary>
        private void UpdateWindowToggleButtonLayout(Vector2 backpacksPosition)
        {
            // Without the button texture, a 20x20 size is used so the layout still yields
            // rectangles.
            int w = activeEquipmentButtonTexture?.Width ?? 20;
            int h = activeEquipmentButtonTexture?.Height ?? 20;

            const int gap = 1;
            // Gesamtbreite der drei Fenster-Schaltflächen inkl. Abstände, zentriert auf der Breite des Backpack-Asset-Bildes.
            int assetWidth = 4 * (slotSize + 20) - 20;
            int iconsRowWidth = w * 3 + gap * 2;
            float centerX = backpacksPosition.X + (assetWidth - iconsRowWidth) / 2f;

            // The lift is 2px plus a share of the button height set by WindowButtonExtraLiftRatio
            // and rounded to whole pixels.
            int globalPixelRowsAboveBackpackTop = 2 + (int)MathF.Round(h * WindowButtonExtraLiftRatio);
            // Untere Kante der Fenster-Schaltflächen = oberste Pixelzeile des Backpack-Grafikrahmens (höher = kleinere Y).
            float buttonBottom = backpacksPosition.Y - h - globalPixelRowsAboveBackpackTop;

            // Reihenfolge: links nach rechts — Ausrüstung (I), Quests, Bücher (Codex).
            equipmentWindowButtonRect = new Rectangle((int)centerX, (int)buttonBottom, w, h);
            // The buttons are spaced one width plus the gap apart, so the quest-log button starts
            // at centerX + w + 1 and the spell-book button at centerX + 2(w + 1).
            questLogWindowButtonRect = new Rectangle((int)(centerX + w + gap), (int)buttonBottom, w, h);
            spellBookWindowButtonRect = new Rectangle((int)(centerX + 2 * (w + gap)), (int)buttonBottom, w, h);
        }

    }
}
