/*
 * Keeps three sets of animations and draws them: older MagicEffect entries, NewMagicEffect entries
 * and travelling projectiles. Add methods append entries. Per-frame update methods advance them
 * and drop finished ones. Draw methods render whatever remains. Both magic-effect lists share one
 * lock, and projectiles have a separate lock, so network or logic threads can add entries while
 * the render loop updates and draws. Effect sprites are cached by id: ids 1 to 50 are filled at
 * construction, and later ids are added on first use by HandleAnimationEffect. DrawAnimationEffect
 * and DrawMagicEffects open their own SpriteBatch Begin/End, but DrawProjectiles expects the
 * caller's batch to be already begun.
 */
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using TheGame.GameFolder;
using TheGame.Game;
using TheGame.Protocol;

namespace TheGame.Protocol
{
    internal sealed class AnimationManager
    {
        /// <summary>
        /// Guards both _activeEffects and _currentMagicEffects; every add, update, prune, snapshot
        /// and draw of either list takes it.
        /// </summary>
        private readonly object _magicEffectsLock = new object();
        private readonly ContentLoader _contentLoader;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly SpriteBatch _spriteBatch;
        private readonly List<MagicEffect> _activeEffects = new List<MagicEffect>();
        /// <summary>
        /// Effect id to sprite cache; DrawAnimationEffect reads only this cache, so an id that was
        /// never cached is not drawn there.
        /// </summary>
        private readonly Dictionary<int, GameSprite> _effectSprites = new Dictionary<int, GameSprite>();
        /// <summary>
        /// A 1x1 transparent texture, stretched over tile rectangles by ClearEffectArea.
        /// </summary>
        private readonly Texture2D _clearTexture;
        /// <summary>
        /// Milliseconds accumulated since the last frame step of the older effects; reset to 0 each
        /// time the step fires.
        /// </summary>
        private double _elapsedTime;
        /// <summary>
        /// Nothing in this class assigns this, so it stays 0 and the frame-step check in
        /// UpdateMagicEffects passes on every call.
        /// </summary>
        private double _frameTime;
        private List<MagicEffect> _magicEffects;
        private MagicEffectRenderer _magicEffectRenderer;
        /// <summary>
        /// A single rectangle reused for every projectile draw; it is overwritten per projectile
        /// rather than allocated.
        /// </summary>
        private Rectangle _projectileDrawRect;
        private readonly List<NewMagicEffect> _currentMagicEffects = new List<NewMagicEffect>();
        private readonly List<ProjectileAnimation> _activeProjectiles = new List<ProjectileAnimation>();
        private readonly object _projectilesLock = new object();

        /// <summary>
        /// Indexed by the 45-degree sector computed in DrawSingleProjectile (0 at screen-up,
        /// counting clockwise); the value picked is passed to GetImage as the direction pattern.
        /// </summary>
        private static readonly int[] ProjectileDirectionMap = { 1, 2, 4, 5, 7, 6, 3, 0 };

        internal List<Texture2D> EffectTextures { get; set; }
        internal int ActiveEffectsCount => _activeEffects.Count;
        internal int NewMagicEffectsCount => _currentMagicEffects.Count;
        internal int ActiveProjectilesCount => _activeProjectiles.Count;

        /// <summary>
        /// All three dependencies are required; the sprite preload runs last because it reads game
        /// data through _contentLoader.
        /// </summary>
        public AnimationManager(ContentLoader contentLoader, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            _contentLoader = contentLoader ?? throw new ArgumentNullException(nameof(contentLoader));
            _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            _spriteBatch = spriteBatch ?? throw new ArgumentNullException(nameof(spriteBatch));
            _magicEffectRenderer = new MagicEffectRenderer(graphicsDevice, spriteBatch);
            _clearTexture = new Texture2D(_graphicsDevice, 1, 1);
            _clearTexture.SetData(new[] { Microsoft.Xna.Framework.Color.Transparent });
            LoadEffectSprites();
        }

        /// <summary>
        /// Returns a copy taken under the lock, so the caller can iterate it while other threads
        /// add or prune effects.
        /// </summary>
        public NewMagicEffect[] GetMagicEffectsSnapshot()
        {
            lock (_magicEffectsLock)
                return _currentMagicEffects.ToArray();
        }

