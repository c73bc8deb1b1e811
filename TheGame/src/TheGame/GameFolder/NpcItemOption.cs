/*
 * One item an NPC offers. It carries the item id, sprite id, name and label, a price, an
 * experience amount, attack, defense and armor, six attribute values from agility to haste, and a
 * weapon type.
 */
namespace TheGame.GameFolder
{
    public class NpcItemOption
    {
        public int ItemId { get; set; }
        public int SpriteID { get; set; }
        public string ItemName { get; set; }
        public string Label { get; set; }
        public int Price { get; set; }
        public int ExperienceAmount { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public int Armor { get; set; }
        public int Agility { get; set; }
        public int Spirit { get; set; }
        public int Intellect { get; set; }
        public int Strength { get; set; }
        public int Stamina { get; set; }
        public int Haste { get; set; }
        public string WeaponType { get; set; }
    }
}
