/*
 * Names the 18 equipment positions, including four backpack slots, numbered 0 to 17 in order.
 */
namespace TheGame.Client
{
    public enum EquipmentSlot
    {
        Head,
        Necklace,
        Shoulder,
        Chest,
        Cape,
        Bracer,
        Gloves,
        Belt,
        Pants,
        Boots,
        Ring,
        Trinket,
        RightHand,
        LeftHand,
        Backpack1,
        Backpack2,
        Backpack3,
        Backpack4
    }
}
