/*
 * Draws the NPC dialog window for the current `_NpcInteraction`, choosing the layout from its
 * `Typeofnpc` string. "Trainer" and "QuestGiver" draw a framed letter with the wrapped message and
 * the options; a "QuestGiver" with `ItemOptions` shows a two-column grid of reward tiles instead
 * of text options. "Trader" hands off to `DrawVendorItemsWindow`, which draws either a letter or a
 * vendor panel with up to ten priced item slots. Both methods rebuild `optionRectangles` each
 * frame in the same order as the options, so a hovered or clicked index can be matched to them.
 * `_hoveredNpcOptionIndex` and the vendor hover fields are read here but set outside this file.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TheGame.Client;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using Newtonsoft.Json;
using Microsoft.Xna.Framework.Input;
using System.Linq;
using XnaColor = Microsoft.Xna.Framework.Color;
using XnaRectangle = Microsoft.Xna.Framework.Rectangle;
using XnaVector2 = Microsoft.Xna.Framework.Vector2;


namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Draws the dialog for the current interaction; it does nothing unless
        /// `DrawNpcinteraction` is true and `_NpcInteraction` has a matching `Typeofnpc`. Each
        /// section opens and closes its own sprite batches, so it must be called outside any active
        /// batch.
        /// </summary>
        public void DrawLetterTexture(GameTime gameTime)
        {
            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            
            // The window is centered from the `LetterTexture` size only the first time. After that
            // the latch keeps the stored position, so a later viewport resize does not recenter it
            // from here.
            if (!npcDialogWindowPositionSet)
            {
                npcDialogWindowPosition = new Vector2(
                    (float)screenWidth / 2 - LetterTexture.Width / 2,
                    (float)screenHeight / 2 - LetterTexture.Height / 2) ;
                npcDialogWindowPositionSet = true;
            }

            Vector2 position = npcDialogWindowPosition;

            
            
            Vector2 framePosition = new Vector2(position.X , position.Y );
            
            // The letter sits 10 px right and 35 px below the frame origin, which leaves room for
            // the frame's title bar that `DrawOpenFrame` draws at `framePosition`.
            Vector2 letterTexturePosition = new Vector2(position.X  + 10, position.Y  + 35);

            if (DrawNpcinteraction)
            {
                
                // Trainer layout: the frame and letter first, then the message text, then plain
                // text options stacked below it.
                if (_NpcInteraction != null && _NpcInteraction.Typeofnpc == "Trainer")
                {
                    
                    DrawOpenFrame(DrawNpcinteraction, framePosition, ref closeIconRectangle_NpcInteraction,
                        _activeNpcName);

                    
                    {
                        spriteBatch.Begin();
                        spriteBatch.Draw(LetterTexture, letterTexturePosition, XnaColor.White);
                        spriteBatch.End();
                    }

                    
                    // The text box is inset 20 px left and 50 px down inside the letter, and
                    // trimmed 60 px in width and 140 px in height. For example, a 400×500 letter
                    // gives a 340×360 box at offset (30, 85) from the frame origin.
                    Rectangle textArea = new Rectangle(
                        (int)letterTexturePosition.X + 20,
                        (int)letterTexturePosition.Y + 50,
                        LetterTexture.Width - (40 + 20),
                        LetterTexture.Height -  140);

                    string npcText = _NpcInteraction.Message ?? string.Empty;

                    
                    
                    // The wrap width is 12 px narrower than the box, which keeps wrapped text
                    // clear of its right edge.
                    var wrappedLines = WrapLines(smallFont, npcText, textArea.Width - 12);
                    float lineHeight = smallFont.LineSpacing;
                    // The height never drops below one line, so even an empty message still counts
                    // one line's height in the fit test below.
                    float totalHeight = Math.Max(lineHeight, wrappedLines.Count * lineHeight);

                    
                    int textStartY = textArea.Y;
                    // If all wrapped lines fit, they are drawn directly and the options follow the
                    // last line. Otherwise `DrawScrollableNpcText` handles the message, and the
                    // options start at the bottom of the box.
                    if (totalHeight <= textArea.Height)
                    {
                        spriteBatch.Begin();
                        int yPos = textArea.Y;
                        foreach (var rawLine in wrappedLines)
                        {
                            spriteBatch.DrawString(smallFont, rawLine, new Vector2(textArea.X, yPos), XnaColor.Black);
                            yPos += (int)lineHeight;
                        }
                        // `textStartY` ends one line below the last drawn line. If `WrapLines`
                        // returns no lines, it stays at the top of the box.
                        textStartY = yPos;
                        spriteBatch.End();
                    }
                    else
                    {
                        
                        DrawScrollableNpcText(textArea, npcText, smallFont, XnaColor.Black);
                        textStartY = textArea.Bottom;
                    }

                    
                    // The list is cleared and refilled in option order, so entry i is the hit area
                    // of `Options[i]`, the same index compared with `_hoveredNpcOptionIndex`.
                    optionRectangles.Clear();
                    int ox = textArea.X;
                    float lh = smallFont.LineSpacing;
                    int count = _NpcInteraction.Options.Count;
                    if (count > 0)
                    {
                        float spacing = 12f; 
                        float y = (totalHeight <= textArea.Height ? textStartY : textArea.Bottom) + 12f; 

                        // Options must end 20 px above the bottom edge of the letter texture.
                        float contentBottom = letterTexturePosition.Y + LetterTexture.Height - 20f; 
                        y = Math.Min(y, contentBottom);

                        
                        float availableHeight = Math.Max(0f, contentBottom - y);
                        float requiredHeight = count * lh + Math.Max(0, count - 1) * spacing;
                        // Spacing shrinks only when there are at least two options and they would
                        // overflow. With 3 options, a 20 px line height and 70 px available, the
                        // need is 3×20 + 2×12 = 84, so spacing becomes (70 − 60) / 2 = 5. If even
                        // zero spacing cannot fit, spacing is clamped to 0 and the list still runs
                        // past `contentBottom`.
                        if (count > 1 && availableHeight > 0f && requiredHeight > availableHeight)
                        {
                            spacing = Math.Max(0f, (availableHeight - count * lh) / (count - 1));
                            requiredHeight = count * lh + (count - 1) * spacing;
                        }

                        float startY = y;
                        
                        float maxStart = contentBottom - requiredHeight;
                        // Because `startY` equals `y` here, `Math.Max` keeps the options at `y`
                        // rather than moving them up into the message text. Overflowing options
                        // extend downward instead.
                        if (startY > maxStart) startY = Math.Max(y, maxStart);
                        spriteBatch.Begin();
                        for (int i = 0; i < _NpcInteraction.Options.Count; i++)
                        {
                            string opt = _NpcInteraction.Options[i];
                            var pos = new Vector2(ox, startY);
                            var color = _hoveredNpcOptionIndex == i ? XnaColor.Blue : XnaColor.Black;
                            spriteBatch.DrawString(smallFont, opt, pos, color);
                            var size = smallFont.MeasureString(opt);
                            // The hit rectangle is the measured text width by one line height,
                            // rounded up, so the whole glyph run can be clicked.
                            optionRectangles.Add(new Rectangle((int)pos.X, (int)pos.Y, (int)Math.Ceiling(size.X),
                                (int)Math.Ceiling(lh)));
                            startY += lh + spacing;
                        }

                        spriteBatch.End();
                    }
                }

                
                // QuestGiver layout: the same frame, letter and message as Trainer, followed by
                // either the reward tile grid (when `ItemOptions` exist) or a plain option list.
                if (_NpcInteraction != null && _NpcInteraction.Typeofnpc == "QuestGiver")
                {
                    
                    DrawOpenFrame(DrawNpcinteraction, framePosition, ref closeIconRectangle_NpcInteraction,
                        _activeNpcName);
                    
                    {
                        spriteBatch.Begin();
                        spriteBatch.Draw(LetterTexture, letterTexturePosition, XnaColor.White);
                        spriteBatch.End();
                    }

                    Rectangle textArea = new Rectangle(
                        (int)letterTexturePosition.X + 20,
                        (int)letterTexturePosition.Y + 50,
                        LetterTexture.Width - (40 + 20),
                        LetterTexture.Height -  140);

                    string npcText = _NpcInteraction.Message ?? string.Empty;
                    var wrappedLines = WrapLines(smallFont, npcText, textArea.Width - 12);
                    float lineHeight = smallFont.LineSpacing;
                    float totalHeight = Math.Max(lineHeight, wrappedLines.Count * lineHeight);

                    int textStartY = textArea.Y;
                    if (totalHeight <= textArea.Height)
                    {
                        spriteBatch.Begin();
                        int yPos = textArea.Y;
                        foreach (var rawLine in wrappedLines)
                        {
                            spriteBatch.DrawString(smallFont, rawLine, new Vector2(textArea.X, yPos), XnaColor.Black);
                            yPos += (int)lineHeight;
                        }

                        textStartY = yPos;
                        spriteBatch.End();
                    }
                    else
                    {
                        DrawScrollableNpcText(textArea, npcText, smallFont, XnaColor.Black);
                        textStartY = textArea.Bottom;
                    }

                    
                    {
                        optionRectangles.Clear();
                        // QuestGiver content starts 8 px further left than the text box.
                        int ox = textArea.X - 8;
                        float lh = smallFont.LineSpacing;
                        var opts = _NpcInteraction.ItemOptions ?? new System.Collections.Generic.List<NpcItemOption>();
                        // A null `ItemOptions` is treated as empty, which sends the branch to the
                        // plain text option list.
                        bool useItemModal = opts.Count > 0;

                        // This is the same rule as the Trainer branch: 12 px below the last text
                        // line, or below the box when the message scrolled, capped at
                        // `contentBottom`.
                        float startY = totalHeight <= textArea.Height ? textStartY + 12f : textArea.Bottom + 12f;
                        float contentBottom = letterTexturePosition.Y + LetterTexture.Height - 20f;
                        startY = Math.Min(startY, contentBottom);

                        
                        if (useItemModal)
                        {
                            
                            // Pads `Options` with one label per item tile, using `Label`, then
                            // `ItemName`, then an empty string. This changes the shared
                            // interaction, so after the first frame the counts already match and
                            // the loop does not run. Existing entries are never replaced.
                            while (_NpcInteraction.Options.Count < opts.Count)
                            {
                                _NpcInteraction.Options.Add(opts[_NpcInteraction.Options.Count].Label ?? opts[_NpcInteraction.Options.Count].ItemName ?? "");
                            }

                            float y = startY;
                            spriteBatch.Begin();
                            
                                // The grid has two columns, with tiles 106 px apart across and 76
                                // px apart down.
                                int tileXSpacing = 106; 
                                int tileYSpacing = 76; 
                                
                                int cols = 2;

                            
                            // `allSameExp` is true only when the first reward has positive
                            // experience and every option matches it. In that case one shared
                            // footer replaces the per-tile labels; if every amount is 0, no
                            // experience text appears at all.
                            int firstExp = opts.Count > 0 ? opts[0].ExperienceAmount : 0;
                            bool allSameExp = firstExp > 0 && opts.All(o => o.ExperienceAmount == firstExp);

                            
                            for (int i = 0; i < opts.Count; i++)
                            {
                                var o = opts[i];
                                // A positive `ItemId` wins over `SpriteID` as the sprite to draw.
                                // If neither is positive, no icon is drawn.
                                int sid = o.ItemId > 0 ? o.ItemId : o.SpriteID;

                                int col = i % cols;
                                int row = i / cols;

                                // Right-column tiles get an extra 26 px of offset and all tiles
                                // shift 10 px left. For i = 3 (column 1, row 1), the tile lands at
                                // `ox` + 106 − 10 + 26 = `ox` + 122 and `y` + 76.
                                float shiftRightForOdd = col == 1 ? 26f : 0f; 
                                float shiftLeft = -10f; 
                                float tileX = ox + col * tileXSpacing + shiftLeft + shiftRightForOdd;
                                float tileY = y + row * tileYSpacing;

                                
                                
                                float slotW2 = 41.4f;
                                float slotH2 = 46f;
                                float gap = 0.5f; 
                                
                                float textW = 80.5f; 
                                float textH = 46f;   

                                
                                float iconCenterY = tileY + (slotH2 / 2f);
                                
                                float slotCenterX = tileX + (slotW2 / 2f);
                                // The name box sits to the right of the slot with a 0.5 px gap.
                                // Its center is `tileX` + 20.7 + 20.7 + 0.5 + 40.25 = `tileX` +
                                // 82.15.
                                float nameCenterX = slotCenterX + (slotW2/2f) + gap + (textW / 2f);

                                var slotCenter = new Vector2(slotCenterX, iconCenterY);
                                var nameCenter = new Vector2(nameCenterX, iconCenterY);

                                
                                var slotRect = new Microsoft.Xna.Framework.Rectangle(
                                    (int)(slotCenter.X - slotW2 / 2f), 
                                    (int)(slotCenter.Y - slotH2 / 2f), 
                                    (int)slotW2, (int)slotH2);
                                // A fresh rounded texture is created for each slot box and each
                                // name box on every frame, using a translucent black fill with a
                                // darker border.
                                spriteBatch.Draw(CreateRoundedRectangleTexture(slotRect.Width, slotRect.Height, 6, 2, XnaColor.Black * 0.4f, XnaColor.Black * 0.6f), slotRect, XnaColor.White);

                                
                                var textRect = new Microsoft.Xna.Framework.Rectangle(
                                    (int)(nameCenter.X - textW / 2f), 
                                    (int)(nameCenter.Y - textH / 2f), 
                                    (int)textW, (int)textH);
                                spriteBatch.Draw(CreateRoundedRectangleTexture(textRect.Width, textRect.Height, 6, 2, XnaColor.Black * 0.4f, XnaColor.Black * 0.6f), textRect, XnaColor.White);

                                
                                if (sid > 0)
                                {
                                    // The icon is drawn centered in the slot at 0.95 scale.
                                    DrawEquipmentSprites(spriteBatch, slotCenter, sid, gameTime, 0.95f);
                                }

                                
                                // The name prefers `ItemName` over `Label`, the reverse of the
                                // order used when padding `Options`.
                                string nameText = o.ItemName ?? o.Label ?? "";
                                
                                if (smallFont != null && !string.IsNullOrWhiteSpace(nameText))
                                {
                                    
                                    float padding = 4f;
                                    
                                    float targetW = textW - padding * 2f;
                                    float targetH = textH - padding * 2f;
                                    
                                    
                                    const float baseScale = 0.8f;
                                    // Text is drawn at 0.8 scale, so the wrap width is measured in
                                    // unscaled units: (80.5 − 8) / 0.8 ≈ 90.6 px.
                                    float maxLineWidth = targetW / baseScale;

                                    
                                    List<string> nameLines = WrapText(smallFont, nameText, maxLineWidth);
                                    if (nameLines.Count == 0)
                                        nameLines.Add(nameText);

                                    
                                    float lineHeightScaled = smallFont.LineSpacing * baseScale;
                                    // Excess lines are cut rather than shrunk. With a 16 px line
                                    // spacing, the scaled line is 12.8 px, so floor(38 / 12.8) = 2
                                    // lines fit; at least one line is always kept.
                                    int maxLinesInArea = Math.Max(1, (int)Math.Floor(targetH / lineHeightScaled));
                                    
                                    if (nameLines.Count > maxLinesInArea)
                                    {
                                        nameLines = nameLines.Take(maxLinesInArea).ToList();
                                    }
                                    
                                    float textBlockH = nameLines.Count * lineHeightScaled;
                                    // The kept lines are centered vertically on the icon's center
                                    // line, and left-aligned with 4 px padding.
                                    float startY2 = nameCenter.Y - textBlockH / 2f;
                                    
                                    float textLeft = nameCenter.X - (textW / 2f) + padding;
                                    for (int li = 0; li < nameLines.Count; li++)
                                    {
                                        string line = nameLines[li];
                                        float lineY = startY2 + li * lineHeightScaled;
                                        spriteBatch.DrawString(smallFont, line,
                                            new Vector2(textLeft, lineY),
                                            XnaColor.White, 0f, Vector2.Zero, baseScale, SpriteEffects.None, 0f);
                                    }
                                }

                                
                                
                                
                                // The hit and hover area spans the slot, the gap and the name box
                                // (41.4 + 0.5 + 80.5, truncated to 122 px) by 46 px. Its index
                                // matches the tile's index in `opts`.
                                float tileW = 41.4f + 0.5f + 80.5f; 
                                var rectGlobal = new Rectangle((int)tileX, (int)tileY, (int)tileW, 46);
                                optionRectangles.Add(rectGlobal);

                                
                                // A per-tile experience label is drawn 2 px under the tile, only
                                // when rewards differ.
                                if (o.ExperienceAmount > 0 && !allSameExp)
                                {
                                    string expText = $"+ {o.ExperienceAmount} exp";
                                    var expPos = new Vector2(tileX, tileY + 46f + 2f);
                                    spriteBatch.DrawString(smallFont, expText, expPos, XnaColor.Black);
                                }

                                
                                // The hover tint is drawn after the tile contents so it overlays
                                // them. It extends 1 px beyond the tile on every side, which makes
                                // it 48 px tall.
                                if (_hoveredNpcOptionIndex == i)
                                {
                                    var hoverRect = new Rectangle((int)tileX - 1, (int)tileY - 1, (int)tileW + 2, 48);
                                    spriteBatch.Draw(CreateRectangleTexture(hoverRect.Width, hoverRect.Height, XnaColor.Blue * 0.4f), hoverRect, XnaColor.White);
                                }
                            }

                            
                            if (allSameExp)
                            {
                                // The shared footer sits under the last row. With 3 options, rows
                                // = 2 and `footerY` = `startY` + 76 + 46 + 2.
                                int rows = (int)Math.Ceiling(opts.Count / 2f);
                                float footerY = startY + (rows - 1) * 76 + (46f) + 2f;
                                string expText = $"+ {firstExp} exp";
                                var expPos = new Vector2(ox, footerY);
                                spriteBatch.DrawString(smallFont, expText, expPos, XnaColor.Black);
                            }
                            
                            spriteBatch.End();

                            
                            
                            // The tooltip is drawn only for a hovered index inside the tile range,
                            // after the grid batch has ended. It is placed 10 px below-right of
                            // the mouse.
                            if (_hoveredNpcOptionIndex >= 0 && _hoveredNpcOptionIndex < opts.Count)
                            {
                                if (StandardFont != null)
                                {
                                    var mouseStateDraw = Mouse.GetState();
                                    Vector2 tooltipDrawPosition = new Vector2(mouseStateDraw.X + 10, mouseStateDraw.Y + 10);

                                    
                                    Viewport viewportForTooltip = spriteBatch.GraphicsDevice.Viewport;
                                    float tooltipWidth = 200f;
                                    float tooltipHeight = 120f;
                                    // A fixed 200×120 size is assumed only for clamping. A mouse
                                    // at x = 790 in an 800 px viewport overflows, so X becomes 800
                                    // − 200 − 10 = 590; a 10 px minimum margin applies on the left
                                    // and top.
                                    if (tooltipDrawPosition.X + tooltipWidth > viewportForTooltip.Width)
                                        tooltipDrawPosition.X = viewportForTooltip.Width - tooltipWidth - 10;
                                    if (tooltipDrawPosition.Y + tooltipHeight > viewportForTooltip.Height)
                                        tooltipDrawPosition.Y = viewportForTooltip.Height - tooltipHeight - 10;
                                    if (tooltipDrawPosition.X < 10)
                                        tooltipDrawPosition.X = 10;
                                    if (tooltipDrawPosition.Y < 10)
                                        tooltipDrawPosition.Y = 10;

                                    DrawNpcItemOptionTooltip(opts[_hoveredNpcOptionIndex], tooltipDrawPosition);
                                }
                            }
                        }
                        else
                        {
                            
                            // This is the same spacing squeeze as the Trainer list, but measured
                            // from the shared `startY` and drawn at the shifted `ox`.
                            int count = _NpcInteraction.Options.Count;
                            if (count > 0)
                            {
                                float spacing = 12f; 
                                float contentBottomCapped = contentBottom;
                                float availableHeight = Math.Max(0f, contentBottomCapped - startY);
                                float requiredHeight = count * lh + Math.Max(0, count - 1) * spacing;
                                if (count > 1 && availableHeight > 0f && requiredHeight > availableHeight)
                                {
                                    spacing = Math.Max(0f, (availableHeight - count * lh) / (count - 1));
                                    requiredHeight = count * lh + (count - 1) * spacing;
                                }

                                float y = startY;
                                // Avoid drawing beyond content bottom
                                float maxStart = contentBottomCapped - requiredHeight;
                                // As in the Trainer branch, the list keeps its start and may
                                // overflow downward rather than rising over the message.
                                if (y > maxStart) y = Math.Max(startY, maxStart);
                                spriteBatch.Begin();
                                for (int i = 0; i < _NpcInteraction.Options.Count; i++)
                                {
                                    string opt = _NpcInteraction.Options[i];
                                    var pos = new Vector2(ox, y);
                                    var color = _hoveredNpcOptionIndex == i ? XnaColor.Blue : XnaColor.Black;
                                    spriteBatch.DrawString(smallFont, opt, pos, color);
                                    var size = smallFont.MeasureString(opt);
                                    optionRectangles.Add(new Rectangle((int)pos.X, (int)pos.Y, (int)Math.Ceiling(size.X),
                                        (int)Math.Ceiling(lh)));
                                    y += lh + spacing;
                                }

                                spriteBatch.End();
                            }
                        }
                    }
                }

                
                if (_NpcInteraction != null && _NpcInteraction.Typeofnpc == "Trader")
                {
                    DrawVendorItemsWindow(gameTime);
                }
            }
        }

        /// <summary>
        /// Draws the trader window. It uses the letter texture while the interaction still has text
        /// options, and the vendor texture once `Options` is empty. This call rebuilds the option
        /// hit areas, the vendor slot layout, `vendorItemRectangles` and `VendoritemSlots`.
        /// </summary>
        public void DrawVendorItemsWindow(GameTime gameTime)
        {
            
            if (_NpcInteraction == null) return;

            
            // Hit areas are rebuilt from scratch each frame, so stale rectangles from an earlier
            // layout cannot be hit.
            vendorItems.Clear();
            vendorItemRectangles.Clear();
            optionRectangles.Clear();

            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;
            // Vendor mode is chosen only by whether `Options` is empty. Clearing `Options` further
            // down therefore switches later frames to the vendor texture.
            showVendorWindow = _NpcInteraction.Options.Count == 0 ? true : false;
            Texture2D Modaltexture = showVendorWindow ? VendorTexture : LetterTexture;
            // The window is recentered on every call from the current texture's size, independent
            // of the latched position used by `DrawLetterTexture`.
            Vector2 position = new Vector2(
                (float)screenWidth / 2 - Modaltexture.Width / 2f,
                (float)screenHeight / 2 - Modaltexture.Height / 2f);

            Vector2 letterTexturePosition = new Vector2(position.X + 10f, position.Y + 35);
            

            // Only the letter mode gets the titled frame; vendor mode draws its own close icon
            // instead.
            if(showVendorWindow == false)
            DrawOpenFrame(DrawNpcinteraction, position, ref closeIconRectangle_NpcInteraction,
                        _activeNpcName);

            spriteBatch.Begin();
            bool isLetter = false;
            if (showVendorWindow == false)
            {
                spriteBatch.Draw(LetterTexture, letterTexturePosition, XnaColor.White);
                isLetter = true;
            }
            else 
            if ( showVendorWindow == true && _NpcInteraction.Options.Count == 0)
            {
                spriteBatch.Draw(VendorTexture, letterTexturePosition, XnaColor.White);
                // The vendor close icon sits 10 px in from the texture's right edge and 35 px
                // below its top. Its rectangle is stored for hit-testing.
                Vector2 closeTexturePosition = new Vector2(letterTexturePosition.X + VendorTexture.Width - closeTexture.Width- (10), 
                                                            letterTexturePosition.Y +(35) );
                closeIconRectangle_VendorItems =  new Rectangle(
                            (int)(closeTexturePosition.X),
                            (int)(closeTexturePosition.Y) ,
                            closeTexture.Width,
                            closeTexture.Height);
            }

            var message = _NpcInteraction.Message;
            bool hasMessage = !string.IsNullOrWhiteSpace(message);
            // Text is black on the letter and white on the vendor panel.
            Microsoft.Xna.Framework.Color textCol = isLetter ? XnaColor.Black : XnaColor.White;

            
            Vector2 textOriginBase = letterTexturePosition + (isLetter ? new Vector2(20, 50) : new Vector2(20, 40));
            float messageMaxWidth = Math.Max(0f, Modaltexture.Width - 60f);
            // The message area is the texture width minus 60. Its height is the texture height
            // minus 140 on the letter or minus 180 on the vendor panel, starting 50 or 40 px down.
            float messageMaxHeight = Math.Max(0f, isLetter ? Modaltexture.Height - 140f : Modaltexture.Height - 180f);

            
            float contentStartY = textOriginBase.Y;
            if (hasMessage && messageMaxWidth > 0f && messageMaxHeight > 0f)
            {
                
                List<string> lines = WrapLines(smallFont, message, messageMaxWidth);
                float lineHeight = smallFont.LineSpacing;
                // Extra wrapped lines are dropped, not scrolled. A 90 px area with 18 px lines
                // allows floor(90 / 18) = 5 lines, and at least one line is always drawn.
                int maxLines = Math.Max(1, (int)Math.Floor(messageMaxHeight / lineHeight));
                float cy = textOriginBase.Y;
                for (int i = 0, li = 0; li < lines.Count && i < maxLines; i++, li++)
                {
                    var pos = new Vector2(textOriginBase.X, cy);
                    spriteBatch.DrawString(smallFont, lines[li], pos, textCol);
                    cy += lineHeight;
                }
                // Following content starts under the last drawn line, but never below the bottom
                // of the message area.
                contentStartY = Math.Min(textOriginBase.Y + messageMaxHeight, cy);
            }
            // A missing player counts as a balance of 0, which hides the balance block.
            int currentBal = _networkManager.contentLoader._player?.Balance ?? 0;
            bool showBalance = _NpcInteraction.Typeofnpc == "Trader" && currentBal > 0 &&
                (_NpcInteraction.Options.Count == 0 || _NpcInteraction.ItemOptions.Any());
            if (showBalance)
            {
                string balStr = currentBal.ToString();
                
                float blockW = 205f; 
                float blockH = 57.6f; 
                float blockBottom = letterTexturePosition.Y + Modaltexture.Height;
                float blockRight = letterTexturePosition.X + Modaltexture.Width;
                float blockY = blockBottom - blockH - 30f; 
                var balanceSize = smallFont.MeasureString(balStr);
                // The balance text moves right as it gets wider. A 30 px wide number is placed at
                // `blockRight` − 205 + 30 = `blockRight` − 175, and its baseline row is 32.6 px
                // below `blockY`.
                float balanceX = blockRight + balanceSize.X - blockW;

                
                // The sprite 2193 icon is centered at `balanceX` − 57.6 + 70 + 28.8 = `balanceX` +
                // 41.2, drawn at 1.8 scale.
                float iconX = balanceX - blockH +70;
                float iconY = blockY;
                var iconPos = new Vector2(iconX + blockH/2f, iconY + blockH/2f);
                DrawEquipmentSprites(spriteBatch, iconPos, 2193, gameTime, 1.8f);
                
                float stringY = blockY + blockH - 25f;
                Vector2 balanceStringPosition = new Vector2(balanceX, stringY);
                spriteBatch.DrawString(smallFont, balStr, balanceStringPosition, textCol);
            }

            
            // Ten slots laid out in two columns, 42 px and 225 px in from the texture.
            // Odd-numbered slots go left, even-numbered slots go right, and rows run 60 px apart
            // from 150 down to 390.
            VendorSlotPositions = new Dictionary<VendorSlot, Vector2>
            {
                {VendorSlot.One, letterTexturePosition + new Vector2(42, 150)},
                {VendorSlot.Three, letterTexturePosition + new Vector2(42, 210)},
                {VendorSlot.Five, letterTexturePosition + new Vector2(42, 270)},
                {VendorSlot.Seven, letterTexturePosition + new Vector2(42, 330)},
                {VendorSlot.Nine, letterTexturePosition + new Vector2(42, 390)},
                {VendorSlot.Two, letterTexturePosition + new Vector2(225, 150)},
                {VendorSlot.Four, letterTexturePosition + new Vector2(225, 210)},
                {VendorSlot.Six, letterTexturePosition + new Vector2(225, 270)},
                {VendorSlot.Eight, letterTexturePosition + new Vector2(225, 330)},
                {VendorSlot.Ten, letterTexturePosition + new Vector2(225, 390)}
            };
            var optColor = isLetter ? XnaColor.Black : XnaColor.White;

            // Options start 20 px below the message when there is one, or at the top of the text
            // area otherwise.
            float startY = hasMessage ? contentStartY + 20 : textOriginBase.Y;
            Vector2 textOrigin = new Vector2(textOriginBase.X, startY);
            float panelBottom = letterTexturePosition.Y + Modaltexture.Height - 60f;

            for (int i = 0; i < _NpcInteraction.Options.Count; i++)
            {
                string option = _NpcInteraction.Options[i];
                // The loop stops before a line would pass 60 px above the texture bottom.
                // Rectangles are added only for drawn options, so indices still match `Options`.
                if (textOrigin.Y + smallFont.LineSpacing > panelBottom) break; 
                var optionSize = smallFont.MeasureString(option);
                var rect = new Rectangle((int)textOrigin.X, (int)textOrigin.Y, (int)optionSize.X, (int)optionSize.Y);
                optionRectangles.Add(rect);
                var color = _hoveredNpcOptionIndex == i ? XnaColor.Blue : optColor;
                spriteBatch.DrawString(smallFont, option, textOrigin, color);
                // Options are spaced a fixed 60 px apart, regardless of font size.
                textOrigin.Y += 60;
            }

            
            
            
            
            // When the trader has items, vendor mode is forced and the text options are discarded.
            // Up to one item per slot is placed, and any extra items are not shown.
            if (_NpcInteraction.ItemOptions.Any())
            {
                showVendorWindow = true;
                // This clears the shared `Options` list after this frame's options were already
                // drawn and hit-mapped. As a result, the next call picks the vendor texture.
                _NpcInteraction.Options.Clear();
                int idx = 0;
                int maxItems = VendorSlotPositions.Count;
                foreach(var item in _NpcInteraction.ItemOptions)
                {
                    if (idx >= maxItems) break;
                    // The item index plus one is cast to `VendorSlot`. The dictionary lookup
                    // throws `KeyNotFoundException` if that value is not one of the ten keys
                    // above.
                    var slot = (VendorSlot)(idx + 1);
                    var itemPosition = VendorSlotPositions[slot];
                    
                    // The icon is centered in a square of side `slotSize` anchored at the slot
                    // position, and drawn at 1.5 scale. The name and price sit 60 px to its right.
                    var iconCenter = new Vector2(itemPosition.X + slotSize / 2f, itemPosition.Y + slotSize / 2f);
                    DrawEquipmentSprites(spriteBatch, iconCenter, item.SpriteID, gameTime, 1.5f);

                    
                    float nameScale = 1.0f; 
                    Vector2 namePosition = new Vector2(itemPosition.X + 60, itemPosition.Y - 30 + slotSize + 5);
                    spriteBatch.DrawString(smallFont, item.ItemName, namePosition, XnaColor.White, 0f, Vector2.Zero, nameScale, SpriteEffects.None, 0f);

                    
                    Vector2 PricePosition = new Vector2(itemPosition.X + 60, namePosition.Y + 20);
                    spriteBatch.DrawString(smallFont, $"{item.Price} gold", PricePosition, XnaColor.White, 0f, Vector2.Zero, nameScale, SpriteEffects.None, 0f);

                    
                    
                    float desiredTooltipW = 150f;
                    // The hover area is capped at 150 px, or at the space left before 20 px from
                    // the texture's right edge, whichever is smaller. The right column at x offset
                    // 225 leaves texture width − 245.
                    float availableRight = Modaltexture.Width - (itemPosition.X - letterTexturePosition.X) - 20f; 
                    int tooltipWidth = (int)Math.Min(desiredTooltipW, availableRight);
                    // The hover area runs from the slot top to 5 px below the price line.
                    int tooltipHeight = (int)(PricePosition.Y + smallFont.LineSpacing - itemPosition.Y + 5);
                    var tooltipRect = new Rectangle((int)itemPosition.X, (int)itemPosition.Y, tooltipWidth, tooltipHeight);
                    vendorItemRectangles[slot] = tooltipRect;

                    string[] types = new[] { "sword", "club", "axe", "distance", "wand", "shield" };
                    string tooltip = $"{item.ItemName} - ID: {item.SpriteID} - {item.Price} gold";
                    string desc;
                    // A null `WeaponType` yields null from `ToLower`, which matches no entry. Such
                    // items, like non-weapons, get a price-only description.
                    if (types.Contains(item.WeaponType?.ToLower()))
                    {
                        desc = $"Attack: {item.Attack} Defense: {item.Defense} WeaponType: {item.WeaponType} Price: {item.Price} gold";
                    }
                    else
                    {
                        desc = $"Price: {item.Price} gold";
                    }
                    var vItem = new VendorItem
                    {
                        Sid = item.SpriteID,
                        VendorSlot = slot,
                        Attributes = tooltip,
                        Name = item.ItemName,
                        Attack = item.Attack,
                        Defense = item.Defense,
                        WeaponType = item.WeaponType,
                        Description = desc,
                        Price = item.Price,
                        ChoiceString = tooltip
                    };
                    // Each frame overwrites the entry for every slot in use with a freshly built
                    // item.
                    VendoritemSlots[slot] = vItem;
                    idx++;
                }
            }
            spriteBatch.End();

            
            // The vendor item tooltip is drawn after the batch ends, using the hover state and
            // position set outside this file.
            if (isHoveringOverVendorItem && hoveredVendorItem != null)
                DrawVendorItemTooltip(hoveredVendorItem, vendorTooltipPosition);
        }

    }
}
