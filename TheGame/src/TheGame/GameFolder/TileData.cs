/*
 * One map item as Renderer uses it: the sprite for Id is drawn at X, Y, and Count is raised to at
 * least 1 before it picks the sprite image. Only items returned for the visible floor are drawn,
 * and the stacking, movement, visibility and decay fields are carried as plain data.
 */
using System;

namespace TheGame.GameFolder
{
    public class TileData
    {
        public int Id { get; set; }
        public string Type { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Count { get; set; }
        public TileStackOrder StackOrder { get; set; }
        public int StackIndex { get; set; }
        public bool IsPickupable { get; set; }
        public bool IsMoveable { get; set; }
        public bool IsFullGround { get; set; }
        public bool BlocksFloorVisibility { get; set; }
        public bool DontHide { get; set; }
        public bool BlockPathFind { get; set; }
        public int? DecayToId { get; set; }
        public DateTime? DecayTriggerTime { get; set; }
    }
}
