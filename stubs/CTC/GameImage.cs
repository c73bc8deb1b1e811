// Replaces the outside CTC library: one 32x32 sprite of Tibia.spr, decoded on demand.
using Microsoft.Xna.Framework.Graphics;

namespace CTC
{
    public class GameImage
    {
        private readonly byte[] _spr;
        private readonly int _offset;

        internal GameImage(int id, byte[] spr, int offset)
        {
            ID = id;
            _spr = spr;
            _offset = offset;
        }

        public int ID { get; }

        public Texture2D Texture { get; private set; }

        // Runs of (u16 transparent pixels, u16 coloured pixels, RGB per coloured pixel); offset 0 is a blank sprite.
        public byte[] LoadRGBA()
        {
            var rgba = new byte[32 * 32 * 4];
            if (_offset == 0)
                return rgba;

            int p = _offset + 5;
            int end = p + BitConverter.ToUInt16(_spr, _offset + 3);
            int pixel = 0;
            while (p < end)
            {
                pixel += BitConverter.ToUInt16(_spr, p);
                int coloured = BitConverter.ToUInt16(_spr, p + 2);
                p += 4;
                for (int i = 0; i < coloured; i++, pixel++, p += 3)
                {
                    rgba[pixel * 4] = _spr[p];
                    rgba[pixel * 4 + 1] = _spr[p + 1];
                    rgba[pixel * 4 + 2] = _spr[p + 2];
                    rgba[pixel * 4 + 3] = 255;
                }
            }
            return rgba;
        }

        public void LoadTexture(GraphicsDevice graphicsDevice)
        {
            Texture = new Texture2D(graphicsDevice, 32, 32);
            Texture.SetData(LoadRGBA());
        }
    }
}
