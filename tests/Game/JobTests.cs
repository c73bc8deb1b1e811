/*
 * Drives single features of the running game through GameTest's helpers. Server lines go in
 * through Serve or ServeOwn, and each waits on a condition that the frames must bring about;
 * clicks, key holds and typed text go in as input. Private fields of GameUI, ChatUI, PlayerInput
 * and the animation manager are read and written by their string names through Get and Set. A
 * renamed field therefore fails these tests at run time, not at compile time. Tests that change
 * state the game keeps between tests (settings, key bindings, window position, the walk path, drag
 * state) put it back before they end.
 */
using System.Reflection;
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TheGame.Client;
using TheGame.Game;
using TheGame.GameFolder;
using TheGame.Protocol;
using TheGame.UI;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>The jobs of messages, walking, buffs, effects, rewards, chat, friends and the settings windows, through the running game: input or the peer's lines in, what the job computes out.</summary>
    public class JobTests : GameTest
    {
        public JobTests(GameFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void SystemMessageShowsInItsColourUntilItsTimeIsUp()
        {
            // The text is waited for first. The colour is checked only afterwards, once the
            // message is known to have been applied.
            ServeOwn(new { Type = "SystemMessage", Text = "You are hungry.", Color = "yellow" },
                () => Get<string>(UI, "_currentSystemMessage") == "You are hungry.");
            Assert.Equal(Color.Yellow, Get<Color>(UI, "_currentSystemMessageColor"));

            // Moving the display timer close to its end lets the next frames clear the message
            // without waiting out its whole time in real time.
            Set(UI, "_systemMessageDisplayTime", 4.9f);
            _fixture.RunFramesUntil(() => Get<string>(UI, "_currentSystemMessage") == null);
        }

        [Fact]
        public void MapClickWalksTheFirstStepOfThePathOnlyWhenOn()
        {
            // Keeps the user's setting so it can be restored at the end.
            bool mapClick = _game.settings.MapClickEnabled;
            _game.settings.MapClickEnabled = false;
            // With map click off, a click two tiles south must send nothing. Had it sent, a South
            // move would sit among the sent lines ahead of the West one.
            Click(Tile(0, 2));
            _game.settings.MapClickEnabled = true;
            // Two tiles west gives a path of two steps, and only the first West step is expected
            // on the wire.
            Click(Tile(-2, 0));
            Assert.Equal("{\"command\":\"move\",\"dir\":\"West\"}", Sent("\"move\""));

            _game.settings.MapClickEnabled = mapClick;
            // The remaining step is still queued in PlayerInput. Clearing it stops the player from
            // walking on during later tests.
            Get<Queue<CTC.Direction>>(_game.playerInput, "_walkPath").Clear();
        }

        [Fact]
        public void SpellActivationShowsTheBuffAndSpellDeactivationRemovesIt()
        {
            // Holds the live dictionary, so the conditions below see entries as frames add and
            // remove them.
            var buffs = Get<System.Collections.IDictionary>(UI, "_activeBuffs");
            ServeOwn(new { Type = "SpellActivation", Id = 41, PlayerId = 1, SpellName = "Heal", DurationMs = 60000, IsBuff = true },
                () => buffs.Contains("Heal"));
            // A non-empty icon rectangle shows that the buff found an icon for its spell name.
            Assert.False(Get<Rectangle>(buffs["Heal"], "IconRect").IsEmpty);

            // The deactivation carries only Id and PlayerId, so the "Heal" entry has to be found
            // through activation Id 41.
            ServeOwn(new { Type = "SpellDeactivation", Id = 41, PlayerId = 1 }, () => !buffs.Contains("Heal"));
        }

        [Fact]
        public void EffectsAndProjectilesReachTheAnimationManagerAtTheirTiles()
        {
            var animations = _game.animationManager;
            NewMagicEffect[] effects = null;
            // A frame that caught up on a pause could play the effect (0.3 s) or the flight (0.4 s) out before it is drawn.
            _fixture.Run(() => _game.ResetElapsedTime());
            // Effect 3 lands on two tiles, one east and one south-east of the player at 100,100,7,
            // so the snapshot must hold two entries.
            ServeOwn(new { Type = "AnimationEffect", Effect = 3, StartPosition = new { X = 101, Y = 100, Z = 7 },
                Coordinates = new[] { new { X = 101, Y = 100, Z = 7 }, new { X = 101, Y = 101, Z = 7 } } },
                () => (effects = animations.GetMagicEffectsSnapshot()).Length == 2);
            // An effect is drawn up and left of its point, the bottom-right corner of its tile.
            Assert.Equal(Tile(1, 0) + new Point(16, 16), effects[0].Position.ToPoint());
            Assert.Equal(Tile(1, 1) + new Point(16, 16), effects[1].Position.ToPoint());

            _fixture.Run(() => _game.ResetElapsedTime());
            // A projectile flies from the player's tile to the tile three east on the same row.
            ServeOwn(new { Type = "Projectile", ProjectileType = 2, FromX = 100, FromY = 100, FromZ = 7, ToX = 103, ToY = 100, ToZ = 7 },
                () => animations.ActiveProjectilesCount > 0);
            // This is the draw rectangle of the projectile frame last drawn. Its centre must sit
            // on the path's row and somewhere between the start and end tiles, because the flight
            // may be only partway along.
            Point drawn = Get<Rectangle>(animations, "_projectileDrawRect").Center;
            Assert.Equal(Tile(0, 0).Y, drawn.Y);
            Assert.InRange(drawn.X, Tile(0, 0).X, Tile(3, 0).X);
        }

        [Fact]
        public void AClickOnAQuestRewardSendsThatChoice()
        {
            // Two item rewards and no text options. The label of the chosen reward is what goes
            // back in the response.
            var rewards = new[]
            {
                new NpcItemOption { ItemId = 2376, SpriteID = 2376, ItemName = "sword", Label = "sword", ExperienceAmount = 50 },
                new NpcItemOption { ItemId = 2386, SpriteID = 2386, ItemName = "axe", Label = "axe", ExperienceAmount = 50 }
            };
            // Waits until the NPC window is flagged for drawing and a frame has laid out both
            // reward rectangles.
            Serve("NpcInteraction", new { Typeofnpc = "QuestGiver", Message = "Well done! Choose your reward.", Options = new string[0], ItemOptions = rewards },
                () => GameUI.DrawNpcinteraction && UI.optionRectangles.Count == 2);
            // Index 1 is the second reward, the axe, so its label must be sent rather than the
            // sword's.
            Click(UI.optionRectangles[1].Center);
            Assert.Contains("\"option\":\"axe\"", Sent("npcResponse"));
            // Closes the window so the static draw flag does not carry into later tests.
            _fixture.Run(() => UI.CloseNpcInteraction());
        }

        [Fact]
        public void ChatSendsTheTypedLineNotAnEmptyOneAndShowsTheServersLineInItsTab()
        {
            // Three Enters come before any text: the first opens the chat, the second submits an
            // empty line that must not be sent, and the third reopens it for "hello".
            Enter();
            Enter();
            Enter();
            Type("hello");
            Enter();
            Assert.Contains("\"Message\":\"hello\"", Sent("\"action\":\"chat\""));
            // Sending the line closes chat input.
            Assert.False(PlayerInput.chatActive);

            // Serving the channel list gives channel 5 its own message list. Default is id 1.
            Serve("ChatChannels", new[] { new { Id = 1, Name = "Default" }, new { Id = 5, Name = "Trade" } },
                () => Get<Dictionary<int, List<ColoredMessage>>>(_game.chatUI, "channelMessages").ContainsKey(5));
            var messages = Get<Dictionary<int, List<ColoredMessage>>>(_game.chatUI, "channelMessages");
            // A message for channel 5 lands only in that tab, formatted as the sender, a colon and
            // the text.
            Serve("ChatMessage", new { ChannelId = 5, Sender = "Bob", Message = "selling rope" }, () => messages[5].Count == 1);
            Assert.Equal("Bob: selling rope", messages[5][0].Text);
            Assert.Empty(messages[1]);

            // With Trade as the active tab, the next typed line must be sent with ChannelId 5.
            _game.chatUI.ActiveChannelId = 5;
            Enter();
            Type("buying rope");
            Enter();
            // The trailing comma pins the value to exactly 5, so that 50 would not match.
            Assert.Contains("\"ChannelId\":5,", Sent("buying rope"));
        }

        [Fact]
        public void APressOnASpellbookIconAfterABlankEntryDragsThatSpell()
        {
            // The first spell has an empty name, yet the list still holds two entries. Index 1 of
            // the icon rectangles must therefore belong to Fire Ball.
            Serve("PlayerSpells", new { Spells = new[] { new { SpellName = "" }, new { SpellName = "Fire Ball" } } },
                () => Get<List<Spell>>(UI, "_openSpells").Count == 2);
            _fixture.Run(() =>
            {
                // Opens the spellbook and draws one frame so its icon rectangles are laid out.
                GameUI.DrawOpenSpellsbool = true;
                _game.RunOneFrame();
            });
            Point icon = Get<List<Rectangle>>(UI, "_openSpellRects")[1].Center;
            // A left press over the second icon must start a drag that carries Fire Ball's icon.
            Input(new KeyboardState(), Mouse(icon, left: true));
            Assert.True(Get<bool>(UI, "isDragging"));
            Assert.Same(UI.spellIcons["Fire Ball"], Get<object>(UI, "draggedIcon"));
            // Ends the drag by hand so no dragged icon carries into later tests.
            Set(UI, "isDragging", false);
        }

        [Fact]
        public void FriendsAddSendsTheTypedNameAndRemoveAsksFirst()
        {
            // Opens the friends window so that the frames serving the list also lay out its
            // entries and buttons.
            GameUI.DrawFriendsList = true;
            Serve("FriendList", new[] { new { PlayerId = 7, Name = "Carol", IsOnline = false } },
                () => Get<List<(Rectangle, FriendInfo)>>(UI, "friendEntryRectangles").Count == 1);
            Click(Get<Rectangle>(UI, "addFriendButtonRect").Center);
            // Shift with B gives a capital B. Each Hold with no keys releases everything, so every
            // letter is one press and release.
            Hold(Keys.LeftShift, Keys.B);
            Hold();
            Hold(Keys.O);
            Hold();
            Hold(Keys.B);
            Hold();
            // Confirming sends the add request with the typed name, and the friends window stays
            // open.
            Click(Get<Rectangle>(UI, "addFriendDialogConfirmRect").Center);
            Assert.Contains("\"PlayerName\":\"Bob\"", Sent("\"Action\":\"add\""));
            Assert.True(GameUI.DrawFriendsList);

            // A right click on Carol's entry opens her context menu, and the frame after it lays
            // out the menu rectangle.
            Click(Get<List<(Rectangle, FriendInfo)>>(UI, "friendEntryRectangles")[0].Item1.Center, right: true);
            _fixture.Run(() => _game.RunOneFrame());
            Rectangle menu = Get<Rectangle>(UI, "friendContextMenuRect");
            // A point 5 px inside the menu's bottom-left picks its last entry. That entry must
            // open the remove confirmation instead of sending at once.
            Click(new Point(menu.X + 5, menu.Bottom - 5));
            Assert.True(UI.IsFriendRemoveConfirmationOpen);
            // A frame draws the confirmation so its button rectangle is set before the click.
            _fixture.Run(() => _game.RunOneFrame());
            Click(Get<Rectangle>(UI, "friendRemoveConfirmButtonRect").Center);
            Assert.Contains("\"PlayerName\":\"Carol\"", Sent("\"Action\":\"remove\""));
        }

        [Fact]
        public void RebindingAWindowHotkeySavesItAndTheNewKeyOpensTheWindow()
        {
            // Keeps the bound key so it can be restored and saved at the end.
            Keys before = _game.settings.OpenSpellsHotkey;
            OpenSettings(0);
            // Clicking the field starts listening for a key, and holding K and then releasing
            // binds it.
            Click(Get<Rectangle>(UI, "openSpellsHotkeyRect").Center);
            Hold(Keys.K);
            Hold();
            // Reading from storage shows that the binding was saved, not only changed in memory.
            Assert.Equal(Keys.K, GameSettings.Load().OpenSpellsHotkey);

            // Closes the hotkey settings window so the K press reaches the hotkey handling.
            Set(UI, "isHotkeysSettingsOpen", false);
            Press(Keys.K);
            Assert.True(GameUI.DrawOpenSpellsbool);
            _game.settings.OpenSpellsHotkey = before;
            _game.settings.Save();
        }

        [Fact]
        public void RebindingAMoveKeySavesItButRefusesAKeyBoundElsewhere()
        {
            Keys before = _game.settings.MoveUpKey;
            OpenSettings(1);
            Click(Get<Rectangle>(UI, "moveUpKeyRect").Center);
            // Tries the key already bound to opening spells. MoveUpKey must stay unchanged and the
            // field must keep waiting for another key.
            Hold(_game.settings.OpenSpellsHotkey);
            Hold();
            Assert.Equal(before, _game.settings.MoveUpKey);
            Assert.True(UI.IsChangingAnyKeyBinding());

            Hold(Keys.K);
            Hold();
            // After the refused key, K is accepted and saved to storage.
            Assert.Equal(Keys.K, GameSettings.Load().MoveUpKey);
            Set(UI, "isKeyboardSettingsOpen", false);
            _game.settings.MoveUpKey = before;
            _game.settings.Save();
        }

        [Fact]
        public void DraggingAWindowByItsTitleBarMovesIt()
        {
            // Opens the friends window and draws it so its position is set.
            GameUI.DrawFriendsList = true;
            _fixture.Run(() => _game.RunOneFrame());
            var start = Get<Vector2>(UI, "friendsListWindowPosition");
            // A point 20 px right and 15 px down from the window's top-left is used as the
            // title-bar grip.
            Point grip = start.ToPoint() + new Point(20, 15);
            try
            {
                // Presses the button, then runs a frame with the pointer moved 40 left and 30
                // down. The release sits in finally so a failed step never leaves the button held
                // for later tests.
                LeftButton(grip, "down");
                _fixture.Run(() => _game.RunOneFrame());
                _fixture.Run(() =>
                {
                    Microsoft.Xna.Framework.Input.Mouse.SetPosition(grip.X - 40, grip.Y + 30);
                    _game.RunOneFrame();
                });
            }
            finally
            {
                LeftButton(grip + new Point(-40, 30), "up");
            }
            _fixture.Run(() => _game.RunOneFrame());
            // The window must move by exactly the pointer's offset, so the grip stays at the same
            // point inside the window.
            Assert.Equal(start + new Vector2(-40, 30), Get<Vector2>(UI, "friendsListWindowPosition"));
            // Puts the window back where it started.
            Set(UI, "friendsListWindowPosition", start);
        }

        /// <summary>Text as the window's TextInput event brings it.</summary>
        private void Type(string text)
        {
            // OnTextInput is not public on GameWindow, so it is looked up by reflection and
            // invoked as the platform would raise TextInput.
            var onTextInput = typeof(GameWindow).GetMethod("OnTextInput", BindingFlags.Instance | BindingFlags.NonPublic);
            _fixture.Run(() =>
            {
                // Raises one event per character, in order, inside a single run on the game
                // thread.
                foreach (char c in text)
                    onTextInput.Invoke(_game.Window, new object[] { new TextInputEventArgs(c) });
            });
        }

        /// <summary>Enter as the game gets it: its text '\r' when the key goes down, then the key at the next update.</summary>
        private void Enter()
        {
            Type("\r");
            Press(Keys.Enter);
        }

        /// <summary>Esc, then a button of the game menu (0 Hotkeys, 1 Keyboard Settings), and a frame that draws its window.</summary>
        private void OpenSettings(int menuButton)
        {
            Press(Keys.Escape);
            // This frame lays out the menu's button rectangles, which the click below needs.
            _fixture.Run(() => _game.RunOneFrame());
            Click(Get<List<Rectangle>>(UI, "menuButtonRectangles")[menuButton].Center);
            _fixture.Run(() => _game.RunOneFrame());
        }
    }
}