        /// <summary>
        /// The action runs while the lock is held; if it adds or removes effects through this class
        /// on the same thread, the list changes mid-enumeration and the foreach throws. A null
        /// action is a no-op.
        /// </summary>
        public void ForEachMagicEffect(Action<NewMagicEffect> action)
        {
            if (action == null)
                return;
            lock (_magicEffectsLock)
            {
                foreach (var effect in _currentMagicEffects)
                    action(effect);
            }
        }

        /// <summary>
        /// Offsets each area position relative to <paramref name="startPosition"/> and converts it
        /// to screen coordinates with <paramref name="worldToScreen"/>.
        /// </summary>
        public void HandleAnimationEffect(
            int effectId,
            List<Vector2> areaPositions,
            Vector2 startPosition,
            int zLevel,
            Func<Vector2, Vector2> worldToScreen,
            string trackCreatureId,
            int loopDurationMs)
        {
            // The callback is checked before the sprite lookup, so a null callback throws even for
            // an unknown effect id.
            if (worldToScreen == null)
                throw new ArgumentNullException(nameof(worldToScreen));

            // An unknown effect id adds nothing and reports no error.
            if (!TryGetEffectSprite(effectId, out var sprite) || sprite == null)
                return;

            lock (_magicEffectsLock)
            {
                // areaPositions must not be null; an empty list adds nothing. Subtracting and then
                // re-adding startPosition gives back the position itself; for example, start
                // (10,10) and position (11,9) give offset (1,-1) and world position (11,9).
                foreach (var position in areaPositions)
                {
                    var offset = position - startPosition;
                    var effectWorld = startPosition + offset;
                    var screen = worldToScreen(effectWorld);
                    // An empty tracking id is stored as null, so UpdateMagicEffectsPositions
                    // treats the effect as fixed to its world position.
                    var newMagicEffect = new NewMagicEffect(sprite, _graphicsDevice, screen, loopDurationMs)
                    {
                        WorldPosition = effectWorld,
                        Z = zLevel,
                        TrackCreatureId = string.IsNullOrEmpty(trackCreatureId) ? null : trackCreatureId
                    };
                    _currentMagicEffects.Add(newMagicEffect);
                }
            }
        }

        /// <summary>
        /// On a cache miss it asks the game data and caches only non-null sprites, so a missing id
        /// is looked up again on every request.
        /// </summary>
        private bool TryGetEffectSprite(int effectId, out GameSprite sprite)
        {
            if (_effectSprites.TryGetValue(effectId, out sprite))
                return true;
            sprite = _contentLoader._gameData.GetEffectSprite(effectId);
            if (sprite == null)
                return false;
            _effectSprites[effectId] = sprite;
            return true;
        }

        /// <summary>Per-frame: resolve tracked targets by id from live creatures and recompute screen positions.</summary>
        public void UpdateMagicEffectsPositions(Func<Vector2, Vector2> worldToScreen, Func<Vector2>? getLocalPlayerWorldPosition = null)
        {
            if (worldToScreen == null)
                throw new ArgumentNullException(nameof(worldToScreen));

            // The creature list is copied while only the creature lock is held, so that lock is
            // released before _magicEffectsLock is taken and the two are never held together.
            List<Creature> creaturesSnapshot;
            lock (_contentLoader.CreaturesLock)
                creaturesSnapshot = _contentLoader.CurrentCreatures.ToList();

            lock (_magicEffectsLock)
            {
                foreach (var currentMagicEffect in _currentMagicEffects)
                {
                    if (!string.IsNullOrEmpty(currentMagicEffect.TrackCreatureId))
                    {
                        // Ids match case-insensitively and the first match wins; if no creature
                        // matches, the effect keeps its last world position.
                        var creature = creaturesSnapshot.FirstOrDefault(c =>
                            c.id != null && string.Equals(c.id, currentMagicEffect.TrackCreatureId, StringComparison.OrdinalIgnoreCase));
                        if (creature != null)
                        {
                            Vector2 world;
                            // The local player's position comes from the caller's callback when
                            // one is given. Other creatures use CurrentPosition, falling back to
                            // the tile Location only when CurrentPosition is exactly (0,0).
                            if (_contentLoader.IsLocalPlayerCreature(creature) && getLocalPlayerWorldPosition != null)
                                world = getLocalPlayerWorldPosition();
                            else
                            {
                                world = creature.CurrentPosition;
                                if (world == Vector2.Zero && creature.Location != null)
                                    world = new Vector2(creature.Location.X, creature.Location.Y);
                            }

                            currentMagicEffect.WorldPosition = world;
                            // The floor comes from Location when present, otherwise from the local
                            // player's PosZ; for any other creature, Z is left unchanged.
                            if (creature.Location != null)
                                currentMagicEffect.Z = creature.Location.Z;
                            else if (_contentLoader._player != null && _contentLoader.IsLocalPlayerCreature(creature))
                                currentMagicEffect.Z = _contentLoader._player.PosZ;
                        }
                    }

                    // Every effect, tracked or not, gets a fresh screen position, so fixed effects
                    // still follow camera movement.
                    currentMagicEffect.Position = worldToScreen(currentMagicEffect.WorldPosition);
                }
            }
        }

