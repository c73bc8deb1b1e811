/*
 * Pairs a player id with a map Location as plain data.
 */
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class Target
    {
        public int PlayerId { get; set; }
        public Location Position { get; set; }
    }
}
