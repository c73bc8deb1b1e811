// Replaces the outside CTC library: the images of one Tibia.dat object, in the dat's order.
namespace CTC
{
    public class GameSprite
    {
        private readonly int _patternX;
        private readonly int _patternY;
        private readonly bool _isStackable;
        private readonly bool _isMissile;

        internal GameSprite(int width, int height, int blendFrames, int patternX, int patternY, int animationLength,
            int animationSpeed, bool isStackable, bool isMissile, List<GameImage> images)
        {
            Width = width;
            Height = height;
            BlendFrames = blendFrames;
            _patternX = patternX;
            _patternY = patternY;
            AnimationLength = animationLength;
            AnimationSpeed = animationSpeed;
            _isStackable = isStackable;
            _isMissile = isMissile;
            Images = images;
        }

        public int Width { get; }
        public int Height { get; }
        public int BlendFrames { get; }
        public int AnimationLength { get; }

        /// <summary>Milliseconds a frame is shown (the 7.40 dat has none, so it is fixed per kind).</summary>
        public int AnimationSpeed { get; }

        public int TotalFrames => AnimationLength;

        public List<GameImage> Images { get; }

        // A missile's count names its cell of the 3x3 direction pattern; a 1x1 stackable's count picks its pile.
        // 7.40 has no z pattern, so zdiv is not used.
        public GameImage GetImage(int x, int y, int blend, int count, int xdiv, int ydiv, int zdiv, int time)
        {
            if (_isMissile)
            {
                xdiv = count % _patternX;
                ydiv = count / _patternX;
            }
            else if (_isStackable && Width == 1 && Height == 1)
            {
                int pile = count < 5 ? count - 1 : count < 10 ? 4 : count < 25 ? 5 : count < 50 ? 6 : 7;
                pile = Math.Clamp(pile, 0, _patternX * _patternY - 1);
                xdiv = pile % _patternX;
                ydiv = pile / _patternX;
            }

            int index = (((((time % AnimationLength) * _patternY + ydiv % _patternY) * _patternX + xdiv % _patternX)
                * BlendFrames + blend) * Height + y) * Width + x;
            return index >= 0 && index < Images.Count ? Images[index] : null;
        }
    }
}
