/*
 * Reads the whole file at filePath into one string and deserializes it into a single Tile using
 * System.Text.Json default options.
 */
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
            return JsonSerializer.Deserialize<Tile>(json);
        }
    }
}
