/*
 * Moves a projectile in a straight line from its start to its end position over a fixed 0.4 s.
 * Update adds elapsed time and recomputes the 2D position, ignoring Z. IsFinished turns true once
 * the travel time has passed.
 */
using CTC;
using Microsoft.Xna.Framework;

namespace TheGame.Protocol
{
    public class ProjectileAnimation
    {
        public int ProjectileType { get; private set; }
        public Vector3 StartPosition { get; private set; }
        public Vector3 EndPosition { get; private set; }
        public Vector2 CurrentPosition2D { get; private set; }
        public float ElapsedTime { get; private set; } = 0f;
        public float TravelTime { get; private set; } = 0.4f;
        public bool IsFinished => ElapsedTime >= TravelTime;
        public GameSprite _sprite;

        public ProjectileAnimation(int projectileType, Vector3 fromPos, Vector3 toPos, GameSprite sprite)
        {
            this.ProjectileType = projectileType;
            this.StartPosition = fromPos;
            this.EndPosition = toPos;
            this._sprite = sprite;
        }

        public void Update(GameTime gameTime)
        {
            ElapsedTime += (float)gameTime.ElapsedGameTime.TotalSeconds;
            // Progress is clamped, so the position stays at the end after arrival, e.g. at 0.2 s
            // it is halfway.
            float progress = MathHelper.Clamp(ElapsedTime / TravelTime, 0f, 1f);
            float lerpedX = MathHelper.Lerp(StartPosition.X, EndPosition.X, progress);
            float lerpedY = MathHelper.Lerp(StartPosition.Y, EndPosition.Y, progress);
            CurrentPosition2D = new Vector2(lerpedX, lerpedY);
        }
    }
}
