using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using TheGame.Client;
using TheGame.GameFolder;
using TheGame.Game;
using TheGame.Protocol;
using CTC;


namespace TheGame.UI
{
    public partial class GameUI
    {
        private void DrawWindowToggleButtonHighlight(Rectangle buttonRect, GameTime gameTime)
        {
            // DrawBorder draws with _px, so without it no highlight is drawn.
            if (_px == null)
            {
                return;
            }

            // The highlight blinks with a period of 2π/10 ≈ 0.63 s. It shows only while the sine
            // is non-negative, so it is on for about 0.31 s and off for about 0.31 s.
            var sin = MathF.Sin((float)gameTime.TotalGameTime.TotalSeconds * 10f);
            if (sin < 0f)
            {
                return;
            }

            // The outline starts 1 px outside the button. With thickness 2, one pixel falls
            // outside and one overlaps the button's edge.
            var outlineRect = new Rectangle(buttonRect.X - 1, buttonRect.Y - 1, buttonRect.Width + 2, buttonRect.Height + 2);
            DrawBorder(outlineRect, Color.Yellow, 2);
        }

        private void DrawWindowToggleButtons(GameTime gameTime)
        {
            // All six textures must be loaded. If any is missing, no toggle button is drawn at
            // all.
            if (activeEquipmentButtonTexture == null ||
                inactiveEquipmentButtonTexture == null ||
                activeQuestButtonTexture == null ||
                inactiveQuestButtonTexture == null ||
                activeSpellBookButtonTexture == null ||
                inactiveSpellBookButtonTexture == null)
            {
                return;
            }

            if (highlightQuestLogButton)
            {
                DrawWindowToggleButtonHighlight(questLogWindowButtonRect, gameTime);
            }

            if (highlightSpellBookButton)
            {
                DrawWindowToggleButtonHighlight(spellBookWindowButtonRect, gameTime);
            }

            spriteBatch.Draw(Drawequipment ? activeEquipmentButtonTexture : inactiveEquipmentButtonTexture, equipmentWindowButtonRect, Color.White);
            spriteBatch.Draw(DrawQuestLog ? activeQuestButtonTexture : inactiveQuestButtonTexture, questLogWindowButtonRect, Color.White);
            spriteBatch.Draw(DrawOpenSpellsbool ? activeSpellBookButtonTexture : inactiveSpellBookButtonTexture, spellBookWindowButtonRect, Color.White);
        }

        private bool TryHandleWindowToggleButtonClick(Point mousePosition, MouseState mouseState)
        {
            if (mouseState.LeftButton != ButtonState.Pressed)
            {
                return false;
            }

            // Without an anchor the click is not consumed and stays available to other handlers.
            if (!TryGetBackpacksAnchor(out var anchor))
            {
                return false;
            }

            // The button rectangles are rebuilt from the current anchor before hit-testing, so a
            // click matches where the buttons are now.
            UpdateWindowToggleButtonLayout(anchor);

            // Equipment button
            if (equipmentWindowButtonRect.Width > 0 &&
                equipmentWindowButtonRect.Contains(mousePosition))
            {
                // The first button hit consumes the click, and later buttons are not tested.
                Drawequipment = !Drawequipment;
                return true;
            }

            // Quest Log button
            if (questLogWindowButtonRect.Width > 0 &&
                questLogWindowButtonRect.Contains(mousePosition))
            {
                // Opening the quest log clears its attention highlight. The spellbook button below
                // does the same.
                highlightQuestLogButton = false;
                DrawQuestLog = !DrawQuestLog;
                return true;
            }

            // Spellbook button
            if (spellBookWindowButtonRect.Width > 0 &&
                spellBookWindowButtonRect.Contains(mousePosition))
            {
                highlightSpellBookButton = false;
                DrawOpenSpellsbool = !DrawOpenSpellsbool;
                return true;
            }

            return false;
        }

