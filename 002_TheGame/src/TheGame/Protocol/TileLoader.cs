using TheGame.GameFolder;
using System.IO;
using System.Text.Json;

namespace TheGame.Protocol
{
    public class TileLoader
    {
        public static Tile LoadTiles(string filePath)
        {
            string json = File.ReadAllText(filePath);
            Tile tile = JsonSerializer.Deserialize<Tile>(json);
            return tile;
        }
    }
}
