// Replaces the outside CTC library: a walking direction.
namespace CTC
{
    public enum Direction
    {
        North,
        East,
        South,
        West,
        SouthWest,
        SouthEast,
        NorthWest,
        NorthEast
    }
}
