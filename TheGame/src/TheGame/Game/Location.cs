/*
 * Whole-number map coordinates X, Y and Z for items and creatures.
 */
namespace TheGame.Game
{
    public class Location
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }
}
