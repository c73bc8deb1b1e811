/*
 * Draws the keyboard and hotkey settings panels and handles clicks for them and for the mouse,
 * graphics and chat option panels. It also handles NPC dialogue, containers, the backpack and
 * dragging spells onto the action bar. Each draw method works out its layout again on every call
 * and stores the hit rectangles in fields such as moveUpKeyRect, openSpellsHotkeyRect and
 * keyboardBackButtonRect. The matching Handle*Click method then tests the mouse against those
 * fields, so a panel must be drawn before its clicks can land. Starting a rebind clears every
 * isChanging* flag through ResetChangingKeyFlags and then sets one flag, which the draw methods
 * read to highlight a row and show the prompt. A drag starts in HandleActionBarSlotDragging or
 * HandleSpellIconDragging, is moved and dropped in UpdateDrag, and is painted by DrawDraggedIcon.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.Network;
using Newtonsoft.Json;
using System.Net.Sockets;
using static TheGame.Network.NetworkManager;
using System.Linq;
using TheGame.Client;
using TheGame.GameFolder;
using TheGame.Game;
using TheGame;
using System.Linq.Expressions;
using System.Reflection;
using MonoGame.Framework.Utilities;
using MonoGame;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Opens and closes its own SpriteBatch batch, so it has to be called outside any other
        /// Begin/End pair, because SpriteBatch throws when Begin is called twice.
        /// </summary>
        private void DrawKeyboardSettings()
        {
            spriteBatch.Begin();

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            // The window takes its size from the background art so the rows line up with it, and
            // falls back to 400x430 when that texture is missing. For example, on a 1280x720
            // viewport a 400x430 window sits at (440,145) after integer division.
            int windowWidth = menu1BackgroundTexture != null ? menu1BackgroundTexture.Width : 400;
            int windowHeight = menu1BackgroundTexture != null ? menu1BackgroundTexture.Height : 430;
            Vector2 windowPosition = new Vector2(
                (screenWidth - windowWidth) / 2,
                (screenHeight - windowHeight) / 2);

            if (menu1BackgroundTexture != null)
            {
                spriteBatch.Draw(menu1BackgroundTexture, windowPosition, Color.White);
            }
            else
            {
                // Without the background texture, a plain dark gray panel of the fallback size
                // fills the same area.
                spriteBatch.Draw(CreateRectangleTexture(windowWidth, windowHeight, Color.DarkGray),
                    new Rectangle((int)windowPosition.X, (int)windowPosition.Y, windowWidth, windowHeight), Color.White);
            }

            Vector2 headerPosition = new Vector2(windowPosition.X + 22f, windowPosition.Y + 18f);
            Vector2 instructionPosition = new Vector2(windowPosition.X + 22f, windowPosition.Y + 40f);

            spriteBatch.DrawString(StandardFont, "Keyboard Settings", headerPosition, Color.White);
            spriteBatch.DrawString(StandardFont, "Click a row to change its key.", instructionPosition, new Color(205, 205, 205));

            // Rows start 22 px in, matching the header, and are windowWidth-44 wide, which leaves
            // 22 px on each side. The row pitch is 34+8=42 px: with the window at y=145, row 0
            // starts at 217 and row 7 at 511.
            int rowLeft = (int)windowPosition.X + 22;
            int rowTop = (int)windowPosition.Y + 72;
            int rowWidth = windowWidth - 44;
            int rowHeight = 34;
            int rowSpacing = 8;
            int keyBoxWidth = 110;
            int labelInset = 10;

            Color keyTextColor = new Color(255, 232, 184);
            Color idleRowColor = new Color(20, 20, 26, 225);
            Color activeRowColor = new Color(76, 64, 34, 240);
            Color outlineColor = new Color(92, 108, 84, 255);

            // Local function that draws one binding row and returns the full row rectangle. The
            // caller stores that rectangle as the click area, so the whole row is clickable, not
            // just the key box.
            Rectangle DrawKeyboardBindingRow(int rowIndex, string label, Keys assignedKey, bool isSelected)
            {
                Rectangle rowRect = new Rectangle(
                    rowLeft,
                    rowTop + rowIndex * (rowHeight + rowSpacing),
                    rowWidth,
                    rowHeight);

                // The key box is right-aligned 8 px inside the row and inset 5 px vertically,
                // which gives it a height of 24 inside a 34 px row.
                Rectangle keyBoxRect = new Rectangle(
                    rowRect.Right - keyBoxWidth - 8,
                    rowRect.Y + 5,
                    keyBoxWidth,
                    rowHeight - 10);

                // The row background switches to activeRowColor while its isChanging flag is set,
                // marking the binding that is waiting for a key. A 1 px outline strip is then
                // drawn along the row's bottom edge.
                spriteBatch.Draw(CreateRectangleTexture(rowRect.Width, rowRect.Height, isSelected ? activeRowColor : idleRowColor), rowRect, Color.White);
                spriteBatch.Draw(CreateRectangleTexture(rowRect.Width, 1, outlineColor), new Rectangle(rowRect.X, rowRect.Bottom - 1, rowRect.Width, 1), Color.White);
                spriteBatch.Draw(CreateRectangleTexture(keyBoxRect.Width, keyBoxRect.Height, new Color(34, 34, 42, 255)), keyBoxRect, Color.White);

                Vector2 labelPosition = new Vector2(rowRect.X + labelInset, rowRect.Y + 8);
                spriteBatch.DrawString(StandardFont, label, labelPosition, Color.White);

                // Keys.ToString gives the enum member name. That name is measured so it can be
                // centered inside the key box on both axes.
                string keyText = assignedKey.ToString();
                Vector2 keyTextSize = StandardFont.MeasureString(keyText);
                Vector2 keyTextPosition = new Vector2(
                    keyBoxRect.X + (keyBoxRect.Width - keyTextSize.X) / 2f,
                    keyBoxRect.Y + (keyBoxRect.Height - keyTextSize.Y) / 2f);

                spriteBatch.DrawString(StandardFont, keyText, keyTextPosition, keyTextColor);
                return rowRect;
            }

            // The row index only sets the vertical order. The click handler tests the stored
            // rectangles, not the indices, and each call overwrites its field with this frame's
            // layout.
            moveUpKeyRect = DrawKeyboardBindingRow(0, "Move Up - Primary", _settings.MoveUpKey, isChangingMoveUpKey);
            moveUpKeySecondaryRect = DrawKeyboardBindingRow(1, "Move Up - Secondary", _settings.MoveUpKeySecondary, isChangingMoveUpKeySecondary);
            moveDownKeyRect = DrawKeyboardBindingRow(2, "Move Down - Primary", _settings.MoveDownKey, isChangingMoveDownKey);
            moveDownKeySecondaryRect = DrawKeyboardBindingRow(3, "Move Down - Secondary", _settings.MoveDownKeySecondary, isChangingMoveDownKeySecondary);
            moveLeftKeyRect = DrawKeyboardBindingRow(4, "Move Left - Primary", _settings.MoveLeftKey, isChangingMoveLeftKey);
            moveLeftKeySecondaryRect = DrawKeyboardBindingRow(5, "Move Left - Secondary", _settings.MoveLeftKeySecondary, isChangingMoveLeftKeySecondary);
            moveRightKeyRect = DrawKeyboardBindingRow(6, "Move Right - Primary", _settings.MoveRightKey, isChangingMoveRightKey);
            moveRightKeySecondaryRect = DrawKeyboardBindingRow(7, "Move Right - Secondary", _settings.MoveRightKeySecondary, isChangingMoveRightKeySecondary);

            // The prompt appears while any of the eight movement flags is set. It is placed 10 px
            // below moveRightKeySecondaryRect, so it uses the rectangle assigned just above in
            // this same call.
            if (isChangingMoveUpKey || isChangingMoveUpKeySecondary ||
                isChangingMoveDownKey || isChangingMoveDownKeySecondary ||
                isChangingMoveLeftKey || isChangingMoveLeftKeySecondary ||
                isChangingMoveRightKey || isChangingMoveRightKeySecondary)
            {
                string promptText = "Press a key...";
                Vector2 promptPosition = new Vector2(windowPosition.X + 22, moveRightKeySecondaryRect.Bottom + 10);
                spriteBatch.DrawString(StandardFont, promptText, promptPosition, Color.Yellow);
            }

            // The Back button is centered horizontally and sits 20 px above the window's bottom
            // edge. For a 400x430 window that puts it 150 px in from the left and 370 px down from
            // the top. Its label is offset 10 px, not centered.
            int buttonWidth = 100;
            int buttonHeight = 40;
            Vector2 backButtonPosition = new Vector2(
                windowPosition.X + (windowWidth - buttonWidth) / 2, // Center horizontally within frame
                windowPosition.Y + windowHeight - buttonHeight - 20); // Bottom of frame with padding

            keyboardBackButtonRect = new Rectangle(
                (int)backButtonPosition.X,
                (int)backButtonPosition.Y,
                buttonWidth,
                buttonHeight);

            spriteBatch.Draw(CreateRectangleTexture(buttonWidth, buttonHeight, Color.Gray), keyboardBackButtonRect, Color.White);
            spriteBatch.DrawString(StandardFont, "Back",
                new Vector2(backButtonPosition.X + 10, backButtonPosition.Y + 10),
                Color.White);

            spriteBatch.End();
        }

        /// <summary>
        /// Uses a fixed 400x360 window that does not depend on any texture. Each hotkey line is a
        /// text label whose measured bounds become its click rectangle.
        /// </summary>
        private void DrawHotkeysSettings()
        {
            spriteBatch.Begin();

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            int windowWidth = 400;
            int windowHeight = 360;
            Vector2 windowPosition = new Vector2(
                (screenWidth - windowWidth) / 2,
                (screenHeight - windowHeight) / 2);

            // Background
            spriteBatch.Draw(CreateRectangleTexture(windowWidth, windowHeight, Color.DarkGray),
                new Rectangle((int)windowPosition.X, (int)windowPosition.Y, windowWidth, windowHeight), Color.White);

            // Header
            spriteBatch.DrawString(StandardFont, "Hotkeys Settings", new Vector2(windowPosition.X + 10, windowPosition.Y + 10), Color.White);
            // Lines sit 30 px apart, starting 50 px below the window top.
            int yOffset = 50;
            int lineHeight = 30;

            // Helper to format key text
            string FormatKey(Keys key) => key.ToString();

            // Open Spells Window
            string openSpellsText = $"Open Spells Window: {FormatKey(_settings.OpenSpellsHotkey)}";
            // The hit area is only the measured text, so a click to the right of the text on the
            // same line does not register.
            Vector2 openSpellsPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset);
            spriteBatch.DrawString(StandardFont, openSpellsText, openSpellsPosition, Color.White);
            Vector2 openSpellsSize = StandardFont.MeasureString(openSpellsText);
            // MeasureString returns float sizes, and these are truncated to int for the Rectangle.
            openSpellsHotkeyRect = new Rectangle((int)openSpellsPosition.X, (int)openSpellsPosition.Y,(int)openSpellsSize.X, (int)openSpellsSize.Y);
            // yOffset advances after each of the first four lines but not after the last one. That
            // keeps yOffset pointing at the Friends List line when the prompt is placed.
            yOffset += lineHeight;

            // Open Inventory
            string openInventoryText = $"Open Inventory: {FormatKey(_settings.OpenInventoryHotkey)}";
            Vector2 openInventoryPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset);
            spriteBatch.DrawString(StandardFont, openInventoryText, openInventoryPosition, Color.White);
            Vector2 openInventorySize = StandardFont.MeasureString(openInventoryText);
            openInventoryHotkeyRect = new Rectangle((int)openInventoryPosition.X, (int)openInventoryPosition.Y, (int)openInventorySize.X, (int)openInventorySize.Y);
            yOffset += lineHeight;

            // Open Equipment
            string openEquipmentText = $"Open Equipment: {FormatKey(_settings.OpenEquipmentHotkey)}";
            Vector2 openEquipmentPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset);
            spriteBatch.DrawString(StandardFont, openEquipmentText, openEquipmentPosition, Color.White);
            Vector2 openEquipmentSize = StandardFont.MeasureString(openEquipmentText);
            openEquipmentHotkeyRect = new Rectangle((int)openEquipmentPosition.X, (int)openEquipmentPosition.Y, (int)openEquipmentSize.X, (int)openEquipmentSize.Y);
            yOffset += lineHeight;

            // Open Quest Log
            string openQuestLogText = $"Open Quest Log: {FormatKey(_settings.OpenQuestLogHotkey)}";
            Vector2 openQuestLogPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset);
            spriteBatch.DrawString(StandardFont, openQuestLogText, openQuestLogPosition, Color.White);
            Vector2 openQuestLogSize = StandardFont.MeasureString(openQuestLogText);
            openQuestLogHotkeyRect = new Rectangle((int)openQuestLogPosition.X, (int)openQuestLogPosition.Y, (int)openQuestLogSize.X, (int)openQuestLogSize.Y);
            yOffset += lineHeight;

            // Open Friends List
            string openFriendsListText = $"Open Friends List: {FormatKey(_settings.OpenFriendsListHotkey)}";
            Vector2 openFriendsListPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset);
            spriteBatch.DrawString(StandardFont, openFriendsListText, openFriendsListPosition, Color.White);
            Vector2 openFriendsListSize = StandardFont.MeasureString(openFriendsListText);
            // The offsets run 50, 80, 110, 140 and 170, so the prompt below lands at 200, one line
            // under Friends List.
            openFriendsListHotkeyRect = new Rectangle((int)openFriendsListPosition.X, (int)openFriendsListPosition.Y, (int)openFriendsListSize.X, (int)openFriendsListSize.Y);

            // Show prompt if changing a hotkey
            if (isChangingOpenSpellsHotkey || isChangingOpenInventoryHotkey || isChangingOpenEquipmentHotkey ||
                isChangingOpenQuestLogHotkey || isChangingOpenFriendsListHotkey)
            {
                string promptText = "Press a key...";
                Vector2 promptPosition = new Vector2(windowPosition.X + 10, windowPosition.Y + yOffset + lineHeight);
                spriteBatch.DrawString(StandardFont, promptText, promptPosition, Color.Yellow);
            }

            // Back button
            int buttonWidth = 100;
            int buttonHeight = 40;
            Vector2 backButtonPosition = new Vector2(
                windowPosition.X + (windowWidth - buttonWidth) / 2,
                windowPosition.Y + windowHeight - buttonHeight - 20);

            // Same bottom-centered placement as the keyboard panel, which gives a y offset of 300
            // for a 360 px window.
            hotkeysBackButtonRect = new Rectangle((int)backButtonPosition.X, (int)backButtonPosition.Y, buttonWidth, buttonHeight);
            spriteBatch.Draw(CreateRectangleTexture(buttonWidth, buttonHeight, Color.Gray), hotkeysBackButtonRect, Color.White);
            spriteBatch.DrawString(StandardFont, "Back", new Vector2(backButtonPosition.X + 10, backButtonPosition.Y + 10), Color.White);

            spriteBatch.End();
        }


        /// <summary>
        /// Acts on any call where the left button reads Pressed. The method keeps no earlier mouse
        /// state, so it does not tell a new press from a held one.
        /// </summary>
        private void HandleHotkeysSettingsClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton != ButtonState.Pressed)
                return;

            // Back is tested first, so it wins over any overlapping text. Pending rebinds are
            // cleared so no isChanging flag survives after the panel closes.
            if (hotkeysBackButtonRect.Contains(mousePosition))
            {
                isHotkeysSettingsOpen = false;
                IsMenuOpen = true;
                ResetChangingKeyFlags();
                return;
            }

            // Clicking a hotkey text starts rebinding for that action
            if (openSpellsHotkeyRect.Contains(mousePosition))
            {
                // The else-if chain sets at most one flag, and resetting first guarantees only one
                // rebind is pending. A click that misses every line leaves the current flags
                // unchanged.
                ResetChangingKeyFlags();
                isChangingOpenSpellsHotkey = true;
            }
            else if (openInventoryHotkeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingOpenInventoryHotkey = true;
            }
            else if (openEquipmentHotkeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingOpenEquipmentHotkey = true;
            }
            else if (openQuestLogHotkeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingOpenQuestLogHotkey = true;
            }
            else if (openFriendsListHotkeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingOpenFriendsListHotkey = true;
            }
        }
        /// <summary>
        /// Same pattern as the hotkey handler, with an early return per row. The 8 px gaps between
        /// rows hit no rectangle, so a click there keeps any pending rebind.
        /// </summary>
        private void HandleKeyboardSettingsClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton != ButtonState.Pressed)
            {
                return;
            }

            if (keyboardBackButtonRect.Contains(mousePosition))
            {
                isKeyboardSettingsOpen = false;
                IsMenuOpen = true;
                ResetChangingKeyFlags();
                return;
            }

            if (moveUpKeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveUpKey = true;
                return;
            }

            if (moveUpKeySecondaryRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveUpKeySecondary = true;
                return;
            }

            if (moveDownKeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveDownKey = true;
                return;
            }

            if (moveDownKeySecondaryRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveDownKeySecondary = true;
                return;
            }

            if (moveLeftKeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveLeftKey = true;
                return;
            }

            if (moveLeftKeySecondaryRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveLeftKeySecondary = true;
                return;
            }

            if (moveRightKeyRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveRightKey = true;
                return;
            }

            if (moveRightKeySecondaryRect.Contains(mousePosition))
            {
                ResetChangingKeyFlags();
                isChangingMoveRightKeySecondary = true;
                return;
            }
        }

        /// <summary>
        /// Handles only the Back button. It clears isGraphicsOptionsOpen and leaves IsMenuOpen as
        /// it is.
        /// </summary>
        private void HandleGraphicsOptionsClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                if (graphicsBackButtonRect.Contains(mousePosition))
                {
                    isGraphicsOptionsOpen = false;
                }
            }
        }
        /// <summary>
        /// Back closes the panel and reopens the menu; the only other clickable target is the
        /// map-click toggle.
        /// </summary>
        private void HandleMouseSettingsClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton != ButtonState.Pressed)
                return;

            if (mouseBackButtonRect.Contains(mousePosition))
            {
                isMouseSettingsOpen = false;
                IsMenuOpen = true;
                return;
            }

            // Clicking the "Map Click: On/Off" text toggles MapClickEnabled
            if (mapClickRect.Width > 0 && mapClickRect.Height > 0 &&
                mapClickRect.Contains(mousePosition))
            {
                _settings.MapClickEnabled = !_settings.MapClickEnabled;
                _settings.Save();
                return;
            }
        }

        /// <summary>
        /// A left press inside mouseBackButtonRect clears isChatOptionsOpen; nothing else is
        /// handled here.
        /// </summary>
        private void HandleChatOptionsClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                if (mouseBackButtonRect.Contains(mousePosition))
                {
                    isChatOptionsOpen = false;
                }
            }
        }

        /// Checks if the loot button is pressed, based on settings.LootButton.
        private bool IsLootButtonPressed(MouseState mouseState)
        {
            // The comparison is an exact, case-sensitive match on "Left". Any other value,
            // including null or "left", maps looting to the right button.
            if (_settings.LootButton == "Left")
            {
                return mouseState.LeftButton == ButtonState.Pressed;
            }
            else
            {
                return mouseState.RightButton == ButtonState.Pressed;
            }
        }

        /// Checks if the use button is pressed, based on settings.LootButton.
        private bool IsUseButtonPressed(MouseState mouseState)
        {
            // Always returns the button opposite to the loot button, so between them the two
            // helpers split the left and right buttons.
            if (_settings.LootButton == "Left")
            {
                return mouseState.RightButton == ButtonState.Pressed;
            }
            else
            {
                return mouseState.LeftButton == ButtonState.Pressed;
            }
        }
        /// <summary>
        /// Treats each stored slot position as the top-left corner of a 50x50 square with inclusive
        /// bounds. For a slot at (100,200), x from 100 to 150 and y from 200 to 250 count as over
        /// the slot.
        /// </summary>
        private bool IsOverEquipmentSlot(Point mousePosition)
        {
            var mouse = new Vector2(mousePosition.X, mousePosition.Y);
            foreach (var slot in equipmentSlotPositions)
            {
                var slotPos = slot.Value;
                if (mouse.X >= slotPos.X && mouse.X <= slotPos.X + 50 &&
                    mouse.Y >= slotPos.Y && mouse.Y <= slotPos.Y + 50)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses each OpenContainer entry's X, Y, Width and Height as a screen rectangle with
        /// inclusive edges, and returns true on the first hit.
        /// </summary>
        private bool IsOverContainer(Point mousePosition)
        {
            var mouse = new Vector2(mousePosition.X, mousePosition.Y);
            foreach (var rect in _networkManager.OpenContainer)
            {
                if (mouse.X >= rect.X && mouse.X <= rect.X + rect.Width &&
                    mouse.Y >= rect.Y && mouse.Y <= rect.Y + rect.Height)
                {
                    return true;
                }
            }
            return false;
        }
        private void HandleNpcInteraction(Point mousePosition, Point intWorldPosition)
        {
            // Projects each creature's world location to the screen with the renderer's current
            // frame area and scale, then picks the first living creature whose click box contains
            // the mouse.
            var clickedNpc = _networkManager.contentLoader.CurrentCreatures
                .FirstOrDefault(npc =>
                {
                    var worldPosition = new Vector2(npc.Location.X, npc.Location.Y);
                    var npcSprite = _networkManager.contentLoader.Renderer.WorldToScreenPosition(worldPosition, Game1._frameArea, Game1.scaleFactor);
                    int clickSize = InteractionClickAreaSize;
                    // The box is a square of InteractionClickAreaSize centered on the projected
                    // point and shifted by the click offsets. For example, a size of 40 at
                    // (300,200) with zero offsets spans (280,180) to (320,220). Note that
                    // clickSize/2 uses integer division.
                    var npcRect = new Rectangle((int)(npcSprite.X - clickSize / 2 + InteractionClickOffsetX), (int)(npcSprite.Y - clickSize / 2 + InteractionClickOffsetY), clickSize, clickSize);
                    return !npc.IsDead && npcRect.Contains(mousePosition);
                });

            if (clickedNpc != null)
            {
                // The panel flag is toggled rather than set, so a click on any NPC while the panel
                // is shown hides it. The click is still sent to the server on every hit.
                DrawNpcinteraction = !DrawNpcinteraction;
                SendNpcClickToServer(clickedNpc.name);
            }
        }
        private void HandleNpcOptionClick(Point mousePosition)
        {
            // With no interaction loaded there are no options to match.
            if (_NpcInteraction == null)
                return;

            // Option i is paired with optionRectangles[i]. Only indices present in both lists are
            // tested, so extra rectangles beyond Options.Count are ignored.
            for (int i = 0; i < optionRectangles.Count; i++)
            {
                if (i < _NpcInteraction.Options.Count)
                {
                    var rect = optionRectangles[i];
                    if (rect.Contains(mousePosition))
                    {
                        var selectedOption = _NpcInteraction.Options[i];

                        // EXIT → close interaction
                        if (selectedOption == "Exit")
                        {
                            CloseNpcInteraction();
                            return;
                        }
                        if (selectedOption == "Back")
                        {
                            // One removed answer: resend the last player sentence to reach the previous server state.
                            if (_lastOptionSent != null)
                            {
                                // Clearing after the resend lets Back replay only one step. A
                                // second Back in a row finds null and does nothing.
                                SendOptionClickToServer(_lastOptionSent);
                                _lastOptionSent = null;
                            }
                            return;
                        }

                        // Recorded before sending so that a following Back can replay this
                        // sentence.
                        _lastOptionSent = selectedOption;
                        SendOptionClickToServer(selectedOption);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Starts a drag only from a slot that holds an icon. It records the source slot so
        /// UpdateDrag can clear that slot when the icon is dropped elsewhere.
        /// </summary>
        private void HandleActionBarSlotDragging(Point mousePosition)
        {
            for (int slotIndex = 0; slotIndex < spellSlotRectangles.Count; slotIndex++)
            {
                var slotRect = spellSlotRectangles[slotIndex];
                if (slotRect.Contains(mousePosition))
                {
                    if (assignedIcons.TryGetValue(slotIndex, out Texture2D icon))
                    {
                        isDragging = true;
                        _dragFromActionBarSlot = slotIndex;
                        draggedIcon = icon;

                        draggedIconPosition = new Vector2(mousePosition.X, mousePosition.Y);
                        // dragOffset keeps the grab point under the cursor. A slot at (500,650)
                        // grabbed at (512,660) gives an offset of (12,10), so UpdateDrag first
                        // draws the icon back at (500,650).
                        dragOffset = draggedIconPosition - new Vector2(spellSlotRectangles[slotIndex].X, spellSlotRectangles[slotIndex].Y);

                        // The highlight is reset here and recomputed by UpdateDrag from the
                        // current mouse position.
                        highlightedSlotIndex = -1;
                        break;
                    }
                }
            }
        }
        private void HandleSpellIconDragging(Point mousePosition)
        {
            // _openSpellRects and _openSpells are read in parallel by index.
            for (int i = 0; i < _openSpellRects.Count; i++)
            {
                Rectangle spellRect = _openSpellRects[i];
                if (spellRect.Contains(mousePosition))
                {
                    // This path does not set _dragFromActionBarSlot and keeps whatever value it
                    // has; UpdateDrag resets it to -1 after each drop.
                    var openSpell = _openSpells[i];
                    // A null entry passes a null name through the null-conditional, and the drag
                    // starts only when an icon comes back.
                    var icon = GetOrLoadSpellIcon(openSpell?.SpellName);
                    if (icon != null)
                    {
                        isDragging = true;
                        draggedIcon = icon;

                        draggedIconPosition = new Vector2(mousePosition.X, mousePosition.Y);
                        dragOffset = draggedIconPosition - new Vector2(spellRect.X, spellRect.Y);

                        highlightedSlotIndex = -1;
                        break;
                    }
                }
            }
        }
        private bool HasLivingCreatureAtMouse(Point mousePosition)
        {
            // Returns false when no player data is loaded, because the search needs the player's
            // floor.
            PlayerData playerData = _networkManager?.contentLoader?._player;
            if (playerData == null)
            {
                return false;
            }

            // Searches only the player's current floor (PosZ) and skips dead creatures and
            // anything IsPlayer reports as a player.
            return FindCreatureAtMouse(
                mousePosition,
                playerData.PosZ,
                creature => !creature.IsDead && !_networkManager.IsPlayer(creature)) != null;
        }

        private bool HandleContainerInteraction(Point mousePosition, Point intWorldPosition)
        {
            // Returns true only when this click closed the loot window or newly opened it.
            if (_networkManager.OpenContainer == null || _networkManager.OpenContainer.Count == 0)
                return false;

            // Entries at (0,0) are skipped, and the rest are tested against the interaction area
            // at their world position.
            var clickedContainer = _networkManager.OpenContainer.FirstOrDefault(item =>
                (item.X != 0 || item.Y != 0) &&
                IsMouseInInteractionArea(mousePosition, new Vector2(item.X, item.Y), Game1._frameArea, Game1.scaleFactor));

            if (clickedContainer == default)
                return false;

            // Replaces the parameter with the container's tile. Point is a value type, so the
            // caller's variable does not change.
            intWorldPosition = new Point(clickedContainer.X, clickedContainer.Y);

            // Three cases follow. A click on the tile of the open loot window closes it and
            // returns true. A click while the window is closed tries to open it. A click on
            // another tile while the window is open changes nothing and returns false.
            if (Drawlootopen && lootContainerPosition.X == intWorldPosition.X && lootContainerPosition.Y == intWorldPosition.Y)
            {
                Drawlootopen = false;
                return true;
            }
            else if (!Drawlootopen)
            {
                // The suppression flag is used up by exactly one click: it is cleared, and that
                // click opens nothing.
                if (_networkManager.SuppressNextContainerOpen)
                {
                    _networkManager.SuppressNextContainerOpen = false;
                    return false;
                }

                PlayerData playerData = _networkManager?.contentLoader?._player;
                if (playerData != null)
                {
                    int floorZ = playerData.PosZ;
                    // An item id of 0 means no usable item, so no use request is sent. The
                    // container is still opened below.
                    int useItemId = _networkManager.contentLoader.GetTopInteractionItemInLocation(intWorldPosition.X, intWorldPosition.Y, floorZ);
                    if (useItemId != 0)
                    {
                        SendUseItemToServer(intWorldPosition, floorZ, useItemId);
                    }
                }

                // Inside this branch Drawlootopen is false, so the result is true exactly when
                // openitem switched it on. The position is recorded either way, so a later click
                // on the same tile closes the window.
                bool wasOpen = Drawlootopen;
                openitem(intWorldPosition);
                lootContainerPosition = intWorldPosition;
                return wasOpen == false && Drawlootopen == true;
            }
            return false;
        }
        private void HandlebackpackInteraction(Point mousePosition, Point intWorldPosition, GameTime gameTime)
        {
            // Opens backpack window 0 when no backpack window is open and the mouse is within
            // tolerance of any slot position on both axes. Slots with a zero X or Y are skipped.
            // When a window is already open, this does nothing.
            foreach (var slot in equipmentSlotPositions)
            {
                if (openBackpackWindows.Count == 0 &&
                    (Math.Abs(slot.Value.X - mousePosition.X) <= tolerance &&
                     Math.Abs(slot.Value.Y - mousePosition.Y) <= tolerance) &&
                     slot.Value.X != 0 && slot.Value.Y != 0)
                {
                    ToggleBackpackWindow(0);
                    return;
                }
            }
        }

        /// <summary>
        /// Rebuilds the spell frame grid to find an icon's screen spot. The frame is centered, with
        /// 3 columns and a 55 px pitch (30 slot + 25 spacing) after 10 px padding. Icons are
        /// matched by reference in spellIcons enumeration order, and Vector2.Zero is returned when
        /// none matches.
        /// </summary>
        private Vector2 GetIconScreenPosition(Texture2D spellIcon)
        {
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            Vector2 framePosition = new Vector2(
                (screenWidth / 2f) - (SpellFrameTexture.Width / 2),
                (screenHeight / 2f) - (SpellFrameTexture.Height / 2));

            int slotPadding = 10;
            int slotWidth = 30;
            int slotHeight = 30;
            int slotSpacing = 25;
            int columns = 3;

            int i = 0, j = 0;
            foreach (var icon in spellIcons.Values)
            {
                // For example, the third icon (j=2, i=0) yields (frameX+140, frameY+75) after the
                // +20/+65 shift, and the fourth icon (j=0, i=1) yields (frameX+30, frameY+130).
                var slotPosition = new Vector2(framePosition.X + slotPadding + (j * (slotWidth + slotSpacing)),
                                               framePosition.Y + slotPadding + (i * (slotHeight + slotSpacing)));

                if (icon == spellIcon)
                {
                    return new Vector2(slotPosition.X + 20, slotPosition.Y + 65);
                }

                j++;
                if (j >= columns)
                {
                    j = 0;
                    i++;
                }
            }

            return Vector2.Zero;
        }
        /// <summary>
        /// While dragging, the icon follows the mouse minus the grab offset, and the first slot
        /// under the cursor is highlighted. When the left button is released over no slot, the drag
        /// just ends and the source slot keeps its spell.
        /// </summary>
        public void UpdateDrag(MouseState mouseState)
        {
            if (isDragging)
            {
                draggedIconPosition = new Vector2(mouseState.X, mouseState.Y) - dragOffset;

                highlightedSlotIndex = -1;
                for (int slotIndex = 0; slotIndex < spellSlotRectangles.Count; slotIndex++)
                {
                    if (spellSlotRectangles[slotIndex].Contains(mouseState.Position))
                    {
                        highlightedSlotIndex = slotIndex;
                        break;
                    }
                }

                if (mouseState.LeftButton == ButtonState.Released)
                {
                    if (highlightedSlotIndex != -1 && draggedIcon != null)
                    {
                        // If the drag originated from the action bar, clear source slot before reassigning.
                        if (_dragFromActionBarSlot >= 0 && highlightedSlotIndex != _dragFromActionBarSlot)
                        {
                            int from = _dragFromActionBarSlot;
                            assignedIcons.Remove(from);
                            assignedSpellNames.Remove(from);
                            assignedHotkeys.Remove(from);

                            // Slot indices are 0-based, but ActionbarKey properties and
                            // AssignedSpells keys are 1-based. For from=2 this clears
                            // ActionbarKey3 and AssignedSpells[3]. If the property does not exist,
                            // GetProperty returns null and the step is skipped.
                            var fromKeyProp = _settings.GetType().GetProperty($"ActionbarKey{from + 1}");
                            if (fromKeyProp != null)
                                fromKeyProp.SetValue(_settings, Keys.None);

                            _settings.AssignedSpells.Remove(from + 1);
                        }

                        assignedIcons[highlightedSlotIndex] = draggedIcon;

                        // Reverse lookup of the spell name by texture reference. With no match,
                        // Key is null, so only the icon is placed and the stored names stay
                        // unchanged, although Save still runs.
                        var spellName = spellIcons.FirstOrDefault(x => x.Value == draggedIcon).Key;
                        if (!string.IsNullOrEmpty(spellName))
                        {
                            assignedSpellNames[highlightedSlotIndex] = spellName;

                            _settings.AssignedSpells[highlightedSlotIndex + 1] = spellName;
                            
                        }
                        _settings.Save();
                    }

                    // Drag state is reset on every release, whether or not anything was assigned.
                    isDragging = false;
                    draggedIcon = null;
                    highlightedSlotIndex = -1;
                    _dragFromActionBarSlot = -1;
                }
            }
        }
        /// <summary>
        /// Draws in its own batch, so the icon appears above everything drawn earlier in the frame.
        /// </summary>
        public void DrawDraggedIcon()
        {
            if (isDragging && draggedIcon != null)
            {
                spriteBatch.Begin();
                spriteBatch.Draw(draggedIcon, draggedIconPosition, Color.White);
                spriteBatch.End();
            }
        }
    }
}
