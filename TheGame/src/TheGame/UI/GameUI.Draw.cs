/*
 * Draws the in-game HUD for each frame. Draw copies the player's health and mana into fields and
 * opens a death popup when health first drops to zero or below. It also ages the current system
 * message. Then, in one NonPremultiplied SpriteBatch pass, it draws the experience bar, the bottom
 * panel, the health and mana orbs, and the spell slots with their mana and cooldown overlays.
 * After that pass it calls the other panels, popups and menus in a fixed order, and later calls
 * end up drawn on top. Helpers that call Begin/End themselves must run after that batch is closed;
 * DrawOrb, DrawSpellIcons and DrawTooltip draw without Begin and need a batch the caller has
 * already opened.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TheGame.UI
{
    public partial class GameUI
    {
        /// <summary>
        /// Lays the icons out in one row from (10,10) in the order the dictionary enumerates them.
        /// Each icon moves x by its own width plus a 5 px gap, so two 32 px icons go at x=10 and
        /// x=47. No Begin is called here, so the caller must have a batch open.
        /// </summary>
        private void DrawSpellIcons()
        {
            int x = 10;
            int y = 10;
            foreach (var icon in spellIcons.Values)
            {
                spriteBatch.Draw(icon, new Vector2(x, y), Color.White);
                x += icon.Width + 5;
            }
        }
        /// <summary>
        /// Outlines in yellow, 2 px wide, the click square of each living creature that is not a
        /// player and is on the player's floor. Returns without drawing when there is no player or
        /// no creature list.
        /// </summary>
        public void DrawNpcClickableAreas(Rectangle frameArea, float scale)
        {
            var player = _networkManager?.contentLoader?._player;
            if (player == null || _networkManager.contentLoader?.CurrentCreatures == null)
            {
                return;
            }
            // The square's size is halved with integer division before it is subtracted from the
            // float centre. With size 48, screen centre (300,200) and offset (0,-10), the square
            // is (276,166,48,48).
            int interactionClickAreaSize = InteractionClickAreaSize;
            int clickOffsetX = InteractionClickOffsetX;
            int clickOffsetY = InteractionClickOffsetY;
            // Iterace přes NPC a kreslení žlutého obrysu
            foreach (var npc in _networkManager.contentLoader.CurrentCreatures)
            {
                // FilTROVÁNÍ: Kreslíme jen živé NPC (kteří nejsou hráči a jsou na stejném patře)
                if ( !npc.IsDead && !_networkManager.IsPlayer(npc)&& npc.Location.Z == player.PosZ)
                {
                    // POZICE NPC (ve světě)
                    var worldPosition = new Vector2(npc.Location.X, npc.Location.Y);
                    // Převod na střed obrazovky pro vykreslení
                    var screenCenter = _networkManager.contentLoader.Renderer.WorldToScreenPosition(worldPosition, frameArea, scale);
                    // DEFINICE INTERAKČNÍ ZÓNY (Obdélník, na který je možné kliknout)
                    var npcClickArea = new Rectangle(
                        (int)(screenCenter.X - interactionClickAreaSize / 2) + clickOffsetX,
                        (int)(screenCenter.Y - interactionClickAreaSize / 2) + clickOffsetY,
                        interactionClickAreaSize,
                        interactionClickAreaSize);
                    // KRESLENÍ ŽLUTÉHO OBRYSU
                    _networkManager.contentLoader.Renderer.DrawBorderpublic(npcClickArea, 2, Color.Yellow);
                }
            }
        }
        /// <summary>
        /// Builds a square 1.5 times the scaled tile, centred on the creature's screen position
        /// from the local WorldToScreenPosition below.
        /// </summary>
        private Rectangle GetNpcRectangle(Game.Location npcLocation, int tileSize, float scale) 
        { 
            // Pozice NPC je v tile souřadnicích (x, y)
            var npcPosition = new Point(npcLocation.X, npcLocation.Y);

            // Převod pozice na obrazovku
            var screenPosition = WorldToScreenPosition(npcPosition, tileSize, scale);

            // With tileSize 32 and scale 1 the side is 48, so a screen position of (400,300) gives
            // the rectangle (376,276,48,48).
            int arealenghtsize = (int)((tileSize * scale) * 1.5f); // Přidáme 50% k velikosti tile pro interaktivní oblast

            // Vytvoření obdélníku pro detekci kliknutí
            return new Rectangle(
                (int)screenPosition.X - arealenghtsize / 2, // Střed na NPC
                (int)screenPosition.Y - arealenghtsize / 2, // Střed na NPC
                arealenghtsize,               // Šířka oblasti
                arealenghtsize                // Výška oblasti
            ); 
        }

        /// <summary>
        /// Puts world tile (0,0) at the viewport centre. Positions are measured from that fixed
        /// point, not from the player or a camera.
        /// </summary>
        private Vector2 WorldToScreenPosition(Point worldPosition, int tileSize, float scale)
        {
            // Nastavení pozice obrazovky
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            // Integer division halves the viewport. For 800x600 the centre is (400,300), so tile
            // (2,-1) with tileSize 32 and scale 1 maps to (464,268).
            var screenCenter = new Vector2(viewport.Width / 2, viewport.Height / 2);

            // Převod herních souřadnic na obrazovkové
            var worldOffset = new Vector2(worldPosition.X * tileSize, worldPosition.Y * tileSize);
            return screenCenter + worldOffset * scale;
        }
        /// <summary>
        /// Draws the orb's layers in stacking order: background, the cropped fill, a shadow that
        /// fades as the fill rises, the highlight, and the border. A centred "current/max" label
        /// goes on top. No Begin is called here, so a batch must already be open.
        /// </summary>
        private void DrawOrb(Vector2 orbPosition, Texture2D orbBackTexture, Texture2D orbFillTexture, Texture2D orbShadowTexture, Texture2D orbHighlightTexture, Texture2D orbBorderTexture, float current, float max, Color orbColor)
        {
            var positionXY = new Vector2(orbPosition.X + 10f, orbPosition.Y + 10f);

            spriteBatch.Draw(orbBackTexture, positionXY, orbColor);

            // A max of zero or below gives an empty orb instead of a division.
            float fillPercent = max > 0 ? current / max : 0f;
            // Only the bottom fillHeight rows of the fill texture are drawn, at the matching
            // height, so the orb fills from the bottom up. With a 100 px texture and 30/120,
            // fillPercent is 0.25. That makes fillHeight 25, so source rows 75 to 100 are drawn at
            // positionXY.Y + 75.
            int fillHeight = (int)(orbFillTexture.Height * fillPercent);
            Rectangle sourceRectangle = new Rectangle(0,
                                                      orbFillTexture.Height - fillHeight,
                                                      orbFillTexture.Width,
                                                      fillHeight);
            Vector2 fillPosition = new Vector2(positionXY.X,
                                               positionXY.Y + orbFillTexture.Height - fillHeight);

            spriteBatch.Draw(orbFillTexture, fillPosition, sourceRectangle, orbColor);
            // The shadow's alpha is 1 - fillPercent, so it is fully opaque when the orb is empty
            // and gone when the orb is full.
            spriteBatch.Draw(orbShadowTexture, positionXY, Color.White * (1 - fillPercent));
            spriteBatch.Draw(orbHighlightTexture, positionXY, Color.White);

            spriteBatch.Draw(orbBorderTexture, orbPosition, Color.White);

            // The label uses the default float formatting of current and max, such as "30/120". It
            // is measured twice and centred on the background texture.
            this.DrawOutlinedText(spriteBatch, smallFont, current + "/" + max, new Vector2(positionXY.X + orbBackTexture.Width / 2 - (smallFont.MeasureString(current + "/" + max).X) / 2, positionXY.Y + orbBackTexture.Height / 2 - (smallFont.MeasureString(current + "/" + max).Y) / 2), Color.White);
        }
        /// <summary>
        /// Turns on the casting bar and starts its progress from zero. DrawSpellCastingBar reads
        /// these three fields. isCastingSpell is not cleared here.
        /// </summary>
        public void StartSpellCasting(float castingTime)
        {
            isCastingSpell = true;
            currentCastingTime = 0;
            totalCastingTime = castingTime;
        }
        /// <summary>
        /// Draws only while isCastingSpell is set. It opens its own batch, so it must be called
        /// after the main HUD batch has ended.
        /// </summary>
        private void DrawSpellCastingBar()
        {
            if (isCastingSpell)
            {
                // Calculate progress
                float progress = currentCastingTime / totalCastingTime;

                int barWidth = barTexture.Width;
                int barHeight = barTexture.Height;

                int viewportWidth = spriteBatch.GraphicsDevice.Viewport.Width;
                int viewportHeight = spriteBatch.GraphicsDevice.Viewport.Height;

                // The fill width is the bar width times progress. A 200 px bar at progress 0.4
                // draws 80 px of fill.
                int progressWidth = (int)(barWidth * progress);
                // The bar is centred horizontally, and its bottom edge sits right on top of the
                // bottom panel.
                var barPosition = new Vector2(
                            (viewportWidth - barWidth) / 2,
                            (viewportHeight - newuipanel.Height) - barHeight
                           );

                spriteBatch.Begin();

                // Draw the filled portion of the progress bar
                spriteBatch.Draw(FillOrangebarTexture, new Rectangle((int)barPosition.X, (int)barPosition.Y, progressWidth, barHeight), Color.White);

                // The frame is drawn after the fill, tinted gray, so it overlays the orange fill.
                spriteBatch.Draw(barTexture, new Rectangle((int)barPosition.X, (int)barPosition.Y, barWidth, barHeight), Color.Gray);
               
                spriteBatch.End();

            }
        }

        /// <summary>
        /// Draws the open context menu in its own batch, with the options stacked at equal heights.
        /// A new background texture and a new separator texture are created on each call.
        /// </summary>
        private void DrawContextMenu()
        {
            if (showContextMenu)
            {
                spriteBatch.Begin();

                spriteBatch.Draw(CreateRectangleTexture(contextMenuWidth, contextMenuHeight, Color.Gray), contextMenuRectangle, Color.White);

                // Every option gets the same share of the menu height. A 60 px menu with 3 options
                // has 20 px rows.
                int optionHeight = contextMenuHeight / contextMenuOptions.Length;
                for (int i = 0; i < contextMenuOptions.Length; i++)
                {
                    Vector2 optionPosition = new Vector2(contextMenuPosition.X + 5, contextMenuPosition.Y + (i * optionHeight));
                    spriteBatch.DrawString(smallFont, contextMenuOptions[i], optionPosition, Color.White);

                    // Precision border rendering
                    if (i < contextMenuOptions.Length - 1) // Don't draw a border after the last item
                    {
                        // The separator is the last pixel row of each option. In that 60 px
                        // example the separators fall at offsets 19 and 39.
                        Rectangle borderRect = new Rectangle((int)contextMenuPosition.X, (int)(contextMenuPosition.Y + ((i + 1) * optionHeight) - 1), contextMenuWidth, 1);
                        spriteBatch.Draw(CreateRectangleTexture(borderRect.Width, borderRect.Height, Color.Black), borderRect, Color.White);
                    }
                }

                spriteBatch.End();
            }
        }
        /// <summary>
        /// Swaps the system cursor for the crosshair texture, drawn with its top-left at the mouse,
        /// while any use-with, move or throw mode is active. Because Draw calls this every frame,
        /// the else branch is also what shows the normal cursor again once those modes end.
        /// </summary>
        public void DrawCrosshair()
        {
            if (isUsingWith || isMovingItem || isThrowingItem)
            {
                gameInstance.IsMouseVisible = false; // Hide the system cursor
                MouseState mouseState = Mouse.GetState();
                Vector2 crosshairPosition = new Vector2(mouseState.X, mouseState.Y);

                spriteBatch.Begin();
                spriteBatch.Draw(crosshairTexture, crosshairPosition, Color.White);
                spriteBatch.End();
            }
            else
            {
                gameInstance.IsMouseVisible = true; // Show the system cursor
            }
        }
       
        /// <summary>
        /// Draws one HUD frame. The call order fixes the layering: the main batch first, then the
        /// tooltip, casting bar, crosshair, panels, windows, dragged icon, context menus, menu,
        /// settings, invite and buffs, each drawn over the ones before it.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            Viewport viewport = spriteBatch.GraphicsDevice.Viewport;
            int viewportWidth = viewport.Width;
            int viewportHeight = viewport.Height;

            // Without a player nothing is drawn and no fields are refreshed.
            if (this._networkManager.contentLoader._player == null) return;
            // The health from before the refresh is kept so that the popup fires only on a change
            // from above zero to zero or below. The showDeathPopup check stops a repeat while the
            // popup is still showing.
            float oldHealth = this.currentHealth;
            // Update health and mana values                         
            this.currentHealth = _networkManager.contentLoader._player.Health; //my current character
            this.maxHealth = _networkManager.contentLoader._player.HealthMax;
            this.currentMana = _networkManager.contentLoader._player.Mana;
            this.maxMana = _networkManager.contentLoader._player.ManaMax;
            // Detekce smrti
            if (oldHealth > 0 && currentHealth <= 0 && !showDeathPopup)
            {
                ShowDeathPopup();
            }

            UpdateCurrentPlayerInPartyList();
            // Update system message display time
            if (_currentSystemMessage != null)
            {
                // Adds real elapsed seconds to the timer and clears the message once 5 seconds
                // have built up. This method does not reset the timer when a new message arrives.
                _systemMessageDisplayTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (_systemMessageDisplayTime >= 5f) // Display for 5 seconds
                {
                    _currentSystemMessage = null;
                }
            }

            // The panel is centred horizontally and touches the bottom of the viewport.
            Vector2 newuipanelposition = new Vector2(viewportWidth / 2f - (newuipanel.Width / 2), viewportHeight - newuipanel.Height); // Adjust as needed
           

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied);

            //exp background
            var expPosition = new Vector2(newuipanelposition.X + 230, newuipanelposition.Y + 85); // Adjust padding as needed
            // The experience bar is drawn before the panel, so the panel covers it where they
            // overlap.
            spriteBatch.Draw(xpbar, expPosition, Color.White);
            //ovalueme experience bar
            Drawexperincebar(expPosition);
                       
            spriteBatch.Draw(newuipanel, newuipanelposition, Color.White);           
            //first orb x, y
            var orbPositionHealth = new Vector2(0, 0); // Adjust as needed (e.g., based on viewport width)
            //second orb x, y
            var manapadding = new Vector2((newuipanel.Width - orbBorderTexture.Width)-235, 0); // Adjust as needed (e.g., based on viewport width)

            // The health orb sits at the panel's top-left corner. The mana orb is offset from that
            // corner by the panel width less the orb border width and 235 px.
            var orbPosition = newuipanelposition + orbPositionHealth;
            var manaOrbPosition = newuipanelposition + manapadding;
            // The computed mana orb position is kept in a field as well as being used for the orb
            // below.
            this.manaOrbPosition = manaOrbPosition;

            // Draw health orb
            DrawOrb(orbPosition, orbBackTexture, orbFillTexture, orbShadowTexture, orbHighlightTexture, orbBorderTexture, currentHealth, maxHealth, Color.DarkRed);            
            //Draw mana orb
            DrawOrb(manaOrbPosition, orbBackTexture, orbFillTexture, orbShadowTexture, orbHighlightTexture, orbBorderTexture, currentMana, maxMana, Color.DarkBlue);

            // Draws the panel again with the same position, this time over the orbs.
            newuipanelposition = new Vector2(viewportWidth / 2f - (newuipanel.Width / 2), viewportHeight - newuipanel.Height); // Adjust as needed
            spriteBatch.Draw(newuipanel, newuipanelposition, Color.White);
            // The slot rectangles are recalculated each frame before they are read. The overlays
            // below and the hover check in DrawSpellTooltipOnActionBar use the same list.
            RefreshSpellSlotRectangles(); // This will recalculate the spell slot rectangles

            // Draw the spell slots and spells
            for (int i = 0; i < spellSlotRectangles.Count; i++)
            {
                // The index i is the slot number, and it is also the key into assignedIcons and
                // assignedSpellNames.
                var slotRect = spellSlotRectangles[i];

                // Draw the border around the slot
                spriteBatch.Draw(spellSlotBorderTexture, slotRect, Color.White);

                // Draw the spell icon if the slot has an assigned spell
                if (assignedIcons.ContainsKey(i))
                {
                    // The icon is stretched to fill the whole slot rectangle.
                    spriteBatch.Draw(assignedIcons[i], slotRect, Color.White);
                }

                // Draw the hotkey assignment text
                DrawHotkeyAssignment(spriteBatch, slotRect);

                // Draw the hotkeys assigned to this slot
                DrawAssignedHotkeys(spriteBatch, slotRect, i);
            }
            // The locked overlay needs whitePixel, so the whole pass is skipped while it is null.
            if (whitePixel is not null)
            {
                // Dark overlay for spells with insufficient mana
                Color lockedOverlay = new Color(0, 0, 0, 200);
                for (int i = 0; i < spellSlotRectangles.Count; i++)
                {
                    // Slots with no icon or no spell name get no mana check.
                    if (!assignedIcons.ContainsKey(i)) continue;
                    if (!assignedSpellNames.TryGetValue(i, out string sName)) continue;
                    if (string.IsNullOrEmpty(sName)) continue;

                    // A slot whose spell costs more mana than the player has is covered with black
                    // at alpha 200.
                    if (!HasEnoughManaForSpell(sName))
                        spriteBatch.Draw(whitePixel, spellSlotRectangles[i], lockedOverlay);
                }
            }

            // Draw cooldown overlays for spell slots in cooldown
            for (int i = 0; i < spellSlotRectangles.Count; i++)
            {
                // Cooldowns are looked up by spell name, not by slot. Two slots holding the same
                // spell show the same clock.
                if (assignedIcons.ContainsKey(i) && assignedSpellNames.TryGetValue(i, out string spellName) && _spellCooldowns.TryGetValue(spellName, out var value))
                {
                    DrawSpellCooldownOverlay(spriteBatch, spellSlotRectangles[i], value);
                }
            }
            // The batch has to end here because the calls that follow open their own batches.
            spriteBatch.End();

            // Draw system message above the action bar
            DrawSystemMessageAboveActionBar(newuipanelposition, viewportWidth, viewportHeight);       
            // Draw tooltip for hovered spell outside the spritebatch to ensure it displays on top
            DrawSpellTooltipOnActionBar();
            // Draw spell casting bar
            DrawSpellCastingBar();

            // Runs every frame, which also keeps the system cursor's visibility in step with the
            // targeting modes.
            DrawCrosshair();

            DrawPartyPanel(spriteBatch);

            // The minimap is optional and is skipped when it is null.
            _minimapUI?.Draw(spriteBatch, gameTime);
            DrawCreatureProfilePopup(spriteBatch); // Vykreslení profilové ikony
            DrawOpenSpells();
            DrawQuestLogWindow();
            DrawFriendsListWindow();
            DrawDraggedIcon();
            // Draw context menu
            DrawContextMenu();
            DrawPartyContextMenu();
            DrawFriendContextMenu();
            DrawMenu();

            if (isHotkeysSettingsOpen)
            {
                DrawHotkeysSettings();
            }
            if (isKeyboardSettingsOpen)
            {
                DrawKeyboardSettings();
            }

            if (isMouseSettingsOpen)
            {
                DrawMouseSettings();
            }

            DrawPartyInvite(gameTime);
            DrawActiveBuffs(gameTime);
        }
        /// <summary>
        /// Turns the remaining time into a fraction from 0 to 1 and draws the clock only while some
        /// time is left.
        /// </summary>
        private void DrawSpellCooldownOverlay(SpriteBatch spriteBatch, Rectangle slotRect, SpellCooldownInfo cooldownInfo)
        {
            // Math.Max(1, TotalMs) keeps a zero total from dividing by zero. With 1500 ms
            // remaining out of 6000 ms, the fraction is 0.25.
            float cooldownProgress = cooldownInfo.RemainingMs / Math.Max(1f, cooldownInfo.TotalMs);
            cooldownProgress = Math.Max(0f, Math.Min(1f, cooldownProgress));
            // A finished or negative cooldown draws nothing.
            if (cooldownProgress <= 0f) return;

            DrawCooldownClockOverlay(spriteBatch, slotRect, cooldownProgress);
        }

        /// <summary>
        /// Darkens the whole slot first. It then stacks extra dark bands over a sector that starts
        /// at 12 o'clock, sweeps clockwise and covers cooldownProgress of the circle, so that
        /// sector looks darker than the rest. Each small cell of the sector is drawn as its
        /// axis-aligned bounding box, clipped to the slot.
        /// </summary>
        private void DrawCooldownClockOverlay(SpriteBatch spriteBatch, Rectangle slotRect, float cooldownProgress)
        {
            // Střed pro výpočet pozice bodů v wedge (radiální souřadnice)
            Vector2 center = new Vector2(slotRect.X + slotRect.Width / 2f, slotRect.Y + slotRect.Height / 2f);
            // The radius is half the larger side, so on a non-square slot the sector reaches past
            // the shorter side. The clipping below cuts off that overrun.
            float radius = Math.Max(slotRect.Width, slotRect.Height) / 2f;
            Color overlayColor = new Color(0, 0, 0, 200);

            // VYRAZNÉ PŘEKRYTÍ: Vykreslí se nejprve černý celoplošný obdélník přes celou ikonu 
            spriteBatch.Draw(whitePixel, slotRect, overlayColor);

            // Výpočet zadní (světlé) části ciferníku hodin kolem jejího středu
            float remainingProgress = 1f - cooldownProgress;
            // When cooldownProgress is 1 only the full-slot darkening is drawn, with no sector.
            if (remainingProgress <= 0f) return;

            // Screen y points down, so growing angles from -π/2 run clockwise from the top.
            float startAngle = -MathHelper.PiOver2; // Začíná nahoře (12:00)
            float endAngle = startAngle + MathHelper.TwoPi * remainingProgress; // Ubývá ve směru hodinových ručiček

            float minAngle = startAngle;
            float maxAngle = startAngle + MathHelper.TwoPi * cooldownProgress;

            // Radiální mapování: Úhlová rozdělení a radiální kroky pro zaplnění horizontálním wedge kroužkem okolo středu
            int angularSteps = 32;
            // One radial band per pixel of radius. A 40x40 slot gives 20 bands, so 32 × 20 = 640
            // cells. A radius under 1 gives no bands.
            int radialSteps = (int)radius;

            // Vykreslíme zadní wedge pomocí horizontálních pásků mezi radiálními body (u_min, u_max)
            for (int i = 0; i < angularSteps; i++)
            {
                // The sector is split into 32 equal angular slices between minAngle and maxAngle.
                float u_min = minAngle + (maxAngle - minAngle) * i / angularSteps;
                float u_max = minAngle + (maxAngle - minAngle) * (i + 1) / angularSteps;

                for (int j = 0; j < radialSteps; j++)
                {
                    // r1 and r2 are the inner and outer radii of the current ring.
                    float r1 = j * radius / radialSteps;
                    float r2 = (j + 1) * radius / radialSteps;

                    // 4 rohové vrcholy horizontálního kruhového výseku v radiálních souřadnicích
                    Vector2 p1 = new Vector2(center.X + r1 * (float)Math.Cos(u_min), center.Y + r1 * (float)Math.Sin(u_min));
                    Vector2 p2 = new Vector2(center.X + r1 * (float)Math.Cos(u_max), center.Y + r1 * (float)Math.Sin(u_max));
                    Vector2 p3 = new Vector2(center.X + r2 * (float)Math.Cos(u_min), center.Y + r2 * (float)Math.Sin(u_min));
                    Vector2 p4 = new Vector2(center.X + r2 * (float)Math.Cos(u_max), center.Y + r2 * (float)Math.Sin(u_max));

                    // The bounding box of the four corners stands in for the curved cell. Casting
                    // to int truncates toward zero.
                    int x1 = (int)Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X));
                    int x2 = (int)Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X));
                    int y1 = (int)Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y));
                    int y2 = (int)Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y));

                    // Ohraničení na interní souřadnice slotu
                    x1 = Math.Max(x1, slotRect.Left);
                    x2 = Math.Min(x2, slotRect.Right);
                    y1 = Math.Max(y1, slotRect.Top);
                    y2 = Math.Min(y2, slotRect.Bottom);

                    // Cells that collapse to zero width or height after clamping are skipped.
                    if (x1 < x2 && y1 < y2)
                    {
                        Rectangle bandBounds = new Rectangle(x1, y1, x2 - x1, y2 - y1);
                        // The intersection with the slot keeps the band inside the slot after the
                        // int conversion.
                        bandBounds = Rectangle.Intersect(bandBounds, slotRect);
                        if (!bandBounds.IsEmpty)
                        {
                            spriteBatch.Draw(whitePixel, bandBounds, overlayColor);
                        }
                    }
                }
            }
        }




        // Point-in-triangle test using barycentric coordinates
        private bool IsPointInTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // v0 and v1 are the edges from a to c and from a to b, and v2 runs from a to the test
            // point.
            Vector2 v0 = c - a;
            Vector2 v1 = b - a;
            Vector2 v2 = p - a;

            float dot00 = Vector2.Dot(v0, v0);
            float dot01 = Vector2.Dot(v0, v1);
            float dot02 = Vector2.Dot(v0, v2);
            float dot11 = Vector2.Dot(v1, v1);
            float dot12 = Vector2.Dot(v1, v2);

            // The denominator is zero when a, b and c lie on one line.
            float invDenom = 1f / (dot00 * dot11 - dot01 * dot01);
            // u is the weight along a→c and v the weight along a→b. For a(0,0), b(2,0), c(0,2) and
            // p(0.5,0.5), the dots are 4, 0, 1, 4 and 1, and invDenom is 1/16. That makes u = 0.25
            // and v = 0.25.
            float u = (dot11 * dot02 - dot01 * dot12) * invDenom;
            float v = (dot00 * dot12 - dot01 * dot02) * invDenom;

            // The comparisons are inclusive, so a point on an edge or a vertex counts as inside.
            // In the example, u + v = 0.5 ≤ 1, so p is inside.
            return (u >= 0) && (v >= 0) && (u + v <= 1);
        }

        /// <summary>
        /// Finds the first slot under the mouse and, if that slot has a spell that can be resolved,
        /// records its index and draws its tooltip. It reads the rectangles that Draw refreshed
        /// earlier in the same frame.
        /// </summary>
        public void DrawSpellTooltipOnActionBar()
        {
            MouseState mouseState = Mouse.GetState();
            Point mousePosition = mouseState.Position;

            // Reset on every call, so -1 means no slot with a spell is hovered this frame.
            _hoveredActionbarSlot = -1;

            // Loop through all spell slots on the action bar
            for (int i = 0; i < spellSlotRectangles.Count; i++)
            {
                Rectangle slotRect = spellSlotRectangles[i];

                // Check if the mouse is hovering over this spell slot
                if (slotRect.Contains(mousePosition))
                {
                    // Get the assigned spell
                    if (!assignedSpellNames.TryGetValue(i, out string spellName))
                        break;

                    Game.Spell spell = FindSpellByName(spellName);
                    if (spell == null)
                        break;

                    _hoveredActionbarSlot = i;

                    // Draw tooltip at a position relative to the mouse
                    Vector2 tooltipPosition = mousePosition.ToVector2() + new Vector2(10f, 10f);
                    // The tooltip's top-left sits 10 px right and down from the cursor.
                    DrawSpellTooltip(spell, tooltipPosition);

                    break; // Stop checking once we've found a hovered spell
                }
            }
        }

        /// <summary>
        /// Converts the selected player's world position to screen coordinates.
        /// </summary>
        public Vector2? GetSelectedPlayerScreenPosition(Protocol.Renderer renderer)
        {
            // A context-menu target has to exist. The position itself comes from the renderer for
            // the shared frame area.
            if (_contextMenuTargetPlayer == null) return null;

            return renderer.GetPlayerScreenPosition(Game1._frameArea);
        }
        /// <summary>
        /// Draws a titled box of text lines in its own batch. It does nothing if StandardFont is
        /// missing.
        /// </summary>
        private void DrawSimpleTooltip(string title, IReadOnlyList<string> lines, Vector2 position)
        {
            if (StandardFont is null)
            {
                return;
            }

            spriteBatch.Begin();
            Vector2 titleSize = StandardFont.MeasureString(title);
            // The box width is the widest of the title and the lines, plus 10 px of padding on
            // each side.
            float width = titleSize.X;

            foreach (string line in lines)
            {
                Vector2 size = StandardFont.MeasureString(line);
                if (size.X > width)
                {
                    width = size.X;
                }
            }

            int padding = 10;
            float lineSpacing = padding / 2f;

            // Every line is given the title's height. With a 20 px title and 3 lines the height is
            // 10+20+5+60+10+10 = 115.
            float height = padding + titleSize.Y;
            if (lines.Count > 0)
            {
                height += lineSpacing;
                height += lines.Count * titleSize.Y;
                height += (lines.Count - 1) * lineSpacing;
            }
            height += padding;

            Rectangle tooltipRect = new Rectangle(
                (int)position.X,
                (int)position.Y,
                (int)Math.Ceiling(width + padding * 2),
                (int)Math.Ceiling(height));

            // A new background texture, 80% opaque black, is created on each call.
            spriteBatch.Draw(
                CreateRectangleTexture(tooltipRect.Width, tooltipRect.Height, Color.Black * 0.8f),
                tooltipRect,
                Color.White);

            Vector2 textPosition = position + new Vector2(padding, padding);
            spriteBatch.DrawString(StandardFont, title, textPosition, Color.White);

            if (lines.Count > 0)
            {
                // The first line starts one title height plus one spacing below the title, and
                // each later line moves down by the same step.
                textPosition.Y += titleSize.Y + lineSpacing;
                for (int i = 0; i < lines.Count; i++)
                {
                    spriteBatch.DrawString(StandardFont, lines[i], textPosition, Color.LightGray);
                    if (i < lines.Count - 1)
                    {
                        textPosition.Y += lineSpacing + titleSize.Y;
                    }
                }
            }
            spriteBatch.End();
        }

        /// <summary>
        /// Builds the item tooltip text and draws it with the same layout as DrawSimpleTooltip. It
        /// does not call Begin/End, so the caller must have a batch open.
        /// </summary>
        private void DrawTooltip(GameFolder.PlayerEquipment equipment, Vector2 position)
        {
            if (StandardFont is null)
            {
                return;
            }

            // A null name or description turns into an empty string. An empty description adds no
            // line.
            string title = equipment.Name ?? "";
            string baseDescription = equipment.Description ?? "";
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(baseDescription))
            {
                lines.Add(baseDescription);
            }

            // Looks up the item type's description by Sid. A missing item type gives null, which
            // adds no line.
            string fallbackDescription = _networkManager.contentLoader._gameData.GetItemType(equipment.Sid)?.Description;
            // The ordinal comparison skips the type description when it matches the item's own
            // text exactly, so the same line is not shown twice.
            if (!string.IsNullOrWhiteSpace(fallbackDescription) && !string.Equals(fallbackDescription, baseDescription, StringComparison.Ordinal))
            {
                lines.Add(fallbackDescription);
            }

            // Each stat appears only when it is non-zero, always in this order: Attack, Defense,
            // Armor, Agility, Spirit, Intellect, Strength, Stamina, Haste.
            if (equipment.Attack != 0)
            {
                lines.Add($"Attack: {equipment.Attack}");
            }

            if (equipment.Defense != 0)
            {
                lines.Add($"Defense: {equipment.Defense}");
            }

            if (equipment.Armor != 0)
            {
                lines.Add($"Armor: {equipment.Armor}");
            }

            if (equipment.Agility != 0)
            {
                lines.Add($"Agility: {equipment.Agility}");
            }

            if (equipment.Spirit != 0)
            {
                lines.Add($"Spirit: {equipment.Spirit}");
            }

            if (equipment.Intellect != 0)
            {
                lines.Add($"Intellect: {equipment.Intellect}");
            }

            if (equipment.Strength != 0)
            {
                lines.Add($"Strength: {equipment.Strength}");
            }

            if (equipment.Stamina != 0)
            {
                lines.Add($"Stamina: {equipment.Stamina}");
            }

            if (equipment.Haste != 0)
            {
                lines.Add($"Haste: {equipment.Haste}");
            }

            // The weapon type comes last, and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(equipment.WeaponType))
            {
                lines.Add("Type: " + equipment.WeaponType);
            }

            // Measure title width
            Vector2 titleSize = StandardFont.MeasureString(title);
            float width = titleSize.X;

            foreach (string line in lines)
            {
                Vector2 lineSize = StandardFont.MeasureString(line);
                if (lineSize.X > width)
                {
                    width = lineSize.X;
                }
            }

            int padding = 10;
            float lineSpacing = padding / 2f;

            // The same height formula as in DrawSimpleTooltip: padding, title, spacing, the lines
            // at title height with spacing between them, and padding.
            float height = padding + titleSize.Y;
            if (lines.Count > 0)
            {
                height += lineSpacing; // space between title and description
                height += lines.Count * titleSize.Y;
                height += (lines.Count - 1) * lineSpacing; // spacing between description lines
            }
            height += padding;
            Rectangle tooltipRect = new Rectangle(
                (int)position.X,
                (int)position.Y,
                (int)Math.Ceiling(width + padding * 2),
                (int)Math.Ceiling(height));

            // Background
            spriteBatch.Draw(
                CreateRectangleTexture(tooltipRect.Width, tooltipRect.Height, Color.Black * 0.8f),
                tooltipRect,
                Color.White);

            // Draw title
            Vector2 textPosition = position + new Vector2(padding, padding);
            spriteBatch.DrawString(StandardFont, title, textPosition, Color.White);

            // Draw description lines if any
            if (lines.Count > 0)
            {
                // Moves the text down past the title and one spacing before the first line.
                textPosition.Y += titleSize.Y + lineSpacing;
                for (int i = 0; i < lines.Count; i++)
                {
                    spriteBatch.DrawString(StandardFont, lines[i], textPosition, Color.LightGray);
                    if (i < lines.Count - 1)
                    {
                        textPosition.Y += lineSpacing + titleSize.Y;
                    }
                }
            }
        }
      
    }
}
