using System.Net.Sockets;
using Alvatro.Tests.Support;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TheGame.Client;
using Xunit;

namespace Alvatro.Tests.Game
{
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
            var accept = _fixture.Server.AcceptTcpClientAsync();
            _fixture.RunFramesUntil(() => accept.IsCompleted);
            using TcpClient peer = accept.Result;
            var reader = new StreamReader(peer.GetStream());
            var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true, NewLine = "\n" };
            _fixture.RunFramesUntil(() => game.networkManager.loginRequestSent);
            Assert.Equal("{\"command\":\"login\",\"name\":\"Tester\"}", reader.ReadLine());

            writer.WriteLine(GameFixture.ServerLine("PlayerData", new
            {
                PlayerId = 1, Name = "Tester", PosX = 100, PosY = 100, PosZ = 7, Health = 90, HealthMax = 100, Mana = 40, ManaMax = 50,
                LookType = 128, Level = new { Value = 3, Percent = 40, LongName = "Level 3" }
            }));
            writer.WriteLine(GameFixture.ServerLine("MapDescription", new
            {
                Tiles = new[]
                {
                    new { Location = new { X = 100, Y = 100, Z = 7 }, Ground = new { Id = 101 }, Items = new object[0] },
                    new { Location = new { X = 101, Y = 100, Z = 7 }, Ground = new { Id = 101 }, Items = new object[] { new { Id = 1100 } } }
                }
            }));
            _fixture.RunFramesUntil(() => game.contentLoader._player?.Name == "Tester" && game.contentLoader.GetTileCount() == 3);
            _fixture.Run(() => game.RunOneFrame());

            _fixture.Run(() => game.playerInput.Update(new GameTime(), new KeyboardState(Keys.Up), new MouseState()));
            Assert.Equal("{\"command\":\"move\",\"dir\":\"North\"}", reader.ReadLine());
        }

        [Fact]
        public void SettingsAreSavedAndLoadedBack()
        {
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
