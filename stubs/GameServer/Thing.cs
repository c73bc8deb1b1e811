// Stand-in for the game server, which is not part of the project: an item on the map, in a container or in a backpack.
// Ids are those of the placeholder Tibia.dat (stubs/CTC/make_data.py).
namespace GameServer
{
    public class Thing
    {
        private static int _nextUid = 1;
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            [101] = "grass", [102] = "dirt", [103] = "stone floor", [104] = "water", [1100] = "stone wall",
            [1423] = "campfire", [1424] = "embers", [1740] = "chest", [2000] = "dead rat", [2001] = "rotting rat",
            [2002] = "remains", [2003] = "dead human", [2006] = "vial", [2050] = "torch", [2193] = "gold coin",
            [2268] = "rune", [2362] = "ham", [2376] = "sword", [2382] = "backpack", [2386] = "axe",
            [2389] = "spear", [2398] = "mace"
        };

        public int Id;
        public int Count;
        public int Uid = _nextUid++;
        public DateTime? DecayAt;
        public List<Thing> Contents;

        public Thing(int id, int count = 1, params Thing[] contents)
        {
            Id = id;
            Count = count;
            if (IsLootContainer(id))
                Contents = contents.ToList();
        }

        public string Name => NameOf(Id);
        public bool Stackable => Id is 2193 or 2362 or 2389;
        public bool Pickupable => Id is 2006 or 2050 or 2193 or 2268 or 2362 or 2376 or 2382 or 2386 or 2389 or 2398;
        public bool Moveable => Pickupable || Id is 2000 or 2001 or 2002 or 2003;
        public bool Blocking => Id is 1100 or 1423 or 1740;

        public static string NameOf(int id) => Names.TryGetValue(id, out var name) ? name : "item";

        public static bool IsLootContainer(int id) => id is 1740 or 2000 or 2001 or 2003;

        public static (int Attack, int Defense, string Type) Weapon(int id) => id switch
        {
            2376 => (14, 12, "sword"),
            2386 => (15, 10, "axe"),
            2398 => (12, 11, "club"),
            2389 => (20, 0, "distance"),
            _ => (0, 0, null)
        };

        // The next stage (0: gone) and how long this stage lasts.
        public static (int Next, int Ms) Decay(int id) => id switch
        {
            1423 => (1424, 300000),
            1424 => (0, 300000),
            2000 => (2001, 60000),
            2001 => (2002, 60000),
            2003 => (2002, 300000),
            2002 => (0, 60000),
            _ => (0, 0)
        };

        public object TileJson(int stackIndex)
        {
            bool wall = Id == 1100;
            int next = Decay(Id).Next;
            return new
            {
                Id,
                Name,
                Count,
                Uid,
                StackIndex = stackIndex,
                IsPickupable = Pickupable,
                IsMoveable = Moveable,
                BlockPathFind = Blocking,
                AlwaysOnTop = wall,
                AlwaysOnTopOrder = wall ? 2 : 0,
                LookThrough = false,
                BlockObject = Blocking,
                BlockProjectile = wall,
                DecayTo = DecayAt != null && next > 0 ? next : (int?)null,
                DecayDurationMs = DecayAt != null ? Math.Max(0, (int)(DecayAt.Value - DateTime.UtcNow).TotalMilliseconds) : (int?)null
            };
        }

        public object InventoryJson()
        {
            var weapon = Weapon(Id);
            return new { Id, Sid = Id, Name, Count, IsStackable = Stackable, weapon.Attack, weapon.Defense, WeaponType = weapon.Type };
        }
    }
}
