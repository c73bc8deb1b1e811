/*
 * An item placed at a Location with its stack index and count. Its flags cover pickup, moving,
 * pathfinding, projectiles, drawing on top and seeing through. DecayTo and DecayDurationMs are
 * nullable, so either can be left unset, meaning no value is given.
 */
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class Item
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        public int Uid { get; set; }
        public int otcontainerint { get; set; }
        public Location Location { get; set; }
        public int StackIndex { get; set; }
        public bool IsPickupable { get; set; }
        public bool IsMoveable { get; set; }
        public bool BlockPathFind { get; set; }
        public bool AlwaysOnTop { get; set; }
        public int AlwaysOnTopOrder { get; set; }
        public bool LookThrough { get; set; }
        public bool BlockObject { get; set; }
        public bool BlockProjectile { get; set; }
        public int? DecayTo { get; set; }
        public int? DecayDurationMs { get; set; }
    }
}