        /// <summary>
        /// An unknown projectile type is ignored. Textures are loaded before the projectile is
        /// queued because DrawSingleProjectile skips any image whose texture is still null.
        /// </summary>
        public void AddProjectileEffect(int projectileType, Vector3 fromPos, Vector3 toPos)
        {
            GameSprite projectileSprite = _contentLoader._gameData.GetDistanceEffectSprite(projectileType);
            if (projectileSprite == null)
                return;
            PreloadProjectileSprite(projectileSprite);
            var projectile = new ProjectileAnimation(projectileType, fromPos, toPos, projectileSprite);
            lock (_projectilesLock)
                _activeProjectiles.Add(projectile);
        }

        private void PreloadProjectileSprite(GameSprite sprite)
        {
            // Loads the image for each of the 8 direction patterns, passing the same value in both
            // direction arguments, matching how DrawSingleProjectile fetches them.
            for (int dir = 0; dir < 8; dir++)
            {
                var img = sprite.GetImage(0, 0, 0, dir, 0, 0, 0, dir);
                if (img != null && img.Texture == null)
                    img.LoadTexture(_graphicsDevice);
            }
        }

        public void DrawAnimationEffect(int effectId, Vector2 position, GameTime gameTime, float scale)
        {
            if (!_effectSprites.TryGetValue(effectId, out GameSprite sprite))
                return;

            // The frame comes from total game time; for example, 1000 ms with AnimationSpeed 100
            // gives 10, and with 8 frames that is frame 2. TotalFrames must be non-zero, because
            // integer modulo by zero throws.
            int frame = (int)(gameTime.TotalGameTime.TotalMilliseconds / sprite.AnimationSpeed) % sprite.TotalFrames;
            // Textures are loaded in a separate pass before Begin, so the draw pass only reads
            // them.
            for (int w = 0; w < sprite.Width; w++)
            {
                for (int h = 0; h < sprite.Height; h++)
                {
                    var image = sprite.GetImage(w, h, 0, 0, 0, 0, 0, frame);
                    if (image != null && image.Texture == null)
                        image.LoadTexture(_graphicsDevice);
                }
            }

            // This opens its own batch, so calling it while _spriteBatch is already between Begin
            // and End makes SpriteBatch throw.
            _spriteBatch.Begin();
            for (int w = 0; w < sprite.Width; w++)
            {
                for (int h = 0; h < sprite.Height; h++)
                {
                    var image = sprite.GetImage(w, h, 0, 0, 0, 0, 0, frame);
                    if (image != null && image.Texture != null)
                    {
                        // Tiles extend left and up from position, 32 px per tile times scale; for
                        // example, at scale 2 the tile with w = 1 starts at X - 64.
                        var drawRect = new Rectangle(
                            (int)(position.X - w * 32 * scale),
                            (int)(position.Y - h * 32 * scale),
                            (int)(32 * scale),
                            (int)(32 * scale)
                        );
                        _spriteBatch.Draw(image.Texture, drawRect, NewMagicEffect.EffectDrawTint);
                    }
                }
            }
            _spriteBatch.End();
        }

        public void UpdateMagicEffects(GameTime gameTime)
        {
            // Elapsed time accumulates across calls until the frame-step threshold is reached.
            _elapsedTime += gameTime.ElapsedGameTime.TotalMilliseconds;
            bool updateFrame = false;

            if (_elapsedTime >= _frameTime)
            {
                updateFrame = true;
                _elapsedTime = 0;
            }

            lock (_magicEffectsLock)
            {
                // Older effects advance only on a frame step; NewMagicEffect entries advance on
                // every call.
                if (updateFrame)
                {
                    foreach (var effect in _activeEffects)
                        effect.Update(gameTime);
                }

                foreach (var effect in _currentMagicEffects)
                    effect.Update(gameTime);

                // Removal runs from the end backwards so that removing an entry does not shift the
                // entries still to be checked.
                for (int i = _activeEffects.Count - 1; i >= 0; i--)
                {
                    if (_activeEffects[i].Expired)
                        _activeEffects.RemoveAt(i);
                }

                for (int i = _currentMagicEffects.Count - 1; i >= 0; i--)
                {
                    if (_currentMagicEffects[i].Finished)
                        _currentMagicEffects.RemoveAt(i);
                }
            }
        }

