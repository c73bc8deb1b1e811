/*
 * Holds a list of Creature records under a Creatures property.
 */
using System.Collections.Generic;
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class CreatureDescription
    {
        public List<Creature> Creatures { get; set; }
    }
}
