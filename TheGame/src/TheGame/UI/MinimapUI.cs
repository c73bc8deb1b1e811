using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using TheGame.GameFolder;
using TheGame.Protocol;

namespace TheGame.UI
{
    /// <summary>
    /// Keeps a round minimap in the top-right corner of the viewport. Update handles zoom clicks
    /// and eases the map center toward the player. Draw rebuilds a 128x128 tile image when needed
    /// and draws it under the frame, player dot and buttons. TryGetTileAtScreenPoint turns a click
    /// on the map back into a tile coordinate.
    /// </summary>
    public class MinimapUI
    {
        /// <summary>
        /// Side length of the generated tile image. It is scaled to the display circle when drawn,
        /// so it sets the sampling resolution, not the on-screen size.
        /// </summary>
        private const int MinimapPixelSize = 128;
        /// <summary>
        /// The tile radius is BaseTilesVisible / (zoom * 2). At zoom 1 that is 32 tiles, at 2.5 it
        /// is 12 (12.8 truncated), and at 0.4 it is 80.
        /// </summary>
        private const float BaseTilesVisible = 64f;
        /// <summary>
        /// Zooming out from 1 by ZoomStep goes 0.75, 0.5, then clamps to 0.4 instead of reaching
        /// 0.25.
        /// </summary>
        private const float MinZoom = 0.4f;
        private const float MaxZoom = 2.5f;
        private const float ZoomStep = 0.25f;

        private readonly ContentLoader _contentLoader;
        private readonly SpriteBatch _spriteBatch;
        private readonly GraphicsDevice _graphicsDevice;
        private Texture2D _minimapTexture;
        private Texture2D _minimapPlusButtonTexture;
        private Texture2D _minimapSettingsButtonTexture;
        private Texture2D _minimapMinusButtonTexture;
        private Texture2D _pixelTexture;
        private RenderTarget2D _minimapRenderTarget;
        /// <summary>
        /// Holds the last rebuilt tile image. It stays null until the first rebuild, so Draw skips
        /// the map layer until then.
        /// </summary>
        private Texture2D? _minimapContentTexture;
        private Vector2 _position;
        private float _zoomLevel = 1f;
        private int _mapRadius;
        /// <summary>
        /// Forces a rebuild on the next Draw. It is set by zoom changes, tile moves, floor changes
        /// and center easing.
        /// </summary>
        private bool _dirty = true;
        private double _lastRebuildTime;
        /// <summary>
        /// Without this, an unchanged view would never refresh. Draw also rebuilds whenever more
        /// than this much game time has passed; at 60 fps (about 0.0167 s per frame) that is
        /// roughly every second frame.
        /// </summary>
        private const double RebuildIntervalSeconds = 0.03;
        /// <summary>
        /// The easing factor per update is dt * 14, clamped to 1. At 60 fps that is about 0.233, so
        /// the center closes about 23% of the remaining gap each frame.
        /// </summary>
        private const float PositionLerpSpeed = 14f;
        private const float PositionSnapThreshold = 0.01f;

        private Rectangle? _zoomInRect;
        private Rectangle? _zoomOutRect;
        private Rectangle? _settingsRect;
        /// <summary>
        /// Mouse state from the previous Update, so a click counts only on its press edge.
        /// </summary>
        private MouseState _previousMouseState;

        /// <summary>
        /// Last player tile seen by Update. A change to any of the three coordinates marks the
        /// image dirty.
        /// </summary>
        private bool _hasLastPlayerPosition;
        private int _lastPlayerPosX;
        private int _lastPlayerPosY;
        private int _lastPlayerPosZ;
        /// <summary>
        /// Fractional map center used by the rebuild and by click mapping. Z is not eased: a floor
        /// change snaps the whole center.
        /// </summary>
        private bool _hasSmoothedCenter;
        private float _smoothedCenterX;
        private float _smoothedCenterY;
        private int _smoothedCenterZ;

        private int _mapSize;
        private int _mapCenterX;
        private int _mapCenterY;
        private int _mapDisplayRadius;

        /// <summary>
        /// All three dependencies are required. The 1x1 white texture is tinted to draw solid
        /// rectangles such as the player dot.
        /// </summary>
        public MinimapUI(ContentLoader contentLoader, SpriteBatch spriteBatch, GraphicsDevice graphicsDevice)
        {
            _contentLoader = contentLoader ?? throw new ArgumentNullException(nameof(contentLoader));
            _spriteBatch = spriteBatch ?? throw new ArgumentNullException(nameof(spriteBatch));
            _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
            _pixelTexture = new Texture2D(_graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });
        }

