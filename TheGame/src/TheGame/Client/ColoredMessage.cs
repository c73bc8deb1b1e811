/*
 * A line of text paired with the color it is drawn in.
 */
using Microsoft.Xna.Framework;

namespace TheGame.Client
{
    public class ColoredMessage
    {
        public string Text { get; set; }
        public Color Color { get; set; }

        public ColoredMessage(string text, Color color)
        {
            Text = text;
            Color = color;
        }
    }
}