        public void DrawBackpacks(GameTime gameTime)
        {
            float orbBorderX = manaOrbPosition.X + 10;
            float orbBorderY = manaOrbPosition.Y + 150 + 20;
            float backpackX = orbBorderX + orbBorderTexture.Width; // to the right of orb border
            float backpackY = orbBorderY;

            Vector2 startPosition = new Vector2(backpackX, backpackY);
            UpdateWindowToggleButtonLayout(startPosition);


            int horizontalSpacing = 20;
            // Slot n starts at n * (slotSize + 20). With slotSize 32, that gives offsets 0, 52,
            // 104 and 156.
            equipmentSlotPositions = new Dictionary<TheGame.Client.EquipmentSlot, Vector2>
            {
                [TheGame.Client.EquipmentSlot.Backpack1] =  startPosition + new Vector2(0, 0),        // First backpack
                [TheGame.Client.EquipmentSlot.Backpack2] = startPosition + new Vector2(slotSize + horizontalSpacing, 0),     // 20px horizontal spacing
                [TheGame.Client.EquipmentSlot.Backpack3] = startPosition + new Vector2(2 * (slotSize + horizontalSpacing), 0), // 40px total spacing
                [TheGame.Client.EquipmentSlot.Backpack4] = startPosition + new Vector2(3 * (slotSize + horizontalSpacing), 0), // 60px total spacing
            };
            // Hit areas are rebuilt every draw so they follow the current layout.
            backpackRectangles.Clear();
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            // These draws need the batch opened above. Highlights are drawn before the button
            // textures, so in Deferred mode each button paints over the inner pixel of its 2 px
            // outline.
            DrawWindowToggleButtons(gameTime);
            foreach (var kvp in equipmentSlotPositions)
            {
                var pos = kvp.Value;
                var rect = new Rectangle((int)pos.X, (int)pos.Y, slotSize, slotSize);
                // The clickable area is shifted 5 px right and is 15 px larger in each direction
                // than the drawn slot.
                var interactableRect = new Rectangle((int)pos.X + 5, (int)pos.Y, slotSize + 15, slotSize + 15);
                backpackRectangles.Add(interactableRect);
                spriteBatch.Draw(CreateRectangleTexture(slotSize, slotSize, Color.Transparent), rect, Color.White);
                
                // A slot whose stored entry is null is treated as empty.
                if (TryGetPlayerEquipment(kvp.Key, out var equipment) && equipment != null)
                {
                    // Calculate center of backpack slot for sprite positioning
                    var spriteCenterPosition = new Vector2(
                        kvp.Value.X + (slotSize / 2),
                        kvp.Value.Y + (slotSize / 2)
                    );
                    DrawEquipmentSprites(spriteBatch, spriteCenterPosition, equipment.Sid, gameTime);

                }
            }
            spriteBatch.End();
        }

    public void LoadEquipmentSprites(ContentLoader contentLoader)
    {
        // Preloading fills the cache used by DrawEquipmentSprites. A missing sprite stops loading
        // here instead of failing quietly during drawing.
        int spriteId = 2382; // Backpack item sprite ID
            var itemSprite = contentLoader._gameData.GetItemSprite(spriteId);
            if (itemSprite != null)
            {
                _equipmentSprites[spriteId] = itemSprite;
            }
            else
            {
                throw new Exception($"Failed to load sprite with ID {spriteId}");
            }
        }

        /// <summary>
        /// Equipment and loot are cleared under the same locks their other accessors take. The
        /// remaining fields are reset without locking.
        /// </summary>
        public void ClearPlayerSessionState()
        {
            lock (_playerEquipmentLock)
            {
                playerEquipmentSlots.Clear();
            }

            CloseAllBackpackWindows();

            throwingItem = null;
            throwingFromBackpack = null;

            isUsingWith = false;
            selectedUseWithItem = null;
            _useWithFromMap = null;

            lock (lootItemsLock)
            {
                lootItems.Clear();
            }

            Drawlootopen = false;
            lootWindowPositionSet = false;

            highlightSpellBookButton = false;
            highlightQuestLogButton = false;

            friends.Clear();
            friendsListScrollOffset = 0f;
            CloseAddFriendDialog();
            CloseFriendRemoveConfirmation();
            CloseFriendContextMenu();
        }

