/*
 * One equipped item and its stats. The Equipment message carries a list of these, and each entry
 * is passed in list order to GameUI.SetPlayerEquipment, EquipmentSlot included.
 */
using TheGame.Client;

namespace TheGame.GameFolder
{
    public class PlayerEquipment
    {
        public EquipmentSlot EquipmentSlot { get; set; }
        public ushort Sid { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ContainerSize { get; set; }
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
