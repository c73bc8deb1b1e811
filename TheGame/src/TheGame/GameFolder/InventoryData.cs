/*
 * Item lists for four backpacks, kept as four separate properties instead of one collection.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class InventoryData
    {
        public List<InventoryItem> Backpack1 { get; set; }
        public List<InventoryItem> Backpack2 { get; set; }
        public List<InventoryItem> Backpack3 { get; set; }
        public List<InventoryItem> Backpack4 { get; set; }
    }
}
