/*
 * Turns each frame's keyboard and mouse into game actions by comparing them with the previous
 * frame's states, which are stored at the end of Update. Update must therefore run exactly once
 * per frame with fresh states. Enter opens chat. Shortcut keys toggle windows and cast action-bar
 * spells. Held direction keys, or a path clicked on the minimap, send steps. A mouse press goes
 * first to HandleWorldClick and reaches GameUI only when that method does not use it. A press on a
 * moveable ground item stays pending until a later frame shows whether it was a click or a drag.
 * Sends are not awaited. They go through PlayerActions or as JSON built from anonymous objects,
 * whose property names become the message keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
        /// <summary>
        /// Static, so Game1 can pass it to ChatUI each frame. Here it is only set to true, when
        /// Enter opens chat.
        /// </summary>
        public static bool chatActive;

        /// <summary>
        /// While a direction key is held, one step is sent every 200 ms.
        /// </summary>
        private const double MoveRepeatMs = 200;
        private const int PartyMenuWidth = 120;
        /// <summary>
        /// Threshold on the Manhattan distance from the press point. Moving 3 px right and 3 px
        /// down gives 6, which starts a drag.
        /// </summary>
        private const int DragStartPixels = 5;

        private readonly PlayerActions _playerActions;
        private readonly NetworkManager _networkManager;
        private readonly GameSettings _settings;
        private readonly GameUI _gameUI;
        private readonly ChatUI _chatUI;
        /// <summary>
        /// Steps of a clicked path still to send. _walkNextPosition is the tile the player must
        /// reach before the next step goes out.
        /// </summary>
        private readonly Queue<Direction> _walkPath = new Queue<Direction>();
        private Point _walkNextPosition;
        private KeyboardState _previousKeyboard;
        private MouseState _previousMouse;
        private double _moveCooldownMs;
        /// <summary>
        /// Set by ChatUI's ChatClosed event and cleared after one Update has read it, so Enter
        /// cannot reopen chat in that Update.
        /// </summary>
        private bool _chatClosedThisFrame;
        private bool _shortcutsBlocked;
        /// <summary>
        /// Mouse state of a pending press on a moveable ground item, or null when there is none.
        /// _groundPressTile is the tile under that press.
        /// </summary>
        private MouseState? _groundPress;
        private Point _groundPressTile;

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
            // Typing, rebinding and friend dialogs take the keys; the key that ends one opens nothing (shortcuts wait a frame).
            bool blocked = chatActive || _gameUI.isAssigningHotkey || _gameUI.IsChangingAnyKeyBinding() || _gameUI.IsAddFriendDialogOpen
                || _gameUI.IsEditFriendDialogOpen || _gameUI.IsFriendRemoveConfirmationOpen;
            // Enter opens chat only when nothing blocks input now or in the last frame and chat
            // did not just close.
            if (IsNewKey(keyboard, Keys.Enter) && !blocked && !_shortcutsBlocked && !_chatClosedThisFrame)
            {
                chatActive = true;
                _chatUI.ignoreNextTextInput = false;
            }
            _chatClosedThisFrame = false;

            // While a hotkey is being assigned, keys go to the assignment instead of the
            // shortcuts, so the key being bound does not also cast.
            if (_gameUI.isAssigningHotkey)
                AssignActionBarHotkey(keyboard);
            else if (!blocked && !_shortcutsBlocked)
                UpdateShortcuts(keyboard);
            // Stored for the next frame. In the frame a dialog closes, blocked is false but this
            // is still true, so the key that closed the dialog triggers no shortcut.
            _shortcutsBlocked = blocked;

            // Movement also pauses while the settings overlay is open.
            if (!blocked && !_gameUI.IsSettingsOverlayOpen())
                UpdateMovement(gameTime, keyboard);

            // A new click means the button is pressed now and was released in the previous frame.
            bool leftDown = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
            bool rightDown = mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released;
            // A pending ground press is resolved before new clicks are handled, so a press stored
            // this frame is first checked in the next frame.
            UpdateGroundPress(mouse, gameTime);
            if ((leftDown || rightDown) && !HandleWorldClick(mouse, leftDown))
                _gameUI.HandleMouseClick(mouse.Position, mouse, this, gameTime);

            // Only the sign is passed, negated: a delta of +120 calls HandleScroll(-1). The chat
            // scrolls one step per frame, whatever the size of the delta.
            int wheel = mouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;
            if (wheel != 0 && _chatUI.ContainsPoint(mouse.Position))
                _chatUI.HandleScroll(-Math.Sign(wheel));

            _previousKeyboard = keyboard;
            _previousMouse = mouse;
        }

        /// <summary>
        /// Keys.None never counts, so unbound settings keys cannot fire.
        /// </summary>
        private bool IsNewKey(KeyboardState keyboard, Keys key)
        {
            return key != Keys.None && keyboard.IsKeyDown(key) && _previousKeyboard.IsKeyUp(key);
        }

        /// <summary>Esc, the window hotkeys of the settings and the action-bar keys.</summary>
        private void UpdateShortcuts(KeyboardState keyboard)
        {
            // Each toggle flips only on the frame the key goes down, so holding the key changes
            // nothing more.
            if (IsNewKey(keyboard, Keys.Escape))
                _gameUI.IsMenuOpen = !_gameUI.IsMenuOpen;
            if (IsNewKey(keyboard, _settings.OpenSpellsHotkey))
                GameUI.DrawOpenSpellsbool = !GameUI.DrawOpenSpellsbool;
            if (IsNewKey(keyboard, _settings.OpenInventoryHotkey))
                _gameUI.ToggleAllBackpacksHotkey();
            if (IsNewKey(keyboard, _settings.OpenEquipmentHotkey))
                GameUI.Drawequipment = !GameUI.Drawequipment;
            if (IsNewKey(keyboard, _settings.OpenQuestLogHotkey))
                GameUI.DrawQuestLog = !GameUI.DrawQuestLog;
            if (IsNewKey(keyboard, _settings.OpenFriendsListHotkey))
            {
                GameUI.DrawFriendsList = !GameUI.DrawFriendsList;
                // The friend list is refreshed only when it opens, not when it closes.
                if (GameUI.DrawFriendsList)
                    _gameUI.RequestFriendListRefresh();
            }

            // Slots 0 to 19 map to the one-based properties ActionbarKey1 to ActionbarKey20, found
            // by name through reflection, so those property names must stay as they are.
            for (int slot = 0; slot < 20; slot++)
            {
                var key = (Keys)typeof(GameSettings).GetProperty($"ActionbarKey{slot + 1}").GetValue(_settings);
                // Slots with no spell name, or an empty one, do nothing.
                if (IsNewKey(keyboard, key) && _gameUI.assignedSpellNames.TryGetValue(slot, out string spellName) && !string.IsNullOrEmpty(spellName))
                    CastSpellFromActionBar(spellName);
            }
        }

        /// <summary>After the action-bar menu's Assign/Edit Hotkey, the next key pressed is bound to the slot.</summary>
        private void AssignActionBarHotkey(KeyboardState keyboard)
        {
            // Keys that were already held before this frame are skipped. Only the first newly
            // pressed key is taken.
            foreach (var key in keyboard.GetPressedKeys())
            {
                if (!IsNewKey(keyboard, key))
                    continue;
                // The slot index is found by matching the stored rectangle. With no icon in that
                // slot, or no match (-1), assignment mode just ends without a binding.
                int slot = _gameUI.spellSlotRectangles.IndexOf(_gameUI.hotkeyAssignmentSlot);
                if (_gameUI.assignedIcons.TryGetValue(slot, out var icon))
                    _gameUI.HandleHotkeyAssignment(key, icon);
                else
                    _gameUI.isAssigningHotkey = false;
                return;
            }
        }

        /// <summary>The clicks GameUI.HandleMouseClick leaves out; true when the click was used here.</summary>
        private bool HandleWorldClick(MouseState mouse, bool leftDown)
        {
            Point position = mouse.Position;
            // Any click closes the action-bar menu. A left click is used up, and inside the menu
            // it picks an option. A right click is passed on to GameUI.
            if (_gameUI.showContextMenu)
            {
                _gameUI.showContextMenu = false;
                if (leftDown && _gameUI.contextMenuRectangle.Contains(position))
                    ChooseActionBarMenuOption(position);
                return leftDown;
            }
            // With the settings overlay open, only a left click on the loot button in mouse
            // settings is handled here. It toggles Left and Right and saves at once.
            if (_gameUI.IsSettingsOverlayOpen())
            {
                if (!leftDown || !_gameUI.isMouseSettingsOpen || !_gameUI.lootButtonRect.Contains(position))
                    return false;
                _settings.LootButton = _settings.LootButton == "Right" ? "Left" : "Right";
                _settings.Save();
                return true;
            }

            var player = _networkManager.contentLoader._player;
            if (player == null || _gameUI.IsHandlingItemOrDrag || _gameUI.showPartyContextMenu || _gameUI.IsFriendContextMenuOpen)
                return false;
            // A left click on the minimap paths from the player's tile on the current floor. The
            // click is used up even when no path is found.
            if (leftDown && _gameUI.TryGetMinimapWalkTarget(position, out Point tile))
            {
                var path = Pathfinder.FindPath(_networkManager.contentLoader, new Point(player.PosX, player.PosY), tile, player.PosZ);
                if (path.Count > 0)
                    WalkPath(path);
                return true;
            }
            if (_gameUI.IsOverBlockingGUI(position))
                return false;

            // Left: a monster (not a player) to target; right: a player for the party menu, after the containers GameUI opens.
            if (!leftDown && _networkManager.OpenContainer.Any(c => _gameUI.IsMouseInInteractionArea(position, new Vector2(c.X, c.Y), Game1._frameArea, Game1.scaleFactor)))
                return false;
            // IsPlayer(c) != leftDown makes a left click match only non-players and a right click
            // match only players. Dead creatures are skipped.
            var creature = _gameUI.FindCreatureAtMouse(position, player.PosZ, c => !c.IsDead && _networkManager.IsPlayer(c) != leftDown);
            // A right click is used up only when the party menu actually opens. Otherwise GameUI
            // gets it.
            if (!leftDown)
                return creature != null && OpenPartyMenu(creature, position);
            // Ids that do not parse as uint fall through to the ground-item handling below.
            if (creature != null && uint.TryParse(creature.id, out uint targetId))
            {
                Renderer.targetid = targetId;
                _gameUI.SelectedCreatureForProfile = creature;
                _ = _playerActions.Attack(targetId);
                return true;
            }

            // A press on a moveable ground item waits: a drag moves the item, a release is a plain click.
            Vector2 world = _gameUI.MousePosToWorldPos(position, Game1._frameArea, Game1.scaleFactor);
            // The world position is truncated to a whole tile.
            _groundPressTile = new Point((int)world.X, (int)world.Y);
            // 0 means the tile has no moveable item, so the click goes to GameUI.
            if (_networkManager.contentLoader.GetTopMoveableItemInLocation(_groundPressTile.X, _groundPressTile.Y, player.PosZ) == 0)
                return false;
            _groundPress = mouse;
            return true;
        }

        private void UpdateGroundPress(MouseState mouse, GameTime gameTime)
        {
            if (_groundPress == null)
                return;
            var press = _groundPress.Value;
            // Released before moving past the threshold: the original press is replayed to GameUI
            // as a plain click at its first position.
            if (mouse.LeftButton == ButtonState.Released)
            {
                _groundPress = null;
                _gameUI.HandleMouseClick(press.Position, press, this, gameTime);
            }
            else if (Math.Abs(mouse.X - press.X) + Math.Abs(mouse.Y - press.Y) > DragStartPixels)
            {
                _groundPress = null;
                var loader = _networkManager.contentLoader;
                int x = _groundPressTile.X, y = _groundPressTile.Y, z = loader._player.PosZ;
                // The item is looked up again because the tile may have changed since the press.
                // The drag starts only if the item is still there.
                int itemId = loader.GetTopMoveableItemInLocation(x, y, z);
                if (itemId != 0)
                    _gameUI.SetMoveItemMode(true, itemId, x, y, z, loader.GetTopStackCountAt(x, y, z, itemId), loader.GetTopPickupableItemInLocation(x, y, z) != 0);
            }
        }

        /// <summary>
        /// The target is stored before the options are requested. With no options the menu stays
        /// shut, and the click goes to GameUI with the target left set.
        /// </summary>
        private bool OpenPartyMenu(Creature target, Point position)
        {
            _gameUI._contextMenuTargetPlayer = target;
            if (_gameUI.GetPartyContextOptions().Count == 0)
                return false;
            _gameUI.partyMenuPos = position.ToVector2();
            _gameUI.partyMenuRect = new Rectangle(position.X, position.Y, PartyMenuWidth, _gameUI.GetPartyContextMenuHeight());
            _gameUI.showPartyContextMenu = true;
            return true;
        }

        /// <summary>The menu opens where its slot was right-clicked, so its corner finds the slot.</summary>
        private void ChooseActionBarMenuOption(Point position)
        {
            // Option index is the offset into the menu divided by the height per option. For
            // example, a 60 px menu with 3 options gives 20 px each, so a click 45 px down picks
            // index 2.
            int index = (position.Y - _gameUI.contextMenuRectangle.Y) / (_gameUI.contextMenuHeight / _gameUI.contextMenuOptions.Length);
            Point corner = _gameUI.contextMenuPosition.ToPoint();
            int slot = _gameUI.spellSlotRectangles.FindIndex(r => r.Contains(corner));
            if (slot < 0)
                return;
            // Any option other than Clear Action Bar (re)assigns a hotkey, and only when the slot
            // has an icon.
            if (_gameUI.contextMenuOptions[index] == "Clear Action Bar")
                _gameUI.ClearActionBarSpell(_gameUI.spellSlotRectangles[slot]);
            else if (_gameUI.assignedIcons.ContainsKey(slot))
                _gameUI.AssignHotkey(_gameUI.spellSlotRectangles[slot]);
        }

        private void UpdateMovement(GameTime gameTime, KeyboardState keyboard)
        {
            // The cooldown counts down every frame and may go below zero.
            _moveCooldownMs -= gameTime.ElapsedGameTime.TotalMilliseconds;
            Direction? direction = null;
            // When several directions are held, North wins over South, South over West, and West
            // over East.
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
                // Holding a direction key cancels any clicked path.
                _walkPath.Clear();
                // A step goes out as soon as the cooldown runs out, then again every 200 ms. At -5
                // ms a move is sent and the cooldown is reset to 200.
                if (_moveCooldownMs <= 0)
                {
                    _moveCooldownMs = MoveRepeatMs;
                    _ = _playerActions.SendMove(direction.Value);
                }
                // Returns early so a path is not resumed while a key is held.
                return;
            }

            // Walk a clicked path one step at a time, each step once the player stands where the last one led.
            var player = _networkManager.contentLoader._player;
            // The next step is sent only once the player stands on the expected tile. If a step
            // never lands, the walk stays paused until a key or a new path clears it.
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
            // The expected tile starts at the player's current position, and the first step is
            // sent at once.
            _walkNextPosition = new Point(player.PosX, player.PosY);
            SendWalkStep();
        }

        private void SendWalkStep()
        {
            var step = _walkPath.Dequeue();
            // Moves the expected tile by one. Y grows southward, so North from (100,50) gives
            // (100,49). Any direction other than North, South or West counts as East.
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
            // A null location is sent as 0, 0, 0.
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
