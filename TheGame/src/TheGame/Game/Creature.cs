/*
 * Client-side state of one creature or player: identity, look type, location, health, mana, level,
 * experience, speed, vocation, target and flags. It also holds the current, target and start
 * screen positions used for movement. HealthPercent is computed from the health values rather than
 * stored.
 */
using Microsoft.Xna.Framework;
using TheGame.GameFolder;

namespace TheGame.Game
{
    public class Creature
    {
        public string id { get; set; }
        public string name { get; set; }
        public int looktype { get; set; }
        public Location Location { get; set; }
        public int HealthNow { get; set; }
        /// <summary>
        /// When this is 0 or less, HealthPercent is 0 and no division happens. For example, 30 of
        /// 120 gives 25.
        /// </summary>
        public int HealthMax { get; set; }
        // Derived, so party members built from HealthNow/HealthMax show their bar too.
        public float HealthPercent => HealthMax > 0 ? HealthNow * 100f / HealthMax : 0f;
        public int ManaNow { get; set; }
        public int ManaMax { get; set; }
        public int Level { get; set; }
        public long Experience { get; set; }
        public int ExperiencePercent { get; set; }
        public int Speed { get; set; }
        public int CorpseSpriteId { get; set; }
        public int? VocationId { get; set; }
        public string Vocation { get; set; }
        public Target Target { get; set; }
        public bool huntersMark { get; set; }
        /// <summary>
        /// PlayerInput skips creatures with this set when picking a click target.
        /// </summary>
        public bool IsDead { get; set; }
        public bool IsPlayer { get; set; }
        public bool IsSelf { get; set; }
        public bool IsPet { get; set; }
        public bool IsMoving { get; set; }
        public bool HasReachedTarget { get; set; }
        public Vector2 CurrentPosition { get; set; }
        public Vector2 TargetPosition { get; set; }
        public Vector2 StartPosition { get; set; }
    }
}
