/*
 * Holds what is needed to draw magic effects: the given device and sprite batch, an empty list of
 * CTC.MagicEffect entries, timing values, and an offscreen render target.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace TheGame.Protocol
{
    public class MagicEffectRenderer
    {
        private GraphicsDevice _graphicsDevice;
        private SpriteBatch _spriteBatch;
        private RenderTarget2D _effectRenderTarget;
        private List<CTC.MagicEffect> _activeEffects;
        private double frameTime;
        private double elapsedTime;

        public MagicEffectRenderer(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            _graphicsDevice = graphicsDevice;
            _spriteBatch = spriteBatch;
            _activeEffects = new List<CTC.MagicEffect>();
            // frameTime starts at 100 and elapsedTime at zero.
            frameTime = 100;
            elapsedTime = 0;
            
            // Sized from the back buffer as it is at construction, so it matches the screen at
            // that size.
            _effectRenderTarget = new RenderTarget2D(
                _graphicsDevice,
                _graphicsDevice.PresentationParameters.BackBufferWidth,
                _graphicsDevice.PresentationParameters.BackBufferHeight
            );
        }
    }
}