        public void UpdateProjectiles(GameTime gameTime)
        {
            lock (_projectilesLock)
            {
                foreach (var projectile in _activeProjectiles)
                    projectile.Update(gameTime);

                // Same backwards pruning as the magic effects, done under the projectile lock.
                for (int i = _activeProjectiles.Count - 1; i >= 0; i--)
                {
                    if (_activeProjectiles[i].IsFinished)
                        _activeProjectiles.RemoveAt(i);
                }
            }
        }

        /// <param name="worldToScreen">
        /// <b>Required.</b> World/tile local coords → <b>absolute</b> screen position.
        /// </param>
        public void DrawProjectiles(
            SpriteBatch spriteBatch,
            Rectangle frameArea,
            float scaleFactor,
            GameTime gameTime,
            Func<Vector2, Vector2> worldToScreen,
            Func<Vector2, int, float, Vector2>? applyFloorOffset)
        {
            if (spriteBatch == null)
                throw new ArgumentNullException(nameof(spriteBatch));
            if (worldToScreen == null)
                throw new ArgumentNullException(nameof(worldToScreen));

            // No Begin or End here: spriteBatch must already be begun by the caller, and the lock
            // is held for the whole draw.
            lock (_projectilesLock)
            {
                foreach (var projectile in _activeProjectiles)
                    DrawSingleProjectile(
                        spriteBatch,
                        projectile,
                        scaleFactor,
                        gameTime,
                        worldToScreen,
                        applyFloorOffset);
            }
        }

        private void DrawSingleProjectile(
            SpriteBatch spriteBatch,
            ProjectileAnimation projectile,
            float scaleFactor,
            GameTime gameTime,
            Func<Vector2, Vector2> worldToScreen,
            Func<Vector2, int, float, Vector2>? applyFloorOffset)
        {
            if (projectile == null || projectile.IsFinished)
                return;
            if (projectile._sprite == null)
                return;

            // Without a local player no floor filtering happens and every projectile is drawn.
            var player = _contentLoader?._player;
            if (player != null)
            {
                // The floor is interpolated along the flight and rounded to even at halves; for
                // example, start Z 7, end Z 8 at progress 0.5 gives 7.5, which rounds to 8.
                float progress = MathHelper.Clamp(projectile.ElapsedTime / projectile.TravelTime, 0f, 1f);
                int projZ = (int)Math.Round(MathHelper.Lerp(projectile.StartPosition.Z, projectile.EndPosition.Z, progress));
                int playZ = player.PosZ;
                // A player on floor 8 or deeper sees only same-floor projectiles. A player on
                // floor 7 or higher never sees projectiles on floors 8 and deeper, and sees floor
                // 7 or higher ones only when they are not above the player: a player on 7 sees one
                // on 6, but a player on 5 does not.
                if (playZ >= 8)
                {
                    if (projZ != playZ)
                        return;
                }
                else if (projZ > 7)
                {
                    if (projZ != playZ)
                        return;
                }
                else if (projZ > playZ)
                {
                    return;
                }
            }

            Vector2 screenPosition = worldToScreen(projectile.CurrentPosition2D);
            if (applyFloorOffset != null && player != null)
            {
                // The floor is recomputed the same way, for the caller's per-floor screen offset;
                // this happens only when both the callback and a player exist.
                float progress = MathHelper.Clamp(projectile.ElapsedTime / projectile.TravelTime, 0f, 1f);
                int projZ = (int)Math.Round(MathHelper.Lerp(projectile.StartPosition.Z, projectile.EndPosition.Z, progress));
                screenPosition = applyFloorOffset(screenPosition, projZ, scaleFactor);
            }

            var from = new Vector2(projectile.StartPosition.X, projectile.StartPosition.Y);
            var to = new Vector2(projectile.EndPosition.X, projectile.EndPosition.Y);
            var direction = to - from;
            // Atan2(x, -y) measures clockwise from screen-up, since screen y grows downward. For
            // example, direction (1,0) gives 90 degrees; adding 22.5 and dividing by 45 floors to
            // sector 2, which maps to pattern 4. 350 degrees wraps to sector 0.
            float degrees = (float)(Math.Atan2(direction.X, -direction.Y) * 180.0 / Math.PI);
            if (degrees < 0)
                degrees += 360f;
            int directionIndex = (int)Math.Floor((degrees + 22.5f) / 45f) % 8;
            int mappedDirection = ProjectileDirectionMap[directionIndex];

            var spriteImage = projectile._sprite.GetImage(
                0, 0, 0, mappedDirection, 0, 0, 0, mappedDirection);
            // Textures are not loaded lazily here, so an image without a texture simply skips this
            // frame.
            if (spriteImage == null || spriteImage.Texture == null)
                return;

            // The sprite is a square centred on the screen point; for example, scale 1.5 gives 48
            // px, drawn from X - 24.
            int scaledSize = (int)(32f * scaleFactor);

            _projectileDrawRect.X = (int)(screenPosition.X - scaledSize / 2);
            _projectileDrawRect.Y = (int)(screenPosition.Y - scaledSize / 2);
            _projectileDrawRect.Width = scaledSize;
            _projectileDrawRect.Height = scaledSize;

            // White tint draws the texture colours unchanged.
            spriteBatch.Draw(spriteImage.Texture, _projectileDrawRect, Microsoft.Xna.Framework.Color.White);
        }