        /// <summary>
        /// Only fields the server left blank or zero are filled from the item type. A genuine
        /// attack or defence of 0 is therefore also replaced by the item type's value. The passed
        /// object itself is changed and then stored, replacing any earlier entry for its slot.
        /// </summary>
        public void SetPlayerEquipment(PlayerEquipment equipment)
        {
            var itemType = _networkManager.contentLoader._gameData.GetItemType(equipment.Sid);
            if (itemType != null)
            {
                if (string.IsNullOrWhiteSpace(equipment.Description))
                {
                    equipment.Description = itemType.Description;
                }
                if (equipment.Attack == 0)
                {
                    equipment.Attack = itemType.Attack;
                }
                if (equipment.Defense == 0)
                {
                    equipment.Defense = itemType.Defense;
                }
                if (string.IsNullOrWhiteSpace(equipment.WeaponType))
                {
                    equipment.WeaponType = itemType.WeaponType;
                }
            }

            lock (_playerEquipmentLock)
            {
                playerEquipmentSlots[equipment.EquipmentSlot] = equipment;
            }
        }

        public bool TryGetPlayerEquipment(TheGame.Client.EquipmentSlot slot, out PlayerEquipment equipment)
        {
            lock (_playerEquipmentLock)
            {
                // Returns the stored instance, so later changes to it are visible through this
                // reference.
                return playerEquipmentSlots.TryGetValue(slot, out equipment);
            }
        }

        /// <summary>
        /// The array is built under the lock so callers can iterate it without holding it. Null
        /// entries are skipped, so its length can be less than the slot count. An empty table
        /// returns the shared empty array.
        /// </summary>
        public PlayerEquipment[] GetPlayerEquipmentSnapshot()
        {
            lock (_playerEquipmentLock)
            {
                if (playerEquipmentSlots.Count == 0)
                {
                    return Array.Empty<PlayerEquipment>();
                }

                var snapshot = new List<PlayerEquipment>(playerEquipmentSlots.Count);
                foreach (var equipment in playerEquipmentSlots.Values)
                {
                    if (equipment != null)
                    {
                        snapshot.Add(equipment);
                    }
                }

                return snapshot.ToArray();
            }
        }


