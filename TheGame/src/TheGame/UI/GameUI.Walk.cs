using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TheGame.Client;

namespace TheGame.UI
{
    public partial class GameUI
    {
        // Hunter's Mark is ended by the server (SpellDeactivation), not by its clock.
        private const int HunterMarkDurationMs = 10000;

        /// <summary>With Map Click on, walks to a clicked tile of a visible floor along a path from Pathfinder.</summary>
        private bool TryWalkToClickedTile(int x, int y, int z, int firstVisibleFloor, int lastVisibleFloor, bool showAllFloors, bool transparentFloors)
        {
            var player = _networkManager.contentLoader._player;
            // Map Click only walks on the player's own floor. Returning false leaves the click for
            // other handling.
            if (!_settings.MapClickEnabled || player == null || z != player.PosZ)
                return false;
            // Floors outside the visible range can be clicked only while all floors or transparent
            // floors are shown.
            if (!showAllFloors && !transparentFloors && (z < firstVisibleFloor || z > lastVisibleFloor))
                return false;

            var path = Pathfinder.FindPath(_networkManager.contentLoader, new Point(player.PosX, player.PosY), new Point(x, y), z);
            // An empty path means no route was found, so the click is not consumed.
            if (path.Count == 0)
                return false;
            _playerInput.WalkPath(path);
            return true;
        }

        private void DrawOutlinedText(SpriteBatch batch, SpriteFont font, string text, Vector2 position, Color color)
        {
            // Black copies drawn one pixel left, right, up and down form the outline. The coloured
            // text must come last so it sits on top.
            foreach (var offset in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
                batch.DrawString(font, text, position + offset, Color.Black);
            batch.DrawString(font, text, position, color);
        }
    }
}
