// Stand-in for the game server, which is not part of the project: a party of players.
namespace GameServer
{
    public class Party
    {
        public string Id;
        public Character Leader;
        public List<Character> Members = new List<Character>();
    }
}
