using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Audio;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using TheGame.GameFolder;
using File = System.IO.File;
using Path = System.IO.Path;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Draws the Quest Log interface menu
        /// </summary>
        public void DrawQuestLogWindow()
        {
            // Returns before any Begin, leaving no batch open.
            if (!DrawQuestLog)
            {
                return;
            }

            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;
            // The window is centered only on the first draw; later frames reuse the stored
            // position even if the viewport size changes.
            if (!questLogWindowPositionSet)
            {
                questLogWindowPosition = new Vector2(screenWidth / 2f - (QuestlogFrameTexture?.Width ?? FrameTexture.Width) / 2, screenHeight / 2f - (QuestlogFrameTexture?.Height ?? FrameTexture.Height) / 2);
                questLogWindowPositionSet = true;
            }
            Vector2 questLogFramePos = questLogWindowPosition;

            // Draw context frame using the variableized position
            DrawOpenQuestLogFrame(DrawQuestLog, questLogFramePos, ref closeIconRectangle_QuestLog, "Quest Log", 1f);

            // DrawOpenQuestLogFrame begins and ends its own batch, so the frame is already drawn
            // underneath and this Begin opens the list batch.
            spriteBatch.Begin(SpriteSortMode.Deferred, default, default, default, default, default, default); // Begin drawing for context options

            // Hit rectangles are rebuilt every frame and only for entries drawn, so clicks match
            // what is on screen.
            questRectangles.Clear(); // Clear the list each frame
            removeQuestButtonRectangles.Clear(); // Clear remove button rectangles each frame

            // Separate active and completed quests
            var activeQuests = quests.Where(q => !q.IsCompleted).ToList();
            var completedQuests = quests.Where(q => q.IsCompleted).ToList();

            // Calculate frame dimensions
            int frameHeight = QuestlogFrameTexture?.Height ?? FrameTexture.Height;
            int frameWidth = QuestlogFrameTexture?.Width ?? FrameTexture.Width;
            
            // Define frame boundaries
            float frameTop = questLogFramePos.Y + 60;
            // The content band runs from 60 px below the frame top to 20 px above its bottom; the
            // list, description and scrollbars all use it.
            float frameBottom = questLogFramePos.Y + frameHeight - 20;
            float frameContentHeight = frameBottom - frameTop;

            // Divider between the quest list and the description at 40% of the frame width
            float dividerX = questLogFramePos.X + frameWidth * 0.4f;

            // Calculate left and right column boundaries around the divider
            float mainFrameLeft = questLogFramePos.X + 20;
            // 10 px gutters flank the divider; e.g. a 600 px frame at X 0 puts the divider at 240,
            // the left column at 20–230 and the right at 250–580.
            float leftColumnRightEdge = dividerX - 10;
            float rightColumnLeftEdge = dividerX + 10;
            float mainFrameRight = questLogFramePos.X + frameWidth - 20;
            float leftColumnWidth = leftColumnRightEdge - mainFrameLeft;
            float rightColumnWidth = mainFrameRight - rightColumnLeftEdge;

            // Calculate total list height to determine if a scrollbar is needed
            int tempEntryHeight = 80;
            int tempLineHeight = smallFont.LineSpacing;
            int tempButtonHeight = 30;
            // The height of an entry's visible part: name line, progress line and 8 px bar.
            int tempProgressBarHeight = (tempLineHeight * 2) + 8;
            // Every active entry but the last counts a full 80 px; the last counts only two text
            // lines plus the 8 px bar. e.g. 3 quests with LineSpacing 18 give 2 * 80 + 44 = 204.
            int tempFormattedListHeight = activeQuests.Count > 0 ? (activeQuests.Count - 1) * tempEntryHeight + tempProgressBarHeight : 0;
            if (completedQuests.Count > 0)
            {
                // The toggle button is counted whenever completed quests exist, even while the
                // section is collapsed.
                tempFormattedListHeight += tempButtonHeight + 10; // Button + spacing
                if (showCompletedQuests)
                {
                    if (activeQuests.Count > 0)
                    {
                        tempFormattedListHeight += tempEntryHeight; // Active quests + last entry height
                    }
                    tempFormattedListHeight += (completedQuests.Count - 1) * tempEntryHeight + tempProgressBarHeight; // Completed quests
                }
            }
            float tempVisibleHeight = frameBottom - frameTop;
            bool needsScroll = tempFormattedListHeight > tempVisibleHeight;

            // Scrollbar width in the left column
            int tempScrollbarWidth = questLogScrollBarTexture?.Width ?? 20;

            // Clamp the quest list scroll offset to the scrollable distance
            float scrollDistance = Math.Max(0f, tempFormattedListHeight - tempVisibleHeight);
            // Clamps the offset into [0, scrollDistance], so it snaps back when the list shrinks;
            // e.g. a 500 px list with 400 visible allows at most 100.
            questLogScrollOffset = Math.Max(0f, Math.Min(questLogScrollOffset, scrollDistance));

            // Draw quest names in the left column of the Quest Log frame
            Vector2 currentPos = new Vector2(mainFrameLeft, frameTop - questLogScrollOffset);
            float currentY = currentPos.Y;
            // Must equal tempEntryHeight, or the scroll range computed above would not match the
            // drawn list.
            int entryHeight = 80; // Height of each quest entry

            // Draw active quests
            for (int i = 0; i < activeQuests.Count; i++)
            {
                var quest = activeQuests[i];

                // Check if quest is visible (within bounds)
                float entryStartY = currentY;
                // Entries partly inside the band are drawn in full; the list itself has no scissor
                // clip.
                if (entryStartY + entryHeight >= frameTop && entryStartY <= frameBottom)
                {
                    // Highlight if selected
                    Color questColor = (selectedQuest != null && selectedQuest.QuestName == quest.QuestName) ? Color.Yellow : Color.White;
                    spriteBatch.DrawString(smallFont, quest.QuestName, new Vector2(currentPos.X, entryStartY), questColor);

                    string progressText = $"{quest.Progress}/{quest.RequiredAmount}";
                    if (!string.IsNullOrEmpty(quest.TargetCreature))
                    {
                        progressText = quest.TargetCreature + ": " + progressText;
                    }
                    spriteBatch.DrawString(smallFont, progressText, new Vector2(currentPos.X, entryStartY + smallFont.LineSpacing), Color.Yellow);

                    // Draw progress bar first
                    int barWidth = needsScroll ? (int)(leftColumnWidth - tempScrollbarWidth - 10f) : (int)(leftColumnWidth - 10f); // Account for scrollbar width


                    int barHeight = 8;
                    float barX = currentPos.X;
                    float barY = entryStartY + smallFont.LineSpacing * 2;

                    // Background
                    Rectangle progressBarBackground = new Rectangle((int)barX, (int)barY, barWidth, barHeight);
                    spriteBatch.Draw(CreateRectangleTexture(barWidth, barHeight, Color.DarkGray), progressBarBackground, Color.White);

                    // Progress fill
                    float progress = quest.RequiredAmount > 0 ? (float)quest.Progress / quest.RequiredAmount : 0f;
                    progress = Math.Min(1f, progress);
                    int fillWidth = (int)((barWidth) * progress);
                    // Zero-width fills are skipped.
                    if (fillWidth > 0)
                    {
                        Rectangle progressBarFill = new Rectangle((int)barX, (int)barY, fillWidth, barHeight);
                        spriteBatch.Draw(CreateRectangleTexture(fillWidth, barHeight, Color.Orange), progressBarFill, Color.White);
                    }

                    // Draw remove quest button next to the quest entry
                    int removeButtonSize = 20;
                    // The +50 pushes the button past the column edge toward the divider; e.g. edge
                    // 230 without scrolling gives 230 - 20 - 10 + 50 = 250.
                    int removeButtonX = (needsScroll ? (int)(leftColumnRightEdge - tempScrollbarWidth) - removeButtonSize - 10 : (int)(leftColumnRightEdge - removeButtonSize - 10f)) + 50;
                    float removeButtonY = entryStartY;
                    Rectangle removeQuestButtonRect = new Rectangle(removeButtonX, (int)removeButtonY, removeButtonSize, removeButtonSize);
                    // Only visible active entries add a rect, so an index here counts visible
                    // entries in draw order, not positions in activeQuests.
                    removeQuestButtonRectangles.Add(removeQuestButtonRect);

                    spriteBatch.Draw(CreateRectangleTexture(removeButtonSize, removeButtonSize, Color.DarkRed * 0.7f), removeQuestButtonRect, Color.White);

                    // Draw X text centered in the button
                    Vector2 removeTextSize = smallFont.MeasureString("X");
                    Vector2 removeTextPos = new Vector2(
                        removeQuestButtonRect.X + (removeButtonSize - removeTextSize.X) / 2,
                        removeQuestButtonRect.Y + (removeButtonSize - removeTextSize.Y) / 2
                    );
                    spriteBatch.DrawString(smallFont, "X", removeTextPos, Color.White);

                    // Track clickable area (main quest entry, excluding remove button, within active quests column)
                    int activeQuestWidth = needsScroll ? (int)(leftColumnWidth - tempScrollbarWidth - removeButtonSize - 20) : (int)(leftColumnWidth - removeButtonSize - 20);
                    // The click area stops 20 px plus the button width short of the column edge so
                    // it does not cover the remove button.
                    Rectangle questClickableRect = new Rectangle(
                        (int)currentPos.X,
                        (int)entryStartY,
                        activeQuestWidth,
                        entryHeight
                    );
                    // Each rectangle is paired with its quest, so click handling needs no index
                    // mapping.
                    questRectangles.Add((questClickableRect, quest));
                }
                // Advances even for skipped entries so positions stay consistent with the scroll
                // offset.
                currentY += entryHeight;
            }

            // Draw completed quests section toggle button
            if (completedQuests.Count > 0)
            {
                float buttonStartY = currentY;
                string toggleButtonText = showCompletedQuests ? "- Completed Quest" : "+ Completed Quest";
                Vector2 textSize = smallFont.MeasureString(toggleButtonText);
                // Without scrolling the button fits its text plus 20 px, capped at the column
                // width minus 10; with scrolling it spans up to the scrollbar.
                int buttonWidth = needsScroll ? (int)(leftColumnWidth - tempScrollbarWidth - 10f) : (int)Math.Min(textSize.X + 20, leftColumnWidth - 10f);
                int buttonHeight = 30;
                float buttonX = currentPos.X;

                // Only draw if visible
                if (buttonStartY + buttonHeight >= frameTop && buttonStartY <= frameBottom)
                {
                    // Store button rectangle
                    completedQuestsToggleButtonRect = new Rectangle((int)buttonX, (int)buttonStartY, buttonWidth, buttonHeight);

                    Color buttonColor = showCompletedQuests ? Color.DarkBlue : Color.DarkGray;
                    spriteBatch.Draw(CreateRectangleTexture(buttonWidth, buttonHeight, buttonColor), completedQuestsToggleButtonRect, Color.White);

                    Vector2 buttonTextPos = new Vector2(
                        buttonX + (buttonWidth - textSize.X) / 2,
                        buttonStartY + (buttonHeight - textSize.Y) / 2
                    );
                    spriteBatch.DrawString(smallFont, toggleButtonText, buttonTextPos, Color.White);
                }
                else
                {
                    // Still store the rectangle even if not visible
                    completedQuestsToggleButtonRect = new Rectangle((int)buttonX, (int)buttonStartY, buttonWidth, buttonHeight);
                }

                // The 10 px spacing matches the estimate used for needsScroll.
                currentY += buttonHeight + 10; // Button height + spacing
                
                // Draw completed quests if toggled on
                if (showCompletedQuests)
                {
                    for (int i = 0; i < completedQuests.Count; i++)
                    {
                        var quest = completedQuests[i];

                        // Check if quest is visible (within bounds)
                        float entryStartY = currentY;
                        if (entryStartY + entryHeight >= frameTop && entryStartY <= frameBottom)
                        {
                            // Rewarded quests are gray, unrewarded ones green; selection overrides
                            // both with yellow.
                            Color questColor = quest.IsRewarded ? Color.Gray : Color.Green;
                            // Highlight if selected
                            Color actualColor = (selectedQuest != null && selectedQuest.QuestName == quest.QuestName) ? Color.Yellow : questColor;
                            spriteBatch.DrawString(smallFont, quest.QuestName, new Vector2(currentPos.X, entryStartY), actualColor);

                            string progressText = $"{quest.Progress}/{quest.RequiredAmount}";
                            if (!string.IsNullOrEmpty(quest.TargetCreature))
                            {
                                progressText = quest.TargetCreature + ": " + progressText;
                            }
                            spriteBatch.DrawString(smallFont, progressText, new Vector2(currentPos.X, entryStartY + smallFont.LineSpacing), Color.Green);

                            // Account for scrollbar width when calculating bar width
                            int barWidth = needsScroll ? (int)(leftColumnWidth - tempScrollbarWidth - 10f) : (int)(leftColumnWidth - 10f);
                            int barHeight = 8;
                            float barX = currentPos.X;
                            float barY = entryStartY + smallFont.LineSpacing * 2;

                            // Background
                            Rectangle progressBarBackground = new Rectangle((int)barX, (int)barY, barWidth, barHeight);
                            spriteBatch.Draw(CreateRectangleTexture(barWidth, barHeight, Color.DarkGray), progressBarBackground, Color.White);

                            // Progress fill (always 100% for completed quests)
                            int fillWidth = barWidth;
                            Rectangle progressBarFill = new Rectangle((int)barX, (int)barY, fillWidth, barHeight);
                            spriteBatch.Draw(CreateRectangleTexture(fillWidth, barHeight, Color.Green), progressBarFill, Color.White);

                            // Track clickable area for completed quests - account for scrollbar
                            int completedQuestWidth = needsScroll ? (int)(leftColumnWidth - tempScrollbarWidth - 10f) : (int)(leftColumnWidth - 10f);
                            // Completed entries have no remove button, so their click area is
                            // wider than that of active ones.
                            Rectangle clickableRect = new Rectangle((int)currentPos.X, (int)entryStartY, completedQuestWidth, entryHeight);
                            questRectangles.Add((clickableRect, quest));
                        }
                        currentY += entryHeight;
                    }
                }
            }

            if (activeQuests.Count == 0 && completedQuests.Count == 0)
            {
                string noQuestsText = "No quests";
                Vector2 textSize = StandardFont.MeasureString(noQuestsText);
                // Dividing by 1.33 places the text right of center, and frameTop * 1.1 scales the
                // absolute screen Y; e.g. frameTop 260 gives 286.
                Vector2 centeredPos = new Vector2(
                    questLogFramePos.X + (frameWidth - textSize.X) / 1.33f,
                    frameTop * 1.1f
                );
                spriteBatch.DrawString(StandardFont, noQuestsText, centeredPos, Color.Black);
            }

            // Draw scrollbar for quest log if needed (based on total formatted list height, not just active quests)
            if (needsScroll && questLogScrollBarTexture != null && questLogScrollHandlerTexture != null)
            {
                // Drawn only when scrolling is needed and both textures exist; otherwise both
                // rects are cleared so hit tests find nothing.
                int scrollBarWidth = questLogScrollBarTexture.Width;
                int scrollBarHeight = questLogScrollBarTexture.Height;
                int handlerWidth = questLogScrollHandlerTexture.Width;
                int handlerHeight = questLogScrollHandlerTexture.Height;

                // Position scrollbar at the right edge of the left column
                int scrollBarX = (int)(leftColumnRightEdge - tempScrollbarWidth);
                int scrollBarStartY = (int)frameTop;
                int scrollBarVisibleHeight = (int)frameContentHeight;

                // Draw scrollbar background (tile vertically if needed)
                for (float y = scrollBarStartY; y < scrollBarStartY + scrollBarVisibleHeight; y += scrollBarHeight)
                {
                    int tileY = (int)y;
                    // Whole tiles are drawn while they fit, and the last is cropped by a source
                    // rectangle; e.g. a 300 px track with 128 px tiles draws 128, 128 and 44.
                    if (tileY + scrollBarHeight <= scrollBarStartY + scrollBarVisibleHeight)
                    {
                        // Full height tile
                        spriteBatch.Draw(questLogScrollBarTexture, new Vector2(scrollBarX, tileY), Color.White);
                    }
                    else
                    {
                        // Partial tile
                        int remaining = (scrollBarStartY + scrollBarVisibleHeight) - tileY;
                        if (remaining > 0)
                        {
                            spriteBatch.Draw(questLogScrollBarTexture, new Vector2(scrollBarX, tileY),
                                new Rectangle(0, 0, scrollBarWidth, remaining), Color.White);
                        }
                    }
                }

                // Store scrollbar bounds
                questLogScrollBarRect = new Rectangle(scrollBarX, scrollBarStartY, scrollBarWidth, scrollBarVisibleHeight);

                // Calculate handler position based on scroll offset
                int minScrollBarY = scrollBarStartY;
                // The handle's top ranges from the track start down to the track end minus the
                // handle height.
                int maxScrollBarY = scrollBarStartY + scrollBarVisibleHeight - handlerHeight;
                // scrollDistance 0 gives 0 %, avoiding a division by zero.
                float scrollPercent = scrollDistance > 0 ? (questLogScrollOffset / scrollDistance) : 0f;
                scrollPercent = Math.Max(0f, Math.Min(1f, scrollPercent));
                // e.g. a 300 px track, a 40 px handle and 50 % scroll put the handle 130 px down.
                int handlerY = minScrollBarY + (int)((maxScrollBarY - minScrollBarY) * scrollPercent);
                // If the handle is taller than the track, max falls below min and this pins the
                // handle at the track start.
                handlerY = Math.Max(minScrollBarY, Math.Min(maxScrollBarY, handlerY));

                // Draw scrollbar handler
                questLogScrollHandlerRect = new Rectangle(scrollBarX, handlerY, handlerWidth, handlerHeight);
                spriteBatch.Draw(questLogScrollHandlerTexture, new Vector2(scrollBarX, handlerY), Color.White);
            }
            else
            {
                // Clear scrollbar rects if not needed
                questLogScrollBarRect = Rectangle.Empty;
                questLogScrollHandlerRect = Rectangle.Empty;
            }

            // Draw selected quest description in the right column with word wrapping and scrollable
            if (selectedQuest != null && !string.IsNullOrEmpty(selectedQuest.Description))
            {
                // Position description panel in the right column of the quest log frame
                float descriptionRightColumnLeft = rightColumnLeftEdge;
                float descriptionFrameWidth = rightColumnWidth;

                string questNameForDescription = selectedQuest.QuestName;

                Vector2 questNameSize = smallFont.MeasureString(questNameForDescription);
                float questNameY = frameTop + 10f;

                // Draw the quest name once, just above the description box
                spriteBatch.DrawString(smallFont, questNameForDescription,
                    new Vector2(descriptionRightColumnLeft + 50, questNameY),
                    Color.Black);

                string descriptionText = selectedQuest.Description?.Replace("???", "'") ?? "";

                // Position description text below the quest name
                float descriptionStartY = questNameY + questNameSize.Y + 25f;

                // Calculate text area width (initial estimate, will adjust if scrollbar is needed)
                float descriptionTextWidth = descriptionFrameWidth - 50f - 20f; // Initial estimate

                // Word wrap the description text
                List<string> descriptionLines = WrapLines(smallFont, descriptionText, descriptionTextWidth);
                int lineHeight = smallFont.LineSpacing;
                int totalDescriptionHeight = descriptionLines.Count * lineHeight;
                // The visible height is the band below descriptionStartY, less a 10 px bottom
                // margin.
                float visibleDescriptionHeight = frameContentHeight - (descriptionStartY - frameTop) - 10f; // Account for top offset

                // Determine if scrollbar is needed
                bool descriptionNeedsScroll = totalDescriptionHeight > visibleDescriptionHeight;
                int scrollbarWidth = questLogScrollBarTexture?.Width ?? 20;
                
                // Recalculate text wrapping if scrollbar is needed (reduce width for scrollbar)
                if (descriptionNeedsScroll)
                {
                    descriptionTextWidth = descriptionFrameWidth - scrollbarWidth - 50f - 20f;
                    // A narrower width can only add lines, so descriptionNeedsScroll stays true
                    // after rewrapping and only the height is recomputed.
                    descriptionLines = WrapLines(smallFont, descriptionText, descriptionTextWidth);
                    totalDescriptionHeight = descriptionLines.Count * lineHeight;
                }

                // Allow some extra scroll space past the last line
                float lastLineHeight = Math.Max((float)lineHeight, totalDescriptionHeight * 0.15f);
                // Allows scrolling past the end by the larger of one line or 15 % of the text;
                // e.g. 600 px of text, 400 visible and 18 px lines give 90 extra and a maximum
                // offset of 290.
                float maxDescriptionScrollOffset = Math.Max(0f, totalDescriptionHeight - visibleDescriptionHeight + lastLineHeight);
                questDescriptionScrollOffset = Math.Max(0f, Math.Min(questDescriptionScrollOffset, maxDescriptionScrollOffset));

                // Set scissor rectangle for clipping description text (account for scrollbar if needed)
                // Adjust width to avoid overlap with scrollbar
                int descriptionAreaWidth = descriptionNeedsScroll ? (int)(descriptionFrameWidth - scrollbarWidth) : (int)descriptionFrameWidth;
                Rectangle descriptionScissorRect = new Rectangle(
                    (int)descriptionRightColumnLeft,
                    (int)descriptionStartY,
                    descriptionAreaWidth,
                    (int)visibleDescriptionHeight
                );

                // Store scissor rect and apply it after Draw operations to avoid EndScissorTest error
                GraphicsDevice graphicsDevice = spriteBatch.GraphicsDevice;
                Rectangle storedScissorRect = graphicsDevice.ScissorRectangle;
                // The scissor rectangle must stay set until the scissored batch ends, because a
                // Deferred batch draws at End. It is restored only after that.
                graphicsDevice.ScissorRectangle = descriptionScissorRect;

                // End current batch to avoid Draw operations interfering with scissor test
                spriteBatch.End();

                // Draw description lines with scroll offset
                float currentDescriptionY = descriptionScissorRect.Y - questDescriptionScrollOffset;

                // Begin a scissored batch and draw within it
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, DepthStencilState.None, _rsScissorOn);

                foreach (string line in descriptionLines)
                {
                    // Check if line is within visible bounds (within scissor rect)
                    float lineTop = currentDescriptionY;
                    float lineBottom = currentDescriptionY + lineHeight;

                    // Lines partly inside the clip are drawn and cropped by the scissor; the loop
                    // stops at the first line entirely below it.
                    if (lineBottom >= descriptionScissorRect.Y && lineTop <= descriptionScissorRect.Bottom)
                    {
                        // Only draw if within visible area
                        spriteBatch.DrawString(smallFont, line,
                            new Vector2(descriptionRightColumnLeft + 50, (int)currentDescriptionY),
                            Color.Black);
                    }
                    else if (lineTop > descriptionScissorRect.Bottom)
                    {
                        // We've scrolled past the visible area
                        break;
                    }
                    currentDescriptionY += lineHeight;
                }

                // End the scissored batch
                spriteBatch.End();

                // Restore original scissor rectangle
                graphicsDevice.ScissorRectangle = storedScissorRect;

                // Begin new batch without scissor test for scrollbar drawing
                spriteBatch.Begin(SpriteSortMode.Deferred, default, default, default, default, default, default);

                // Draw scrollbar for description if needed
                if (descriptionNeedsScroll && questLogScrollBarTexture != null && questLogScrollHandlerTexture != null)
                {
                    int descScrollBarWidth = questLogScrollBarTexture.Width;
                    int descScrollBarHeight = questLogScrollBarTexture.Height;
                    int descHandlerWidth = questLogScrollHandlerTexture.Width;
                    int descHandlerHeight = questLogScrollHandlerTexture.Height;

                    // Position scrollbar at the far right of the right column
                    int descScrollBarX = (int)(descriptionRightColumnLeft + descriptionFrameWidth - scrollbarWidth);
                    // The description scrollbar sits at the far right of the right column, in the
                    // strip left out of the clip.
                    int descScrollBarStartY = (int)descriptionStartY;
                    int descScrollBarVisibleHeight = (int)visibleDescriptionHeight;

                    // Draw scrollbar background (tile vertically if needed)
                    for (float y = descScrollBarStartY; y < descScrollBarStartY + descScrollBarVisibleHeight; y += descScrollBarHeight)
                    {
                        int tileY = (int)y;
                        if (tileY + descScrollBarHeight <= descScrollBarStartY + descScrollBarVisibleHeight)
                        {
                            // Full height tile
                            spriteBatch.Draw(questLogScrollBarTexture, new Vector2(descScrollBarX, tileY), Color.White);
                        }
                        else
                        {
                            // Partial tile
                            int remaining = (descScrollBarStartY + descScrollBarVisibleHeight) - tileY;
                            if (remaining > 0)
                            {
                                spriteBatch.Draw(questLogScrollBarTexture, new Vector2(descScrollBarX, tileY),
                                    new Rectangle(0, 0, descScrollBarWidth, remaining), Color.White);
                            }
                        }
                    }

                    // Store scrollbar bounds
                    questDescriptionScrollBarRect = new Rectangle(descScrollBarX, descScrollBarStartY, descScrollBarWidth, descScrollBarVisibleHeight);

                    // Calculate handler position based on scroll offset
                    int descMinScrollBarY = descScrollBarStartY;
                    int descMaxScrollBarY = descScrollBarStartY + descScrollBarVisibleHeight - descHandlerHeight;
                    // The percentage is taken against the padded maximum offset, so the handle
                    // reaches the bottom only once the extra space past the last line is scrolled.
                    float descScrollPercent = maxDescriptionScrollOffset > 0 ? (questDescriptionScrollOffset / maxDescriptionScrollOffset) : 0f;
                    descScrollPercent = Math.Max(0f, Math.Min(1f, descScrollPercent));
                    int descHandlerY = descMinScrollBarY + (int)((descMaxScrollBarY - descMinScrollBarY) * descScrollPercent);
                    descHandlerY = Math.Max(descMinScrollBarY, Math.Min(descMaxScrollBarY, descHandlerY));

                    // Draw scrollbar handler
                    questDescriptionScrollHandlerRect = new Rectangle(descScrollBarX, descHandlerY, descHandlerWidth, descHandlerHeight);
                    spriteBatch.Draw(questLogScrollHandlerTexture, new Vector2(descScrollBarX, descHandlerY), Color.White);
                }
                else
                {
                    // Clear scrollbar rects if not needed
                    questDescriptionScrollBarRect = Rectangle.Empty;
                    questDescriptionScrollHandlerRect = Rectangle.Empty;
                }
            }
            else if (selectedQuest != null && string.IsNullOrEmpty(selectedQuest.Description))
            {
                // Show placeholder if no description
                string placeholderText = "No description available";
                // Shown only when a quest is selected but has no description; with nothing
                // selected the right column stays empty.
                Vector2 placeholderSize = smallFont.MeasureString(placeholderText);

                // Position placeholder in the middle of the right column
                Vector2 placeholderPos = new Vector2(
                    rightColumnLeftEdge + (rightColumnWidth - placeholderSize.X) / 2,
                    frameTop + frameContentHeight / 2
                );
                spriteBatch.DrawString(smallFont, placeholderText, placeholderPos, Color.Gray);
            }

            // Closes whichever batch is open: the one begun after the frame, or the one reopened
            // after the scissored description batch.
            spriteBatch.End(); // End drawing for context options
        }

        /// <summary>
        /// Draws the open frame with a title text overlay
        /// </summary>
        public void DrawOpenFrame(bool isOpen, Vector2 framePosition, ref Rectangle closeIconRect, string title, float scale = 1f)
        {
            // Returns without beginning a batch.
            if (!isOpen)
                return;

            // Begins and ends its own batch, so it must be called while no other batch is open.
            spriteBatch.Begin(SpriteSortMode.Deferred, default, default, default, default, default, default);

            // Draw the main UI frame
            spriteBatch.Draw(FrameTexture, framePosition, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);

            // Draw the title text in the top-center of the frame
            string titleText = title ?? "";
            Vector2 titleSize = smallFont.MeasureString(titleText);

            float frameWidth = FrameTexture.Width * scale;

            // Center horizontally within the frame
            float centeredX = framePosition.X + (frameWidth - titleSize.X) * 0.5f;

            // Place within the top bar area (0-36 layout px range mapped by scale)
            float topBarY = framePosition.Y + 0f * scale;
            // Centers the title in the top 36 px bar, scaled; e.g. scale 1 and 16 px text give Y +
            // 10.
            float topBarHeight = 36f * scale;
            float centeredY = topBarY + (topBarHeight - titleSize.Y) * 0.5f;

            // Shadow + main text
            spriteBatch.DrawString(smallFont, titleText, new Vector2(centeredX + 1, centeredY + 1), Color.Black * 0.5f);
            spriteBatch.DrawString(smallFont, titleText, new Vector2(centeredX, centeredY), Color.White);

            // Position the close icon
            float closeIconWidth = closeTexture.Width * scale;
            float closeIconHeight = closeTexture.Height * scale;
            // The close icon sits 10 px from the right edge and 5 px from the top, both scaled;
            // e.g. frame 400 and icon 16 at scale 1 give X + 374.
            Vector2 closeIconPosition = new Vector2(
                framePosition.X + (FrameTexture.Width * scale) - closeIconWidth - (10 * scale),
                framePosition.Y + (5 * scale)
            );
            // Only the hit rectangle is produced; this method draws no close texture.
            closeIconRect = new Rectangle(
                (int)closeIconPosition.X,
                (int)closeIconPosition.Y,
                (int)closeIconWidth,
                (int)closeIconHeight
            );

            spriteBatch.End();
        }

        /// <summary>
        /// Draws the open quest log frame with a title text overlay
        /// </summary>
        public void DrawOpenQuestLogFrame(bool isOpen, Vector2 framePosition, ref Rectangle closeIconRect, string title, float scale = 1f)
        {
            // Same layout as DrawOpenFrame, measured on QuestlogFrameTexture; returns without
            // beginning a batch when closed.
            if (!isOpen)
                return;

            spriteBatch.Begin(SpriteSortMode.Deferred, default, default, default, default, default, default);

            // Draw the main UI frame
            spriteBatch.Draw(QuestlogFrameTexture, framePosition, null, Color.White, 0f, Vector2.Zero, scale, SpriteEffects.None, 0f);

            // Draw the title text in the top-center of the frame
            string titleText = title ?? "";
            Vector2 titleSize = smallFont.MeasureString(titleText);

            float frameWidth = QuestlogFrameTexture.Width * scale;

            // Center horizontally within the frame
            float centeredX = framePosition.X + (frameWidth - titleSize.X) * 0.5f;

            // Place within the top bar area (0-36 layout px range mapped by scale)
            float topBarY = framePosition.Y + 0f * scale;
            float topBarHeight = 36f * scale;
            float centeredY = topBarY + (topBarHeight - titleSize.Y) * 0.5f;

            // Shadow + main text
            spriteBatch.DrawString(smallFont, titleText, new Vector2(centeredX + 1, centeredY + 1), Color.Black * 0.5f);
            spriteBatch.DrawString(smallFont, titleText, new Vector2(centeredX, centeredY), Color.White);

            // Position the close icon
            float closeIconWidth = closeTexture.Width * scale;
            float closeIconHeight = closeTexture.Height * scale;
            Vector2 closeIconPosition = new Vector2(
                framePosition.X + (QuestlogFrameTexture.Width * scale) - closeIconWidth - (10 * scale),
                framePosition.Y + (5 * scale)
            );
            // As in DrawOpenFrame, only the close hit rectangle is set; no close texture is drawn
            // here.
            closeIconRect = new Rectangle(
                (int)closeIconPosition.X,
                (int)closeIconPosition.Y,
                (int)closeIconWidth,
                (int)closeIconHeight
            );

            spriteBatch.End();
        }

        #region lootHandling

        private void UpdateLootItems(List<Item> newLootItems)
        {
            // Stores the caller's list instance under the lock, without copying it.
            lock (lootItemsLock)
            {
                lootItems = newLootItems;
            }
        }
        
        // Centralized method for drawing the item sprite using the item's own animation properties
        public void DrawItemSprite(SpriteBatch spriteBatch, Vector2 position, Item item, GameTime gameTime, float scale)
        {
            // Any exception, including a sprite that is not loaded, is swallowed, so the item is
            // simply not drawn this frame.
            try
            {   
                // Retrieve or cache the item's sprite
                GameSprite itemGameSprite;
                // Only found sprites are cached; a missing one is looked up again, and throws
                // again, on every draw.
                if (!_spriteCache.TryGetValue(item.Id, out itemGameSprite))
                {
                    itemGameSprite = _networkManager.contentLoader._gameData.GetItemSprite(item.Id);
                    if (itemGameSprite != null)
                    {
                        _spriteCache[item.Id] = itemGameSprite;
                    }
                    else
                    {
                        throw new Exception($"Sprite with ID {item.Id} is not loaded.");
                    }
                }

                // Determine the image to draw based on the item's count
                int imageToDraw = DetermineImageToDrawBasedOnCount(item.Count);
                // The stack image follows the count; an out-of-range index returns null and falls
                // through to the tile path.
                GameImage gameImage = GetImageFromSprite(itemGameSprite, imageToDraw);

                // For animation calculations
                int animFrame = 0;
                // Animates only when both length and speed exceed 1; otherwise frame 0 is used.
                if (itemGameSprite.AnimationLength > 1 && itemGameSprite.AnimationSpeed > 1)
                {
                    double currentMs = gameTime.TotalGameTime.TotalMilliseconds;
                    double totalCycleMs = itemGameSprite.TotalFrames * itemGameSprite.AnimationSpeed;
                    // Frame = (elapsed ms mod cycle) / speed; e.g. 4 frames at 200 ms give an 800
                    // ms cycle, and 1500 ms gives 700 / 200 = frame 3.
                    animFrame = (int)((currentMs % totalCycleMs) / itemGameSprite.AnimationSpeed);
                }

                // animFrame applies only to the tile path; the stack image is drawn as one square
                // of 32 px times scale.
                if (gameImage != null)
                {
                    // Ensure the texture is loaded via lazy loading
                    if (gameImage.Texture == null)
                    {
                        // Textures load lazily on first draw using the batch's device.
                        gameImage.LoadTexture(spriteBatch.GraphicsDevice);
                    }
                    // Scale the drawing rectangle using the provided scale                    
                    Rectangle drawRect = new Rectangle(
                        (int)(position.X),
                        (int)(position.Y),
                        (int)(32 * scale),
                        (int)(32 * scale)
                    );
                    spriteBatch.Draw(gameImage.Texture, drawRect, Color.White);
                }
                else
                {
                    // Multi-frame/tile drawing: draw each frame in its respective tile location
                    for (int x = 0; x < itemGameSprite.Width; x++)
                    {
                        for (int y = 0; y < itemGameSprite.Height; y++)
                        {
                            for (int f = 0; f < itemGameSprite.BlendFrames; f++)
                            {
                                GameImage frameImage = itemGameSprite.GetImage(x, y, f, animFrame, 0, 0, 0, animFrame);
                                if (frameImage != null)
                                {
                                    // Ensure lazy-loading is applied
                                    if (frameImage.Texture == null)
                                    {
                                        frameImage.LoadTexture(spriteBatch.GraphicsDevice);
                                    }
                                    // Scale the drawing rectangle based on the passed scale
                                    Rectangle drawRect = new Rectangle(
                                        (int)(position.X + x * 32 * scale),
                                        (int)(position.Y + y * 32 * scale),
                                        (int)(32 * scale),
                                        (int)(32 * scale)
                                    );
                                    // Each tile step moves 32 * scale; e.g. scale 1.5 puts tile
                                    // (1, 0) 48 px to the right.
                                    spriteBatch.Draw(frameImage.Texture, drawRect, Color.White);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Counts 5 and 6–10 both map to 4; anything above 49, and zero or negative counts, map to
        /// 7. e.g. 30 gives 6.
        /// </summary>
        private int DetermineImageToDrawBasedOnCount(int count)
        {
            if (count == 1) return 0;
            if (count == 2) return 1;
            if (count == 3) return 2;
            if (count == 4) return 3;
            if (count == 5) return 4;
            if (count >= 6 && count <= 10) return 4;
            if (count >= 11 && count <= 24) return 5;
            if (count >= 25 && count <= 49) return 6;
            return 7;
        }


        private GameImage GetImageFromSprite(GameSprite sprite, int imageIndex)
        {
            // Out-of-range indices yield null.
            if (imageIndex < sprite.Images.Count && imageIndex >= 0)
            {
                // Returns the image fetched from game data by the entry's ID, not the list entry
                // itself.
                GameImage img = sprite.Images[imageIndex];
                // Retrieve the actual image data (lazy loaded)
                return _networkManager.contentLoader._gameData.GetImage(img.ID);
            }
            return null;
        }

        // Convert InventoryItem to Item
        private Item ConvertInventoryItemToItem(InventoryItem inventoryItem)
        {
            // Only Id, Name and Count are carried over.
            return new Item
            {
                Id = inventoryItem.Id,
                Name = inventoryItem.Name,
                Count = inventoryItem.Count
            };
        }

        private int GetSpriteIdForImage(int baseSpriteId, int imageToDraw)
        {
            // imageToDraw 1 maps to the base id itself; e.g. base 100 and image 3 give 102.
            return baseSpriteId + (imageToDraw - 1);
        }

        /// <summary>
        /// Null gives false. IsUseableWith is checked before ForceUse and Usable, so an item
        /// flagged both ways is reported as not self-usable.
        /// </summary>
        private static bool IsInventoryItemSelfUsable(ItemType itemType)
        {
            if (itemType == null)
                return false;

            // If the item type explicitly says it requires a target,
            // treat it as not self-usable here.
            if (itemType.IsUseableWith)
                return false;

            // Force-use or usable items can reasonably be treated as
            // "self-usable" for the purposes of this helper.
            if (itemType.ForceUse)
                return true;

            if (itemType.Usable)
                return true;

            return false;
        }

        #endregion lootHandling
    }
}
