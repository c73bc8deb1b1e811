/*
 * Renderer overwrites both visible floors with the player's PosZ at the start of every Draw, so
 * other values last only until then.
 */
namespace TheGame.Protocol
{
    /// <summary>The floors the renderer shows.</summary>
    public class TileRenderManager
    {
        public int FirstVisibleFloor { get; set; }
        public int LastVisibleFloor { get; set; }
        public bool ShowAllFloors { get; set; }
        public bool TransparentFloorsEnabled { get; set; }
    }
}