        /// <summary>
        /// Must run before Draw is useful. Until _minimapTexture is set, UpdateLayout does nothing,
        /// Draw returns, and the hit-test methods return false.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            _minimapTexture = content.Load<Texture2D>("minimap");
            _minimapPlusButtonTexture = content.Load<Texture2D>("minimapplusbtn");
            _minimapSettingsButtonTexture = content.Load<Texture2D>("minimapsettingsbtn");
            _minimapMinusButtonTexture = content.Load<Texture2D>("minimapminusbtn");
            _minimapRenderTarget = new RenderTarget2D(_graphicsDevice, MinimapPixelSize, MinimapPixelSize);
            _mapRadius = (int)(BaseTilesVisible / (_zoomLevel * 2f));
        }
        
        public void Update(GameTime gameTime)
        {
            // Layout runs before hit-testing so the button rectangles match the current viewport
            // size.
            UpdateLayout();

            MouseState mouseState = Mouse.GetState();
            // Requires a pressed-after-released transition, so holding the button zooms only one
            // step.
            if (mouseState.LeftButton == ButtonState.Pressed && _previousMouseState.LeftButton == ButtonState.Released)
            {
                if (_zoomInRect.HasValue && _zoomInRect.Value.Contains(mouseState.Position))
                {
                    _zoomLevel = Math.Min(MaxZoom, _zoomLevel + ZoomStep);
                    _dirty = true;
                }
                else if (_zoomOutRect.HasValue && _zoomOutRect.Value.Contains(mouseState.Position))
                {
                    _zoomLevel = Math.Max(MinZoom, _zoomLevel - ZoomStep);
                    _dirty = true;
                }
            }
            _previousMouseState = mouseState;

            // Recomputed on every update, so a zoom change affects the very next rebuild.
            _mapRadius = (int)(BaseTilesVisible / (_zoomLevel * 2f));

            var player = _contentLoader._player;
            // Zoom still applies with no player, but tracking and easing wait until one exists.
            if (player == null)
            {
                return;
            }

            if (!_hasLastPlayerPosition || _lastPlayerPosX != player.PosX || _lastPlayerPosY != player.PosY || _lastPlayerPosZ != player.PosZ)
            {
                _dirty = true;
                _hasLastPlayerPosition = true;
                _lastPlayerPosX = player.PosX;
                _lastPlayerPosY = player.PosY;
                _lastPlayerPosZ = player.PosZ;
            }

            // On the first update, or when the player changes floor, the center jumps straight to
            // the player. The return skips easing for that frame.
            if (!_hasSmoothedCenter || _smoothedCenterZ != player.PosZ)
            {
                _smoothedCenterX = player.PosX;
                _smoothedCenterY = player.PosY;
                _smoothedCenterZ = player.PosZ;
                _hasSmoothedCenter = true;
                _dirty = true;
                return;
            }

            float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
            // A long frame, such as dt 0.1 s giving 1.4, clamps to 1 and moves the center fully
            // onto the player.
            float alpha = MathHelper.Clamp(dt * PositionLerpSpeed, 0f, 1f);
            float nextCenterX = MathHelper.Lerp(_smoothedCenterX, player.PosX, alpha);
            float nextCenterY = MathHelper.Lerp(_smoothedCenterY, player.PosY, alpha);

            // Lerp only approaches its target, so the center snaps once within 0.01 tile to stop
            // endless tiny moves.
            if (Math.Abs(nextCenterX - player.PosX) <= PositionSnapThreshold)
            {
                nextCenterX = player.PosX;
            }

            if (Math.Abs(nextCenterY - player.PosY) <= PositionSnapThreshold)
            {
                nextCenterY = player.PosY;
            }

            // Only a real change in the center marks the image dirty, so a settled map is not
            // rebuilt by this path.
            if (Math.Abs(nextCenterX - _smoothedCenterX) > 0.0001f || Math.Abs(nextCenterY - _smoothedCenterY) > 0.0001f)
            {
                _smoothedCenterX = nextCenterX;
                _smoothedCenterY = nextCenterY;
                _dirty = true;
            }
        }

        public void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            if (_minimapTexture == null || _minimapRenderTarget == null || _contentLoader._player == null)
            {
                return;
            }

            // Draw can run without a fresh Update, so the layout is recomputed here too.
            UpdateLayout();
            double now = gameTime.TotalGameTime.TotalSeconds;
            if (_dirty || (now - _lastRebuildTime) > RebuildIntervalSeconds)
            {
                RebuildMinimapContent();
                _lastRebuildTime = now;
                _dirty = false;
            }

            // Deferred sorting keeps call order. The tile image goes first, the frame texture is
            // drawn over it, then the player dot and the buttons go on top.
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                null,
                null,
                null,
                null);
            if (_minimapContentTexture != null)
            {
                DrawMinimapContentCircular(spriteBatch, _mapCenterX, _mapCenterY, _mapDisplayRadius);
            }
            spriteBatch.Draw(_minimapTexture, _position, Color.White);
            DrawPlayerIndicator(spriteBatch);

            if (_zoomInRect.HasValue && _minimapPlusButtonTexture != null)
            {
                spriteBatch.Draw(_minimapPlusButtonTexture, _zoomInRect.Value, Color.White);
            }
            if (_settingsRect.HasValue && _minimapSettingsButtonTexture != null)
            {
                spriteBatch.Draw(_minimapSettingsButtonTexture, _settingsRect.Value, Color.White);
            }
            if (_zoomOutRect.HasValue && _minimapMinusButtonTexture != null)
            {
                spriteBatch.Draw(_minimapMinusButtonTexture, _zoomOutRect.Value, Color.White);
            }

            spriteBatch.End();
        }
        
        /// <summary>
        /// Fills every pixel of the 128x128 image with the colour of the tile it falls on, then
        /// uploads the image to the GPU. Pixels outside the circle are transparent.
        /// </summary>
        private void RebuildMinimapContent()
        {
            var player = _contentLoader._player;
            if (player == null)
            {
                return;
            }

            // Uses the eased center so the map scrolls smoothly between tiles rather than jumping
            // a whole tile.
            float centerX = _hasSmoothedCenter ? _smoothedCenterX : player.PosX;
            float centerY = _hasSmoothedCenter ? _smoothedCenterY : player.PosY;
            int currentZ = _hasSmoothedCenter ? _smoothedCenterZ : player.PosZ;

            int integerCenterX = (int)MathF.Round(centerX);
            int integerCenterY = (int)MathF.Round(centerY);
            int minX = integerCenterX - _mapRadius;
            int maxX = integerCenterX + _mapRadius;
            int minY = integerCenterY - _mapRadius;
            int maxY = integerCenterY + _mapRadius;

            // The box spans 2 * _mapRadius + 1 tiles per side. A span that is not positive leaves
            // the previous image in place.
            int width = maxX - minX + 1;
            int height = maxY - minY + 1;
            if (width <= 0 || height <= 0)
            {
                return;
            }

            var pixels = new Color[MinimapPixelSize * MinimapPixelSize];
            float centerPixel = MinimapPixelSize / 2f;
            // Pixels more than 62 from the center pixel (64,64) are transparent. That makes the
            // image round inside its square.
            float circleRadius = centerPixel - 2f;

            for (int py = 0; py < MinimapPixelSize; py++)
            {
                for (int px = 0; px < MinimapPixelSize; px++)
                {
                    float dx = px - centerPixel;
                    float dy = py - centerPixel;
                    if (dx * dx + dy * dy > circleRadius * circleRadius)
                    {
                        pixels[py * MinimapPixelSize + px] = Color.Transparent;
                        continue;
                    }

                    float normalizedX = (px - centerPixel) / centerPixel;
                    float normalizedY = (py - centerPixel) / centerPixel;
                    // A pixel maps to the center plus its offset, scaled by the tile radius. At
                    // radius 32, px 0 gives center-32 and px 127 gives center+31.5 before
                    // rounding, so each tile covers about two pixels.
                    int tileX = (int)MathF.Round(centerX + normalizedX * _mapRadius);
                    int tileY = (int)MathF.Round(centerY + normalizedY * _mapRadius);

                    if (_contentLoader.TryGetMinimapColor(tileX, tileY, currentZ, out var color))
                    {
                        pixels[py * MinimapPixelSize + px] = color;
                    }
                    else
                    {
                        // Tiles with no known colour show as black.
                        pixels[py * MinimapPixelSize + px] = Color.Black;
                    }
                }
            }

            // The texture is created once and then reused. Later rebuilds only overwrite its
            // pixels.
            if (_minimapContentTexture == null || _minimapContentTexture.Width != MinimapPixelSize)
            {
                _minimapContentTexture?.Dispose();
                _minimapContentTexture = new Texture2D(_graphicsDevice, MinimapPixelSize, MinimapPixelSize);
            }

            _minimapContentTexture.SetData(pixels);
        }
        
        /// <summary>
        /// Stretches the full image into a square of side 2 * radius around the given center. The
        /// transparent corners leave a circle on screen.
        /// </summary>
        private void DrawMinimapContentCircular(SpriteBatch spriteBatch, int centerX, int centerY, int radius)
        {
            if (_minimapContentTexture == null) return;
            Rectangle dest = new Rectangle(centerX - radius, centerY - radius, radius * 2, radius * 2);
            Rectangle source = new Rectangle(0, 0, MinimapPixelSize, MinimapPixelSize);
            spriteBatch.Draw(_minimapContentTexture, dest, source, Color.White);
        }

        private void DrawPlayerIndicator(SpriteBatch spriteBatch)
        {
            if (_contentLoader._player == null)
            {
                return;
            }

            int mapSize = Math.Min(_minimapTexture.Width, _minimapTexture.Height);
            // The -20 and +20 cancel out, so the dot is a 6x6 square centered on the frame. For a
            // 200-pixel frame it starts 97 pixels in from the frame's left and top edges.
            float mapCenterX = _position.X + mapSize / 2f - 20f;
            float mapCenterY = _position.Y + mapSize / 2f - 20f;
            float indicatorSize = 3f;
            Rectangle indicatorRect = new Rectangle(
                (int)(mapCenterX - indicatorSize + 20f),
                (int)(mapCenterY - indicatorSize + 20f),
                (int)(indicatorSize * 2),
                (int)(indicatorSize * 2));
            if (_pixelTexture != null)
            {
                spriteBatch.Draw(_pixelTexture, indicatorRect, Color.Yellow);
            }
        }

        /// <summary>
        /// Tests the frame's square bounds, not the circle. Its corners and buttons count as
        /// inside.
        /// </summary>
        public bool ContainsPoint(Point p)
        {
            if (_minimapTexture == null || _contentLoader._player == null)
            {
                return false;
            }

            UpdateLayout();
            Rectangle displayRect = new Rectangle((int)_position.X, (int)_position.Y, _mapSize, _mapSize);
            return displayRect.Contains(p);
        }

        /// <summary>
        /// Reverses the rebuild mapping, using the on-screen display radius in place of the pixel
        /// half-size. At zoom 1 with a display radius of 96, a click 48 pixels right of center
        /// gives 0.5 * 32 = 16 tiles east. Button clicks and clicks outside the circle return
        /// false.
        /// </summary>
        public bool TryGetTileAtScreenPoint(Point screenPoint, out Point tile)
        {
            tile = default;
            if (_minimapTexture == null || _contentLoader._player == null)
            {
                return false;
            }

            UpdateLayout();

            if (_zoomInRect.HasValue && _zoomInRect.Value.Contains(screenPoint))
            {
                return false;
            }
            if (_zoomOutRect.HasValue && _zoomOutRect.Value.Contains(screenPoint))
            {
                return false;
            }
            if (_settingsRect.HasValue && _settingsRect.Value.Contains(screenPoint))
            {
                return false;
            }

            int dx = screenPoint.X - _mapCenterX;
            int dy = screenPoint.Y - _mapCenterY;
            if (dx * dx + dy * dy > _mapDisplayRadius * _mapDisplayRadius)
            {
                return false;
            }

            var player = _contentLoader._player;
            float centerX = _hasSmoothedCenter ? _smoothedCenterX : player.PosX;
            float centerY = _hasSmoothedCenter ? _smoothedCenterY : player.PosY;
            float normalizedX = dx / (float)_mapDisplayRadius;
            float normalizedY = dy / (float)_mapDisplayRadius;

            tile = new Point(
                (int)MathF.Round(centerX + normalizedX * _mapRadius),
                (int)MathF.Round(centerY + normalizedY * _mapRadius));
            return true;
        }

        /// <summary>
        /// Anchors the frame 10 pixels from the right edge and 50 from the top. It runs on every
        /// call, so a viewport resize takes effect at once. For a 170-pixel frame, the button
        /// spacing is 20, the zoom-in button sits 40 pixels in, settings at 60, zoom-out at 82, and
        /// the button row starts 148 pixels below the frame's top.
        /// </summary>
        private void UpdateLayout()
        {
            if (_minimapTexture == null)
            {
                return;
            }

            Viewport viewport = _graphicsDevice.Viewport;
            _mapSize = Math.Min(_minimapTexture.Width, _minimapTexture.Height);
            _position = new Vector2(viewport.Width - _mapSize - 10, 50);
            _mapCenterX = (int)(_position.X + _mapSize / 2f);
            _mapCenterY = (int)(_position.Y + _mapSize / 2f);
            _mapDisplayRadius = _mapSize / 2 - 4;
            int arrowRowY = (int)((_position.Y + _mapSize - 30f) + 8f);
            int buttonSpacing = (_mapSize - 90) / 4;
            _zoomInRect = new Rectangle((int)(_position.X + buttonSpacing * 2f), arrowRowY - 2, 30, 30);
            _settingsRect = new Rectangle((int)(_position.X + buttonSpacing * 3f), arrowRowY, 30, 30);
            _zoomOutRect = new Rectangle((int)(_position.X + buttonSpacing * 4f + 2), arrowRowY - 2, 30, 30);
        }

        /// <summary>
        /// Releases the GPU resources this class created itself. Textures loaded through
        /// ContentManager are left to that manager.
        /// </summary>
        public void Dispose()
        {
            _minimapRenderTarget?.Dispose();
            _minimapContentTexture?.Dispose();
            _pixelTexture?.Dispose();
        }
    }
}
