/*
 * Plays an animated magic effect in one of two modes: a GameSprite that is either a single tile or
 * a grid of 32-pixel tiles, or a plain list of textures. Update advances one frame at a time from
 * accumulated elapsed time. The effect ends after its loop duration when one was given, otherwise
 * after one full pass through its frames. Draw chooses the mode by whether a sprite and graphics
 * device are present, and does nothing once Finished is set, so callers can drop finished effects.
 */
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TheGame.Protocol
{
    public class NewMagicEffect
    {
        private readonly GameSprite _sprite;
        private readonly GraphicsDevice _graphicsDevice;

        private List<Texture2D> _textures;
        public Vector2 Position;
        public Vector2 WorldPosition;

        private int _frame;
        private double _timePerFrame;
        /// <summary>
        /// Elapsed seconds not yet spent on frame steps; the leftover carries into the next Update.
        /// </summary>
        private double _frameStepAccumulator;

        /// <summary>When positive, the effect is removed after this many seconds.</summary>
        private readonly double _loopMaxSeconds;
        /// <summary>
        /// Total seconds since the first Update, compared against _loopMaxSeconds.
        /// </summary>
        private double _effectLifeElapsed;

        public int Z { get; set; }

        /// <summary>Id of the creature this effect belongs to.</summary>
        public string TrackCreatureId { get; set; }

        public bool Finished { get; private set; }

        private int _spriteWidth;
        private int _spriteHeight;
        private Rectangle _drawSourceRect;
        private Vector2 _drawOrigin;

        /// <summary>
        /// Color.White * 0.6f scales all four channels, so every effect draws at 60% strength.
        /// </summary>
        internal static readonly Color EffectDrawTint = Color.White * 0.6f;

        public NewMagicEffect(GameSprite sprite, GraphicsDevice graphicsDevice, Vector2 position, int loopDurationMs)
        {
            _sprite = sprite ?? throw new System.ArgumentNullException(nameof(sprite));
            _graphicsDevice = graphicsDevice ?? throw new System.ArgumentNullException(nameof(graphicsDevice));
            Position = position;
            // Zero or a negative value means no time limit; the effect then ends after one pass of
            // its frames.
            _loopMaxSeconds = loopDurationMs > 0 ? loopDurationMs / 1000.0 : 0;

            // Single-tile sprites use a fixed 0.1 s per frame, and UpdateSpriteFrame counts their
            // frames from Images rather than AnimationLength.
            if (sprite.Width <= 1 && sprite.Height <= 1)
            {
                _timePerFrame = 0.1;
                return;
            }

            int frames = Math.Max(1, sprite.AnimationLength > 0 ? sprite.AnimationLength : 1);
            // AnimationSpeed is read as milliseconds for the whole cycle and split across frames,
            // e.g. 400 ms over 4 frames gives 0.1 s per frame.
            _timePerFrame = Math.Max(1, sprite.AnimationSpeed) / 1000.0 / frames;
        }

        public NewMagicEffect(List<Texture2D> textures, Vector2 position, int spriteWidth, int spriteHeight, double framesPerSecond, int loopDurationMs = 0)
        {
            _textures = textures;
            Position = position;
            _spriteWidth = spriteWidth;
            _spriteHeight = spriteHeight;
            // For example, 10 frames per second gives 0.1 s per frame.
            _timePerFrame = 1.0 / framesPerSecond;
            _loopMaxSeconds = loopDurationMs > 0 ? loopDurationMs / 1000.0 : 0;
        }

        public void Update(GameTime gameTime)
        {
            if (Finished) return;

            double dt = gameTime.ElapsedGameTime.TotalSeconds;
            _effectLifeElapsed += dt;

            // The time limit is checked before any frame step, so an expired effect does not
            // advance again.
            if (_loopMaxSeconds > 0 && _effectLifeElapsed >= _loopMaxSeconds)
            {
                Finished = true;
                return;
            }

            if (_sprite != null)
            {
                UpdateSpriteFrame(dt);
                return;
            }

            // Texture mode with no textures ends at once.
            if (_textures == null || _textures.Count == 0)
            {
                Finished = true;
                return;
            }

            _frameStepAccumulator += dt;
            // At most one frame step per Update, and only once the accumulator is strictly greater
            // than the frame time.
            if (_frameStepAccumulator > _timePerFrame)
            {
                _frame++;
                if (_frame >= _textures.Count)
                {
                    _frame = 0;
                    // Without a time limit, wrapping back to frame 0 ends the effect; with a limit
                    // it keeps looping until time runs out.
                    if (_loopMaxSeconds <= 0)
                        Finished = true;
                }
                _frameStepAccumulator -= _timePerFrame;
            }
        }

        private void UpdateSpriteFrame(double dt)
        {
            _frameStepAccumulator += dt;
            if (_frameStepAccumulator <= _timePerFrame) return;

            int frameCount;
            // This frame count must match the one the draw methods use for the same kind of
            // sprite, or frames would be skipped or repeated.
            if (_sprite.Width <= 1 && _sprite.Height <= 1)
                frameCount = Math.Max(1, _sprite.Images?.Count ?? 1);
            else
                frameCount = Math.Max(1, _sprite.AnimationLength > 0 ? _sprite.AnimationLength : 1);

            _frame++;
            if (_frame >= frameCount)
            {
                _frame = 0;
                if (_loopMaxSeconds <= 0)
                    Finished = true;
            }

            _frameStepAccumulator -= _timePerFrame;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (Finished) return;

            if (_sprite != null && _graphicsDevice != null)
            {
                DrawSpriteEffect(spriteBatch);
                return;
            }

            DrawFlatTextureEffect(spriteBatch);
        }

        private void DrawSpriteEffect(SpriteBatch spriteBatch)
        {
            var sg = _sprite;
            float scale = Game1.scaleFactor;

            if (sg.Width <= 1 && sg.Height <= 1)
            {
                DrawSingleTileSpriteEffect(spriteBatch, sg, scale);
                return;
            }

            int frameCount = Math.Max(1, sg.AnimationLength > 0 ? sg.AnimationLength : 1);
            // The modulo keeps the frame index within the animation.
            int frame = _frame % frameCount;

            for (int x = 0; x < sg.Width; x++)
                for (int y = 0; y < sg.Height; y++)
                {
                    // Textures are loaded on first use; a tile with no image or no loadable
                    // texture is skipped.
                    var img = sg.GetImage(x, y, 0, 0, 0, 0, 0, frame);
                    if (img == null) continue;
                    if (img.Texture == null)
                        img.LoadTexture(_graphicsDevice);
                    if (img.Texture == null) continue;

                    // Tiles extend up and to the left of Position, e.g. at scale 2 tile x=1 spans
                    // from Position.X - 128 to Position.X - 64.
                    var dest = new Rectangle(
                        (int)(Position.X - ((x + 1) * 32 * scale)),
                        (int)(Position.Y - ((y + 1) * 32 * scale)),
                        (int)(32 * scale),
                        (int)(32 * scale));

                    spriteBatch.Draw(img.Texture, dest, EffectDrawTint);
                }
        }

        private void DrawSingleTileSpriteEffect(SpriteBatch spriteBatch, GameSprite sprite, float scale)
        {
            if (sprite.Images == null || sprite.Images.Count == 0) return;

            int frame = _frame % sprite.Images.Count;
            GameImage img = sprite.Images[frame];
            if (img == null) return;
            // A disposed texture is reloaded as well as a missing one.
            if (img.Texture == null || img.Texture.IsDisposed)
                img.LoadTexture(_graphicsDevice);
            if (img.Texture == null) return;

            // The source is the top-left 32x32 region and the origin its bottom-right corner, so
            // the image ends at Position like tile (0,0) of a multi-tile sprite.
            _drawSourceRect.X = 0;
            _drawSourceRect.Y = 0;
            _drawSourceRect.Width = 32;
            _drawSourceRect.Height = 32;
            _drawOrigin.X = 32f;
            _drawOrigin.Y = 32f;

            spriteBatch.Draw(
                img.Texture,
                Position,
                _drawSourceRect,
                EffectDrawTint,
                0f,
                _drawOrigin,
                scale,
                SpriteEffects.None,
                0f);
        }

        private void DrawFlatTextureEffect(SpriteBatch spriteBatch)
        {
            if (_textures == null || _textures.Count == 0) return;
            // An out-of-range frame draws nothing.
            if (_frame < 0 || _frame >= _textures.Count) return;
            Texture2D texture = _textures[_frame];

            _drawSourceRect.X = 0;
            _drawSourceRect.Y = 0;
            _drawSourceRect.Width = _spriteWidth;
            _drawSourceRect.Height = _spriteHeight;
            // The bottom-right origin places the texture up and left of Position, as in the sprite
            // modes.
            _drawOrigin.X = _spriteWidth;
            _drawOrigin.Y = _spriteHeight;

            spriteBatch.Draw(
                texture,
                Position,
                _drawSourceRect,
                EffectDrawTint,
                0f,
                _drawOrigin,
                Game1.scaleFactor,
                SpriteEffects.None,
                0f);
        }
    }
}
