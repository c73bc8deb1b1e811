// Replaces the outside CTC library: a position on the map.
namespace CTC
{
    public struct MapPosition
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }
}
