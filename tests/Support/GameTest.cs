using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using TheGame;
using TheGame.UI;
using Xunit;

namespace Alvatro.Tests.Support
{
    /// <summary>
    /// A test of the running game: the hidden Game1 of <see cref="GameFixture"/>, logged in, its windows closed,
    /// input fed through PlayerInput as Game1 does, and the peer recording what is sent.
    /// </summary>
    [Collection("Game")]
    public abstract class GameTest
    {
        protected readonly GameFixture _fixture;
        protected readonly Game1 _game;
        protected GameUI UI => _game.gameUI;

        protected GameTest(GameFixture fixture)
        {
            _fixture = fixture;
            _game = fixture.Game;
            fixture.LogIn();
            fixture.Run(() =>
            {
                GameUI.DrawOpenSpellsbool = GameUI.Drawequipment = GameUI.DrawQuestLog = GameUI.DrawFriendsList = false;
                UI.IsMenuOpen = false;
                UI.showContextMenu = UI.showPartyContextMenu = false;
                GameUI.DrawNpcinteraction = false;
                UI.Drawlootopen = false;
                UI.isMouseSettingsOpen = false;
                _game.RunOneFrame();
            });
            // An all-released update makes the next input a fresh change for PlayerInput.
            Input(new KeyboardState(), new MouseState());
        }

        internal static T Get<T>(object target, string name)
        {
            // GetField sees only fields of the object's runtime type, not private fields of its
            // bases. An unknown name makes this throw.
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);
        }

        internal static void Set(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
        }

        protected void Input(KeyboardState keyboard, MouseState mouse)
        {
            // A fixed one-minute total and 16 ms elapsed give every update the same one-frame
            // step, whatever the wall clock says.
            _fixture.Run(() => _game.playerInput.Update(new GameTime(TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(16)), keyboard, mouse));
        }

        protected void Press(Keys key)
        {
            Input(new KeyboardState(key), new MouseState());
            Input(new KeyboardState(), new MouseState());
        }

        protected static MouseState Mouse(Point at, bool left = false, bool right = false)
        {
            return new MouseState(at.X, at.Y, 0, left ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
                right ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released);
        }

        protected void Click(Point at, bool right = false)
        {
            Input(new KeyboardState(), Mouse(at));
            // The press sits between two released frames at the same point, so PlayerInput sees
            // both the press and the release there. The right flag swaps which button goes down.
            Input(new KeyboardState(), Mouse(at, !right, right));
            Input(new KeyboardState(), Mouse(at));
        }

        /// <summary>The screen point in the middle of the tile (dx, dy) away from the player.</summary>
        protected static Point Tile(int dx, int dy)
        {
            // With tiles of 32 pixels, (1, 0) gives the frame centre plus 16 in x and minus 16 in
            // y.
            return new Point(Game1._frameArea.Center.X + 32 * dx - 16, Game1._frameArea.Center.Y + 32 * dy - 16);
        }

        /// <summary>Reads what the game sent until a line holds the text.</summary>
        protected string Sent(string containing)
        {
            var skipped = new List<string>();
            // Each wait allows up to 5 seconds. Lines without the text are consumed and only
            // reported if nothing matches.
            while (_fixture.SentLines.TryTake(out string line, TimeSpan.FromSeconds(5)))
            {
                if (line.Contains(containing))
                    return line;
                skipped.Add(line);
            }
            throw new Xunit.Sdk.XunitException($"nothing sent holding {containing}; sent: {string.Join(" | ", skipped)}");
        }

        protected void Serve(string type, object payload, Func<bool> applied)
        {
            _fixture.PeerWriter.WriteLine(GameFixture.ServerLine(type, payload));
            _fixture.RunFramesUntil(applied);
        }

        /// <summary>Sends a server line that is the JSON of a class with its own Type and runs frames until it is applied.</summary>
        protected void ServeOwn(object line, Func<bool> applied)
        {
            _fixture.PeerWriter.WriteLine(JsonConvert.SerializeObject(line));
            _fixture.RunFramesUntil(applied);
        }

        /// <summary>Holds the keys (none: releases them) in the list SDL's key events fill, and runs a frame: what Keyboard.GetState reads.</summary>
        protected void Hold(params Keys[] keys)
        {
            // Keyboard keeps this static list; with no keys it is emptied, which releases
            // everything.
            var held = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            _fixture.Run(() =>
            {
                // It is cleared and refilled right before the frame, so that frame reads exactly
                // these keys.
                held.Clear();
                held.AddRange(keys);
                _game.RunOneFrame();
            });
        }

        /// <summary>
        /// Presses or releases the pointer's left button over a point of the window, for what the game polls through Mouse.GetState(),
        /// then runs the platform's event loop as Game.Run does before each frame, so that the game sees it.
        /// </summary>
        protected void LeftButton(Point at, string upOrDown)
        {
            _fixture.Run(() => Microsoft.Xna.Framework.Input.Mouse.SetPosition(at.X, at.Y));
            // The pointer is moved first so the xdotool event lands at that point. Waiting for
            // exit queues the event before the loop drains it.
            using (var xdotool = System.Diagnostics.Process.Start("xdotool", "mouse" + upOrDown + " 1"))
                xdotool.WaitForExit();
            _fixture.Run(() =>
            {
                var platform = typeof(Microsoft.Xna.Framework.Game).GetField("Platform", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_game);
                platform.GetType().GetMethod("SdlRunLoop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(platform, null);
            });
        }
    }
}
