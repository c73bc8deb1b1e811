/*
 * A loot entry: an item id, its name and a count.
 */
namespace TheGame.GameFolder
{
    public class LootItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }
}
