// Stand-in for the game server, which is not part of the project: one client connection.
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;

namespace GameServer
{
    public class Session
    {
        private readonly TcpClient _client;
        private readonly StreamWriter _writer;

        public Character Player;
        public string NpcName;
        public string NpcOption;
        public bool Closed;

        // The creatures this client has been sent and not yet told to remove: those in its player's view.
        public HashSet<Character> Known = new HashSet<Character>();

        public Session(TcpClient client)
        {
            _client = client;
            _writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        }

        // A ServerMessage: the payload's JSON text goes in Data.
        public void Send(string type, object payload)
        {
            SendLine(new { Type = type, Data = JsonConvert.SerializeObject(payload) });
        }

        // A message class that carries its own Type.
        public void SendLine(object message)
        {
            if (Closed)
                return;
            try
            {
                _writer.WriteLine(JsonConvert.SerializeObject(message));
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            Closed = true;
            _client.Close();
        }
    }
}
