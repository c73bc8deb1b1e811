// Stand-in for the game server, which is not part of the project: listens on 127.0.0.1 and answers the
// client's line protocol (README, "Wire protocol") from a small world kept in memory.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GameServer
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7171;
            var world = new World();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"Stand-in game server listening on 127.0.0.1:{port}");

            _ = Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(1000);
                    lock (world)
                        world.Tick();
                }
            });

            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(world, client));
            }
        }

        private static async Task Serve(World world, TcpClient client)
        {
            var session = new Session(client);
            try
            {
                using var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                string line;
                while (!session.Closed && (line = await reader.ReadLineAsync()) != null)
                {
                    lock (world)
                    {
                        try
                        {
                            world.Handle(session, line.Trim());
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine($"{line}: {e.Message}");
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            lock (world)
                world.Logout(session);
        }
    }
}
