using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json;
using TheGame;
using TheGame.Client;
using Xunit;

namespace Alvatro.Tests.Support
{
    /// <summary>
    /// One hidden Game1 for the test run, on a thread of its own (MonoGame's graphics work stays on the thread
    /// that made the device). Its settings live in a temp folder and point at <see cref="Server"/>, a TcpListener
    /// standing for the game server.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        /// <summary>
        /// Work for the game thread, run in the order added.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();

        public string ConfigFolder { get; }
        public TcpListener Server { get; } = new TcpListener(IPAddress.Loopback, 0);
        public Game1 Game { get; private set; }
        public GraphicsDevice GraphicsDevice => Game.GraphicsDevice;

        /// <summary>The server's end of the game's connection, after <see cref="LogIn"/>.</summary>
        public StreamWriter PeerWriter { get; private set; }
        public string LoginLine { get; private set; }

        /// <summary>Every line the game sends after its login, in order.</summary>
        public BlockingCollection<string> SentLines { get; } = new BlockingCollection<string>();

        public GameFixture()
        {
            ConfigFolder = Directory.CreateTempSubdirectory("alvatro-config-").FullName;
            // Saved settings go to the temp folder, which keeps the user's own settings untouched.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
            Server.Start();
            // Saved before Game1 is made so the game connects to this listener's port.
            new GameSettings { ServerPort = ((IPEndPoint)Server.LocalEndpoint).Port, CharacterName = "Tester" }.Save();
            new Thread(() =>
            {
                foreach (var action in _work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true }.Start();
            Run(() =>
            {
                Game = new Game1();
                Game.RunOneFrame();
            });
        }

        /// <summary>
        /// Blocks until the function has run on the game thread and rethrows its exception with the
        /// original stack trace. Calling it from the game thread would wait forever, since that
        /// thread is the only one draining _work.
        /// </summary>
        public T Run<T>(Func<T> function)
        {
            T result = default;
            Exception error = null;
            using var done = new ManualResetEventSlim();
            _work.Add(() =>
            {
                try
                {
                    result = function();
                }
                catch (Exception e)
                {
                    error = e;
                }
                // Set after the catch, so the caller is released even when the function throws.
                done.Set();
            });
            done.Wait();
            if (error != null)
                ExceptionDispatchInfo.Throw(error);
            return result;
        }

        public void Run(Action action)
        {
            Run(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>Runs game frames until the condition (checked on the game thread) holds.</summary>
        public void RunFramesUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // The condition is checked before each frame; after 15 seconds a TimeoutException is
            // thrown.
            while (!Run(condition))
            {
                if (clock.Elapsed > TimeSpan.FromSeconds(15))
                    throw new TimeoutException("condition not met");
                Run(() => Game.RunOneFrame());
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Unless the game is logged in: accepts the game's connection, reads its login and answers with the player
        /// "Tester" at (100, 100, 7) and a 9x7 grass map around it, then runs frames until the game holds them.
        /// </summary>
        public void LogIn()
        {
            if (LoginLine != null && Run(() => Game.networkManager.IsConnected && Game.contentLoader._player != null))
                return;
            var accept = Server.AcceptTcpClientAsync();
            // The game only connects while frames run, so frames are run until the accept
            // completes.
            RunFramesUntil(() => accept.IsCompleted);
            var stream = accept.Result.GetStream();
            var peerReader = new StreamReader(stream);
            PeerWriter = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            // The login line is read only after the game reports it sent it.
            RunFramesUntil(() => Game.networkManager.loginRequestSent);
            LoginLine = peerReader.ReadLine();
            // Everything the game sends after its login goes into SentLines. The loop ends when
            // the connection closes.
            Task.Run(() =>
            {
                string line;
                while ((line = peerReader.ReadLine()) != null)
                    SentLines.Add(line);
            });

            PeerWriter.WriteLine(ServerLine("PlayerData", new
            {
                PlayerId = 1, Name = "Tester", PosX = 100, PosY = 100, PosZ = 7, Health = 90, HealthMax = 100, Mana = 40, ManaMax = 50,
                LookType = 128, Level = new { Value = 3, Percent = 40, LongName = "Level 3" },
                Spells = new[] { new { SpellName = "Fire Ball", Level = 1, Mana = 10, ChargeUp = "00:00:00" } }
            }));
            var tiles = new List<object>();
            // x 96..104 and y 97..103 give 9 × 7 = 63 tiles around the player.
            for (int x = 96; x <= 104; x++)
            {
                for (int y = 97; y <= 103; y++)
                    tiles.Add(new { Location = new { X = x, Y = y, Z = 7 }, Ground = new { Id = 101 }, Items = new object[0] });
            }
            PeerWriter.WriteLine(ServerLine("MapDescription", new { Tiles = tiles }));
            RunFramesUntil(() => Game.contentLoader._player?.Name == "Tester" && Game.contentLoader.GetTileCount() == tiles.Count);
        }

        /// <summary>A server line: a ServerMessage whose Data is the payload's JSON.</summary>
        public static string ServerLine(string type, object payload)
        {
            // Data is itself a JSON string, so the payload is serialized twice.
            return JsonConvert.SerializeObject(new { Type = type, Data = JsonConvert.SerializeObject(payload) });
        }

        public void Dispose()
        {
            Run(() => Game.Dispose());
            // Ends the game thread's loop once the game is disposed.
            _work.CompleteAdding();
            Server.Stop();
        }
    }

    /// <summary>
    /// Test classes in the "Game" collection share one fixture and never run in parallel.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }
}
