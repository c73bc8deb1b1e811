// Plain stand-in for the game's world renderer (not part of this project): it draws each visible
// tile's sprite through TileMeshBatch, and creatures, effects and projectiles with a SpriteBatch.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TheGame.Game;
using TheGame.GameFolder;

namespace TheGame.Protocol
{
    /// <summary>
    /// Draws a frame in layers relative to the local player: tiles first, then creatures with
    /// health bars and names, then magic effects and projectiles. Each later pass lands on top of
    /// the earlier ones.
    /// </summary>
    public class Renderer
    {
        /// <summary>
        /// Target creature id, with 0 meaning none. Creature ids are strings, so it is matched
        /// through ToString, and NetworkManager resets it when that creature is forgotten or the
        /// session is cleaned up.
        /// </summary>
        public static uint targetid;

        private readonly GraphicsDevice _graphicsDevice;
        private readonly ContentLoader _contentLoader;
        private readonly AnimationManager _animationManager;
        private readonly CreatureHealthTracker _healthTracker;
        private readonly SpriteFont _font;
        private readonly SpriteBatch _spriteBatch;
        private readonly TileMeshBatch _tileBatch;
        private readonly Texture2D _pixel;
        private readonly List<TileData> _visibleTiles = new List<TileData>();
        /// <summary>
        /// Per creature id, the fractional world position last drawn, used to glide toward its tile
        /// between frames; a null id uses the empty-string key.
        /// </summary>
        private readonly Dictionary<string, Vector2> _drawnPositions = new Dictionary<string, Vector2>();

        public TileRenderManager TileRenderManager { get; } = new TileRenderManager();

        internal Renderer(GraphicsDevice graphicsDevice, ContentLoader contentLoader, AnimationManager animationManager, CreatureHealthTracker healthTracker, SpriteFont font)
        {
            _graphicsDevice = graphicsDevice;
            _contentLoader = contentLoader;
            _animationManager = animationManager;
            _healthTracker = healthTracker;
            _font = font;
            _spriteBatch = new SpriteBatch(graphicsDevice);
            _tileBatch = new TileMeshBatch(graphicsDevice);
            // One white pixel, stretched and tinted to draw bars and borders.
            _pixel = new Texture2D(graphicsDevice, 1, 1);
            _pixel.SetData(new[] { Color.White });
        }

        /// <summary>Screen point of a world position: a tile at (x, y) is drawn with this point as its bottom-right corner.</summary>
        public Vector2 WorldToScreenPosition(Vector2 worldPosition, Rectangle frameArea, float scale)
        {
            var player = _contentLoader._player;
            // With no player there is no offset, so world (0, 0) sits at the frame centre.
            var playerPosition = player == null ? Vector2.Zero : new Vector2(player.PosX, player.PosY);
            var frameCenter = new Vector2(frameArea.X + frameArea.Width / 2f, frameArea.Y + frameArea.Height / 2f);
            // Example: a player at (100, 100), frame (0, 0, 800, 600) and scale 2 give a centre of
            // (400, 300). World (101, 100) then maps to (464, 300), so that tile spans x 400 to
            // 464, and the player's own tile ends at the centre.
            return frameCenter + (worldPosition - playerPosition) * 32f * scale;
        }

        public Vector2? GetPlayerScreenPosition(Rectangle frameArea)
        {
            var player = _contentLoader._player;
            // Without a player there is no screen position, and callers get null.
            if (player == null)
                return null;
            return WorldToScreenPosition(new Vector2(player.PosX, player.PosY), frameArea, Game1.scaleFactor);
        }

        /// <summary>
        /// Wraps DrawBorder in its own Begin and End for use outside Draw. SpriteBatch throws if
        /// Begin is called while it is already begun, so this can't run during Draw's passes.
        /// </summary>
        public void DrawBorderpublic(Rectangle rectangle, int thickness, Color color)
        {
            _spriteBatch.Begin();
            DrawBorder(rectangle, thickness, color);
            _spriteBatch.End();
        }

