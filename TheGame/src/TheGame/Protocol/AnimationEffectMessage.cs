/*
 * Plain data holders describe an animation effect: a kind string, start tile, effect number,
 * affected tiles, a health value, direction, a creature id to follow and a loop duration.
 */
using System.Collections.Generic;

namespace TheGame.Protocol
{
    public class AnimationEffectMessage
    {
        public string Type { get; set; }
        public EffectPosition StartPosition { get; set; }
        public int Effect { get; set; }
        public List<EffectPosition> Coordinates { get; set; }
        public int UpdatedHealth { get; set; }
        public string Direction { get; set; }
        public string TrackCreatureId { get; set; }
        public int LoopDurationMs { get; set; }
    }

    /// <summary>
    /// A tile position as three integers, with no validation or conversion of its own.
    /// </summary>
    public class EffectPosition
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }
}
