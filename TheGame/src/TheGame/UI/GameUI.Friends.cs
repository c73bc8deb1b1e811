/*
 * Runs the friends list, the add and edit friend dialogs, quest log refreshes, NPC interaction
 * state, spell icon loading and the experience bar for the game UI. Friend data comes in through
 * UpdateFriendList or UpdateFriendStatus. DrawFriendsListWindow sorts and draws that data and
 * records a hit rectangle for each visible row, and TryHandleFriendListDoubleClick reads those
 * rectangles on a later click. Context menu choices open the edit dialog or stage a removal.
 * Confirming a dialog sends a JSON message of type "friends" through the network manager and then
 * asks for a fresh list. Each dialog draw method begins and ends its own SpriteBatch, and the key
 * handlers compare against previousKeyState so Enter and Escape act only on the frame the key goes
 * down.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

using TheGame.Game;
using Newtonsoft.Json;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TheGame.GameFolder;
namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Derives an icon name from each spell's name by removing spaces and appending "Icon", so
        /// "Fire Ball" becomes "FireBallIcon", and passes both names to the two-string overload. A
        /// null list does nothing, and null spells or blank names are skipped.
        /// </summary>
        public void LoadSpellIcon(PlayerSpells _PlayerSpells)
        {
            if (_PlayerSpells.Spells == null) return;

            foreach (var spell in _PlayerSpells.Spells)
            {
                if (!string.IsNullOrWhiteSpace(spell?.SpellName))
                {
                    string SpellIconNameshort = spell.SpellName.Replace(" ", "") + "Icon";
                    LoadSpellIcon(spell.SpellName, SpellIconNameshort);
                }
            }
        }

        public void LoadNpcInteraction(NpcInteraction npcInteraction)
        {
            // A QuestGiver payload can arrive with no item options. If the interaction on screen
            // is also a QuestGiver with item options and both have the same option count, the
            // earlier item options are reused instead of being dropped.
            if (npcInteraction?.Typeofnpc == "QuestGiver")
            {
                if (npcInteraction.ItemOptions == null || npcInteraction.ItemOptions.Count == 0)
                {
                    if (_NpcInteraction?.Typeofnpc == "QuestGiver" &&
                        _NpcInteraction.ItemOptions != null &&
                        _NpcInteraction.ItemOptions.Count > 0 &&
                        npcInteraction.Options?.Count == _NpcInteraction.Options?.Count)
                    {
                        npcInteraction.ItemOptions = _NpcInteraction.ItemOptions;
                    }
                }
            }

            // Any interaction, including null, replaces the current one, and the draw flag follows
            // from whether it is null.
            _NpcInteraction = npcInteraction;
            DrawNpcinteraction = _NpcInteraction != null;
            _npcScroll = 0;
            // Stores the current wheel value so the first scroll delta measured for the new
            // interaction starts at zero rather than jumping by the wheel's accumulated total.
            _prevWheel = Mouse.GetState().ScrollWheelValue;
        }

        public void UpdateQuestLog(List<Quest> newQuests)
        {
            // A null list clears the log and the selection. It does not raise the highlight.
            if (newQuests == null)
            {
                quests.Clear();
                selectedQuest = null;
                return;
            }

            // Snapshots each quest's name, progress, required amount, completion and reward flags
            // before the list is replaced, so changes can be detected afterwards.
            var oldQuestSignatures = quests
                .Select(q => (q.QuestName, q.Progress, q.RequiredAmount, q.IsCompleted, q.IsRewarded))
                .ToList();

            quests.Clear();

            // Replace ??? with apostrophe
            foreach (var quest in newQuests)
            {
                if (!string.IsNullOrEmpty(quest.Description))
                {
                    // The descriptions are changed on the caller's quest objects themselves,
                    // before they are added to the log.
                    quest.Description = quest.Description.Replace("???", "'");
                }
            }
            quests.AddRange(newQuests);

            // When the old log was empty, as on the first load, nothing is compared and the button
            // is not highlighted.
            if (oldQuestSignatures.Count > 0)
            {
                var newQuestSignatures = quests
                    .Select(q => (q.QuestName, q.Progress, q.RequiredAmount, q.IsCompleted, q.IsRewarded))
                    .ToList();

                // SequenceEqual compares tuple by tuple in order. A quest whose progress moves
                // from 2 to 3, a new quest, or the same quests in a different order all count as a
                // change and highlight the quest log button.
                if (!oldQuestSignatures.SequenceEqual(newQuestSignatures))
                {
                    highlightQuestLogButton = true;
                }
            }

            // The selection survives only if a quest with the same name is still in the log.
            // Otherwise it is dropped and the description scroll returns to the top.
            if (selectedQuest != null && !quests.Any(q => q.QuestName == selectedQuest.QuestName))
            {
                selectedQuest = null;
                questDescriptionScrollOffset = 0f;
            }
        }

        public void UpdateFriendList(List<FriendInfo> newFriends)
        {
            // Replaces the whole list and drops entries with blank names. A null list leaves it
            // empty. The scroll resets because the old offset may exceed the new content height.
            friends.Clear();
            if (newFriends != null)
                friends.AddRange(newFriends.Where(f => !string.IsNullOrWhiteSpace(f.Name)));
            friendsListScrollOffset = 0;
        }

        public void RequestFriendListRefresh()
        {
            // Serialized as {"Type":"friends","Action":"list"}. The reply is expected to come back
            // through UpdateFriendList.
            var payload = new
            {
                Type = "friends",
                Action = "list"
            };
            _networkManager.SendMessageAsync(JsonConvert.SerializeObject(payload));
        }

        #region Add Friend dialog

        public bool IsAddFriendDialogOpen => showAddFriendDialog;

        /// <summary>
        /// Clearing the text here makes sure the next open starts with an empty field.
        /// </summary>
        public void CloseAddFriendDialog()
        {
            showAddFriendDialog = false;
            addFriendNameField?.ClearText();
        }

        private void OpenAddFriendDialog()
        {
            showAddFriendDialog = true;
            // The field is created lazily at position 0,0. DrawAddFriendDialog assigns its real
            // bounds each frame.
            if (addFriendNameField == null)
                addFriendNameField = new tibiamonoopengl.UI.Framework.TextInputField(spriteBatch.GraphicsDevice, 0, 0, 200, 30);

            addFriendNameField.ClearText();
            addFriendNameField.SetFocus(true);
        }

        private void SendAddFriendToServer(string playerName)
        {
            // Blank names are never sent. Otherwise the name is trimmed, so "  Bob " goes out as
            // "Bob".
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            var payload = new
            {
                Type = "friends",
                Action = "add",
                PlayerName = playerName.Trim()
            };
            _networkManager.SendMessageAsync(JsonConvert.SerializeObject(payload));
        }

        private void SendRemoveFriendToServer(string playerName)
        {
            // Same guard and trimming as the add request, with Action set to "remove".
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            var payload = new
            {
                Type = "friends",
                Action = "remove",
                PlayerName = playerName.Trim()
            };
            _networkManager.SendMessageAsync(JsonConvert.SerializeObject(payload));
        }

        public bool IsFriendRemoveConfirmationOpen => showFriendRemoveConfirmation;
        public bool IsEditFriendDialogOpen => showEditFriendDialog;

        /// <summary>
        /// Resets the target, the icon choice and the text so the next edit starts from that
        /// friend's current values.
        /// </summary>
        public void CloseEditFriendDialog()
        {
            showEditFriendDialog = false;
            editFriendTargetName = null;
            editFriendSelectedIconId = string.Empty;
            editFriendDescriptionField?.ClearText();
        }

        /// <summary>
        /// Clears the staged name so a later confirmation cannot act on a friend chosen earlier.
        /// </summary>
        public void CloseFriendRemoveConfirmation()
        {
            showFriendRemoveConfirmation = false;
            friendToRemove = null;
        }

        public bool IsFriendContextMenuOpen => showFriendContextMenu;

        public void CloseFriendContextMenu()
        {
            showFriendContextMenu = false;
            friendContextTargetName = null;
        }

        /// <summary>
        /// Needs a target set by the context menu. "Remove" only stages the name and shows the
        /// confirmation, and nothing is sent yet. "Edit" opens the dialog. Any other option is
        /// ignored, and the menu is left open here.
        /// </summary>
        private void ExecuteFriendMenuChoice(string option)
        {
            if (string.IsNullOrWhiteSpace(friendContextTargetName))
            {
                return;
            }

            switch (option)
            {
                case "Remove":
                    friendToRemove = friendContextTargetName;
                    showFriendRemoveConfirmation = true;
                    break;
                case "Edit":
                    OpenEditFriendDialog(friendContextTargetName);
                    break;
            }
        }

        private void OpenEditFriendDialog(string friendName)
        {
            // Looks the friend up case-insensitively. If the name is not in the current list, the
            // dialog does not open.
            var friend = friends.FirstOrDefault(f => string.Equals(f.Name, friendName, StringComparison.OrdinalIgnoreCase));
            if (friend == null)
            {
                return;
            }

            showEditFriendDialog = true;
            // Stores the name as the list spells it, rather than as passed in, so the edit request
            // uses that spelling.
            editFriendTargetName = friend.Name;
            // A missing icon becomes the empty string, which matches the "-" slot in the picker
            // and means no icon.
            editFriendSelectedIconId = friend.IconId ?? string.Empty;

            if (editFriendDescriptionField == null)
            {
                editFriendDescriptionField = new tibiamonoopengl.UI.Framework.TextInputField(spriteBatch.GraphicsDevice, 0, 0, 220, 30);
            }

            // The field is cleared and then filled with the saved description, so the user edits
            // the existing text instead of typing from scratch.
            editFriendDescriptionField.ClearText();
            editFriendDescriptionField.SetFocus(true);
            if (!string.IsNullOrEmpty(friend.Description))
            {
                editFriendDescriptionField.InsertText(friend.Description);
            }
        }

        private void SendEditFriendToServer(string playerName, string description, string iconId)
        {
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            // Null description or icon are sent as empty strings. An empty IconId therefore stands
            // for no icon in the request.
            var payload = new
            {
                Type = "friends",
                Action = "edit",
                PlayerName = playerName.Trim(),
                Description = description ?? string.Empty,
                IconId = iconId ?? string.Empty
            };
            _networkManager.SendMessageAsync(JsonConvert.SerializeObject(payload));
        }

        private void ConfirmEditFriend()
        {
            if (string.IsNullOrWhiteSpace(editFriendTargetName))
            {
                return;
            }

            // The text is read before CloseEditFriendDialog runs, because closing clears the
            // field. Reversing these steps would always send an empty description.
            var description = editFriendDescriptionField?.Text?.Trim() ?? string.Empty;
            SendEditFriendToServer(editFriendTargetName, description, editFriendSelectedIconId);
            CloseEditFriendDialog();
            // Asks the server for the list again so the new description and icon show up.
            RequestFriendListRefresh();
        }

        private Texture2D GetFriendIconTexture(string iconId)
        {
            // Blank or unknown ids give null. Every caller checks for null and skips drawing the
            // icon.
            if (string.IsNullOrWhiteSpace(iconId))
            {
                return null;
            }

            return friendIconTextures.TryGetValue(iconId, out var icon) ? icon : null;
        }

        private void ConfirmAddFriend()
        {
            // Read and trimmed before CloseAddFriendDialog clears the field. Only whitespace means
            // nothing is sent and the dialog stays open.
            var playerName = addFriendNameField?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(playerName))
                return;

            SendAddFriendToServer(playerName);
            CloseAddFriendDialog();
            RequestFriendListRefresh();
        }

        private void OpenPrivateChatWithFriend(FriendInfo friend)
        {
            // Private chat opens only for online friends with a name. It is skipped if the chat UI
            // is absent.
            if (friend == null || !friend.IsOnline || string.IsNullOrWhiteSpace(friend.Name))
            {
                return;
            }

            _chatUI?.OpenPrivateChatWith(friend.Name);
        }

        private bool TryHandleFriendListDoubleClick(Point mousePosition, GameTime gameTime)
        {
            // Clicks are ignored while either friend dialog covers the list, so they fall through
            // to other handlers.
            if (!DrawFriendsList || showAddFriendDialog || showEditFriendDialog)
                return false;

            // The rectangles come from the most recent DrawFriendsListWindow call, so hits match
            // what was last drawn, scroll offset included.
            foreach (var (rect, friend) in friendEntryRectangles)
            {
                if (!rect.Contains(mousePosition))
                    continue;

                if (!friend.IsOnline)
                    return true; // Consume click so offline friends don't open other UI.

                // Two clicks on the same friend within FriendDoubleClickWindowMs count as a double
                // click. For example, clicks at 1000 ms and 1250 ms qualify if the window is at
                // least 250 ms. A click on a different friend starts a new pair.
                double now = gameTime.TotalGameTime.TotalMilliseconds;
                bool isDoubleClick = lastFriendClickName != null
                    && string.Equals(lastFriendClickName, friend.Name, StringComparison.OrdinalIgnoreCase)
                    && (now - lastFriendClickTimeMs) <= FriendDoubleClickWindowMs;

                if (isDoubleClick)
                {
                    OpenPrivateChatWithFriend(friend);
                    // Clearing the name means a third quick click starts a new pair rather than
                    // opening the chat again.
                    lastFriendClickName = null;
                }
                else
                {
                    lastFriendClickName = friend.Name;
                    lastFriendClickTimeMs = now;
                }

                // Any click that lands on an entry is consumed, whether it was the first or second
                // of a pair.
                return true;
            }

            return false;
        }

        public void UpdateFriendStatus(FriendStatusMessage status)
        {
            if (status == null || string.IsNullOrWhiteSpace(status.Name))
            {
                return;
            }

            // Matches on either the player id or the name, ignoring case, and takes the first
            // match. A renamed friend with the same id is updated, and an unknown one is appended
            // with no icon or description.
            var existing = friends.FirstOrDefault(f => f.PlayerId == status.PlayerId || string.Equals(f.Name, status.Name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.PlayerId = status.PlayerId;
                existing.Name = status.Name;
                existing.IsOnline = status.IsOnline;
            }
            else
            {
                friends.Add(new FriendInfo
                {
                    PlayerId = status.PlayerId,
                    Name = status.Name,
                    IsOnline = status.IsOnline
                });
            }
        }

        private List<FriendInfo> GetSortedFriends()
        {
            // Online friends come first, because true sorts after false and the order is
            // descending, then names ignoring case. A new list is built for each call, which is
            // why the hit rectangles store the friend object instead of an index.
            return friends
                .OrderByDescending(f => f.IsOnline)
                .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public void DrawFriendsListWindow()
        {
            if (!DrawFriendsList || FrameTexture == null)
                return;

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            // The window is centered only the first time it is drawn. After that the stored
            // position is used as is.
            if (!friendsListWindowPositionSet)
            {
                friendsListWindowPosition = new Vector2(
                    viewport.Width / 2f - FrameTexture.Width / 2,
                    viewport.Height / 2f - FrameTexture.Height / 2);
                friendsListWindowPositionSet = true;
            }

            var windowPosition = friendsListWindowPosition;
            // DrawOpenFrame is called before this method's own Begin.
            DrawOpenFrame(true, windowPosition, ref closeIconRectangle_FriendsList, "Friends List", 1f);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, null);

            int frameHeight = FrameTexture.Height;
            int frameWidth = FrameTexture.Width;

            // The button's top sits 43 pixels above the frame bottom. With a 400-pixel frame at Y
            // = 100, the button starts at 457 and the list runs from 150 to 449, so 299 pixels are
            // visible.
            float buttonY = windowPosition.Y + frameHeight - 15f - 28f;
            float buttonWidth = frameWidth - 30f;
            addFriendButtonRect = new Rectangle(
                (int)(windowPosition.X + 15f),
                (int)buttonY,
                (int)buttonWidth,
                32);

            float listTop = windowPosition.Y + 50f;
            float listBottom = buttonY - 8f;
            float visibleListHeight = listBottom - listTop;

            float friendLineHeight = smallFont.LineSpacing + 4f;
            float friendListStartX = windowPosition.X + 15f;
            var sortedFriends = GetSortedFriends();
            float listContentHeight = sortedFriends.Count * friendLineHeight;
            // The scroll offset is clamped between 0 and the overflow. For example, 20 rows of 20
            // pixels give 400 pixels of content, so with 299 visible the offset stays within 0 to
            // 101. A list that fits gives an overflow of 0 and pins the offset there.
            float scrollWindow = Math.Max(0f, listContentHeight - visibleListHeight);
            friendsListScrollOffset = Math.Max(0f, Math.Min(friendsListScrollOffset, scrollWindow));
            // Rebuilt every frame so clicks only ever hit rows that were actually drawn.
            friendEntryRectangles.Clear();
            int entryWidth = (int)(frameWidth - 30f);

            if (sortedFriends.Count == 0)
            {
                spriteBatch.DrawString(smallFont, "No friends added.", new Vector2(friendListStartX, listTop), Color.Gray);
            }
            else
            {
                float listY = listTop - friendsListScrollOffset;
                for (int i = 0; i < sortedFriends.Count; i++)
                {
                    var friend = sortedFriends[i];
                    float lineY = listY + i * friendLineHeight;

                    // Skips only rows that are entirely above or below the list area. Rows cut off
                    // at the edges are still drawn and still clickable.
                    if (lineY + friendLineHeight < listTop || lineY > listBottom)
                        continue;

                    var color = friend.IsOnline ? Color.LightGreen : Color.Red;
                    float textX = friendListStartX;
                    var iconTexture = GetFriendIconTexture(friend.IconId);
                    if (iconTexture != null)
                    {
                        // Centers the icon vertically within the row and shifts the name right by
                        // the icon width plus 4 pixels.
                        float iconY = lineY + (friendLineHeight - FriendListIconSize) / 2f;
                        spriteBatch.Draw(iconTexture, new Rectangle((int)friendListStartX, (int)iconY, FriendListIconSize, FriendListIconSize), Color.White);
                        textX += FriendListIconSize + 4f;
                    }

                    spriteBatch.DrawString(smallFont, friend.Name, new Vector2(textX, lineY), color);
                    // The hit rectangle covers the full entry width, not just the text, so
                    // clicking anywhere on the row selects the friend.
                    friendEntryRectangles.Add((new Rectangle((int)friendListStartX, (int)lineY, entryWidth, (int)friendLineHeight), friend));
                }
            }

            spriteBatch.Draw(CreateRectangleTexture(addFriendButtonRect.Width, addFriendButtonRect.Height, Color.DarkSlateGray), addFriendButtonRect, Color.White);
            string addLabel = "Add Friend";
            var addFriendTextSize = smallFont.MeasureString(addLabel);
            spriteBatch.DrawString(smallFont, addLabel,
                new Vector2(addFriendButtonRect.X + (addFriendButtonRect.Width - addFriendTextSize.X) / 2f,
                            addFriendButtonRect.Y + (addFriendButtonRect.Height - addFriendTextSize.Y) / 2f),
                Color.White);

            // The batch ends before the dialogs are drawn, because each dialog calls Begin itself.
            // SpriteBatch does not allow Begin to be called again before End.
            spriteBatch.End();

            if (showAddFriendDialog)
                DrawAddFriendDialog();
            if (showEditFriendDialog)
                DrawEditFriendDialog();
        }

        public void DrawEditFriendDialog()
        {
            // Needs both textures and a target name, so nothing is drawn if the dialog was opened
            // without a friend.
            if (!showEditFriendDialog || popupTexture == null || okButtonTexture == null || string.IsNullOrWhiteSpace(editFriendTargetName))
            {
                return;
            }

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int x = (viewport.Width - popupTexture.Width) / 2;
            int y = (viewport.Height - popupTexture.Height) / 2;
            var popupRect = new Rectangle(x, y, popupTexture.Width, popupTexture.Height);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, null);
            spriteBatch.Draw(popupTexture, popupRect, Color.White);

            string title = "Edit Friend";
            var titleSize = StandardFont.MeasureString(title);
            spriteBatch.DrawString(StandardFont, title,
                new Vector2(popupRect.X + (popupRect.Width - titleSize.X) / 2,
                            popupRect.Y + 20), Color.White);

            string friendName = editFriendTargetName;
            var nameSize = StandardFont.MeasureString(friendName);
            spriteBatch.DrawString(StandardFont, friendName,
                new Vector2(popupRect.X + (popupRect.Width - nameSize.X) / 2,
                            popupRect.Y + 45), Color.LightGray);

            // Places the "Description:" label 71 pixels below the popup top, under the title at 20
            // and the friend name at 45.
            var labelY = popupRect.Y + 20 + 25 + 8 + 18;
            spriteBatch.DrawString(StandardFont, "Description:", new Vector2(popupRect.X + 20, labelY), Color.LightGray);

            int fieldWidth = 220;
            int fieldX = popupRect.X + (popupRect.Width - fieldWidth) / 2;
            const int fieldHeight = 30;
            int fieldY = labelY + StandardFont.LineSpacing + 8;
            if (editFriendDescriptionField == null)
            {
                editFriendDescriptionField = new tibiamonoopengl.UI.Framework.TextInputField(spriteBatch.GraphicsDevice, fieldX, fieldY, fieldWidth, fieldHeight);
            }

            // Bounds are set on every frame because the field may have been created at 0,0 by
            // OpenEditFriendDialog.
            editFriendDescriptionField.Bounds = new Rectangle(fieldX, fieldY, fieldWidth, fieldHeight);
            editFriendDescriptionField.Draw(spriteBatch, StandardFont);

            const int pickerGap = 8;
            var iconLabelY = fieldY + fieldHeight + pickerGap;
            spriteBatch.DrawString(StandardFont, "Icon:", new Vector2(popupRect.X + 20, iconLabelY), Color.LightGray);

            editFriendIconPickerRects.Clear();
            // Slot 0 is always the empty id, drawn as "-", so the user can clear the icon. The
            // known icon ids follow it in order.
            var pickerIcons = new List<string> { string.Empty };
            pickerIcons.AddRange(FriendIconIds);
            const int pickerTotalWidth = 220;
            // Centers a 220-pixel block. The Save and Cancel buttons later use the same X, and 100
            // + 20 + 100 = 220, so the button pair is centered too.
            int pickerX = popupRect.X + (popupRect.Width - pickerTotalWidth) / 2;
            int buttonRowY = popupRect.Y + popupTexture.Height - 40 - 20;
            int pickerItemSize = EditFriendIconPickerSize;
            const int pickerRowGap = 8;
            int pickerBlockHeight = pickerItemSize * 2 + pickerRowGap;
            int pickerDesiredTop = iconLabelY + StandardFont.LineSpacing + 8;
            int pickerReservedBottom = buttonRowY - 18;
            // Min and Max use the same desired top, so the picker always starts just below the
            // "Icon:" label, even when that pushes it into the space above the buttons.
            int pickerTop = Math.Min(pickerDesiredTop, pickerReservedBottom - pickerBlockHeight);
            pickerTop = Math.Max(pickerTop, pickerDesiredTop);

            for (int i = 0; i < pickerIcons.Count; i++)
            {
                var iconId = pickerIcons[i];
                const int rowCapacity = 3;
                // Lays out three slots per row and centers each row on its own. With five entries,
                // row 0 holds three, and row 1 holds two, spanning 2 × size + 8 pixels.
                int row = i / rowCapacity;
                int col = i % rowCapacity;
                int rowCount = Math.Min(rowCapacity, pickerIcons.Count - row * rowCapacity);
                int rowWidth = rowCount * pickerItemSize + (rowCount - 1) * pickerRowGap;
                int rowStartX = popupRect.X + (popupRect.Width - rowWidth) / 2;
                var itemRect = new Rectangle(
                    rowStartX + col * (pickerItemSize + pickerRowGap),
                    pickerTop + row * (pickerItemSize + pickerRowGap),
                    pickerItemSize,
                    pickerItemSize);

                // Records each slot's rectangle and id as drawn in this frame, so a click can be
                // mapped to an icon.
                editFriendIconPickerRects.Add((itemRect, iconId));

                // The selected slot is filled gold and the others gray. The icon is then drawn
                // inset on top, so the fill shows as a border.
                var pickerBorderColor = string.Equals(editFriendSelectedIconId, iconId, StringComparison.OrdinalIgnoreCase)
                    ? Color.Gold
                    : Color.Gray;

                spriteBatch.Draw(CreateRectangleTexture(itemRect.Width, itemRect.Height, pickerBorderColor), itemRect, Color.White);

                if (string.IsNullOrEmpty(iconId))
                {
                    var noIconLabel = "-";
                    var noIconLabelSize = smallFont.MeasureString(noIconLabel);
                    spriteBatch.DrawString(
                        smallFont,
                        noIconLabel,
                        new Vector2(itemRect.X + (itemRect.Width - noIconLabelSize.X) / 2f, itemRect.Y + (itemRect.Height - noIconLabelSize.Y) / 2f),
                        Color.LightGray
                    );
                    continue;
                }

                var iconTexture = GetFriendIconTexture(iconId);
                if (iconTexture != null)
                {
                    // The inset is one seventh of the slot size, kept between 1 and 4. A 28-pixel
                    // slot gives 4, a 14-pixel slot gives 2, and a 5-pixel slot gives 1.
                    int iconInset = Math.Min(4, Math.Max(1, pickerItemSize / 7));
                    spriteBatch.Draw(
                        iconTexture,
                        new Rectangle(
                            itemRect.X + iconInset,
                            itemRect.Y + iconInset,
                            itemRect.Width - iconInset * 2,
                            itemRect.Height - iconInset * 2),
                        Color.White);
                }
            }

            const int buttonWidth = 100;
            const int buttonHeight = 40;
            const int spacing = 20;

            // The button rectangles are rebuilt on every draw, so click tests elsewhere must run
            // after at least one draw.
            editFriendDialogConfirmRect = new Rectangle(pickerX, buttonRowY, buttonWidth, buttonHeight);
            editFriendDialogCancelRect = new Rectangle(pickerX + buttonWidth + spacing, buttonRowY, buttonWidth, buttonHeight);

            spriteBatch.Draw(okButtonTexture, editFriendDialogConfirmRect, Color.White);
            var saveSize = StandardFont.MeasureString("Save");
            spriteBatch.DrawString(StandardFont, "Save",
                new Vector2(editFriendDialogConfirmRect.X + (editFriendDialogConfirmRect.Width - saveSize.X) / 2,
                            editFriendDialogConfirmRect.Y + (editFriendDialogConfirmRect.Height - saveSize.Y) / 2),
                Color.LightGray);

            spriteBatch.Draw(okButtonTexture, editFriendDialogCancelRect, Color.White);
            var cancelSize = StandardFont.MeasureString("Cancel");
            spriteBatch.DrawString(StandardFont, "Cancel",
                new Vector2(editFriendDialogCancelRect.X + (editFriendDialogCancelRect.Width - cancelSize.X) / 2,
                            editFriendDialogCancelRect.Y + (editFriendDialogCancelRect.Height - cancelSize.Y) / 2),
                Color.LightGray);

            spriteBatch.End();
        }

        private void HandleEditFriendDialogInput(GameTime gameTime, KeyboardState keyboardState)
        {
            if (!showEditFriendDialog || editFriendDescriptionField == null)
                return;

            // The field is updated before Enter is checked, so text typed in the same frame is
            // included in what gets saved.
            editFriendDescriptionField.Update(gameTime, keyboardState, null, false);

            // Reacts only when Enter goes from up to down, so holding the key does not send
            // repeated edits.
            if (keyboardState.IsKeyDown(Keys.Enter) && previousKeyState.IsKeyUp(Keys.Enter))
            {
                ConfirmEditFriend();
                // Returning here skips the Escape check, because the dialog has already been
                // closed by the confirmation.
                return;
            }

            if (keyboardState.IsKeyDown(Keys.Escape) && previousKeyState.IsKeyUp(Keys.Escape))
            {
                CloseEditFriendDialog();
            }
        }

        public void DrawAddFriendDialog()
        {
            // Without the popup or button texture, nothing is drawn and the button rectangles keep
            // their previous values.
            if (!showAddFriendDialog || popupTexture == null || okButtonTexture == null)
            {
                return;
            }

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int x = (viewport.Width - popupTexture.Width) / 2;
            int y = (viewport.Height - popupTexture.Height) / 2;
            var popupRect = new Rectangle(x, y, popupTexture.Width, popupTexture.Height);

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, null);
            spriteBatch.Draw(popupTexture, popupRect, Color.White);

            string title = "Add Friend";
            var titleSize = StandardFont.MeasureString(title);
            spriteBatch.DrawString(StandardFont, title,
                new Vector2(popupRect.X + (popupRect.Width - titleSize.X) / 2,
                            popupRect.Y + 20), Color.White);

            string prompt = "Enter player name:";
            spriteBatch.DrawString(StandardFont, prompt, new Vector2(popupRect.X + 20, popupRect.Y + 55), Color.LightGray);

            int fieldWidth = 220;
            int fieldX = popupRect.X + (popupRect.Width - fieldWidth) / 2;
            int fieldHeight = 30;
            int fieldY = popupRect.Y + 85;
            if (addFriendNameField == null)
            {
                addFriendNameField = new tibiamonoopengl.UI.Framework.TextInputField(spriteBatch.GraphicsDevice, fieldX, fieldY, fieldWidth, fieldHeight);
            }

            addFriendNameField.Bounds = new Rectangle(fieldX, fieldY, fieldWidth, fieldHeight);
            // Focus is set again on every frame, so the name field keeps keyboard input while the
            // dialog is open.
            addFriendNameField.SetFocus(true);
            addFriendNameField.Draw(spriteBatch, StandardFont);

            int buttonWidth = 100;
            int buttonHeight = 40;
            int spacing = 20;
            // Two 100-pixel buttons with a 20-pixel gap make 220 pixels, centered in the popup and
            // placed 20 pixels above its bottom edge.
            int buttonsWidth = buttonWidth * 2 + spacing;
            int buttonsStartX = popupRect.X + (popupRect.Width - buttonsWidth) / 2;
            int buttonRowY = popupRect.Y + popupTexture.Height - buttonHeight - 20;

            addFriendDialogConfirmRect = new Rectangle(buttonsStartX, buttonRowY, buttonWidth, buttonHeight);
            addFriendDialogCancelRect = new Rectangle(buttonsStartX + buttonWidth + spacing, buttonRowY, buttonWidth, buttonHeight);

            spriteBatch.Draw(okButtonTexture, addFriendDialogConfirmRect, Color.White);
            var confirmText = "Add";
            var confirmTextSize = StandardFont.MeasureString(confirmText);
            spriteBatch.DrawString(StandardFont, confirmText,
                new Vector2(addFriendDialogConfirmRect.X + (addFriendDialogConfirmRect.Width - confirmTextSize.X) / 2,
                            addFriendDialogConfirmRect.Y + (addFriendDialogConfirmRect.Height - confirmTextSize.Y) / 2),
                Color.LightGray);

            spriteBatch.Draw(okButtonTexture, addFriendDialogCancelRect, Color.White);
            var cancelText = "Cancel";
            var cancelTextSize = StandardFont.MeasureString(cancelText);
            spriteBatch.DrawString(StandardFont, cancelText,
                new Vector2(addFriendDialogCancelRect.X + (addFriendDialogCancelRect.Width - cancelTextSize.X) / 2,
                            addFriendDialogCancelRect.Y + (addFriendDialogCancelRect.Height - cancelTextSize.Y) / 2),
                Color.LightGray);

            spriteBatch.End();
        }

        private void HandleAddFriendDialogInput(GameTime gameTime, KeyboardState keyboardState)
        {
            if (!showAddFriendDialog || addFriendNameField == null)
                return;

            // Same order as the edit dialog. Typing is applied first, then Enter confirms or
            // Escape cancels, each only on the frame the key goes down.
            addFriendNameField.Update(gameTime, keyboardState, null, false);

            if (keyboardState.IsKeyDown(Keys.Enter) && previousKeyState.IsKeyUp(Keys.Enter))
            {
                ConfirmAddFriend();
                return;
            }

            if (keyboardState.IsKeyDown(Keys.Escape) && previousKeyState.IsKeyUp(Keys.Escape))
            {
                CloseAddFriendDialog();
            }
        }

        /// <summary>
        /// Clears the stored interaction too, so the next LoadNpcInteraction has no earlier item
        /// options to carry over.
        /// </summary>
        public void CloseNpcInteraction()
        {
            DrawNpcinteraction = false;
            _NpcInteraction = null;
            _activeNpcName = null;
        }
        public void Drawexperincebar(Vector2 xpbarbgpos)
        {
            // The level percent is turned into a fraction, so 45 becomes 0.45. Against a 200-pixel
            // xpbar texture that fills 90 pixels.
            float xppercent = _networkManager.contentLoader._player.Level.Percent / 100f;
            
            int width = xpbar.Width ;
            int height = xpbar.Height;
            int gainBarWidth = (int)(width * xppercent);

            Rectangle gainRect = new(
                (int)xpbarbgpos.X,
                (int)xpbarbgpos.Y,
                gainBarWidth,
                height
            );

            Color barColor = new Color(67, 14, 58);
            // Stretches the white pixel to the computed width and tints it. No Begin or End is
            // called here, so the caller must already have a SpriteBatch begun.
            spriteBatch.Draw(whitePixel, gainRect, barColor);
        }

        #endregion
    }
}
