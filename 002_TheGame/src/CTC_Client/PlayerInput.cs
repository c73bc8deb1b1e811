using System;
using System.Collections.Generic;
using CTC;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using TheGame.Game;
using TheGame.Network;
using TheGame.Protocol;
using TheGame.UI;
using TheGame.UI.Framework;

namespace TheGame.Client
{
    /// <summary>Turns the keyboard and mouse into game actions.</summary>
    public class PlayerInput
    {
        public static bool chatActive;

        private const double MoveRepeatMs = 200;

        private readonly PlayerActions _playerActions;
        private readonly NetworkManager _networkManager;
        private readonly GameSettings _settings;
        private readonly GameUI _gameUI;
        private readonly ChatUI _chatUI;
        private readonly Queue<Direction> _walkPath = new Queue<Direction>();
        private Point _walkNextPosition;
        private KeyboardState _previousKeyboard;
        private MouseState _previousMouse;
        private double _moveCooldownMs;
        private bool _chatClosedThisFrame;

        public PlayerInput(PlayerActions playerActions, NetworkManager networkManager, GameSettings settings, GameUI gameUI, ChatUI chatUI)
        {
            _playerActions = playerActions;
            _networkManager = networkManager;
            _settings = settings;
            _gameUI = gameUI;
            _chatUI = chatUI;
            _chatUI.ChatClosed += () => _chatClosedThisFrame = true;
        }

        public void Update(GameTime gameTime, KeyboardState keyboard, MouseState mouse)
        {
            if (IsNewKey(keyboard, Keys.Enter) && !chatActive && !_chatClosedThisFrame)
            {
                chatActive = true;
                _chatUI.ignoreNextTextInput = false;
            }
            _chatClosedThisFrame = false;

            if (!chatActive)
                UpdateMovement(gameTime, keyboard);

            bool leftDown = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
            bool rightDown = mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released;
            if (leftDown || rightDown)
                _gameUI.HandleMouseClick(mouse.Position, mouse, this, gameTime);

            int wheel = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
            if (wheel != 0 && _chatUI.ContainsPoint(mouse.Position))
                _chatUI.HandleScroll(Math.Sign(wheel));

            _previousKeyboard = keyboard;
            _previousMouse = mouse;
        }

        private bool IsNewKey(KeyboardState keyboard, Keys key)
        {
            return key != Keys.None && keyboard.IsKeyDown(key) && _previousKeyboard.IsKeyUp(key);
        }

        private void UpdateMovement(GameTime gameTime, KeyboardState keyboard)
        {
            _moveCooldownMs -= gameTime.ElapsedGameTime.TotalMilliseconds;
            Direction? direction = null;
            if (keyboard.IsKeyDown(_settings.MoveUpKey) || keyboard.IsKeyDown(_settings.MoveUpKeySecondary))
                direction = Direction.North;
            else if (keyboard.IsKeyDown(_settings.MoveDownKey) || keyboard.IsKeyDown(_settings.MoveDownKeySecondary))
                direction = Direction.South;
            else if (keyboard.IsKeyDown(_settings.MoveLeftKey) || keyboard.IsKeyDown(_settings.MoveLeftKeySecondary))
                direction = Direction.West;
            else if (keyboard.IsKeyDown(_settings.MoveRightKey) || keyboard.IsKeyDown(_settings.MoveRightKeySecondary))
                direction = Direction.East;

            if (direction.HasValue)
            {
                _walkPath.Clear();
                if (_moveCooldownMs <= 0)
                {
                    _moveCooldownMs = MoveRepeatMs;
                    _ = _playerActions.SendMove(direction.Value);
                }
                return;
            }

            // Walk a clicked path one step at a time, each step once the player stands where the last one led.
            var player = _networkManager.contentLoader._player;
            if (_walkPath.Count > 0 && player != null && player.PosX == _walkNextPosition.X && player.PosY == _walkNextPosition.Y)
                SendWalkStep();
        }

        /// <summary>Starts walking a path from Pathfinder.FindPath.</summary>
        public void WalkPath(Queue<Direction> path)
        {
            var player = _networkManager.contentLoader._player;
            _walkPath.Clear();
            foreach (var step in path)
                _walkPath.Enqueue(step);
            _walkNextPosition = new Point(player.PosX, player.PosY);
            SendWalkStep();
        }

        private void SendWalkStep()
        {
            var step = _walkPath.Dequeue();
            _walkNextPosition += step switch
            {
                Direction.North => new Point(0, -1),
                Direction.South => new Point(0, 1),
                Direction.West => new Point(-1, 0),
                _ => new Point(1, 0)
            };
            _ = _playerActions.SendMove(step);
        }

        public void CastSpellFromActionBar(string spellName)
        {
            _ = _playerActions.CastSpell(spellName);
        }

        public void SendMoveItemCommand(int itemId, int fromX, int fromY, int fromZ, int toX, int toY, int toZ, int count)
        {
            _ = _playerActions.MoveItem(itemId, fromX, fromY, fromZ, toX, toY, toZ, count);
        }

        public void SendPickupitemCommand(Location location, int uid, int itemId, int count, int otcontainerint)
        {
            _ = _networkManager.SendMessageAsync(JsonConvert.SerializeObject(new
            {
                command = "pickupItem",
                x = location?.X ?? 0,
                y = location?.Y ?? 0,
                z = location?.Z ?? 0,
                uid,
                itemId,
                count,
                otcontainerint
            }));
        }

        public void SendUseItemCommand(int itemId, int uid, int otcontainerint)
        {
            _ = _networkManager.SendMessageAsync(JsonConvert.SerializeObject(new { command = "useContainerItem", itemId, uid, otcontainerint }));
        }

        public void SendPickupGroundItemCommand(int itemId, int x, int y, int z, int count)
        {
            _ = _networkManager.SendMessageAsync(JsonConvert.SerializeObject(new { command = "pickupGroundItem", itemId, x, y, z, count }));
        }

        public void SendThrowItemCommand(string backpack, string position, int itemId, int count)
        {
            _ = _networkManager.SendMessageAsync(JsonConvert.SerializeObject(new { command = "throwItem", backpack, position, itemId, count }));
        }
    }
}
