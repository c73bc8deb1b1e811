/*
 * Runs the per-frame UI logic for GameUI. It reads the keyboard once, sends keys to open friend
 * dialogs, advances timers (minimap autosave, spell cooldowns, exhaust, casting), closes the loot
 * window when the player walks away, and finishes item moves and throws on mouse release. It turns
 * wheel movement into scroll offsets for the quest log, friends list and NPC dialog, which all
 * share _prevScrollValue; that value is resynced to the wheel after those blocks every frame. On a
 * fresh left press it starts window or scrollbar drags in a fixed priority order, applies them
 * while the button is held, and clears them on release. Last, it captures a key for a pending
 * rebinding, runs the hover handlers, and stores this frame's input for edge detection next frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.Client;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.Network;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Expected to run once per frame; the press-edge checks and wheel deltas depend on
        /// previousMouseState, previousKeyState and _prevScrollValue being stored at the end of the
        /// previous call.
        /// </summary>
        public void Update(GameTime gameTime)
        {
			// The keyboard is read once and shared by the friend dialogs and the key-binding diff,
			// so both see the same snapshot; it becomes previousKeyState only at the very end.
			KeyboardState state = Keyboard.GetState();
			// Frame time in seconds. The minimap and casting timers count in seconds, while
			// cooldowns and exhaust count in milliseconds and multiply this by 1000.
			float elapsedSeconds = (float)gameTime.ElapsedGameTime.TotalSeconds;

            // Handle Add Friend dialog input
            if (showAddFriendDialog && !PlayerInput.chatActive && !IsChangingAnyKeyBinding())
            {
                // Skipped while chat is active or a key binding is being captured, so keys typed
                // there never reach this dialog.
                HandleAddFriendDialogInput(gameTime, state);
            }
            
            // Handle Edit Friend dialog input
            if (showEditFriendDialog && !PlayerInput.chatActive && !IsChangingAnyKeyBinding())
            {
                // Same gating as the Add Friend dialog. If both dialogs are open, each handler
                // receives the same keyboard state in this frame.
                HandleEditFriendDialogInput(gameTime, state);
            }
            
            // Spell slot rectangles are rebuilt before any mouse handling below, so hit tests in
            // this frame use the current layout.
            RefreshSpellSlotRectangles();
            _minimapUI?.Update(gameTime);
            // The player record comes through the network manager's content loader; the minimap
            // autosave below does nothing until a player is loaded.
            PlayerData playerData = _networkManager?.contentLoader?._player;
            if (playerData != null)
            {
                // Only save minimap when the game is running and connected
                bool isConnected = _networkManager?.IsConnected == true;
                if (isConnected)
                {
                    // The timer only advances while connected. While disconnected it keeps its
                    // value and does not reset.
                    _minimapSaveTimer += elapsedSeconds;
                    if (_minimapSaveTimer >= MinimapSaveIntervalSeconds)
                    {
                        // With an interval of 30, a frame that pushes the timer from 29.99 to
                        // 30.01 saves under the player's name. The timer then restarts at 0, so
                        // the 0.01 overshoot is dropped rather than carried over.
                        _networkManager.contentLoader.SaveMinimapToDisk(playerData.Name);
                        _minimapSaveTimer = 0f;
                    }
                }
            }
            if (Drawlootopen && _networkManager?.contentLoader?._player != null)
            {
                PlayerData player = _networkManager.contentLoader._player;
                // The loot window closes when the player is more than one tile from the container
                // on either axis. For a container at (10,10), a player at (11,11) keeps it open,
                // but a player at (12,10) closes it.
                if (Math.Abs(lootContainerPosition.X - player.PosX) > 1 || Math.Abs(lootContainerPosition.Y - player.PosY) > 1)
                {
                    Drawlootopen = false;
                }
            }
            if (isMovingItem)
            {
                MouseState mouseState = Mouse.GetState();
                // An item move finishes on the first frame the left button is up, at the cursor
                // position read here.
                if (mouseState.LeftButton == ButtonState.Released)
                {
                    CompleteItemMove(mouseState.Position);
                }
            }
            if (isThrowingItem)
            {
                MouseState mouseState = Mouse.GetState();
                // A throw finishes only when the button is released outside every open backpack
                // window. A release over a backpack does not call CompleteThrowItem here.
                if (mouseState.LeftButton == ButtonState.Released && !IsPointOverAnyOpenBackpack(mouseState.Position))
                {
                    CompleteThrowItem(mouseState.Position);
                }
            }
            if (showDeathPopup)
            {
                MouseState mouseState = Mouse.GetState();
                // This tests that the button is held, not a fresh press, so a press that starts
                // elsewhere and moves onto the OK button also triggers it.
                if (mouseState.LeftButton == ButtonState.Pressed && okButtonRect.Contains(mouseState.Position))
                {
                    // This tears down the session: the character list and login flags are reset,
                    // the connection is marked down, player and container state is cleared, the
                    // minimap is saved, and Cleanup runs last.
                    showDeathPopup = false;
                    NetworkManager.characterlist = false;
                    _networkManager.IsConnected = false;
                    _networkManager.loginRequestSent = false;
                    ClearPlayerSessionState();
                    _networkManager?.OpenContainer?.Clear();
                    // The save uses the player name only if a player is still loaded at this
                    // point, and it runs before Cleanup.
                    if (_networkManager?.contentLoader?._player != null)
                        _networkManager.contentLoader.SaveMinimapToDisk(_networkManager.contentLoader._player.Name);
                    _networkManager.Cleanup();
                }
            }
            // Keys are copied to a list first because entries are removed inside the loop, and
            // removing from a dictionary while enumerating it directly throws.
            foreach (string spellName in _spellCooldowns.Keys.ToList())
            {
                SpellCooldownInfo cooldown = _spellCooldowns[spellName];
                // At 60 fps each frame takes about 16.7 ms off. A cooldown with 10 ms left goes to
                // about -6.7 and its entry is removed in the same frame.
                cooldown.RemainingMs -= elapsedSeconds * 1000f;
                if (cooldown.RemainingMs <= 0f)
                {
                    _spellCooldowns.Remove(spellName);
                }
            }
            // Both exhaust timers count down in milliseconds and are clamped at zero. For example,
            // 50 ms minus a 16.7 ms frame leaves 33.3, and a further 40 ms frame leaves 0, not a
            // negative value.
            _offensiveExhaustRemainingMs = Math.Max(0f, _offensiveExhaustRemainingMs - elapsedSeconds * 1000f);
            _defensiveExhaustRemainingMs = Math.Max(0f, _defensiveExhaustRemainingMs - elapsedSeconds * 1000f);
            if (isCastingSpell)
            {
                // Cast progress counts in seconds, unlike the millisecond cooldowns. Once it
                // reaches totalCastingTime, both the flag and the counter are reset for the next
                // cast.
                currentCastingTime += elapsedSeconds;
                if (currentCastingTime >= totalCastingTime)
                {
                    isCastingSpell = false;
                    currentCastingTime = 0f;
                }
            }
            if (DrawQuestLog)
            {
                // Handle mouse wheel scrolling for quest log
                MouseState mouseState = Mouse.GetState();
                Point mousePosition = mouseState.Position;
                Vector2 windowPosition = questLogWindowPosition;
                // Uses the quest-log frame size when that texture is loaded and falls back to the
                // generic frame texture otherwise. The same fallback recurs in every quest-log
                // calculation below.
                int questLogContainerSectionHeight = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
                int questLogContainerSectionWidth = QuestlogFrameTexture?.Width ?? FrameTexture.Width;

                Rectangle questLogBounds = new Rectangle(
                    (int)windowPosition.X,
                    (int)windowPosition.Y,
                    questLogContainerSectionWidth,
                    questLogContainerSectionHeight);

                // Check if mouse is over the quest list area
                if (questLogBounds.Contains(mousePosition))
                {
                    // _prevScrollValue is updated only while the cursor is over the quest log.
                    // Wheel movement elsewhere is absorbed by the resync after the NPC block.
                    int currentScrollValue = mouseState.ScrollWheelValue;
                    int scrollDelta = currentScrollValue - _prevScrollValue;

                    if (scrollDelta != 0)
                    {
                        // Check if scrolling should apply to description panel or quest list
                        float rightPanelX = windowPosition.X + (questLogContainerSectionWidth * 0.4f) + 15f; // Panel starts after portrait section
                        float rightPanelWidth = questLogContainerSectionWidth - 20 - (rightPanelX - windowPosition.X);
                        Rectangle questDescriptionPanelBounds = new Rectangle(
                            (int)(rightPanelX),
                            (int)(windowPosition.Y + 60f),
                            (int)(rightPanelWidth),
                            questLogContainerSectionHeight - 80 // Remaining height
                        );

                        // Description scrolling applies only when a quest with a non-empty
                        // description is selected and the cursor is inside its panel. Any other
                        // position in the window, including an empty right panel, scrolls the
                        // quest list.
                        if (selectedQuest != null && !string.IsNullOrEmpty(selectedQuest.Description) && questDescriptionPanelBounds.Contains(mousePosition))
                        {
                            // Calculate description scroll bounds for quest log
                            float panelY = windowPosition.Y + 60f;
                            // This reduces to the window height minus 80, matching the panel
                            // bounds built above.
                            float panelHeight = windowPosition.Y + questLogContainerSectionHeight - 20f - panelY;
                            float panelWidth = rightPanelWidth;
                            float availableWidth = panelWidth - 20;
                            // Wrap width is the panel width minus 20. The scrollbar-click and
                            // thumb-drag branches below wrap to the same width, so all three
                            // compute the same line count.
                            var wrapped = WrapLines(smallFont, selectedQuest.Description, availableWidth);
                            float titleHeight = smallFont.MeasureString(selectedQuest.QuestName).Y;
                            float descStartY = panelY + 15f + titleHeight + 15f;
                            int lineHeight = smallFont.LineSpacing;
                            float totalTextHeight = wrapped.Count * lineHeight;
                            float descAvailableHeight = panelHeight - (descStartY - panelY) - 15f;
                            // The extra allowance is 15% of the text height, but never less than
                            // one line. It lets the end of the text scroll further up than the
                            // panel bottom.
                            float viewportHeight = System.Math.Max(lineHeight, totalTextHeight * 0.15f);
                            // Example: 20 lines at 16 px give 320 px of text. With 200 px
                            // available, the allowance is max(16, 48) = 48, so the maximum scroll
                            // is 320 - 200 + 48 = 168. The click and drag branches repeat this
                            // formula, and changing only one would make them disagree.
                            float maximumScroll = System.Math.Max(0f, totalTextHeight - descAvailableHeight + viewportHeight);
                            // A positive wheel delta lowers the offset, which scrolls toward the
                            // top. A delta of 120 moves the offset by 60 px before clamping to the
                            // 0..max range.
                            questDescriptionScrollOffset -= scrollDelta / 2f;
                            questDescriptionScrollOffset = Math.Max(0f, Math.Min(questDescriptionScrollOffset, maximumScroll));
                        }
                        else
                        {
                            // Update quest lists scroll offset
                            float questLogPanelY = windowPosition.Y + 60f;
                            float questLogPanelHeight = windowPosition.Y + questLogContainerSectionHeight - 20f - questLogPanelY;

                            // The list is split by completion state on every wheel event. These
                            // heights must match how the list is laid out for the clamp to fit the
                            // content.
                            var inProgressQuests = quests.Where(q => !q.IsCompleted).ToList();
                            var completedQuests = quests.Where(q => q.IsCompleted).ToList();

                            int questItemHeight = 80;
                            int lineHeight = smallFont.LineSpacing;

                            // Every in-progress quest but the last takes a full 80 px row; the
                            // last counts only two text lines plus 8. Three quests with 16 px
                            // lines give 2*80 + 40 = 200 px, and an empty list gives 0.
                            int inProgressListHeight = inProgressQuests.Count > 0
                                ? (inProgressQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                                : 0;
                            int completedListHeight = 0;
                            // Any completed quest adds a 30 px header and 10 px spacing, even when
                            // the section is collapsed.
                            if (completedQuests.Count > 0)
                            {
                                int completedHeaderHeight = 30;
                                int headerToListSpacing = 10;
                                completedListHeight += completedHeaderHeight + headerToListSpacing;

                                // When expanded, an 80 px gap is added only if in-progress quests
                                // sit above it, then the rows follow the same rule. Two completed
                                // quests after in-progress ones give 40 + 80 + 80 + 40 = 240 px
                                // with 16 px lines.
                                if (showCompletedQuests)
                                {
                                    if (inProgressQuests.Count > 0)
                                        completedListHeight += questItemHeight; // Spacing between sections
                                    completedListHeight += completedQuests.Count > 0
                                        ? (completedQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                                        : 0;
                                }
                            }
                            int sChildHeight = inProgressListHeight + completedListHeight;
                            var visibleHeight = questLogPanelHeight;
                            // The maximum offset is content height minus the visible panel height
                            // (window height minus 80), floored at 0 so short lists cannot scroll.
                            float maxScroll = Math.Max(0, sChildHeight - visibleHeight);
                            questLogScrollOffset -= scrollDelta / 2f;
                            questLogScrollOffset = Math.Max(0, Math.Min(questLogScrollOffset, maxScroll));
                        }
                    }

                    // Stored inside the hover check, so this frame's delta is consumed only for
                    // the window under the cursor.
                    _prevScrollValue = currentScrollValue;
                }
            }

            // Handle mouse wheel scrolling for friends list
            if (DrawFriendsList && FrameTexture != null)
            {
                MouseState mouseState = Mouse.GetState();
                Point mousePosition = mouseState.Position;
                Vector2 windowPosition = friendsListWindowPosition;
                // The friends list window is assumed to be the same size as the generic frame
                // texture, and this block is skipped when that texture is not loaded.
                int panelHeight = FrameTexture.Height;
                int panelWidth = FrameTexture.Width;

                Rectangle friendsListBounds = new Rectangle(
                    (int)windowPosition.X,
                    (int)windowPosition.Y,
                    panelWidth,
                    panelHeight);

                // Check if mouse is over the friends list area
                if (friendsListBounds.Contains(mousePosition))
                {
                    int currentScrollValue = mouseState.ScrollWheelValue;
                    int scrollDelta = currentScrollValue - _prevScrollValue;

                    if (scrollDelta != 0)
                    {
                        // Calculate scroll bounds
                        float listY = friendsListWindowPosition.Y + 50;
                        // The list area runs from 50 px below the window top down to 15 + 28 + 8
                        // px above the frame bottom. For a 400 px frame, that leaves 400 - 51 - 50
                        // = 299 px.
                        float listHeight = friendsListWindowPosition.Y + FrameTexture.Height - 15 - 28 - 8  - listY;
                        float itemHeight = smallFont.LineSpacing + 4;
                        // Each friend takes one line plus 4 px. Thirty friends at 20 px need 600
                        // px, so a 299 px area allows scrolling up to 301.
                        float totalHeight = GetSortedFriends().Count * itemHeight;
                        float maxScroll = Math.Max(0, totalHeight - listHeight);

                        // Update friends list scroll offset
                        friendsListScrollOffset -= scrollDelta / 2f;
                        friendsListScrollOffset = Math.Max(0, Math.Min(friendsListScrollOffset, maxScroll));
                    }

                    _prevScrollValue = currentScrollValue;
                }
            }

            // NPC dialog scrolling: wheel + drag thumb
            if (DrawNpcinteraction && _NpcInteraction != null
                && (_NpcInteraction.Typeofnpc == "QuestGiver" || _NpcInteraction.Typeofnpc == "Trainer"))
            {
                // Wheel scrolling and thumb dragging here apply only to quest-giver and trainer
                // dialogs.
                MouseState msNpc = Mouse.GetState();
                int currentScrollValue = msNpc.ScrollWheelValue;
                int scrollDelta = currentScrollValue - _prevScrollValue;
                // Wheel input is ignored until the viewport rectangle has been set. The delta is
                // consumed by the update below even when it is not applied.
                if (scrollDelta != 0 && npcScrollViewport != Rectangle.Empty)
                {
                    // A quarter of the wheel delta, truncated to an int, so a delta of 120 scrolls
                    // 30 px. Unlike the quest log, this block does not check whether the cursor is
                    // over the dialog.
                    npcScrollOffset -= (int)(scrollDelta * 0.25f);
                    int maxScroll = System.Math.Max(0, npcTotalContentHeight - npcScrollViewport.Height);
                    npcScrollOffset = System.Math.Clamp(npcScrollOffset, 0, maxScroll);
                }
                _prevScrollValue = currentScrollValue;

                if (npcScrollbarDragging)
                {
                    int thumbHeight = npcScrollThumbRect.Height;
                    int trackY = npcScrollTrackRect.Y;
                    int trackHeight = npcScrollTrackRect.Height;
                    // npcScrollbarDragOffsetY is where on the thumb the press landed, so the thumb
                    // keeps the same position under the cursor instead of jumping to its top.
                    int thumbYUnclamped = msNpc.Y - npcScrollbarDragOffsetY;
                    // The thumb stays inside the track. Its top can range from trackY to trackY +
                    // trackHeight - thumbHeight.
                    int thumbY = System.Math.Clamp(thumbYUnclamped, trackY, trackY + trackHeight - thumbHeight);
                    npcScrollThumbRect.Y = thumbY;
                    int maxScroll = System.Math.Max(0, npcTotalContentHeight - npcScrollViewport.Height);
                    int usableTrack = trackHeight - thumbHeight;
                    // The thumb position maps linearly to the content offset. For a track at Y 100
                    // that is 200 px high with a 40 px thumb, the usable range is 160; a thumb at
                    // 180 gives a ratio of 0.5, and with 600 px of content in a 200 px viewport,
                    // the offset becomes 200.
                    float ratio = usableTrack <= 0 ? 0f : (float)(thumbY - trackY) / usableTrack;
                    npcScrollOffset = (int)(ratio * maxScroll);
                }
                // Releasing the button ends this scrollbar drag. The flag is only ever set
                // elsewhere.
                if (msNpc.LeftButton == ButtonState.Released)
                    npcScrollbarDragging = false;
            }
            // Wheel turns made away from these windows do not scroll them later
            _prevScrollValue = Mouse.GetState().ScrollWheelValue;

            // Start dragging when left mouse is pressed over an open window
            MouseState mouseState2 = Mouse.GetState();
            // This one mouse snapshot drives the press detection, the drag updates and the release
            // handling below, and becomes previousMouseState at the end.
            Point point = mouseState2.Position;
            // A fresh press is pressed now but released in the previous frame. Holding the button
            // across frames therefore starts nothing new, and nothing starts while any window drag
            // or the generic isDragging flag is active.
            if (mouseState2.LeftButton == ButtonState.Pressed && previousMouseState.LeftButton == ButtonState.Released && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot && !isDraggingInventory && !isDraggingNpcDialog && !isDraggingQuestLog && !isDraggingFriendsList && !isDragging)
            {
                if (Drawequipment && FrameTexture != null)
                {
                    // The equipment frame is drawn at half the global scale and offset from its
                    // stored position. With scaleFactor 2 and a 400 px frame, the title bar starts
                    // 30 px left of and 100 px above equipmentWindowPosition, is 400 px wide and
                    // 40 px tall.
                    float equipmentWindowScale = Game1.scaleFactor * 0.5f;
                    Vector2 equipmentWindowTopLeft = new Vector2(equipmentWindowPosition.X - FrameTexture.Width * 0.075f * equipmentWindowScale, equipmentWindowPosition.Y - 100f * equipmentWindowScale);
                    Rectangle equipmentTitleBar = new Rectangle((int)equipmentWindowTopLeft.X, (int)equipmentWindowTopLeft.Y, (int)((float)FrameTexture.Width * equipmentWindowScale), 40);
                    // The close icon is excluded, so pressing it does not start a drag.
                    if (equipmentTitleBar.Contains(point) && !closeIconRectangle_Equipment.Contains(point))
                    {
                        isDraggingEquipment = true;
                        // The offset is measured from the stored position, not the drawn top-left
                        // corner. While the button is held, position = cursor - offset keeps the
                        // window fixed under the cursor.
                        windowDragOffset = new Vector2(point.X - equipmentWindowPosition.X, point.Y - equipmentWindowPosition.Y);
                    }
                }
                // Each later window requires the earlier drag flags to be clear. Where title bars
                // overlap, the first match in the order equipment, spell book, loot, inventory,
                // NPC dialog, quest log, friends, chat wins.
                if (DrawOpenSpellsbool && FrameTexture != null && !isDraggingEquipment)
                {
                    Rectangle spellBookTitleBar = new Rectangle((int)spellBookWindowPosition.X, (int)spellBookWindowPosition.Y, FrameTexture.Width, 40);
                    if (spellBookTitleBar.Contains(point) && !closeIconRectangle_SpellBook.Contains(point))
                    {
                        isDraggingSpellBook = true;
                        windowDragOffset = new Vector2(point.X - spellBookWindowPosition.X, point.Y - spellBookWindowPosition.Y);
                    }
                }
                if (Drawlootopen && lootpanelTexture != null && !isDraggingEquipment && !isDraggingSpellBook)
                {
                    // The loot title bar uses the loot panel texture's width rather than the
                    // generic frame's width.
                    Rectangle lootTitleBar = new Rectangle((int)lootWindowPosition.X, (int)lootWindowPosition.Y, lootpanelTexture.Width, 40);
                    if (lootTitleBar.Contains(point) && !closeIconRectangle_Loot.Contains(point))
                    {
                        isDraggingLoot = true;
                        windowDragOffset = new Vector2(point.X - lootWindowPosition.X, point.Y - lootWindowPosition.Y);
                    }
                }
                if (DrawInventory && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot)
                {
                    foreach (var win in openBackpackWindows)
                    {
                        // Only proceed if window has valid dimensions (window has been rendered)
                        if (win.WindowRect.Width > 0)
                        {
                            Rectangle inventoryWindowBounds = new Rectangle(win.WindowRect.X, win.WindowRect.Y, win.WindowRect.Width, 40);
                            if (inventoryWindowBounds.Contains(point) && !win.CloseIconRect.Contains(point))
                            {
                                isDraggingInventory = true;
                                // The backpack index is stored instead of the window object. The
                                // drag looks the window up again every frame and stops moving it
                                // if that index is no longer open.
                                draggingInventoryBackpackIndex = win.BackpackIndex;
                                windowDragOffset = new Vector2(point.X - win.Position.X, point.Y - win.Position.Y);
                                // Only the first matching backpack in list order starts a drag
                                // when several title bars overlap.
                                break;
                            }
                        }
                    }
                }
                if (DrawNpcinteraction && FrameTexture != null && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot && !isDraggingInventory)
                {
                    Rectangle npcDialogTitleBar = new Rectangle((int)npcDialogWindowPosition.X, (int)npcDialogWindowPosition.Y, FrameTexture.Width, 40);
                    if (npcDialogTitleBar.Contains(point) && !closeIconRectangle_NpcInteraction.Contains(point))
                    {
                        isDraggingNpcDialog = true;
                        windowDragOffset = new Vector2(point.X - npcDialogWindowPosition.X, point.Y - npcDialogWindowPosition.Y);
                    }
                }
                // Within the quest log, the scrollbar parts are tested before the title bar, in
                // this order: description thumb, description track, list thumb, list track, then
                // the title bar.
                if (DrawQuestLog && FrameTexture != null && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot && !isDraggingInventory && !isDraggingNpcDialog)
                {
                    // Check if clicking on description scroll handler first
                    if (questDescriptionScrollHandlerRect.Width > 0 && questDescriptionScrollHandlerRect.Contains(point))
                    {
                        // The press Y, the current offset and the thumb's top are recorded so the
                        // drag branch can keep the grab point fixed under the cursor.
                        isDraggingQuestDescriptionScroll = true;
                        questDescriptionScrollDragStartY = point.Y;
                        questDescriptionScrollDragStartOffset = questDescriptionScrollOffset;
                        questDescriptionScrollHandlerStartY = questDescriptionScrollHandlerRect.Y;
                    }
                    // Check if clicking on description scroll bar (to jump to position)
                    else if (questDescriptionScrollBarRect.Width > 0 && questDescriptionScrollBarRect.Contains(point))
                    {
                        // Calculate position based on click Y relative to scrollbar bounds
                        int questLogContainerSectionHeight2 = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
                        int questLogContainerSectionWidth2 = QuestlogFrameTexture?.Width ?? FrameTexture.Width;
                        float rightPanelY = questLogWindowPosition.Y + 60f;
                        float rightPanelHeight = questLogWindowPosition.Y + questLogContainerSectionHeight2 - 20f - rightPanelY;
                        float rightPanelX = questLogWindowPosition.X + (questLogContainerSectionWidth2 * 0.4f) + 15f;
                        float rightPanelWidth = questLogContainerSectionWidth2 - 20 - (rightPanelX - questLogWindowPosition.X);
                        float availableWidth2 = rightPanelWidth - 20;
                        // A missing quest wraps an empty string, so this branch also works with
                        // nothing selected.
                        var wrapped2 = WrapLines(smallFont, selectedQuest?.Description ?? "", availableWidth2);
                        float titleHeight2 = smallFont.MeasureString(selectedQuest?.QuestName ?? "").Y;
                        float descStartY2 = rightPanelY + 15f + titleHeight2 + 15f;
                        int lineHeight2 = smallFont.LineSpacing;
                        float totalTextHeight2 = wrapped2.Count * lineHeight2;
                        float descAvailableHeight2 = rightPanelHeight - (descStartY2 - rightPanelY) - 15f;
                        float viewportHeight2 = System.Math.Max(lineHeight2, totalTextHeight2 * 0.15f);
                        float maxScroll2 = System.Math.Max(0f, totalTextHeight2 - descAvailableHeight2 + viewportHeight2);
                        int scrollbarHandleHeight2 = questLogScrollHandlerTexture?.Height ?? 12;
                        // The thumb is centred on the click and clamped to the bar. A 12 px handle
                        // fallback is used when its texture is missing.
                        int maxThumbY2 = Math.Clamp(point.Y - scrollbarHandleHeight2 / 2, questDescriptionScrollBarRect.Y, questDescriptionScrollBarRect.Bottom - scrollbarHandleHeight2);
                        int availableScrollSpace2 = questDescriptionScrollBarRect.Height - scrollbarHandleHeight2;
                        // For a bar at Y 200 that is 300 px high, a click at 356 puts the thumb
                        // top at 350. That gives (350 - 200) / 288 ≈ 0.52, so the offset jumps to
                        // about half the maximum.
                        float scrollPercentage = availableScrollSpace2 <= 0 ? 0f : (float)(maxThumbY2 - questDescriptionScrollBarRect.Y) / (float)availableScrollSpace2;
                        // This is a jump, not a drag. No drag flag is set, so holding the button
                        // after clicking the track does not move the offset further.
                        questDescriptionScrollOffset = scrollPercentage * maxScroll2;
                    }
                    // Check if clicking on scroll handler first
                    else if (questLogScrollHandlerRect.Width > 0 && questLogScrollHandlerRect.Contains(point))
                    {
                        isDraggingQuestLogScroll = true;
                        questLogScrollDragStartY = point.Y;
                        // Only the starting Y and offset are saved. The list thumb drag below
                        // works from the cursor's movement since the press, not from its absolute
                        // position.
                        questLogScrollDragStartOffset = questLogScrollOffset;
                    }
                    // Check if clicking on scroll bar (to jump to position)
                    else if (questLogScrollBarRect.Width > 0 && questLogScrollBarRect.Contains(point))
                    {
                        // Calculate position based on click Y relative to scrollbar bounds
                        int questLogContainerSectionHeight3 = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
                        float questLogPanelY2 = questLogWindowPosition.Y + 60f;
                        float questLogPanelHeight2 = questLogWindowPosition.Y + questLogContainerSectionHeight3 - 20f - questLogPanelY2;

                        // The list heights are recomputed here with the same rules as the wheel
                        // branch, so a track click maps onto the same scroll range.
                        var inProgressQuests = quests.Where(q => !q.IsCompleted).ToList();
                        var completedQuests = quests.Where(q => q.IsCompleted).ToList();

                        int questItemHeight = 80;
                        int lineHeight = smallFont.LineSpacing;

                        int inProgressListHeight = inProgressQuests.Count > 0
                            ? (inProgressQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                            : 0;
                        int completedListHeight = 0;
                        if (completedQuests.Count > 0)
                        {
                            int completedHeaderHeight = 30;
                            int headerToListSpacing = 10;
                            completedListHeight += completedHeaderHeight + headerToListSpacing;

                            if (showCompletedQuests)
                            {
                                if (inProgressQuests.Count > 0)
                                    completedListHeight += questItemHeight; // Spacing between sections
                                completedListHeight += completedQuests.Count > 0
                                    ? (completedQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                                    : 0;
                            }
                        }
                        int sChildHeight = inProgressListHeight + completedListHeight;
                        var visibleHeight = questLogPanelHeight2;
                        float maxScroll = System.Math.Max(0f, sChildHeight - visibleHeight);
                        int scrollbarHandleHeight = questLogScrollHandlerTexture?.Height ?? 12;
                        int maxThumbY = Math.Clamp(point.Y - scrollbarHandleHeight / 2, questLogScrollBarRect.Y, questLogScrollBarRect.Bottom - scrollbarHandleHeight);

                        // Calculate scroll percentage (0-1) based on thumb position
                        int availableScrollSpace = questLogScrollBarRect.Height - scrollbarHandleHeight;
                        float scrollPercentage = availableScrollSpace <= 0 ? 0f : (float)(maxThumbY - questLogScrollBarRect.Y) / (float)availableScrollSpace;
                        // The list offset jumps to the fraction of the track where the thumb
                        // centre landed, times the maximum scroll.
                        questLogScrollOffset = scrollPercentage * maxScroll;
                    }
                    // Check if clicking on quest log title bar (only if not clicking scroll bar)
                    else
                    {
                        // The title bar width follows the quest-log frame when it is loaded, like
                        // the scroll bounds.
                        int texWidthForBounds = QuestlogFrameTexture?.Width ?? FrameTexture.Width;
                        Rectangle questLogBarBounds = new Rectangle((int)questLogWindowPosition.X, (int)questLogWindowPosition.Y, texWidthForBounds, 40);
                        if (questLogBarBounds.Contains(point) && !closeIconRectangle_QuestLog.Contains(point))
                        {
                            isDraggingQuestLog = true;
                            windowDragOffset = new Vector2(point.X - questLogWindowPosition.X, point.Y - questLogWindowPosition.Y);
                        }
                    }
                }
                // This block does not check the quest-log scrollbar drag flags, so a press where
                // both overlap can start a scrollbar drag and a friends-list drag together.
                if (DrawFriendsList && FrameTexture != null && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot && !isDraggingInventory && !isDraggingNpcDialog && !isDraggingQuestLog)
                {
                    Rectangle friendsListRect = new Rectangle((int)friendsListWindowPosition.X, (int)friendsListWindowPosition.Y, FrameTexture.Width, 40);
                    if (friendsListRect.Contains(point) && !closeIconRectangle_FriendsList.Contains(point))
                    {
                        isDraggingFriendsList = true;
                        windowDragOffset = new Vector2(point.X - friendsListWindowPosition.X, point.Y - friendsListWindowPosition.Y);
                    }
                }
                // ChatPanel title bar dragging
                if (_chatUI != null && !isDraggingEquipment && !isDraggingSpellBook && !isDraggingLoot && !isDraggingInventory && !isDraggingNpcDialog && !isDraggingQuestLog && !isDraggingFriendsList)
                {
                    // The chat panel supplies its own title bar rectangle and position. A press
                    // there also serves as a possible tab click, which is decided on release.
                    Rectangle chatTitleBar = _chatUI.GetTitleBarRect();
                    Point chatPos = _chatUI.GetChatPosition();
                    if (chatTitleBar.Contains(point))
                    {
                        isDraggingChat = true;
                        // The press position is kept so the release can tell a click from a drag
                        // by how far the cursor moved.
                        _chatTitleBarDragStartPos = point;
                        windowDragOffset = new Vector2(point.X - chatPos.X, point.Y - chatPos.Y);
                    }
                }
            }

            // Update window position while dragging
            if (mouseState2.LeftButton == ButtonState.Pressed)
            {
                if (isDraggingEquipment)
                {
                    // The window top-left follows the cursor minus the grab offset. Pressing 20 px
                    // right of the stored position keeps the window 20 px left of the cursor.
                    equipmentWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingSpellBook)
                {
                    spellBookWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingLoot)
                {
                    lootWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingInventory && draggingInventoryBackpackIndex >= 0)
                {
                    // The window is found by backpack index each frame. If that backpack has
                    // closed, Find returns null and nothing moves.
                    var win = openBackpackWindows.Find(w => w.BackpackIndex == draggingInventoryBackpackIndex);
                    if (win != null)
                    {
                        win.Position = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                    }
                }
                else if (isDraggingNpcDialog)
                {
                    npcDialogWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingQuestLog)
                {
                    questLogWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingFriendsList)
                {
                    friendsListWindowPosition = new Vector2(point.X - windowDragOffset.X, point.Y - windowDragOffset.Y);
                }
                else if (isDraggingQuestDescriptionScroll)
                {
                    // Update quest description scroll based on scroll handler drag
                    int questLogContainerSectionHeightForScroll = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
                    int questLogContainerSectionWidthForScroll = QuestlogFrameTexture?.Width ?? FrameTexture.Width;
                    float rightPanelY2 = questLogWindowPosition.Y + 60f;
                    float rightPanelHeight = questLogWindowPosition.Y + questLogContainerSectionHeightForScroll - 20f - rightPanelY2;
                    float rightPanelX2 = questLogWindowPosition.X + (questLogContainerSectionWidthForScroll * 0.4f) + 15f;
                    float rightPanelRight = questLogWindowPosition.X + questLogContainerSectionWidthForScroll - 20f;
                    float rightPanelWidth = rightPanelRight - rightPanelX2 - 20f;
                    // The wrap width works out to the panel width minus 20, the same as in the
                    // wheel branch, so the line count and maximum scroll agree.
                    var wrapped = WrapLines(smallFont, selectedQuest?.Description ?? "", rightPanelWidth);
                    float titleHeight = smallFont.MeasureString(selectedQuest?.QuestName ?? "").Y;
                    float descStartY = rightPanelY2 + 15f + titleHeight + 15f;
                    int lineHeight = smallFont.LineSpacing;
                    float totalTextHeight = wrapped.Count * lineHeight;
                    float descAvailableHeight = rightPanelHeight - (descStartY - rightPanelY2) - 15f;

                    // Calculate max scroll for description text
                    float viewportHeight = System.Math.Max(lineHeight, totalTextHeight * 0.15f);
                    float maxScroll = System.Math.Max(0f, totalTextHeight - descAvailableHeight + viewportHeight);

                    // Calculate track and thumb positions
                    int descScrollHandlerHeight = questLogScrollHandlerTexture?.Height ?? 12;

                    // During a drag, the track is taken as the description text area itself, from
                    // its first line down through the available height.
                    int trackTop = (int)descStartY;
                    int trackHeight = (int)descAvailableHeight;
                    int trackBottom = trackTop + trackHeight;
                    // grabOffset is how far below the thumb's top the press landed. Subtracting it
                    // keeps that point under the cursor.
                    int grabOffset = (int)questDescriptionScrollDragStartY - questDescriptionScrollHandlerStartY;
                    int clampedThumbY = System.Math.Clamp(point.Y - grabOffset, trackTop, trackBottom - descScrollHandlerHeight);
                    int availableScrollSpace = trackHeight - descScrollHandlerHeight;
                    // Map thumb position back to content scroll offset (0..maxScroll)
                    float deltaInContent = (availableScrollSpace <= 0 ? 0f : (float)(clampedThumbY - trackTop) / (float)availableScrollSpace) * maxScroll;
                    questDescriptionScrollOffset = System.Math.Max(0f, System.Math.Min(maxScroll, deltaInContent));
                }
                else if (isDraggingQuestLogScroll)
                {
                    // Update quest lists scroll offset based on scroll handler drag
                    int questLogContainerSectionHeight4 = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
                    float questLogPanelY3 = questLogWindowPosition.Y + 60f;
                    float questLogPanelHeight3 = questLogWindowPosition.Y + questLogContainerSectionHeight4 - 20f - questLogPanelY3;

                    var inProgressQuests = quests.Where(q => !q.IsCompleted).ToList();
                    var completedQuests = quests.Where(q => q.IsCompleted).ToList();

                    int questItemHeight = 80;
                    int lineHeight = smallFont.LineSpacing;

                    int inProgressListHeight = inProgressQuests.Count > 0
                        ? (inProgressQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                        : 0;
                    int completedListHeight = 0;
                    if (completedQuests.Count > 0)
                    {
                        int completedHeaderHeight = 30;
                        int headerToListSpacing = 10;
                        completedListHeight += completedHeaderHeight + headerToListSpacing;

                        if (showCompletedQuests)
                        {
                            if (inProgressQuests.Count > 0)
                                completedListHeight += questItemHeight; // Spacing between sections
                            completedListHeight += completedQuests.Count > 0
                                ? (completedQuests.Count - 1) * questItemHeight + (lineHeight * 2 + 8)
                                : 0;
                        }
                    }
                    int sChildHeight = inProgressListHeight + completedListHeight;
                    var visibleHeight = questLogPanelHeight3;
                    float maxScroll = System.Math.Max(0f, sChildHeight - visibleHeight);

                    // Calculate scroll offset based on drag delta
                    float dragDeltaY = point.Y - questLogScrollDragStartY;
                    int scrollBarHeight = questLogScrollBarRect.Height;
                    int handleHeight = questLogScrollHandlerRect.Height;
                    int maxDragDistance = scrollBarHeight - handleHeight;
                    float scrollDelta = (maxDragDistance <= 0 ? 0f : dragDeltaY / maxDragDistance) * maxScroll;
                    questLogScrollOffset = System.Math.Max(0f, System.Math.Min(maxScroll, questLogScrollDragStartOffset + scrollDelta));
                }
                else if (_npcScrollbarDragging && DrawNpcinteraction && _NpcInteraction != null
                    && !_npcScrollViewportRect.IsEmpty)
                {
                    string npcMessage = _NpcInteraction.Message ?? string.Empty;
                    Rectangle vr = _npcScrollViewportRect;
                    var wrappedLinesNpc = WrapLines(smallFont, npcMessage, vr.Width - 12);
                    int lineHeightNpc = smallFont.LineSpacing;
                    // The message is wrapped 12 px narrower than the viewport. Content is counted
                    // as at least one line, so an empty message still yields a valid range.
                    int totalContentHeightNpc = System.Math.Max(lineHeightNpc, wrappedLinesNpc.Count * lineHeightNpc);
                    int maxScrollNpc = System.Math.Max(0, totalContentHeightNpc - vr.Height);

                    int dragDistance = point.Y - _npcScrollbarDragStartY;
                    int maxDragDistanceNpc = _npcScrollbarTrackRect.Height - _npcScrollbarThumbRect.Height;
                    float scrollPct = maxDragDistanceNpc <= 0 ? 0f : (float)dragDistance / maxDragDistanceNpc;
                    float scrollDelta = scrollPct * maxScrollNpc;
                    // The drag fraction of the track, times the maximum scroll, is added to the
                    // scroll saved at the press. The result is clamped to 0..maxScrollNpc.
                    _npcScroll = System.Math.Max(0, System.Math.Min(maxScrollNpc, _npcScrollbarDragStartScroll + (int)scrollDelta));
                }
                else if (isDraggingChat && _chatUI != null)
                {
                    // The chat position is set in whole pixels, truncating the stored float
                    // offset.
                    int cx = point.X - (int)windowDragOffset.X;
                    int cy = point.Y - (int)windowDragOffset.Y;
                    _chatUI.SetChatPosition(cx, cy);
                }
            }
            else
            {
                // Mouse button released (not pressed)
                // Handle ChatPanel tab click if we weren't dragging
                if (isDraggingChat && _chatUI != null && 
                    (Math.Abs(mouseState2.Position.X - _chatTitleBarDragStartPos.X) + Math.Abs(mouseState2.Position.Y - _chatTitleBarDragStartPos.Y)) < 5)
                {
                    _chatUI.HandleTabClick(mouseState2.Position);
                }
                // All drag flags are cleared on every frame the button is up. Repeating this while
                // idle has no effect, and it ensures a drag never outlives its press.
                isDraggingEquipment = false;
                isDraggingSpellBook = false;
                isDraggingLoot = false;
                isDraggingInventory = false;
                // -1 marks that no backpack is being dragged. The drag update requires an index of
                // 0 or more.
                draggingInventoryBackpackIndex = -1;
                isDraggingNpcDialog = false;
                isDraggingQuestLog = false;
                isDraggingFriendsList = false;
                isDraggingQuestLogScroll = false;
                isDraggingQuestDescriptionScroll = false;
                isDraggingChat = false;
                _npcScrollbarDragging = false;
            }
            // Saved after the press and release handling so the next frame can detect a fresh
            // press edge.
            previousMouseState = mouseState2;
            if (IsChangingAnyKeyBinding())
            {
                // Only keys that are down now but were not down in the last frame count. A key
                // held from before the capture started is not taken.
                Keys[] newlyPressedKeys = state.GetPressedKeys().Except(previousKeyState.GetPressedKeys()).ToArray();
                if (newlyPressedKeys.Length != 0)
                {
                    // If several keys go down in the same frame, only the first in the array is
                    // considered.
                    Keys candidate = newlyPressedKeys[0];
                    Keys? key = GetCurrentKeyBeingChanged();
                    // The candidate is assigned and the settings saved only when IsKeyAssigned
                    // returns false for it and the binding being changed. A rejected key is not
                    // retried while held, because it is no longer newly pressed in later frames.
                    if (!IsKeyAssigned(candidate, key))
                    {
                        AssignSelectedKeyBinding(candidate);
                        _settings.Save();
                    }
                }
            }
            // The hover handlers run after drags and scrolling, so tooltips reflect this frame's
            // window positions.
            HandleMouseHover();
            HandleActiveBuffHover();
            HandleMouseHoverVendorItems();
            HandleNpcOptionHover();
			// Stored last so the dialogs and the key-binding diff all compared against the
			// previous frame's keys.
			previousKeyState = state;
        }
    }
}
