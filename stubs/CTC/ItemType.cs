// Replaces the outside CTC library: an item of Tibia.dat with its flags, plus the values the game sets.
namespace CTC
{
    public class ItemType
    {
        public ushort ID { get; set; }
        public GameSprite Sprite { get; set; }

        public bool IsGround { get; set; }
        public bool FullGround { get; set; }
        public int GroundBorder { get; set; }
        public int AlwaysOnBottom { get; set; }

        /// <summary>Stack order of an always-on-top item: 2 for bottom items (walls), 3 for top items; 0 otherwise.</summary>
        public int AlwaysOnTop { get; set; }
        public int AlwaysOnTopOrder => AlwaysOnTop;

        public bool IsContainer { get; set; }
        public bool IsStackable { get; set; }
        public bool IsUseableWith { get; set; }
        public bool ForceUse { get; set; }
        public bool Usable { get; set; }
        public bool IsFluidContainer { get; set; }
        public bool IsSplash { get; set; }
        public bool IsSolid { get; set; }
        public bool Immoveable { get; set; }
        public bool BlockProjectiles { get; set; }
        public bool NotPathable { get; set; }
        public bool BlockPathfinding => IsSolid || NotPathable;
        public bool IsWall => AlwaysOnBottom > 0 && IsSolid;
        public bool CanPickup { get; set; }
        public bool CanSeeThrough { get; set; }
        public bool HasElevation { get; set; }
        public bool HasHeight { get; set; }
        public bool DontHide { get; set; }
        public int LightLevel { get; set; }
        public int LightColor { get; set; }
        public int MinimapColor { get; set; }

        public int Attack { get; set; }
        public int Defense { get; set; }
        public string WeaponType { get; set; }
        public string Description { get; set; }
        public int DecayToId { get; set; }
        public TimeSpan DecayDuration { get; set; }
    }
}
