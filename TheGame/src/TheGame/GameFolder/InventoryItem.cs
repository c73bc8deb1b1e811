/*
 * An item held in a backpack: its id, Sid and sprite id, name, count and stack flag, with attack,
 * defense and weapon type values.
 */
namespace TheGame.GameFolder
{
    public class InventoryItem
    {
        public int Id { get; set; }
        public int Sid { get; set; }
        public int SpriteId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public bool IsStackable { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public string WeaponType { get; set; }
    }
}