        public void DrawEquipmentSprites(SpriteBatch spriteBatch, Vector2 position, int spriteId, GameTime gameTime, float? customScale = null)
        {
            try
            {
                float scale = customScale ?? Game1.scaleFactor;  // Use the screen-based scale if customScale is not provided

                // Retrieve the sprite from cache or load it
                if (!_equipmentSprites.TryGetValue(spriteId, out var sprite))
                {
                    sprite = _networkManager.contentLoader._gameData.GetItemSprite(spriteId);
                    if (sprite != null)
                    {
                        _equipmentSprites[spriteId] = sprite;  // Cache the sprite
                    }
                }

                if (sprite == null)
                {
                    return;  // Exit if no sprite is found
                }

                // Calculate the frame to draw based on animation speed and total frames
                var basePosition = position;  // Start drawing at the origin position
                int frame = 0;

                // Requiring AnimationSpeed > 1 keeps the modulo and the division off zero. Static
                // or single-frame sprites stay on frame 0.
                if (sprite.AnimationLength > 1 && sprite.AnimationSpeed > 1)
                {
                    var elapsedMilliseconds = gameTime.TotalGameTime.TotalMilliseconds;
                    var totalMilliseconds = sprite.TotalFrames * sprite.AnimationSpeed;
                    // The frame index loops over TotalFrames * AnimationSpeed milliseconds. For
                    // example, 4 frames at 200 ms make an 800 ms cycle, and at 1,450 ms elapsed
                    // (1450 % 800) / 200 = 3.25 gives frame 3.
                    frame = (int)((elapsedMilliseconds % totalMilliseconds) / sprite.AnimationSpeed); // Calculate the current frame
                }

                // Loop through the width and height of the sprite to render the entire sprite
                for (int i = 0; i < sprite.Width; i++)
                {
                    // Parts are placed leftward and upward from a point 14 px left of and 15 px
                    // above the centre. At scale 1 with the centre at (100,100), part (0,0) lands
                    // at (86,85) and part (1,0) at (54,85). Part size is truncated, so scale 1.5
                    // gives 48 px.
                    for (int j = 0; j < sprite.Height; j++)
                    {
                        for (int k = 0; k < sprite.BlendFrames; k++)
                        {
                            var image = sprite.GetImage(i, j, k, frame,0, 0,0, frame); // Load image for current frame
                            if (image != null)
                            {
                                if (image.Texture == null)
                                {
                                    image.LoadTexture(spriteBatch.GraphicsDevice); // Load texture if not loaded
                                }

                                // Scale the sprite parts with the screen-based scale factor
                                var destinationRect = new Rectangle(
                                    (int)(basePosition.X - 14 - (i * 32 * scale)),  // Adjust X with scaling
                                    (int)(basePosition.Y - 15 - (j * 32 * scale)),  // Adjust Y with scaling
                        (int)(32 * scale),                              // Scaled width for sub-parts
                        (int)(32 * scale)                               // Scaled height for sub-parts
                                );

                                // Draw the image using the destination rectangle
                                spriteBatch.Draw(image.Texture, destinationRect, Color.White);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Drawing errors are ignored
            }
        }



        /// <summary>
        /// Draws a sprite on the screen.
        /// </summary>
        /// <param name="spriteBatch">The SpriteBatch used for drawing.</param>
        /// <param name="position">The position where the sprite will be drawn.</param>
        /// <param name="spriteId">The sprite ID (used for loading texture).</param>
        /// <param name="rotation">Optional rotation in radians.</param>
        /// <param name="color">Optional color tint for the sprite.</param>
        /// <param name="effects">Optional sprite effects (flipping).</param>
        /// <param name="layerDepth">Optional layer depth for sorting.</param>
        /// <param name="frame">Optional frame to show (default is 0).</param>
        public void DrawSprite(
            SpriteBatch spriteBatch,
            Vector2 position,
            int spriteId,
            float rotation = 0f,
            Color? color = null,
            SpriteEffects effects = SpriteEffects.None,
            float layerDepth = 0f,
            int frame = 0,
            Alignment alignment = Alignment.TopLeft,
            Vector2? customOrigin = null)
        {
            Color tintColor = color ?? Color.White;


            // Retrieve the sprite from cache or load it
            if (!_spriteCache.TryGetValue(spriteId, out var sprite))
            {
                sprite = _networkManager.contentLoader._gameData.GetItemSprite(spriteId); // Load sprite by ID
                if (sprite != null)
                {
                    _spriteCache[spriteId] = sprite; // Cache the sprite for future use
                }
                else
                {
                    throw new Exception($"Sprite with ID {spriteId} could not be loaded."); // Throw if sprite cannot be loaded
                }
            }

            // Calculate the total size of the item based on the sprite dimensions (32x32 per texture)
            float itemWidth = sprite.Width * 32;
            float itemHeight = sprite.Height * 32;


            float scale = Game1.scaleFactor;

            // Apply the selected alignment (TopLeft, Center, or Custom)
            Vector2 origin = Vector2.Zero;
            // Any alignment not listed here leaves the origin at zero, the same as TopLeft.
            switch (alignment)
            {
                case Alignment.TopLeft:
                    origin = Vector2.Zero;
                    break;
                case Alignment.Center:
                    origin = new Vector2(itemWidth / 2f, itemHeight / 2f);
                    break;
                case Alignment.Custom:
                    origin = customOrigin ?? Vector2.Zero;
                    break;
            }

            // Loop through the width and height of the sprite to split it into 32x32 textures
            for (int x = 0; x < sprite.Width; x++)
            {
                for (int y = 0; y < sprite.Height; y++)
                {
                    var image = sprite.GetImage(x, y, 0, 0, 0, 0,0, frame); // Load image for current frame
                    if (image != null)
                    {
                        if (image.Texture == null)
                        {
                            image.LoadTexture(spriteBatch.GraphicsDevice); // Load texture if not loaded
                        }

                        // Calculate the position for this part of the sprite (offset by 32px based on grid position)
                        var partOrigin = new Vector2(x * 32, y * 32);
                        // The origin is in unscaled sprite pixels and is scaled together with the
                        // part offset. For a 2x1 sprite with Center alignment at scale 2, part x=1
                        // is drawn at position + (32-32, 0-16)*2 = position + (0,-32). Each part
                        // rotates about its own corner, and the offsets between parts are not
                        // rotated.
                        var adjustedPosition = position + (partOrigin - origin) * scale;
                        // Draw each part of the sprite with adjusted rotation and origin
                        spriteBatch.Draw(
                            image.Texture,
                            adjustedPosition, // Position of the part
                            null, // No source rectangle needed because the texture is pre-subdivided
                            tintColor, // Color
                            rotation, // Rotation
                            Vector2.Zero,  // Origin point (for the individual part)
                            scale,   // Scale
                            effects, // Sprite effects
                            layerDepth // Layer depth
                        );
                    }
                }
            }
        }




        // Draws a border around a Rectangle using _px
        private void DrawBorder(Rectangle rectangle, Color color, int thickness = 2)
        {
            // Top
            spriteBatch.Draw(_px, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, thickness), color);
            // Bottom
            spriteBatch.Draw(_px, new Rectangle(rectangle.X, rectangle.Y + rectangle.Height - thickness, rectangle.Width, thickness), color);
            // Left
            spriteBatch.Draw(_px, new Rectangle(rectangle.X, rectangle.Y, thickness, rectangle.Height), color);
            // Right
            spriteBatch.Draw(_px, new Rectangle(rectangle.X + rectangle.Width - thickness, rectangle.Y, thickness, rectangle.Height), color);
        }
        private Vector2 GetFramePosition()
        {
            // Get the current viewport dimensions
            var viewport = spriteBatch.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            // Calculate the position to center the frame
            return new Vector2(
                screenWidth / 2f - FrameTexture.Width / 2,
                screenHeight / 2f - FrameTexture.Height / 2
            );
        }


        public void DrawOpenSpells()
        {
            // Only draw when flag is enabled
            if (!DrawOpenSpellsbool) return;

            // Compute frame position (centred on first draw)
            var vp = spriteBatch.GraphicsDevice.Viewport;
            // The window is centred only once. After that the stored position is kept, even when
            // the viewport size changes.
            if (!spellBookWindowPositionSet)
            {
                spellBookWindowPosition = new Vector2(
                    vp.Width / 2f - SpellFrameTexture.Width / 2,
                    vp.Height / 2f - SpellFrameTexture.Height / 2);
                spellBookWindowPositionSet = true;
            }
            var pos = spellBookWindowPosition;

            // Draw the standard draggable window frame
            DrawOpenFrame(true, pos, ref closeIconRectangle_SpellBook, "SpellBook", 1f);

            // Grid draw (3 per row)
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);

            var bgPos = new Vector2(pos.X + 9, pos.Y + 11);
            spriteBatch.Draw(SpellFrameTexture, bgPos, Color.White);

            _openSpellRects.Clear();

            for (int i = 0; i < _openSpells.Count; i++)
            {
                var spell = _openSpells[i];

                if (string.IsNullOrWhiteSpace(spell?.SpellName))             // blank -> skip
                {
                    // The placeholder keeps _openSpellRects[i] paired with _openSpells[i]. An
                    // empty rectangle contains no point, so a blank slot can never become the
                    // hovered index.
                    _openSpellRects.Add(Rectangle.Empty); // keeps rect i for spell i
                    continue;
                }

                // Resolve the 30 px spell icon
                var tex = GetOrLoadSpellIcon(spell.SpellName);
                if (tex == null)
                {
                    // ContentManager caches assets by name, so repeated loads of the fallback
                    // reuse one texture.
                    tex = content.Load<Texture2D>("missingicon");
                }

                int row = i / 3;
                int col = i % 3;

                // Three icons per row on a 55 px pitch. For example, i = 4 is row 1, column 1,
                // which sits 80 px right of and 125 px below bgPos.
                var iconPos = new Vector2(
                    bgPos.X + 10 + col * 55 + 15,   // 25 px left padding, 55 px column pitch
                    bgPos.Y + 10 + row * 55 + 60);  // 70 px top padding, 55 px row pitch

                var iconRect = new Rectangle((int)iconPos.X, (int)iconPos.Y, 30, 30);
                _openSpellRects.Add(iconRect);  

                // The icon being dragged is left out of its grid slot. The match is by texture
                // reference.
                if (!isDragging || tex != draggedIcon)
                {
                    spriteBatch.Draw(tex, iconRect, Color.White);
                }
            }

            spriteBatch.End();  

            // Tooltip for the slot under the mouse
            var mousePt = Mouse.GetState().Position;
            // Hover is tested against the rectangles rebuilt this frame. FindIndex returns -1 when
            // the mouse is over no icon and the first match when rectangles overlap.
            _hoveredOpenSpellIndex = _openSpellRects.FindIndex(r => r.Contains(mousePt));

            if (_hoveredOpenSpellIndex >= 0)
            {
                var spell = _openSpells[_hoveredOpenSpellIndex];
                DrawSpellTooltip(spell, mousePt.ToVector2() + new Vector2(10, 10));
            }
        }

        private void DrawSpellTooltip(Spell spell, Vector2 pos)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);

            // Optional pretty "Cast Time" text
            float cast = spell.GetCastingTime();
            // Casting times up to 0.0005 s count as instant. Otherwise the time shows with two
            // decimals, so 1.5 becomes "Cast Time: 1.50s".
            string castString = cast <= 0.0005f ? "Instant" : $"Cast Time: {cast:0.00}s";

            var lines = new List<string>
    {
        spell.SpellName ?? "",
        $"Level: {spell.Level}",
        $"Mana Cost: {spell.Mana}",
        castString
    };

            // If the server supplied an explicit Effect line, show it verbatim.
            var effect = spell.ResolvedEffect;
            if (!string.IsNullOrEmpty(effect))
                lines.Add("Effect: " + effect);

            // Then either the .spells flavour description, or the numeric bucket.
            if (!string.IsNullOrWhiteSpace(spell.Description))
            {
                lines.Add(spell.Description);
            }
            else if (!string.IsNullOrWhiteSpace(spell.ApproximateDamage))
            {
                lines.Add(spell.IsApproximateHealing
                    ? "Healing: " + spell.ApproximateDamage
                    : "Damage: " + spell.ApproximateDamage);
            }

            // Together with the caller's +10,+10 offset, the tooltip's top edge sits 90 px above
            // the cursor.
            pos.Y -= 100f;

            // Size background
            float pad = 7;
            // The list always holds at least four lines, so Max never runs on an empty sequence.
            float w = lines.Max(l => smallFont.MeasureString(l).X) + pad * 2;
            float h = lines.Sum(l => smallFont.MeasureString(l).Y) + pad * 2;

            var bg = new Rectangle((int)pos.X, (int)pos.Y, (int)w, (int)h);
            // Color.Black * 0.75f gives a 75 % opaque black background.
            spriteBatch.Draw(CreateRectangleTexture(bg.Width, bg.Height, Color.Black * 0.75f), bg, Color.White);

            // Render each line
            var cursor = pos + new Vector2(pad, pad);
            foreach (var l in lines)
            {
                spriteBatch.DrawString(smallFont, l, cursor, Color.White);
                // Each line advances the cursor by its own measured height.
                cursor.Y += smallFont.MeasureString(l).Y;
            }

            spriteBatch.End();
        }

    }
}
