/*
 * Each test builds a fresh NetworkManager over its own ContentLoader and connects it to a loopback
 * listener on a port the OS picks. The accepted socket becomes the peer, which writes server lines
 * and reads what the client sends. Received lines only take effect once the game thread runs the
 * queued actions. Tests therefore pump ProcessPendingActions and ApplyPendingTileUpdates through
 * ProcessUntil until a condition holds. Dispose cleans up the manager, closes the peer and stops
 * the listener after every test.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Alvatro.Tests.Support;
using Newtonsoft.Json;
using TheGame.GameFolder;
using TheGame.Network;
using TheGame.Protocol;
using Xunit;

namespace Alvatro.Tests.Game
{
    /// <summary>NetworkManager against a TcpListener peer on 127.0.0.1.</summary>
    [Collection("Game")]
    public class NetworkManagerTests : IDisposable
    {
        private readonly GameFixture _fixture;
        /// <summary>
        /// Port 0 lets the OS choose a free port, which is read back from LocalEndpoint after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly NetworkManager _network;
        private readonly TcpClient _peer;
        private readonly StreamReader _reader;
        private readonly StreamWriter _writer;

        public NetworkManagerTests(GameFixture fixture)
        {
            _fixture = fixture;
            string data = Path.Combine(AppContext.BaseDirectory, "Data");
            // The ContentLoader is built inside the fixture's Run, on the thread that owns the
            // graphics device.
            var loader = fixture.Run(() => new ContentLoader(fixture.GraphicsDevice, Path.Combine(data, "Tibia.dat"), Path.Combine(data, "Tibia.spr")));
            _network = new NetworkManager(loader);
            _listener.Start();
            // The accept is begun before ConnectAsync is waited on. Its Result is read only after
            // the connection is made.
            var accept = _listener.AcceptTcpClientAsync();
            _network.ConnectAsync("127.0.0.1", ((IPEndPoint)_listener.LocalEndpoint).Port).Wait();
            _peer = accept.Result;
            _reader = new StreamReader(_peer.GetStream());
            // AutoFlush sends each WriteLine at once, and NewLine "\n" ends every server line with
            // a single line feed.
            _writer = new StreamWriter(_peer.GetStream()) { AutoFlush = true, NewLine = "\n" };
        }

        /// <summary>Runs the queued handlers on the game thread, as Game1.Update does, until the condition holds.</summary>
        private void ProcessUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // Each round runs the handlers and the check in one call on the game thread, so both
            // see the same state. Between rounds the test sleeps 10 ms, and it fails once 10 s
            // have passed.
            while (!_fixture.Run(() =>
            {
                _network.ProcessPendingActions();
                _network.contentLoader.ApplyPendingTileUpdates();
                return condition();
            }))
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public async Task SendPutsOneLineOnTheWireForTextAndForAChatMessage()
        {
            Assert.True(_network.IsConnected);
            // A plain string goes out as-is and an object goes out as one JSON line, so the peer
            // reads exactly two lines, in order.
            await _network.SendMessageAsync("LOGOUT");
            await _network.SendMessageAsync(new ChatMessage { action = "chat", ChannelId = 1, Sender = "Tester", Message = "hello", Recipient = "Bob" });

            Assert.Equal("LOGOUT", _reader.ReadLine());
            // The chat line is parsed back rather than compared as text, so field order does not
            // matter.
            var chat = JsonConvert.DeserializeObject<ChatMessage>(_reader.ReadLine());
            Assert.Equal("chat", chat.action);
            Assert.Equal("hello", chat.Message);
            Assert.Equal("Bob", chat.Recipient);
        }

        [Fact]
        public void EachKindOfLineReachesItsHandler()
        {
            ChatMessage chat = null;
            List<Item> loot = null;
            PlayerSpells spells = null;
            // Each handler keeps the payload it received for the asserts below.
            _network.OnChatMessageReceived += message => chat = message;
            _network.OnLootItemsUpdated += items => loot = items;
            _network.OnPlayerSpellsReceived += received => spells = received;

            // Writes one line of each kind. The hand-written line in the malformed-line test shows
            // the envelope: a Type name, with the payload as a JSON string in Data.
            _writer.WriteLine(GameFixture.ServerLine("MapDescription", new { Tiles = new[] { new { Location = new { X = 10, Y = 10, Z = 7 }, Ground = new { Id = 101 }, Items = new object[0] } } }));
            _writer.WriteLine(GameFixture.ServerLine("Creature", new { id = "3001", name = "Rat", looktype = 21, Location = new { X = 11, Y = 10, Z = 7 }, HealthNow = 20, HealthMax = 20 }));
            _writer.WriteLine(GameFixture.ServerLine("ChatMessage", new { ChannelId = 1, Sender = "Bob", Message = "hi" }));
            _writer.WriteLine(GameFixture.ServerLine("LootItems", new[] { new { Id = 2193, Name = "gold coin", Count = 12 } }));
            _writer.WriteLine(GameFixture.ServerLine("PlayerSpells", new { Spells = new[] { new { SpellName = "Heal", Mana = 10, ChargeUp = "00:00:01" } } }));
            _writer.WriteLine(GameFixture.ServerLine("UpdateContainer", new { Location = new { X = 12, Y = 10, Z = 7 }, Items = new[] { new { UniqueId = 5, ContainerItemsLoot = new[] { new { Id = 2193, Count = 3 } } } } }));
            _writer.WriteLine(GameFixture.ServerLine("Containers", new[] { new { Location = new { X = 12, Y = 10, Z = 7 }, Items = new object[0] } }));

            // The map tile is waited for on its own, because ProcessUntil applies tile updates in
            // a separate step from the queued actions.
            ProcessUntil(() => _network.containers.Count == 1);
            ProcessUntil(() => _network.contentLoader.GetTileCount() == 1);
            Assert.Equal("Rat", Assert.Single(_network.contentLoader.CurrentCreatures).name);
            Assert.Equal("hi", chat.Message);
            Assert.Equal(12, Assert.Single(loot).Count);
            Assert.Equal("Heal", Assert.Single(spells.Spells).SpellName);
            Assert.Equal(3, Assert.Single(_network.UpdateContainers).Items[0].ContainerItemsLoot[0].Count);
            // The opened container is recorded as a 1 by 1 rectangle at its X and Y.
            Assert.Equal(new Microsoft.Xna.Framework.Rectangle(12, 10, 1, 1), Assert.Single(_network.OpenContainer));
        }

        [Fact]
        public void AMalformedLineIsSkippedAndTheNextOneHandled()
        {
            List<Item> loot = null;
            _network.OnLootItemsUpdated += items => loot = items;

            // Neither plain text nor a LootItems line whose Data holds broken JSON may stop the
            // reading or the connection. The valid line after them must still be handled.
            _writer.WriteLine("this is not json");
            _writer.WriteLine("{\"Type\":\"LootItems\",\"Data\":\"[{\\\"Id\\\":\"}");
            _writer.WriteLine(GameFixture.ServerLine("LootItems", new[] { new { Id = 2376, Count = 1 } }));

            ProcessUntil(() => loot != null);
            Assert.Equal(2376, Assert.Single(loot).Id);
            Assert.True(_network.IsConnected);
        }

        [Fact]
        public void CleanupDropsTheLinesTheEndedSessionLeftQueued()
        {
            _writer.WriteLine(GameFixture.ServerLine("Creature", new { id = "3001", name = "Rat", looktype = 21, Location = new { X = 11, Y = 10, Z = 7 }, HealthNow = 20, HealthMax = 20 }));
            // _gameThreadActions is read by reflection to tell when the Creature line has been
            // queued but not yet run.
            var queued = (System.Collections.ICollection)typeof(NetworkManager).GetField("_gameThreadActions", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(_network);
            // Waits up to 5 s for the reader to queue it.
            Assert.True(SpinWait.SpinUntil(() => queued.Count == 1, TimeSpan.FromSeconds(5)));

            _fixture.Run(() =>
            {
                // Cleanup and a processing pass run in one game-thread call. The queued creature
                // must have been dropped, so no creature appears.
                _network.Cleanup();
                _network.ProcessPendingActions();
            });
            Assert.Empty(_network.contentLoader.CurrentCreatures);
        }

        [Fact]
        public void ThePeerClosingRaisesConnectionStatusChangedFalse()
        {
            var changed = new TaskCompletionSource<bool>();
            // TrySetResult keeps only the first status raised.
            _network.ConnectionStatusChanged += (_, connected) => changed.TrySetResult(connected);

            // Closing the peer ends the stream the manager reads from.
            _peer.Close();

            Assert.True(changed.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(changed.Task.Result);
            // IsConnected may lag behind the event, so it is polled for up to 5 s.
            Assert.True(SpinWait.SpinUntil(() => !_network.IsConnected, TimeSpan.FromSeconds(5)));
        }

        public void Dispose()
        {
            // Teardown order: the manager first, then the peer socket, then the listener.
            _network.Cleanup();
            _peer.Dispose();
            _listener.Stop();
        }
    }
}
