/*
 * A level value with a percentage and a long display name.
 */
namespace TheGame.GameFolder
{
    public class Level
    {
        public int Value { get; set; }
        public int Percent { get; set; }
        public string LongName { get; set; }
    }
}
