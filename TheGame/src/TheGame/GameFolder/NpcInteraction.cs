/*
 * What an NPC says: its type, a message, text options and item options to choose from.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class NpcInteraction
    {
        public string Typeofnpc { get; set; }
        public string Message { get; set; }
        public List<string> Options { get; set; }
        public List<NpcItemOption> ItemOptions { get; set; }
    }
}
