/*
 * One item a vendor offers, with its VendorSlot, combat stats, Price and ChoiceString, all carried
 * as plain data.
 */
namespace TheGame.GameFolder
{
    public class VendorItem
    {
        public int Sid { get; set; }
        public VendorSlot VendorSlot { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Attributes { get; set; }
        public int Attack { get; set; }
        public int Defense { get; set; }
        public string WeaponType { get; set; }
        public int Price { get; set; }
        public string ChoiceString { get; set; }
    }
}