        public void DrawMagicEffects(GameTime gameTime, float scale)
        {
            lock (_magicEffectsLock)
            {
                // Back-to-front sorting with alpha blending; each older effect gets its tile grid
                // cleared and then its current frame drawn.
                _spriteBatch.Begin(
                    SpriteSortMode.BackToFront,
                    BlendState.AlphaBlend,
                    null, null, null, null);
                foreach (var effect in _activeEffects)
                {
                    // Covers the same leftward and upward tile grid that DrawAnimationEffect uses,
                    // using the transparent texture.
                    ClearEffectArea(effect, scale);
                    DrawMagicEffect(effect, gameTime, scale);
                }
                _spriteBatch.End();
            }
        }

        private void ClearEffectArea(MagicEffect effect, float scale)
        {
            if (effect.Sprite == null)
                return;
            var position = effect.Position;
            for (int w = 0; w < effect.Sprite.Width; w++)
            {
                for (int h = 0; h < effect.Sprite.Height; h++)
                {
                    var clearRect = new Rectangle(
                        (int)(position.X - w * 32 * scale),
                        (int)(position.Y - h * 32 * scale),
                        (int)(32 * scale),
                        (int)(32 * scale)
                    );
                    _spriteBatch.Draw(_clearTexture, clearRect, Microsoft.Xna.Framework.Color.Transparent);
                }
            }
        }

        private void DrawMagicEffect(MagicEffect effect, GameTime gameTime, float scale)
        {
            if (effect.Sprite == null)
                return;
            var position = effect.Position;
            // The effect's Frame indexes Images directly, so it must lie within that list.
            var image = effect.Sprite.Images[effect.Frame];
            if (image != null)
            {
                if (image.Texture == null)
                    image.LoadTexture(_graphicsDevice);
                // Centred on position from the texture size; Width / 2 is integer division before
                // scaling. For example, width 64 at scale 1.5 gives an offset of 48 and a drawn
                // width of 96.
                var drawRect = new Rectangle(
                    (int)(position.X - image.Texture.Width / 2 * scale),
                    (int)(position.Y - image.Texture.Height / 2 * scale),
                    (int)(image.Texture.Width * scale),
                    (int)(image.Texture.Height * scale)
                );
                _spriteBatch.Draw(image.Texture, drawRect, NewMagicEffect.EffectDrawTint);
            }
        }

        public void AddMagicEffect(Vector2 position, int effectId)
        {
            // The effect is built outside the lock; only the list append is guarded.
            var magicEffect = new MagicEffect(_contentLoader._gameData, effectId)
            {
                Position = position
            };

            lock (_magicEffectsLock)
            {
                _activeEffects.Add(magicEffect);
            }
        }

        private void LoadEffectSprites()
        {
            // Caches ids 1 to 50 and logs each missing id to the console; higher ids are cached
            // only when HandleAnimationEffect first requests them.
            for (int i = 1; i <= 50; i++)
            {
                var sprite = _contentLoader._gameData.GetEffectSprite(i);
                if (sprite != null)
                    _effectSprites[i] = sprite;
                else
                    Console.WriteLine($"Sprite with ID {i} is null.");
            }
        }
    }
}
