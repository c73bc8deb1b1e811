/*
 * A container at a Location with its items; NetworkManager keeps one per X, Y, Z from
 * UpdateContainer messages.
 */
using System.Collections.Generic;
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class UpdateContainerMessage
    {
        public Location Location { get; set; }
        public List<ContainerItem> Items { get; set; }
    }
}
