/*
 * Holds a list of Tile records under a Tiles property.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class MapDescription
    {
        public List<Tile> Tiles { get; set; }
    }
}
