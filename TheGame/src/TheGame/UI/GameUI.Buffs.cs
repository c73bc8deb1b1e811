/*
 * Tracks what the mouse is over (vendor slots, NPC dialogue options, active buff icons) and draws
 * the buff bar, its tooltips, a friend context menu and several centered modal popups. Hover
 * handlers only store state: hovered item, option index, hovered buff and tooltip positions. Draw
 * methods read that state later, so a hover pass must run before drawing for the current frame to
 * show. Buffs live in _activeBuffs keyed by spell name, with _buffIdToKey mapping each server buff
 * Id back to that name so a deactivation by Id can find the entry. DrawActiveBuffs writes each
 * buff's IconRect, and HandleActiveBuffHover hit-tests against those rectangles. Spell icons are
 * cached in spellIcons, with "missingicon" as the fallback texture.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.Client;

namespace TheGame.UI
{

    public partial class GameUI
    {
        /// <summary>
        /// Records the first vendor slot under the cursor that holds an item, plus a tooltip
        /// position for it.
        /// </summary>
        private void HandleMouseHoverVendorItems()
        {
            var mouseState = Mouse.GetState();
            Microsoft.Xna.Framework.Point mousePosition = mouseState.Position;
            // Cleared before the scan so the tooltip disappears once no filled slot is under the
            // cursor.
            isHoveringOverVendorItem = false;
            hoveredVendorItem = null;
            foreach (var kvp in vendorItemRectangles)
            {
                VendorSlot slot = kvp.Key;
                Rectangle rect = kvp.Value;
                if (rect.Contains(mousePosition))
                {
                    // A slot under the mouse with no item in VendoritemSlots is skipped, and the
                    // scan goes on to the other rectangles.
                    if (VendoritemSlots.TryGetValue(slot, out VendorItem? vendoritem) && vendoritem != null)
                    {
                        hoveredVendorItem = vendoritem;
                        int viewportWidth = spriteBatch!.GraphicsDevice.Viewport.Width;
                        int viewportHeight = spriteBatch!.GraphicsDevice.Viewport.Height;
                        string name = vendoritem.Name;
                        string description = vendoritem.Description;
                        Vector2 nameTextSize = StandardFont!.MeasureString(name);
                        Vector2 descTextSize = StandardFont!.MeasureString(description);
                        int tooltipPadding = 20;
                        // Width is the wider of name and description plus 20 px on each side;
                        // height adds three paddings (top, between, bottom). For example, a name
                        // 120 wide and a description 200 wide give a width of 240.
                        int tooltipWidth = (int)Math.Max(nameTextSize.X, descTextSize.X) + tooltipPadding * 2;
                        int tooltipHeight = (int)(nameTextSize.Y + descTextSize.Y) + tooltipPadding * 3;
                        // The tooltip starts 60 px right of and 10 px below the cursor.
                        Vector2 tooltipPos = new Vector2(mousePosition.X + 60, mousePosition.Y + 10);
                        // Clamps the tooltip to stay 10 px inside the right edge. With a 1280 px
                        // viewport, width 240 and mouse X 1100, the start of 1160 overflows, so X
                        // becomes 1280 - 240 - 10 = 1030.
                        if (tooltipPos.X + tooltipWidth > viewportWidth)
                        {
                            tooltipPos.X = viewportWidth - tooltipWidth - 10;
                        }
                        if (tooltipPos.Y + tooltipHeight > viewportHeight)
                        {
                            tooltipPos.Y = viewportHeight - tooltipHeight - 10;
                        }
                        vendorTooltipPosition = tooltipPos;
                        isHoveringOverVendorItem = true;
                        // Returning on the first match means the earliest rectangle in enumeration
                        // order wins if rectangles overlap.
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Sets _hoveredNpcOptionIndex to the option under the cursor, or to -1 when the panel is
        /// hidden, there is no interaction, or nothing is hovered.
        /// </summary>
        private void HandleNpcOptionHover()
        {
            if (!DrawNpcinteraction || _NpcInteraction is null)
            {
                _hoveredNpcOptionIndex = -1;
                return;
            }
            var mouseState = Mouse.GetState();
            Microsoft.Xna.Framework.Point mousePosition = mouseState.Position;

            _hoveredNpcOptionIndex = -1;
            for (int i = 0; i < optionRectangles.Count; i++)
            {
                // Rectangles beyond the current interaction's option count are ignored, so the
                // index never points past Options even if optionRectangles holds more entries.
                if (i < _NpcInteraction.Options.Count)
                {
                    if (optionRectangles[i].Contains(mousePosition))
                    {
                        _hoveredNpcOptionIndex = i;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Stores the named texture in spellIcons under spellName. If that load throws,
        /// "missingicon" is stored instead, so later lookups still find an entry. An exception from
        /// loading "missingicon" itself is not caught.
        /// </summary>
        private void LoadSpellIcon(string spellName, string textureName)
        {
            if (string.IsNullOrWhiteSpace(spellName) || spellIcons is null)
                return;
            try
            {
                Texture2D iconTexture = content.Load<Texture2D>(textureName);
                spellIcons[spellName] = iconTexture;
            }
            catch (Exception)
            {
                Texture2D defaultIcon = content.Load<Texture2D>("missingicon");
                spellIcons[spellName] = defaultIcon;
            }
        }
		/// <summary>
		/// Returns the cached icon, or loads one whose texture name is the spell name with spaces
		/// removed plus "Icon" ("Hunters Mark" becomes "HuntersMarkIcon"). Returns null for blank
		/// names or when there is no cache.
		/// </summary>
		private Texture2D? GetOrLoadSpellIcon(string spellName)
		{
			if (string.IsNullOrWhiteSpace(spellName) || spellIcons is null) return null;
			if (spellIcons.TryGetValue(spellName, out var tex)) return tex;
			LoadSpellIcon(spellName, spellName.Replace(" ", "") + "Icon");
			return spellIcons.TryGetValue(spellName, out tex) ? tex : null;
		}
        /// <summary>
        /// Gets the Hunter's Mark icon, loading it if needed.
        /// </summary>
        public Texture2D? GetHuntersMarkWorldIcon()
        {
            if (spellIcons is null) return null;
            if (spellIcons.TryGetValue("Hunters Mark", out var tex)) return tex;
            // Same loading convention as GetOrLoadSpellIcon, with a fixed cache key.
            LoadSpellIcon("Hunters Mark", "HuntersMarkIcon");
            return spellIcons.TryGetValue("Hunters Mark", out tex) ? tex : null;
        }
        /// <summary>
        /// Adds or refreshes an entry in _activeBuffs from a server activation. Messages with
        /// IsBuff false are ignored.
        /// </summary>
        public void OnSpellActivated(SpellActivationMessage message)
        {
            if (message is null)
                return;
            if (!message.IsBuff)
                return;

            // Filter buffs to only show on the local player.
            int? localPlayerId = _networkManager?.contentLoader?._player?.PlayerId;
            // A message for another player is dropped only when both the local id and the
            // message's PlayerId are positive. If either is unknown or zero, the buff is accepted.
            if (localPlayerId.HasValue && localPlayerId.Value > 0 && message.PlayerId > 0 && message.PlayerId != localPlayerId.Value)
                return;

            // Derive icon texture name from spell name: "Fireball" => "FireballIcon"
            string spellName = message.SpellName ?? "";
            string iconTextureName = spellName.Replace(" ", "") + "Icon";

            // LoadSpellIcon stores "missingicon" when the load fails, but it returns early for a
            // blank name and stores nothing.
            if (!spellIcons.ContainsKey(spellName))
            {
                LoadSpellIcon(spellName, iconTextureName);
            }

            Texture2D? icon = spellIcons.ContainsKey(spellName) ? spellIcons[spellName] : null;
            // Covers the blank-name case that LoadSpellIcon skips, so every buff gets an icon.
            if (icon is null)
            {
                icon = content.Load<Texture2D>("missingicon");
                spellIcons[spellName] = icon;
            }

            // Reactivating a spell that is already active reuses its entry. The old Id's reverse
            // mapping is dropped, but only if it still points to this name (ignoring case).
            // Without this, a late deactivation for the old Id would remove the refreshed buff.
            if (_activeBuffs.TryGetValue(spellName, out var existing))
            {
                // Refresh if same spell is reactivated while active.
                if (_buffIdToKey.TryGetValue(existing.Id, out var oldKey) &&
                    string.Equals(oldKey, spellName, StringComparison.OrdinalIgnoreCase))
                {
                    _buffIdToKey.Remove(existing.Id);
                }

                existing.Id = message.Id;
                // Expiry restarts from now with the new duration; 30000 ms means 30 s from this
                // call.
                existing.ExpiresAtUtc = DateTime.UtcNow.AddMilliseconds(message.DurationMs);
                existing.DurationMs = message.DurationMs;
                existing.Icon = icon;
                // Takes the message's description, else the local spell definition's.
                // ResolveBuffDescription then trims it and falls back again if it is blank.
                existing.Description =
                    ResolveBuffDescription(spellName, message.Description ?? FindSpellByName(spellName)?.Description);
                _activeBuffs[spellName] = existing;
                _buffIdToKey[message.Id] = spellName;
            }
            else
            {
                _activeBuffs[spellName] = new ActiveBuff
                {
                    Id = message.Id,
                    SpellName = spellName,
                    Description = ResolveBuffDescription(
                        spellName,
                        message.Description ?? FindSpellByName(spellName)?.Description
                    ),
                    Icon = icon,
                    DurationMs = message.DurationMs,
                    ExpiresAtUtc = DateTime.UtcNow.AddMilliseconds(message.DurationMs)
                };
                // Reverse mapping that lets OnSpellDeactivated(int) find this entry by server Id.
                _buffIdToKey[message.Id] = spellName;
            }
        }
        /// <summary>
        /// Called when a spell's effect ends.
        /// </summary>
        public void OnSpellDeactivated(SpellDeactivationMessage message)
        {
            if (message is null)
                return;
            // Same player filter as activation, so deactivations for other players leave local
            // buffs alone.
            int? localPlayerId = _networkManager?.contentLoader?._player?.PlayerId;
            if (localPlayerId.HasValue && localPlayerId.Value > 0 && message.PlayerId > 0 && message.PlayerId != localPlayerId.Value)
                return;
            OnSpellDeactivated(message.Id);
        }

        /// <summary>
        /// Removes a buff by server Id. It first tries the _buffIdToKey lookup, then falls back to
        /// a linear search of _activeBuffs for an entry with that Id. If nothing matches, nothing
        /// changes.
        /// </summary>
        public void OnSpellDeactivated(int id)
        {
            if (_buffIdToKey.TryGetValue(id, out var key))
            {
                _buffIdToKey.Remove(id);
                _activeBuffs.Remove(key);
                return;
            }
            // With no match, FirstOrDefault returns a default pair whose Key is null, and the
            // check below skips it.
            var entry = _activeBuffs.FirstOrDefault(kv => kv.Value.Id == id);
            if (!string.IsNullOrEmpty(entry.Key))
                _activeBuffs.Remove(entry.Key);
        }
        // Active spell buffs performance logic.
        private void DrawActiveBuffs(GameTime gameTime)
        {
            if (_activeBuffs.Count == 0) return;
            var now = DateTime.UtcNow;
            // Remove expired; server is authoritative for Hunter's Mark. Local hero buffs expire by time.
            foreach (var key in _activeBuffs.Where(kv => kv.Value.DurationMs != HunterMarkDurationMs && kv.Value.ExpiresAtUtc <= now).Select(kv => kv.Key).ToList())
            {
                _activeBuffs.Remove(key);
            }
            if (_activeBuffs.Count == 0) return;
            var viewport = spriteBatch!.GraphicsDevice.Viewport;
            int viewportWidth = viewport.Width;
            int margin = 8;
            // Icon size is the slot border width, or 48 without that texture. The small icon is
            // 75% of that, so 48 gives 36. Math.Max keeps it at least 1.
            int iconSize = spellSlotBorderTexture != null ? spellSlotBorderTexture.Width : 48;
            int smallIconSize = Math.Max(1, (int)Math.Round(iconSize * 0.75f));
            int y = margin;
            // The first icon is right-aligned a margin in from the edge, and each later one moves
            // left by its size plus the margin. With a 1280 px viewport and 36 px icons, x goes
            // 1236, then 1192, then 1148.
            int x = viewportWidth - margin - smallIconSize;
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.NonPremultiplied
            );
            // Sorted by expiry, so the soonest-ending buff sits rightmost.
            foreach (var buff in _activeBuffs.Values.OrderBy(b => b.ExpiresAtUtc))
            {
                var rect = new Rectangle(x, y, smallIconSize, smallIconSize);
                // HandleActiveBuffHover hit-tests against this rectangle. A buff that has not been
                // drawn yet keeps an empty rect, which the hover check skips.
                buff.IconRect = rect;
                if (buff.Icon is not null)
                {
                    spriteBatch.Draw(buff.Icon, rect, Color.White);
                }
                // Countdown
                TimeSpan remaining = buff.ExpiresAtUtc - now;
                // Rounded up, so 0.2 s left still shows 1. Clamped at 0 for expired Hunter's Mark
                // entries that wait for the server to remove them.
                int secondsLeft = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
                string cooldownText;
                if (secondsLeft >= 60)
                {
                    // Minutes are rounded up: 61 s shows "2M", 60 s shows "1M", and 59 s shows
                    // "59".
                    int minutesLeft = (int)Math.Ceiling(secondsLeft / 60.0);
                    cooldownText = $"{minutesLeft}M";
                }
                else
                {
                    cooldownText = secondsLeft.ToString();
                }
                Vector2 textSize = smallFont!.MeasureString(cooldownText);
                // Centered horizontally under the icon with a 2 px gap.
                Vector2 textPos = new Vector2(rect.X + (rect.Width - textSize.X) / 2, rect.Y + rect.Height + 2);
                // Two black copies offset down-right make a drop shadow. Four yellow copies
                // shifted half a pixel each way then thicken the glyphs before the final yellow
                // draw on top.
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(2f, 2f), Color.Black);
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(1f, 1f), Color.Black);
                float outlineThickness = 0.5f;
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(-outlineThickness, 0), new Color(248, 211, 0));
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(outlineThickness, 0), new Color(248, 211, 0));
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(0, -outlineThickness), new Color(248, 211, 0));
                spriteBatch.DrawString(smallFont, cooldownText, textPos + new Vector2(0, outlineThickness), new Color(248, 211, 0));
                spriteBatch.DrawString(smallFont, cooldownText, textPos, new Color(248, 211, 0));
                x -= (smallIconSize + margin); // move left for next icon
            }
            // The tooltip is drawn after this batch ends, using the buff and position found by the
            // last HandleActiveBuffHover pass.
            spriteBatch.End();
            if (_hoveredActiveBuff is not null && !string.IsNullOrWhiteSpace(_hoveredActiveBuff.Description))
            {
                DrawBuffTooltip(_hoveredActiveBuff, _buffTooltipPosition);
            }
        }
        /// <summary>
        /// Uses the server text if it is not blank, else the local spell's description, else an
        /// empty string. Both texts are trimmed, and whitespace-only text counts as absent.
        /// </summary>
        private string ResolveBuffDescription(string spellName, string? serverDescription)
        {
            if (!string.IsNullOrWhiteSpace(serverDescription))
                return serverDescription.Trim();

            Spell? local = FindSpellByName(spellName);
            if (!string.IsNullOrWhiteSpace(local?.Description))
                return local.Description.Trim();

            return string.Empty;
        }

        /// <summary>
        /// Clears the hovered buff, then looks for a drawn icon under the cursor. If the first buff
        /// found has no description, it stops with no tooltip instead of checking other icons.
        /// </summary>
        private void HandleActiveBuffHover()
        {
            _hoveredActiveBuff = null;
            if (_activeBuffs.Count == 0 || StandardFont is null)
                return;

            var mouse = Mouse.GetState().Position;

            foreach (var buff in _activeBuffs.Values)
            {
                // A zero-width IconRect means the buff has not been drawn yet.
                if (buff.IconRect.Width <= 0 || !buff.IconRect.Contains(mouse))
                    continue;

                if (string.IsNullOrWhiteSpace(buff.Description))
                    return;

                _hoveredActiveBuff = buff;

                int viewportWidth = spriteBatch!.GraphicsDevice.Viewport.Width;
                int viewportHeight = spriteBatch!.GraphicsDevice.Viewport.Height;

                string title = buff.SpellName ?? "";
                Vector2 titleSize = StandardFont.MeasureString(title);
                Vector2 bodySize = StandardFont.MeasureString(buff.Description);
                int tooltipPadding = 10;
                // Same sizing as the vendor tooltip, but with 10 px padding: widest line plus two
                // paddings, total text height plus three.
                int tooltipWidth = (int)Math.Max(titleSize.X, bodySize.X) + tooltipPadding * 2;
                int tooltipHeight = (int)(titleSize.Y + bodySize.Y) + tooltipPadding * 3;

                // Placed 10 px right of the cursor and 6 px below the icon. If that overflows the
                // bottom edge, it flips to sit 6 px above the icon.
                Vector2 tooltipPos = new Vector2(mouse.X + 10, buff.IconRect.Bottom + 6);
                if (tooltipPos.X + tooltipWidth > viewportWidth)
                    tooltipPos.X = viewportWidth - tooltipWidth - 10;
                if (tooltipPos.Y + tooltipHeight > viewportHeight)
                    tooltipPos.Y = buff.IconRect.Y - tooltipHeight - 6;

                _buffTooltipPosition = tooltipPos;
                return;
            }
        }

        /// <summary>
        /// The description is passed as a single line, and the title falls back to "Buff" when
        /// SpellName is null.
        /// </summary>
        private void DrawBuffTooltip(ActiveBuff buff, Vector2 position)
        {
            if (StandardFont is null || string.IsNullOrWhiteSpace(buff.Description))
                return;

            string title = buff.SpellName ?? "Buff";
            var lines = new List<string> { buff.Description };
            DrawSimpleTooltip(title, lines, position);
        }
        /// <summary>
        /// Only sets the flag; DrawPopupwindow checks it every frame.
        /// </summary>
        public void ShowDeathPopup()
        {
            showDeathPopup = true;
        }
        /// <summary>
        /// Greedy word wrap: words are added while the measured line fits, and on overflow the line
        /// is emitted and the word starts the next one. A word wider than maxLineWidth stays
        /// unbroken on its own line. Empty text splits into one empty word, which yields an empty
        /// list.
        /// </summary>
        public List<string> WrapText(SpriteFont font, string text, float maxLineWidth)
        {
            var lines = new List<string>();
            string[] words = text.Split(' ');
            StringBuilder line = new StringBuilder();

            foreach (var word in words)
            {
                // Concatenating the StringBuilder with a string calls its ToString, so the
                // candidate line is measured as plain text.
                string testLine = line.Length == 0 ? word : line + " " + word;
                float testWidth = font.MeasureString(testLine).X;

                if (testWidth > maxLineWidth)
                {
                    // Skips emitting an empty line when the very first word is already too wide.
                    if (line.Length > 0)
                        lines.Add(line.ToString());
                    line.Clear();
                    line.Append(word);
                }
                else
                {
                    line.Append(line.Length == 0 ? word : " " + word);
                }
            }

            if (line.Length > 0)
                lines.Add(line.ToString());

            return lines;
        }
        /// <summary>
        /// Draws the death popup centered in the viewport, with the message wrapped to the popup
        /// width minus 20 px on each side, and an Ok button. Stores the button's bounds in
        /// okButtonRect.
        /// </summary>
        public void DrawPopupwindow()
        {
            if (!showDeathPopup) return;

            // Center popup
            var viewport = spriteBatch!.GraphicsDevice.Viewport;
            int popupX = (viewport.Width - popupTexture!.Width) / 2;
            int popupY = (viewport.Height - popupTexture.Height) / 2;

            Rectangle popupRect = new Rectangle(popupX, popupY, popupTexture.Width, popupTexture.Height);

            spriteBatch.Begin();
            spriteBatch.Draw(popupTexture, popupRect, Color.White);

            string deathMessage = "in order to become a greater warrior you will take some losses. just keep on trying. sadly you was to bad so you died. FUCKING NOOB";
            float padding = 20f;
            float maxLineWidth = popupRect.Width - padding * 2;

            List<string> wrappedLines = WrapText(StandardFont!, deathMessage, maxLineWidth);
            // Line height comes from measuring "A", with 5 px added between lines.
            float lineHeight = StandardFont!.MeasureString("A").Y;
            float startY = popupRect.Y + padding;

            foreach (var wrappedLine in wrappedLines)
            {
                Vector2 lineSize = StandardFont.MeasureString(wrappedLine);
                float xPos = popupRect.X + (popupRect.Width - lineSize.X) / 2;
                spriteBatch.DrawString(StandardFont, wrappedLine, new Vector2(xPos, startY), Color.White);
                startY += lineHeight + 5;
            }


            int buttonWidth = 100;
            int buttonHeight = 40;
            int buttonX = popupX + (popupTexture.Width - buttonWidth) / 2;
            // The button's bottom lands 5 px below the popup's bottom edge.
            int buttonY = popupY + popupTexture.Height - buttonHeight + 5; // a bit overlapping bottom

            okButtonRect = new Rectangle(buttonX, buttonY, buttonWidth, buttonHeight);
            spriteBatch.Draw(okButtonTexture, okButtonRect, Color.White);

            // Draw "Ok" text centered on button
            var okSize = StandardFont.MeasureString("Ok");
            var okTextPos = new Vector2(okButtonRect.X + (okButtonRect.Width - okSize.X) / 2, okButtonRect.Y + (okButtonRect.Height - okSize.Y) / 2);
            spriteBatch.DrawString(StandardFont, "Ok", okTextPos, Color.LightGray);

            spriteBatch.End();
        }
        /// <summary>
        /// Same popup as the death message, but with the text starting 30 px lower and Remove and
        /// Cancel buttons whose bounds go to removeButtonRect and cancelButtonRect. Draws nothing
        /// unless the flag is set and questToRemove is non-empty.
        /// </summary>
        public void DrawQuestRemoveConfirmation()
        {
            if (!showQuestRemoveConfirmation || string.IsNullOrEmpty(questToRemove))
                return;

            // Center popup (reuse popupTexture size)
            var viewport = spriteBatch!.GraphicsDevice.Viewport;
            int popupX = (viewport.Width - popupTexture!.Width) / 2;
            int popupY = (viewport.Height - popupTexture.Height) / 2;

            Rectangle popupRect = new Rectangle(popupX, popupY, popupTexture.Width, popupTexture.Height);

            spriteBatch.Begin();
            spriteBatch.Draw(popupTexture, popupRect, Color.White);

            // Prompt text
            string promptMessage = $"Do you really want to remove \"{questToRemove}\"?";
            float padding = 20f;
            float maxLineWidth = popupRect.Width - padding * 2;

            List<string> wrappedLines = WrapText(StandardFont!, promptMessage, maxLineWidth);
            float lineHeight = StandardFont!.MeasureString("A").Y;
            float startY = popupRect.Y + padding + 30;

            foreach (var wrappedLine in wrappedLines)
            {
                Vector2 lineSize = StandardFont.MeasureString(wrappedLine);
                float xPos = popupRect.X + (popupRect.Width - lineSize.X) / 2;
                spriteBatch.DrawString(StandardFont, wrappedLine, new Vector2(xPos, startY), Color.White);
                startY += lineHeight + 5;
            }

            // Remove and Cancel buttons side by side
            int buttonWidth = 100;
            int buttonHeight = 40;
            int spacing = 20;
            int totalButtonsWidth = buttonWidth * 2 + spacing;
            // Centers both buttons as one block. A 400 px popup gives a block of 220, so Remove
            // starts 90 px in and Cancel 210 px in.
            int buttonsStartX = popupX + (popupTexture.Width - totalButtonsWidth) / 2;
            // The buttons sit 20 px above the popup's bottom edge.
            int buttonY = popupY + popupTexture.Height - buttonHeight - 20;

            removeButtonRect = new Rectangle(buttonsStartX, buttonY, buttonWidth, buttonHeight);
            spriteBatch.Draw(okButtonTexture, removeButtonRect, Color.White);
            var removeSize = StandardFont!.MeasureString("Remove");
            var removeTextPos = new Vector2(removeButtonRect.X + (removeButtonRect.Width - removeSize.X) / 2, removeButtonRect.Y + (removeButtonRect.Height - removeSize.Y) / 2);
            spriteBatch.DrawString(StandardFont, "Remove", removeTextPos, Color.LightGray);

            cancelButtonRect = new Rectangle(buttonsStartX + buttonWidth + spacing, buttonY, buttonWidth, buttonHeight);
            spriteBatch.Draw(okButtonTexture, cancelButtonRect, Color.White);
            var cancelSize = StandardFont.MeasureString("Cancel");
            var cancelTextPos = new Vector2(cancelButtonRect.X + (cancelButtonRect.Width - cancelSize.X) / 2, cancelButtonRect.Y + (cancelButtonRect.Height - cancelSize.Y) / 2);
            spriteBatch.DrawString(StandardFont, "Cancel", cancelTextPos, Color.LightGray);

            spriteBatch.End();
        }

        /// <summary>
        /// Draws the friend context menu at friendContextMenuPos, with one row of
        /// FriendContextLineHeight per option. It stores the bounds in friendContextMenuRect.
        /// </summary>
        private void DrawFriendContextMenu()
        {
            if (!showFriendContextMenu)
                return;

            friendContextMenuRect = new Rectangle(
                (int)friendContextMenuPos.X,
                (int)friendContextMenuPos.Y,
                FriendContextMenuWidth,
                FriendContextOptions.Length * FriendContextLineHeight
            );
            spriteBatch!.Begin();
            // Multiplying the color by 0.9 scales every channel, alpha included, which with the
            // default batch gives a slightly translucent background.
            spriteBatch.Draw(CreateRectangleTexture(friendContextMenuRect.Width, friendContextMenuRect.Height, Color.DarkSlateGray * 0.9f), friendContextMenuRect, Color.White);
            for (int i = 0; i < FriendContextOptions.Length; i++)
            {
                var textPos = friendContextMenuPos + new Vector2(5, i * FriendContextLineHeight + 5);
                spriteBatch.DrawString(smallFont, FriendContextOptions[i], textPos, Color.White);
                // A 1 px black separator sits on each row boundary, but not after the last row.
                if (i < FriendContextOptions.Length - 1)
                {
                    int lineY = (int)friendContextMenuPos.Y + (i + 1) * FriendContextLineHeight;
                    spriteBatch.Draw(CreateRectangleTexture(friendContextMenuRect.Width, 1, Color.Black), new Vector2(friendContextMenuPos.X, lineY), Color.White);
                }
            }
            spriteBatch.End();
        }
        /// <summary>
        /// Same layout as the quest removal prompt, storing the button bounds in
        /// friendRemoveConfirmButtonRect and friendRemoveCancelButtonRect.
        /// </summary>
        public void DrawFriendRemoveConfirmation()
        {
            if (!showFriendRemoveConfirmation || string.IsNullOrEmpty(friendToRemove))
                return;

            var viewport = spriteBatch!.GraphicsDevice.Viewport;
            int popupX = (viewport.Width - popupTexture!.Width) / 2;
            int popupY = (viewport.Height - popupTexture.Height) / 2;

            Rectangle popupRect = new Rectangle(popupX, popupY, popupTexture.Width, popupTexture.Height);

            spriteBatch.Begin();
            spriteBatch.Draw(popupTexture, popupRect, Color.White);

            string promptMessage = $"Remove \"{friendToRemove}\" from your friends list?";
            float padding = 20f;
            float maxLineWidth = popupRect.Width - padding * 2;
            var wrappedLines = WrapText(StandardFont!, promptMessage, maxLineWidth);
            float lineHeight = StandardFont!.MeasureString("A").Y;
            float startY = popupRect.Y + padding + 30;
            foreach (var line in wrappedLines)
            {
                var size = StandardFont.MeasureString(line);
                float xPos = popupRect.X + (popupRect.Width - size.X) / 2;
                spriteBatch.DrawString(StandardFont, line, new Vector2(xPos, startY), Color.White);
                startY += lineHeight + 5;
            }

            int buttonWidth = 100;
            int buttonHeight = 40;
            int spacing = 20;
            int totalButtonsWidth = buttonWidth * 2 + spacing;
            int buttonsStartX = popupX + (popupTexture.Width - totalButtonsWidth) / 2;
            int buttonY = popupY + popupTexture.Height - buttonHeight - 20;

            friendRemoveConfirmButtonRect = new Rectangle(buttonsStartX, buttonY, buttonWidth, buttonHeight);
            spriteBatch.Draw(okButtonTexture, friendRemoveConfirmButtonRect, Color.White);
            var removeSize = StandardFont!.MeasureString("Remove");
            spriteBatch.DrawString(StandardFont, "Remove", new Vector2(friendRemoveConfirmButtonRect.X + (friendRemoveConfirmButtonRect.Width - removeSize.X) / 2, friendRemoveConfirmButtonRect.Y + (friendRemoveConfirmButtonRect.Height - removeSize.Y) / 2), Color.LightGray);

            friendRemoveCancelButtonRect = new Rectangle(buttonsStartX + buttonWidth + spacing, buttonY, buttonWidth, buttonHeight);
            spriteBatch.Draw(okButtonTexture, friendRemoveCancelButtonRect, Color.White);
            var cancelSize = StandardFont.MeasureString("Cancel");
            spriteBatch.DrawString(StandardFont, "Cancel", new Vector2(friendRemoveCancelButtonRect.X + (friendRemoveCancelButtonRect.Width - cancelSize.X) / 2, friendRemoveCancelButtonRect.Y + (friendRemoveCancelButtonRect.Height - cancelSize.Y) / 2), Color.LightGray);

            spriteBatch.End();
        }
        /// <summary>
        /// Opens the death popup only on a change from positive to non-positive health. Going from
        /// 10 to 0 opens it; a repeated 0 does not, because the previous value was not positive.
        /// </summary>
        public void SetHealth(float health, float maxHealth)
        {
            bool wasAlive = currentHealth > 0f;
            currentHealth = health;
            this.maxHealth = maxHealth;

            if (wasAlive && health <= 0f && !showDeathPopup)
            {
                ShowDeathPopup();
            }
        }
        public void SetMana(float mana, float maxMana)
        {
            currentMana = mana;
            this.maxMana = maxMana;
        }
        /// <summary>
        /// Builds a diameter-sized texture where pixels strictly inside the radius take the color
        /// and the rest are transparent. Results are cached by radius and packed color. With radius
        /// 2, corner pixel (0,0) has a squared distance of 8, which is not below 4, so it is
        /// transparent.
        /// </summary>
        private Texture2D CreateCircleTexture(int radius, Color color)
        {
            // Key includes radius AND color so different slot states get different textures
            var key = (radius, color.PackedValue);
            if (_circleTextureCache.TryGetValue(key, out var cached))
                return cached;

            int diameter = radius * 2;
            Texture2D texture = new Texture2D(spriteBatch!.GraphicsDevice!, diameter, diameter);
            Color[] data = new Color[diameter * diameter];

            for (int x = 0; x < diameter; x++)
            {
                for (int y = 0; y < diameter; y++)
                {
                    // x picks the row here, but the disc is symmetric, so swapping the axes gives
                    // the same image.
                    int index = x * diameter + y;
                    if ((x - radius) * (x - radius) + (y - radius) * (y - radius) < radius * radius)
                    {
                        data[index] = color;
                    }
                    else
                    {
                        data[index] = Color.Transparent;
                    }
                }
            }

            texture.SetData(data);
            _circleTextureCache[key] = texture;
            return texture;
        }
        /// <summary>
        /// Tests whether local pixel (x, y) lies inside a width by height rectangle with rounded
        /// corners. Points in the central horizontal or vertical band pass at once. Other points
        /// must lie within the radius of the nearest corner center. The band tests do not check
        /// bounds, so inputs are expected to be in 0..width-1 and 0..height-1.
        /// </summary>
        private bool IsInsideRoundedRect(int x, int y, int width, int height, int radius)
        {
            if (radius <= 0) return true; // no rounding

            int left = radius;
            int right = width - radius - 1;
            int top = radius;
            int bottom = height - radius - 1;

            if (x >= left && x <= right) return true;
            if (y >= top && y <= bottom) return true;

            Vector2 cornerCenter;
            if (x < left && y < top)
                cornerCenter = new Vector2(left, top);
            else if (x > right && y < top)
                cornerCenter = new Vector2(right, top);
            else if (x < left && y > bottom)
                cornerCenter = new Vector2(left, bottom);
            else
                cornerCenter = new Vector2(right, bottom);

            // For a 10 by 10 rectangle with radius 3, the corner center is (3,3). Point (0,0)
            // gives 18 > 9, so it is outside; point (1,1) gives 8 ≤ 9, so it is inside.
            float dx = x - cornerCenter.X;
            float dy = y - cornerCenter.Y;
            return (dx * dx + dy * dy) <= (radius * radius);
        }
    }
}
