/*
 * Keeps an 800 by 800 frame centered in the current viewport, recomputing FrameArea at
 * construction and on every OnResize call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace TheGame.Protocol
{
    public class GraphicsManager
    {
        private GraphicsDeviceManager _graphics;
        private const int ORIGINAL_WIDTH = 800;
        private const int ORIGINAL_HEIGHT = 800;
        
        public Rectangle FrameArea { get; private set; }
        
        public GraphicsManager(GraphicsDeviceManager graphics)
        {
            _graphics = graphics;
            // Reads the viewport at once, so the graphics device must already exist.
            CenterFrame();
        }
        
        public void OnResize()
        {
            CenterFrame();
        }
        
        private void CenterFrame()
        {
            int frameWidth = ORIGINAL_WIDTH;
            int frameHeight = ORIGINAL_HEIGHT;

            // Each offset is half the spare space: a 1000x900 viewport gives (100, 50), and a
            // smaller viewport gives negative offsets.
            FrameArea = new Rectangle(
                (_graphics.GraphicsDevice.Viewport.Width - frameWidth) / 2,
                (_graphics.GraphicsDevice.Viewport.Height - frameHeight) / 2,
                frameWidth,
                frameHeight);
        }
    }
}
