/*
 * Holds one projectile event: its message type, projectile type, and start and end x, y, z
 * coordinates.
 */
namespace TheGame.Protocol
{
    public class ProjectileMessage
    {
        public string Type { get; set; }
        public int ProjectileType { get; set; }
        public int FromX { get; set; }
        public int FromY { get; set; }
        public int FromZ { get; set; }
        public int ToX { get; set; }
        public int ToY { get; set; }
        public int ToZ { get; set; }
    }
}
