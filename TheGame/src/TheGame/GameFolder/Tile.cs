/*
 * A map cell holding its Location, one Ground item and a list of further Items.
 */
using System.Collections.Generic;
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class Tile
    {
        public Location Location { get; set; }
        public Item Ground { get; set; }
        public List<Item> Items { get; set; }
    }
}