        public void Draw(GameTime gameTime)
        {
            var player = _contentLoader._player;
            // Nothing is drawn until the player has been loaded.
            if (player == null)
                return;

            // Only the player's floor is shown; these writes replace whatever was set before.
            TileRenderManager.FirstVisibleFloor = player.PosZ;
            TileRenderManager.LastVisibleFloor = player.PosZ;
            Rectangle frameArea = Game1._frameArea;
            float scale = Game1.scaleFactor;
            int tileSize = (int)(32 * scale);
            // Half the tiles that fit across, plus a two-tile margin: width 800 at scale 1 gives
            // 800 / 32 / 2 + 2 = 14 tiles each side. tileSize must stay at least 1, or these
            // divisions throw.
            int rangeX = frameArea.Width / tileSize / 2 + 2;
            int rangeY = frameArea.Height / tileSize / 2 + 2;
            // Animation frame index that advances every 500 ms and is passed to GetImage.
            int frame = (int)(gameTime.TotalGameTime.TotalMilliseconds / 500);

            // _visibleTiles is reused each frame and filled by ContentLoader with the tiles in
            // this box on the visible floors.
            _contentLoader.CopyTilesInBounds(player.PosX - rangeX, player.PosX + rangeX, player.PosY - rangeY, player.PosY + rangeY,
                TileRenderManager.FirstVisibleFloor, TileRenderManager.LastVisibleFloor, _visibleTiles);
            var viewport = _graphicsDevice.Viewport;
            _tileBatch.Begin(viewport.Width, viewport.Height);
            foreach (var tile in _visibleTiles)
            {
                // Items without a sprite or image are skipped, and a Count below 1 is treated as
                // 1.
                var image = _contentLoader._gameData.GetItemSprite(tile.Id)?.GetImage(0, 0, 0, Math.Max(1, tile.Count), 0, 0, 0, frame);
                if (image == null)
                    continue;
                // Textures are created on first draw and kept on the image.
                if (image.Texture == null)
                    image.LoadTexture(_graphicsDevice);
                var corner = WorldToScreenPosition(new Vector2(tile.X, tile.Y), frameArea, scale);
                // The mapped point is the tile's bottom-right corner, so the quad starts one tile
                // up and to the left.
                _tileBatch.AddQuad(image.Texture, new Rectangle((int)corner.X - tileSize, (int)corner.Y - tileSize, tileSize, tileSize), Color.White);
            }
            // Submits the quads batched since Begin.
            _tileBatch.Flush();

            List<Creature> creatures;
            // The snapshot is taken under CreaturesLock, so changes after the lock is released
            // don't affect this frame. Dead creatures, those without a location and those on other
            // floors are left out.
            lock (_contentLoader.CreaturesLock)
                creatures = _contentLoader.CurrentCreatures.Where(c => !c.IsDead && c.Location != null && c.Location.Z == player.PosZ).ToList();

            // PointClamp samples the nearest texel, so scaled sprites keep hard pixel edges.
            _spriteBatch.Begin(samplerState: SamplerState.PointClamp);
            foreach (var creature in creatures)
                DrawCreature(creature, gameTime, frameArea, scale, tileSize);
            _spriteBatch.End();

            Func<Vector2, Vector2> worldToScreen = world => WorldToScreenPosition(world, frameArea, scale);
            // Effect positions are re-mapped each frame so they follow the player's movement.
            _animationManager.UpdateMagicEffectsPositions(worldToScreen);
            _animationManager.DrawMagicEffects(gameTime, scale);
            _spriteBatch.Begin();
            _animationManager.ForEachMagicEffect(effect => effect.Draw(_spriteBatch));
            // worldToScreen gives a tile's bottom-right corner, so subtracting half a tile aims
            // projectiles at tile centres.
            _animationManager.DrawProjectiles(_spriteBatch, frameArea, scale, gameTime, world => worldToScreen(world) - new Vector2(tileSize / 2f), null);
            _spriteBatch.End();
        }

