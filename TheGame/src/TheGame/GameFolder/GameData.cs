/*
 * Holds a list of PlayerData records under a property named Player.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class GameData
    {
        public List<PlayerData> Player { get; set; }
    }
}
