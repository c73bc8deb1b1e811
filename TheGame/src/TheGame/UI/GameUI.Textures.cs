/*
 * Builds solid and rounded-rectangle textures pixel by pixel on the sprite batch's graphics
 * device. Each texture is stored in a dictionary keyed by its size and packed colors, so repeated
 * requests return the same Texture2D. The rounded version sorts every pixel into outside, border
 * or fill by testing it against an outer shape and a smaller inset inner shape.
 */
using TheGame.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace TheGame.UI;

public partial class GameUI
{
    private Texture2D CreateRoundedRectangleTexture(int width, int height, int radius, int borderThickness, Color fillColor, Color borderColor)
    {
        // Colors are keyed by PackedValue, so equal colors share one entry; a cache hit needs
        // every dimension and both colors to match.
        var key = (width, height, radius, borderThickness, fillColor.PackedValue, borderColor.PackedValue);
        if (_roundedRectTextureCache.TryGetValue(key, out var cachedTexture))
            return cachedTexture;

        var texture = new Texture2D(spriteBatch.GraphicsDevice, width, height);
        Color[] data = new Color[width * height];

        // The inner shape is the outer one shrunk by the border on each side; e.g. width 10 and
        // border 2 give innerWidth 6, while radius 1 and border 2 clamp innerRadius to 0. Max(1,
        // …) keeps the inner size positive when the border covers the whole width.
        int innerRadius = Math.Max(radius - borderThickness, 0);
        int innerWidth = Math.Max(1, width - borderThickness * 2);
        int innerHeight = Math.Max(1, height - borderThickness * 2);

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                bool insideOuter = IsInsideRoundedRect(x, y, width, height, radius);
                bool insideInner = false;

                // Pixels in the border band skip the inner test, so they get the border color
                // wherever they lie inside the outer shape.
                if (x >= borderThickness && x < width - borderThickness &&
                    y >= borderThickness && y < height - borderThickness)
                {
                    // Coordinates are shifted by the border so the inner shape is tested from its
                    // own origin.
                    insideInner = IsInsideRoundedRect(x - borderThickness, y - borderThickness, innerWidth, innerHeight, innerRadius);
                }

                if (!insideOuter)
                {
                    data[x + y * width] = Color.Transparent; // outside
                }
                else if (!insideInner)
                {
                    data[x + y * width] = borderColor; // border
                }
                else
                {
                    data[x + y * width] = fillColor; // fill
                }
            }
        }

        texture.SetData(data);
        _roundedRectTextureCache[key] = texture;
        return texture;
    }
    private Texture2D CreateRectangleTexture(int width, int height, Color color)
    {
        // Non-positive and 1x1 sizes return _px with no allocation or caching.
        if (width <= 0 || height <= 0)
            return _px;

        if (width <= 1 && height <= 1)
            return _px;

        var key = (width, height, color.PackedValue);
        if (_rectangleTextureCache.TryGetValue(key, out var cachedTexture))
            return cachedTexture;

        Texture2D texture = new Texture2D(spriteBatch.GraphicsDevice, width, height);
        Color[] data = new Color[width * height];

        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                data[x + y * width] = color;

        texture.SetData(data);
        _rectangleTextureCache[key] = texture;

        return texture;

    }
}
