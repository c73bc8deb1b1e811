/*
 * Two plain data classes: a message carrying string Type and Data, and a light level with its
 * color.
 */
using System.Text.Json.Serialization;
using CTC;

namespace TheGame.Protocol
{
    public class ServerMessage
    {
        public string Type { get; set; }
        public string Data { get; set; }
    }
    
    public class PlayerLightMessage
    {
        public int LightLevel { get; set; }
        public int LightColor { get; set; }
    }
}
