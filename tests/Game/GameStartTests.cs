/*
 * Runs two checks against the game held by the shared fixture. The first logs in, runs a frame,
 * then presses and releases Up and expects a north move on the wire. The second saves settings to
 * storage and loads them back.
 */
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TheGame.Client;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>
    /// Names the same "Game" collection as NetworkManagerTests. xUnit therefore never runs the two
    /// classes in parallel, and both get the GameFixture through their constructors.
    /// </summary>
    [Collection("Game")]
    public class GameStartTests
    {
        private readonly GameFixture _fixture;

        public GameStartTests(GameFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void StartConnectsLogsInShowsTheWorldAndWalks()
        {
            var game = _fixture.Game;
            _fixture.LogIn();
            // The login line is compared as exact JSON text, so both key order and spacing count.
            Assert.Equal("{\"command\":\"login\",\"name\":\"Tester\"}", _fixture.LoginLine);
            // The player's X is read straight after login and before any frame runs.
            Assert.Equal(100, game.contentLoader._player.PosX);
            _fixture.Run(() => game.RunOneFrame());

            // Drains the lines that login and the first frame queued, so the TryTake below sees
            // only what the key presses send.
            while (_fixture.SentLines.TryTake(out _))
            {
            }
            // The key goes down in one update and up in the next. The move is checked only after
            // both, so the test holds whether the line is sent on press or on release.
            _fixture.Run(() => game.playerInput.Update(new GameTime(), new KeyboardState(Keys.Up), new MouseState()));
            _fixture.Run(() => game.playerInput.Update(new GameTime(), new KeyboardState(), new MouseState()));
            // TryTake with a timeout blocks for up to 5 s while it waits for the line.
            Assert.True(_fixture.SentLines.TryTake(out string sent, TimeSpan.FromSeconds(5)));
            Assert.Equal("{\"command\":\"move\",\"dir\":\"North\"}", sent);
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
            // Load, change, Save, then Load again: the second object must carry the edited values.
            // ServerPort, which is left untouched, must survive the round trip unchanged.
            var settings = GameSettings.Load();
            settings.ActionbarKey12 = Keys.F2;
            settings.AssignedSpells[12] = "Heal";
            settings.MapClickEnabled = false;
            settings.Save();

            var loaded = GameSettings.Load();
            Assert.Equal(Keys.F2, loaded.ActionbarKey12);
            Assert.Equal("Heal", loaded.AssignedSpells[12]);
            Assert.False(loaded.MapClickEnabled);
            Assert.Equal(settings.ServerPort, loaded.ServerPort);
        }
    }
}
