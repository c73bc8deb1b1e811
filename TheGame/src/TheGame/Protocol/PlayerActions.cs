/*
 * Turns player input into commands for the server. Each method serializes an anonymous object with
 * a "command" field to JSON and awaits NetworkManager.SendMessageAsync. CastSpell first asks the
 * UI whether a cast may start and starts the cast bar.
 */
using CTC;
using Microsoft.Xna.Framework;
using Newtonsoft.Json;
using TheGame.Network;

namespace TheGame.Protocol
{
    public class PlayerActions
    {
        private readonly UI.GameUI gameUI;
        private readonly NetworkManager networkManager;

        public PlayerActions(NetworkManager networkManager, UI.GameUI gameUI)
        {
            this.networkManager = networkManager;
            this.gameUI = gameUI;
        }

        /// <summary>
        /// The string is sent as given, with no JSON wrapping.
        /// </summary>
        public async Task SendCommand(string command)
        {
            await networkManager.SendMessageAsync(command);
        }

        /// <summary>
        /// Sends a move command
        /// </summary>
        public async Task SendMove(Direction direction)
        {
            // The direction is sent as its enum name.
            var moveCommand = new
            {
                command = "move",
                dir = direction.ToString()
            };

            string jsonString = JsonConvert.SerializeObject(moveCommand);
            await networkManager.SendMessageAsync(jsonString);
        }

        public async Task CastSpell(string spellName)
        {
            // When the UI refuses the cast, nothing is sent.
            if (!gameUI.CanStartSpellCast(spellName))
                return;

            // With no player or spell list loaded, nothing is sent.
            if (networkManager.contentLoader._player?.Spells == null)
                return;

            foreach (var s in networkManager.contentLoader._player.Spells)
            {
                // Each spell with this name and a ChargeUp that parses as a TimeSpan starts the
                // cast bar; if none match, the command is still sent.
                if (s.SpellName == spellName && TimeSpan.TryParse(s.ChargeUp, out var totalTime))
                {
                    float castTimeInSeconds = (float)totalTime.TotalSeconds;
                    gameUI.StartSpellCasting(castTimeInSeconds);
                }
            }

            // The target is whatever Renderer.targetid holds when this runs.
            string jsonString = JsonConvert.SerializeObject(new
            {
                command = "castSpell",
                spellName = spellName,
                targetId = Renderer.targetid
            });

            await networkManager.SendMessageAsync(jsonString);
        }
        public async Task Attack(uint targetId)
        {
            string jsonString = JsonConvert.SerializeObject(new { command = "attack", targetId = targetId });
            await networkManager.SendMessageAsync(jsonString);
        }

        public async Task UseItem(int itemId)
        {
            string jsonString = JsonConvert.SerializeObject(new { command = "useItem", itemId = itemId });
            await networkManager.SendMessageAsync(jsonString);
        }

        public async Task InvitePlayer(string targetName)
        {
            string jsonString = JsonConvert.SerializeObject(new {
                command = "party",
                subCommand = "invite",
                targetName = targetName
            });

            await networkManager.SendMessageAsync(jsonString);
        }

        /// <summary>
        /// Moves or stacks an item (FromPos / ToPos) when dragging onto the map.
        /// </summary>
        public async Task MoveItem(int itemId, int fromX, int fromY, int fromZ, int toX, int toY, int toZ, int count = 1)
        {
            // Anonymous members named after parameters use those parameter names as JSON keys.
            string jsonString = JsonConvert.SerializeObject(new
            {
                command = "moveItem",
                itemId,
                fromX,
                fromY,
                fromZ,
                toX,
                toY,
                toZ,
                count
            });
            await networkManager.SendMessageAsync(jsonString);
        }
    }
}