        private void DrawCreature(Creature creature, GameTime gameTime, Rectangle frameArea, float scale, int tileSize)
        {
            // Glide from the last drawn position to the creature's tile, one tile in 200 ms.
            var target = new Vector2(creature.Location.X, creature.Location.Y);
            // A creature seen for the first time, or more than two tiles from where it was drawn,
            // snaps straight to its tile instead of gliding.
            if (!_drawnPositions.TryGetValue(creature.id ?? string.Empty, out var position) || Vector2.Distance(position, target) > 2f)
                position = target;
            float step = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 200f;
            var delta = target - position;
            // Example: drawn at (10, 10) with target (11, 10), 16 ms elapsed gives a step of 0.08,
            // so the creature is drawn at (10.08, 10). When the remaining distance is within one
            // step, it lands exactly on the tile.
            position = delta.Length() <= step ? target : position + Vector2.Normalize(delta) * step;
            _drawnPositions[creature.id ?? string.Empty] = position;

            var corner = WorldToScreenPosition(position, frameArea, scale);
            var body = new Rectangle((int)corner.X - tileSize, (int)corner.Y - tileSize, tileSize, tileSize);
            // A looktype without a loaded texture leaves the body undrawn, but the bar, name and
            // health text still appear.
            if (_contentLoader.CreatureTextures.TryGetValue(creature.looktype, out var texture))
                _spriteBatch.Draw(texture, body, Color.White);
            if (targetid != 0 && creature.id == targetid.ToString())
                DrawBorder(body, 2, Color.Red);

            var bar = new Rectangle(body.X, body.Y - 6, tileSize, 4);
            _spriteBatch.Draw(_pixel, bar, Color.Black);
            // The green width scales with HealthPercent clamped to 0..100: 50 on a 32 px bar fills
            // 16 px over the black background.
            _spriteBatch.Draw(_pixel, new Rectangle(bar.X, bar.Y, (int)(bar.Width * Math.Clamp(creature.HealthPercent, 0f, 100f) / 100f), bar.Height), Color.LimeGreen);
            // Without a font, names and health changes are skipped.
            if (_font == null)
                return;
            string name = creature.name ?? string.Empty;
            var nameSize = _font.MeasureString(name);
            _spriteBatch.DrawString(_font, name, new Vector2(body.Center.X - nameSize.X / 2, bar.Y - nameSize.Y), Color.White);

            var change = _healthTracker.GetHealthChange(creature.id ?? string.Empty);
            if (change != null)
            {
                // Lifts the text by (1 - TimeRemaining / DamageTextSeconds) tiles: TimeRemaining
                // at half of DamageTextSeconds lifts it half a tile, and at zero it is a full tile
                // up.
                float rise = (1f - change.TimeRemaining / _healthTracker.DamageTextSeconds) * tileSize;
                // Gains get an explicit plus, while losses already carry their minus and are drawn
                // red; everything else is light green.
                string text = change.HealthChange > 0 ? "+" + change.HealthChange : change.HealthChange.ToString();
                _spriteBatch.DrawString(_font, text, new Vector2(body.Center.X - _font.MeasureString(text).X / 2, body.Y - rise - nameSize.Y), change.HealthChange < 0 ? Color.Red : Color.LightGreen);
            }
        }

        /// <summary>
        /// Four strips drawn inside the rectangle, so the border never spills outside it; callers
        /// must already have the sprite batch begun.
        /// </summary>
        private void DrawBorder(Rectangle rectangle, int thickness, Color color)
        {
            _spriteBatch.Draw(_pixel, new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, thickness), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rectangle.X, rectangle.Bottom - thickness, rectangle.Width, thickness), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rectangle.X, rectangle.Y, thickness, rectangle.Height), color);
            _spriteBatch.Draw(_pixel, new Rectangle(rectangle.Right - thickness, rectangle.Y, thickness, rectangle.Height), color);
        }
    }
}
