// Replaces the outside CTC library: one run of a Tibia.dat effect animation.
using Microsoft.Xna.Framework;

namespace CTC
{
    public class MagicEffect
    {
        private double _elapsedMs;

        public MagicEffect(TibiaGameData gameData, int id)
        {
            Sprite = gameData.GetEffectSprite(id);
            Expired = Sprite == null;
        }

        public GameSprite Sprite { get; }
        public Vector2 Position { get; set; }
        public int Frame { get; private set; }
        public bool Expired { get; private set; }

        public void Update(GameTime gameTime)
        {
            if (Expired)
                return;
            _elapsedMs += gameTime.ElapsedGameTime.TotalMilliseconds;
            int frame = (int)(_elapsedMs / Sprite.AnimationSpeed);
            if (frame >= Sprite.Images.Count)
                Expired = true;
            else
                Frame = frame;
        }
    }
}
