/*
 * A container with a unique id, an otcontainerint value and its loot items.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class ContainerItem
    {
        public int UniqueId { get; set; }
        public int otcontainerint { get; set; }
        public List<LootItem> ContainerItemsLoot { get; set; }
    }
}
