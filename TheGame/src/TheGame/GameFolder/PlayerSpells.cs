/*
 * A wrapper whose Spells list is deserialized from the PlayerSpells message and handed to
 * OnPlayerSpellsReceived subscribers.
 */
using System.Collections.Generic;
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class PlayerSpells
    {
        public List<Spell> Spells { get; set; }
    }
}
