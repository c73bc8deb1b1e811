/*
 * Named layers for TileData.StackOrder; having no explicit values, they run from 0 for Border to 3
 * for Top.
 */
namespace TheGame.GameFolder
{
    public enum TileStackOrder
    {
        Border,
        Bottom,
        Common,
        Top
    }
}
