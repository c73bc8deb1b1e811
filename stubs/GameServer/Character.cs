// Stand-in for the game server, which is not part of the project: a creature (player, NPC or monster) and,
// for a player, what the world keeps of it between logins.
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class Character
    {
        public string Id;
        public string Name;
        public string Kind;
        public int LookType;
        public int X, Y;
        public int Health, HealthMax;
        public int Mana, ManaMax;
        public int Experience;
        public bool HuntersMark;

        // Monsters: where they respawn, what they hit back for and leave behind.
        public int StartX, StartY, HitBack, CorpseId;
        public (int Id, int Count)[] Loot;
        public DateTime? RespawnAt;

        // Players.
        public int PlayerId;
        public int Balance;
        public Session Session;
        public List<Thing>[] Backpacks;
        public Dictionary<string, Thing> Equipment;
        public List<JObject> Quests;
        public List<JObject> Friends;
        public Dictionary<string, DateTime> Cooldowns;
        public Party Party;
        public Character InvitedBy;
        public int MarkId;
        public DateTime? MarkUntil;
        public Character MarkTarget;

        public int Level => Experience / 100 + 1;
        public bool IsPlayer => Kind == "Player";
    }
}
