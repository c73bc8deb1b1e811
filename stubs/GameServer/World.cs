// Stand-in for the game server, which is not part of the project: a small world in memory (one floor, z = 7)
// and its answer to every client line, in the Types and payloads of the README's wire-protocol table.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GameServer
{
    public class World
    {
        private const int X0 = 1000, Y0 = 1000, Size = 40, Z = 7, ViewX = 9, ViewY = 7;
        private const int SpawnX = X0 + 20, SpawnY = Y0 + 21;
        private static readonly int[] BackpackSizes = { 20, 12, 6, 20 };
        private static readonly (string Name, string Words, int Level, int Mana, string ChargeUp, int CooldownMs, string Description)[] SpellBook =
        {
            ("Fire Ball", "exevo flam", 1, 20, "00:00:01.5", 2000, "Hurls a ball of fire at the target."),
            ("Heal", "exura", 1, 30, "00:00:01", 3000, "Restores 40 health."),
            ("Hunters Mark", "utori mark", 2, 15, "00:00:00", 12000, "Marks the target for 10 seconds.")
        };
        private static readonly (int Id, int Price)[] TraderOffer =
        {
            (2376, 50), (2386, 60), (2398, 40), (2389, 10), (2362, 3), (2050, 8), (2268, 25), (2006, 5), (2382, 20)
        };
        private static readonly int[] QuestRewards = { 2376, 2386, 2398 };

        private readonly int[,] _ground = new int[Size, Size];
        private readonly Dictionary<(int X, int Y), List<Thing>> _items = new Dictionary<(int X, int Y), List<Thing>>();
        private readonly List<Character> _creatures = new List<Character>();
        private readonly Dictionary<string, Character> _players = new Dictionary<string, Character>(StringComparer.OrdinalIgnoreCase);
        private int _nextPlayerId = 1;
        private int _nextActivationId = 1;
        private int _nextPartyId = 1;

        public World()
        {
            // Grass inside a wall ring; a stone-floored house with a door in its south wall; a dirt path; a pond.
            for (int x = 0; x < Size; x++)
            {
                for (int y = 0; y < Size; y++)
                {
                    bool house = x >= 14 && x <= 25 && y >= 14 && y <= 23;
                    bool houseWall = house && (x == 14 || x == 25 || y == 14 || y == 23) && !(y == 23 && (x == 19 || x == 20));
                    _ground[x, y] = house ? 103 : x >= 30 && x <= 34 && y >= 5 && y <= 9 ? 104 : (x == 19 || x == 20) && y > 23 ? 102 : 101;
                    if (houseWall || x == 0 || y == 0 || x == Size - 1 || y == Size - 1)
                        Put(x, y, new Thing(1100));
                }
            }

            Put(24, 15, new Thing(1740, 1, new Thing(2193, 50), new Thing(2268), new Thing(2006)));
            Put(15, 27, new Thing(1423) { DecayAt = DateTime.UtcNow.AddMilliseconds(Thing.Decay(1423).Ms) });
            Put(23, 26, new Thing(2050));
            Put(17, 25, new Thing(2193, 25));
            Put(18, 26, new Thing(2389, 3));
            Put(22, 25, new Thing(2362, 5));
            Put(24, 29, new Thing(2003, 1, new Thing(2398), new Thing(2193, 10)));

            AddNpc("1001", "Trader Sam", "Trader", 128, 17, 17);
            AddNpc("1002", "Elder Mary", "QuestGiver", 130, 22, 17);
            AddNpc("1003", "Trainer Eric", "Trainer", 129, 20, 16);
            AddMonster("3001", "Rat", 21, 27, 25, 30, 5, 2000, 30, (2193, 8), (2362, 1));
            AddMonster("3002", "Demon", 35, 29, 19, 400, 40, 2003, 500, (2193, 100));
        }

        public void Handle(Session s, string line)
        {
            if (line == "LOGOUT")
            {
                Logout(s);
                return;
            }

            JObject o;
            try
            {
                o = JObject.Parse(line);
            }
            catch (Exception)
            {
                return;
            }

            string command = Str(o, "command"), request = Str(o, "clientRequest"), type = Str(o, "type"), action = Str(o, "action");
            if (command == "login")
            {
                Login(s, Str(o, "name"));
                return;
            }

            var p = s.Player;
            if (p == null || (p.Health <= 0 && (command != null || request != null)))
                return;

            switch (command ?? request ?? type ?? action)
            {
                case "move":
                    Move(p, Str(o, "dir"));
                    break;
                case "attack":
                    Attack(p, Str(o, "targetId"));
                    break;
                case "castSpell":
                    CastSpell(p, Str(o, "spellName"), Str(o, "targetId"));
                    break;
                case "useItem":
                    UseItem(p, Str(o, "location") ?? "Inventory", Int(o, "itemId"));
                    break;
                case "usewith":
                    UseWith(p, Pos(Str(o, "location")), Int(o, "itemId"), Str(o, "fromLocation"));
                    break;
                case "moveItem":
                    MoveItem(p, Int(o, "itemId"), (Int(o, "fromX"), Int(o, "fromY")), (Int(o, "toX"), Int(o, "toY")), Count(o));
                    break;
                case "pickupGroundItem":
                    PickupGroundItem(p, Int(o, "itemId"), (Int(o, "x"), Int(o, "y")), Count(o));
                    break;
                case "throwItem":
                    ThrowItem(p, Str(o, "backpack"), Pos(Str(o, "position")), Int(o, "itemId"), Count(o));
                    break;
                case "pickupItem":
                    Loot(p, (Int(o, "x"), Int(o, "y")), Int(o, "uid"), Int(o, "itemId"), Count(o));
                    break;
                case "useContainerItem":
                    UseContainerItem(p, Int(o, "uid"), Int(o, "itemId"));
                    break;
                case "npc":
                    s.NpcName = Str(o, "npcName");
                    Talk(p, null);
                    break;
                case "npcResponse":
                    Talk(p, Str(o, "option"));
                    break;
                case "removeQuest":
                    p.Quests.RemoveAll(q => (string)q["QuestName"] == Str(o, "questName"));
                    s.Send("QuestLog", p.Quests);
                    break;
                case "party":
                    PartyRequest(p, Str(o, "subCommand") ?? action, Str(o, "targetName") ?? Str(o, "target_name"), Str(o, "message"));
                    break;
                case "friends":
                    Friends(p, action, Str(o, "PlayerName"), Str(o, "Description"), Str(o, "IconId"));
                    break;
                case "chat":
                    Chat(p, Int(o, "ChannelId"), Str(o, "Message"), Str(o, "Recipient"));
                    break;
            }
        }

        private void Login(Session s, string name)
        {
            name = name?.Trim();
            if (s.Player != null || string.IsNullOrEmpty(name))
                return;
            if (_players.TryGetValue(name, out var p) && p.Session != null)
            {
                s.SendLine(SystemMessage("red", $"{p.Name} is already logged in."));
                s.Close();
                return;
            }
            if (p == null)
                _players[name] = p = NewPlayer(name);
            if (p.Health <= 0)
            {
                p.Health = p.HealthMax;
                p.Mana = p.ManaMax;
                (p.X, p.Y) = (SpawnX, SpawnY);
            }
            (p.X, p.Y) = FreeSpotNear(p.X, p.Y);
            p.Session = s;
            s.Player = p;
            _creatures.Add(p);

            s.Send("PlayerData", PlayerData(p));
            s.Send("PlayerSpells", new { Spells = Spells() });
            s.Send("MapDescription", new { Tiles = View(p).Select(Tile) });
            s.Send("Containers", Containers());
            SendCreature(p);
            Look(p);
            s.Send("Inventory", Inventory(p));
            s.Send("Equipment", Equipment(p));
            s.Send("ChatChannels", new[] { new { Id = 1, Name = "Default" }, new { Id = 2, Name = "Trade" } });
            s.Send("QuestLog", p.Quests);
            s.Send("FriendList", FriendList(p));
            Say(p, $"Welcome to Alvatro, {p.Name}!");
            SendFriendStatus(p);
        }

        public void Logout(Session s)
        {
            var p = s.Player;
            s.Player = null;
            s.Close();
            if (p == null)
                return;
            LeaveParty(p);
            p.InvitedBy = null;
            p.Session = null;
            _creatures.Remove(p);
            foreach (var viewer in Online())
                if (viewer.Session.Known.Remove(p))
                    viewer.Session.Send("RemoveCreature", new { id = p.Id });
            SendFriendStatus(p);
        }

        // Once a second: items decay, buffs end, dead monsters come back.
        public void Tick()
        {
            var now = DateTime.UtcNow;
            var changed = new List<(int X, int Y)>();
            foreach (var (pos, list) in _items)
            {
                foreach (var t in list.Where(t => t.DecayAt <= now).ToList())
                {
                    int next = Thing.Decay(t.Id).Next;
                    if (next == 0)
                    {
                        list.Remove(t);
                    }
                    else
                    {
                        t.Id = next;
                        int ms = Thing.Decay(next).Ms;
                        t.DecayAt = ms > 0 ? t.DecayAt.Value.AddMilliseconds(ms) : null;
                        if (!Thing.IsLootContainer(next))
                            t.Contents = null;
                    }
                    changed.Add(pos);
                }
            }
            if (changed.Count > 0)
            {
                SendTiles(changed.ToArray());
                SendContainers();
            }

            foreach (var p in _players.Values.Where(p => p.MarkUntil <= now))
            {
                p.MarkUntil = null;
                p.MarkTarget.HuntersMark = false;
                SendCreature(p.MarkTarget);
                p.Session?.SendLine(new { Type = "SpellDeactivation", Id = p.MarkId, p.PlayerId });
            }

            foreach (var m in _creatures.Where(c => c.RespawnAt <= now && Walkable(c.StartX, c.StartY)).ToList())
            {
                m.RespawnAt = null;
                m.Health = m.HealthMax;
                m.HuntersMark = false;
                (m.X, m.Y) = (m.StartX, m.StartY);
                SendCreature(m);
            }
        }

        private void Move(Character p, string dir)
        {
            var (dx, dy) = dir switch
            {
                "North" => (0, -1),
                "East" => (1, 0),
                "South" => (0, 1),
                "West" => (-1, 0),
                "NorthEast" => (1, -1),
                "NorthWest" => (-1, -1),
                "SouthEast" => (1, 1),
                "SouthWest" => (-1, 1),
                _ => (0, 0)
            };
            if ((dx, dy) == (0, 0))
                return;
            if (!Walkable(p.X + dx, p.Y + dy))
            {
                p.Session.Send("Creature", CreatureJson(p, p));
                return;
            }

            var before = View(p).ToHashSet();
            p.X += dx;
            p.Y += dy;
            var after = View(p).ToHashSet();
            p.Session.Send("AddTiles", new { Tiles = after.Except(before).Select(Tile) });
            p.Session.Send("RemoveTiles", new { Tiles = before.Except(after).Select(v => new { Location = Loc(v.X, v.Y) }) });
            SendCreature(p);
            Look(p);

            // Walking out of sight of the NPC one talks to closes the dialog.
            var npc = _creatures.FirstOrDefault(c => c.Name == p.Session.NpcName && !c.IsPlayer);
            if (npc != null && !InView(p, npc.X, npc.Y))
            {
                p.Session.NpcName = null;
                p.Session.SendLine(new { Type = "NpcClose" });
            }
        }

        private void Attack(Character p, string targetId)
        {
            var target = Target(targetId);
            if (target == null)
                return;
            if (target.Kind != "Monster")
            {
                Say(p, $"You cannot attack {target.Name}.");
                return;
            }
            Effect(1, target, 0, false);
            Hurt(p, target, 5 + Thing.Weapon(p.Equipment.GetValueOrDefault("RightHand")?.Id ?? 0).Attack / 2);
        }

        private void CastSpell(Character p, string name, string targetId)
        {
            var spell = SpellBook.FirstOrDefault(s => s.Name == name);
            if (spell.Name == null)
                return;
            var now = DateTime.UtcNow;
            var target = name == "Heal" ? p : Target(targetId);
            string result = p.Cooldowns.TryGetValue(name, out var until) && until > now ? "Cooldown"
                : p.Mana < spell.Mana ? "NotEnoughMana"
                : p.Level < spell.Level ? "LevelTooLow"
                : target == null || (target != p && target.Kind != "Monster") ? "NoTarget"
                : "Success";
            bool success = result == "Success";
            p.Session.SendLine(new
            {
                Type = "SpellCastResult",
                Result = result,
                SpellWords = spell.Words,
                SpellName = name,
                SpellCooldownRemaining = success ? spell.CooldownMs : result == "Cooldown" ? (int)(until - now).TotalMilliseconds : 0,
                OffensiveExhaustRemaining = success && name != "Heal" ? 1000 : 0,
                DefensiveExhaustRemaining = success && name == "Heal" ? 1000 : 0
            });
            if (!success)
            {
                Say(p, result == "Cooldown" ? $"{name} is not ready yet." : result == "NotEnoughMana" ? "You do not have enough mana."
                    : result == "LevelTooLow" ? $"You need level {spell.Level}." : "You need a monster as target.");
                return;
            }

            p.Mana -= spell.Mana;
            p.Cooldowns[name] = now.AddMilliseconds(spell.CooldownMs);
            p.Session.Send("PlayerStatus", new { p.Health, p.HealthMax, p.Mana, p.ManaMax });
            if (name == "Fire Ball")
            {
                Projectile(4, p, target);
                Effect(7, target, 1, false);
                Hurt(p, target, 20 + 2 * p.Level);
            }
            else if (name == "Heal")
            {
                Effect(13, p, 0, true);
                Heal(p, 40);
            }
            else
            {
                target.HuntersMark = true;
                p.MarkTarget = target;
                p.MarkId = _nextActivationId++;
                p.MarkUntil = now.AddSeconds(10);
                p.Session.SendLine(new
                {
                    Type = "SpellActivation",
                    Id = p.MarkId,
                    p.PlayerId,
                    SpellName = name,
                    Target = target.Id,
                    Position = Loc(target.X, target.Y),
                    DurationMs = 10000,
                    IsBuff = true,
                    spell.Description
                });
                Effect(11, target, 0, true);
                SendCreature(target);
            }
        }

        // The player hits a monster, which hits back or dies and leaves its corpse with loot.
        private void Hurt(Character p, Character monster, int damage)
        {
            monster.Health = Math.Max(0, monster.Health - damage);
            SendCreature(monster);
            if (monster.Health > 0)
            {
                Effect(1, p, 0, true);
                p.Health = Math.Max(0, p.Health - monster.HitBack);
                p.Session.Send("PlayerHealth", new { p.Health });
                SendCreature(p);
                if (p.Health == 0)
                    p.Session.SendLine(SystemMessage("red", "You are dead."));
                return;
            }

            monster.RespawnAt = DateTime.UtcNow.AddSeconds(30);
            var loot = monster.Loot.Select(l => new Thing(l.Id, l.Count)).ToArray();
            Items(monster.X, monster.Y).Add(new Thing(monster.CorpseId, 1, loot) { DecayAt = DateTime.UtcNow.AddMilliseconds(Thing.Decay(monster.CorpseId).Ms) });
            SendTiles((monster.X, monster.Y));
            SendContainers();
            p.Experience += monster.Experience;
            SendExperience(p);
            Say(p, $"You killed the {monster.Name} and gained {monster.Experience} experience.");
            var quest = p.Quests.FirstOrDefault(q => (string)q["TargetCreature"] == monster.Name && !(bool)q["IsCompleted"]);
            if (quest != null)
            {
                quest["Progress"] = (int)quest["Progress"] + 1;
                quest["IsCompleted"] = (int)quest["Progress"] >= (int)quest["RequiredAmount"];
                p.Session.Send("QuestLog", p.Quests);
            }
        }

        private void Heal(Character p, int amount)
        {
            p.Health = Math.Min(p.HealthMax, p.Health + amount);
            p.Session.Send("PlayerHealth", new { p.Health });
            SendCreature(p);
        }

        private void UseItem(Character p, string location, int itemId)
        {
            if (location == "Inventory")
            {
                var item = FromBackpacks(p, itemId, out var bag);
                if (item == null)
                    return;
                if (item.Id == 2362)
                {
                    Take(bag, item, 1);
                    Eat(p);
                }
                else if (Thing.Weapon(item.Id).Type is "sword" or "axe" or "club")
                {
                    bag.Remove(item);
                    if (p.Equipment.TryGetValue("RightHand", out var old))
                        bag.Add(old);
                    p.Equipment["RightHand"] = item;
                    p.Session.Send("Equipment", Equipment(p));
                    Say(p, $"You equip the {item.Name}.");
                }
                else
                {
                    Say(p, Describe(item));
                    return;
                }
                p.Session.Send("Inventory", Inventory(p));
            }
            else if (location == "equipment")
            {
                var item = p.Equipment.Values.FirstOrDefault(t => t.Id == itemId);
                if (item != null)
                    Say(p, Describe(item));
            }
            else
            {
                var pos = Pos(location);
                var list = Items(pos.X, pos.Y);
                var item = list.LastOrDefault(t => t.Id == itemId);
                if (item?.Contents != null)
                {
                    p.Session.Send("UpdateContainer", Container(pos, item));
                    p.Session.Send("LootItems", LootItems(pos, item));
                }
                else if (item?.Id == 2362)
                {
                    Take(list, item, 1);
                    Eat(p);
                    SendTiles(pos);
                }
                else if (item != null)
                {
                    Say(p, Describe(item));
                }
            }
        }

        // Only a rune used on a monster does something: it hits like a spell.
        private void UseWith(Character p, (int X, int Y) pos, int itemId, string fromLocation)
        {
            var victim = _creatures.FirstOrDefault(c => c.Kind == "Monster" && c.Health > 0 && c.X == pos.X && c.Y == pos.Y);
            var from = Pos(fromLocation);
            List<Thing> list = null;
            var rune = itemId != 2268 || victim == null ? null
                : fromLocation != null ? (list = Items(from.X, from.Y)).LastOrDefault(t => t.Id == 2268)
                : FromBackpacks(p, 2268, out list);
            if (rune == null)
            {
                Say(p, "Nothing happens.");
                return;
            }
            Take(list, rune, 1);
            if (fromLocation != null)
                SendTiles(from);
            else
                p.Session.Send("Inventory", Inventory(p));
            Projectile(5, p, victim);
            Effect(9, victim, 0, false);
            Hurt(p, victim, 30);
        }

        private void MoveItem(Character p, int itemId, (int X, int Y) from, (int X, int Y) to, int count)
        {
            var list = Items(from.X, from.Y);
            var item = list.LastOrDefault(t => t.Id == itemId && t.Moveable);
            if (item == null || from == to || !Free(to.X, to.Y))
            {
                Say(p, "Sorry, not possible.");
                return;
            }
            PutOn(Items(to.X, to.Y), Take(list, item, count));
            SendTiles(from, to);
            if (item.Contents != null)
                SendContainers();
        }

        private void PickupGroundItem(Character p, int itemId, (int X, int Y) pos, int count)
        {
            var list = Items(pos.X, pos.Y);
            var item = list.LastOrDefault(t => t.Id == itemId && t.Pickupable);
            if (item == null)
                return;
            var taken = Take(list, item, count);
            if (!AddToBackpacks(p, taken))
            {
                PutOn(list, taken);
                Say(p, "You have no room in your backpacks.");
                return;
            }
            SendTiles(pos);
            p.Session.Send("Inventory", Inventory(p));
        }

        private void ThrowItem(Character p, string backpack, (int X, int Y) pos, int itemId, int count)
        {
            var bag = p.Backpacks[Math.Clamp((backpack?.LastOrDefault() ?? '1') - '1', 0, 3)];
            var item = bag.FirstOrDefault(t => t.Id == itemId);
            if (item == null || !Free(pos.X, pos.Y))
            {
                Say(p, "Sorry, not possible.");
                return;
            }
            PutOn(Items(pos.X, pos.Y), Take(bag, item, count));
            SendTiles(pos);
            p.Session.Send("Inventory", Inventory(p));
        }

        private void Loot(Character p, (int X, int Y) pos, int uid, int itemId, int count)
        {
            var container = Items(pos.X, pos.Y).LastOrDefault(t => t.Contents != null && (uid == 0 || t.Uid == uid));
            var item = container?.Contents.FirstOrDefault(t => t.Id == itemId);
            if (item == null)
                return;
            var taken = Take(container.Contents, item, count);
            if (!AddToBackpacks(p, taken))
            {
                PutOn(container.Contents, taken);
                Say(p, "You have no room in your backpacks.");
                return;
            }
            p.Session.Send("Inventory", Inventory(p));
            ContainerChanged(p, pos, container);
        }

        private void UseContainerItem(Character p, int uid, int itemId)
        {
            foreach (var (pos, list) in _items)
            {
                var container = list.FirstOrDefault(t => t.Uid == uid && t.Contents != null);
                var item = container?.Contents.FirstOrDefault(t => t.Id == itemId);
                if (item == null)
                    continue;
                if (item.Id != 2362)
                {
                    Say(p, Describe(item));
                    return;
                }
                Take(container.Contents, item, 1);
                Eat(p);
                ContainerChanged(p, pos, container);
                return;
            }
        }

        private void Eat(Character p)
        {
            Say(p, "You eat a ham.");
            Heal(p, 10);
        }

        private void Talk(Character p, string option)
        {
            var npc = _creatures.FirstOrDefault(c => c.Kind is "Trader" or "QuestGiver" or "Trainer"
                && string.Equals(c.Name, p.Session.NpcName, StringComparison.OrdinalIgnoreCase));
            if (npc?.Kind == "Trader")
                Trade(p, option);
            else if (npc?.Kind == "QuestGiver")
                GiveQuest(p, option);
            else if (npc != null)
                Train(p, option);
        }

        // A purchase is the item's ChoiceString "<name> - ID: <id> - <price> gold", with " xN" for N of a stackable.
        private void Trade(Character p, string option)
        {
            string message = $"Welcome, {p.Name}! Have a look at my wares.";
            var match = Regex.Match(option ?? "", @"ID: (\d+)\D.*?(?: x(\d+))?$");
            if (match.Success)
            {
                var offer = TraderOffer.FirstOrDefault(o => o.Id == int.Parse(match.Groups[1].Value));
                var item = new Thing(offer.Id, match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1);
                if (!item.Stackable)
                    item.Count = 1;
                int cost = offer.Price * item.Count;
                if (offer.Id == 0)
                {
                    message = "I do not sell that.";
                }
                else if (cost > p.Balance)
                {
                    message = $"That costs {cost} gold, but you have only {p.Balance}.";
                }
                else if (!AddToBackpacks(p, item))
                {
                    message = "You have no room in your backpacks.";
                }
                else
                {
                    p.Balance -= cost;
                    p.Session.Send("PlayerData", PlayerData(p));
                    p.Session.Send("Inventory", Inventory(p));
                    message = $"Here you are: {item.Count} {item.Name} for {cost} gold. You have {p.Balance} gold left.";
                }
            }
            Interaction(p, "Trader", message, new string[0], TraderOffer.Select(o => ItemOption(o.Id, o.Price, 0)));
        }

        private void GiveQuest(Character p, string option)
        {
            var quest = p.Quests.FirstOrDefault(q => (string)q["QuestName"] == "Rat Hunt");
            var exit = new[] { "Exit" };
            if (quest == null && option == "Accept")
            {
                p.Quests.Add(Quest("Rat Hunt", "Elder Mary asked you to kill the rat that eats the village's grain.", "Rat", 0, 1, false, false));
                p.Session.Send("QuestLog", p.Quests);
                Interaction(p, "QuestGiver", "Thank you! The rat lives south-east of this house. Come back when it is dead.", exit, null);
            }
            else if (quest == null)
            {
                Interaction(p, "QuestGiver", $"Greetings, {p.Name}. A rat is eating our grain. Will you kill it for me?", new[] { "Accept", "Exit" }, null);
            }
            else if (!(bool)quest["IsCompleted"])
            {
                Interaction(p, "QuestGiver", $"You have killed {quest["Progress"]} of {quest["RequiredAmount"]} rats. Come back when you are done.", exit, null);
            }
            else if ((bool)quest["IsRewarded"])
            {
                Interaction(p, "QuestGiver", $"Thank you again for your help, {p.Name}.", exit, null);
            }
            else
            {
                int reward = QuestRewards.FirstOrDefault(id => Thing.NameOf(id) == option);
                if (reward == 0)
                {
                    Interaction(p, "QuestGiver", "Well done! Choose your reward.", new string[0], QuestRewards.Select(id => ItemOption(id, 0, 50)));
                }
                else if (!AddToBackpacks(p, new Thing(reward)))
                {
                    Interaction(p, "QuestGiver", "Make room in your backpacks first.", exit, null);
                }
                else
                {
                    quest["IsRewarded"] = true;
                    p.Experience += 50;
                    p.Session.Send("Inventory", Inventory(p));
                    SendExperience(p);
                    p.Session.Send("QuestLog", p.Quests);
                    Interaction(p, "QuestGiver", $"Here is your {Thing.NameOf(reward)}. Thank you, {p.Name}!", exit, null);
                }
            }
        }

        // The client's Back re-sends the option that led to the answer it is on: Spells twice goes back to the greeting.
        private void Train(Character p, string option)
        {
            bool back = option == "Spells" && p.Session.NpcOption == "Spells";
            p.Session.NpcOption = back ? null : option;
            string message = $"Hello, {p.Name}. You are level {p.Level}. What do you want to learn?";
            var options = new[] { "Train", "Spells", "Exit" };
            if (option == "Spells" && !back)
            {
                message = "These are the spells I teach. Open your spellbook (P) and drag a spell onto a slot of your action bar; "
                    + "then click the slot or press its key to cast it.\n\n"
                    + string.Join("\n\n", SpellBook.Select(s => $"{s.Name} ({s.Words}): {s.Description} It costs {s.Mana} mana, "
                        + $"needs level {s.Level} and can be cast again after {s.CooldownMs / 1000} seconds."))
                    + "\n\nFire Ball and Hunters Mark need a monster as target: left-click the monster first. Heal needs no target. "
                    + "A slot turns grey while you lack the mana for its spell, and the cast bar shows how long a spell charges.";
                options = new[] { "Back", "Exit" };
            }
            else if (option == "Train")
            {
                p.Experience += 20;
                SendExperience(p);
                message = $"Good work! You now have {p.Experience} experience (level {p.Level}, {p.Experience % 100}%).";
            }
            Interaction(p, "Trainer", message, options, null);
        }

        private void Friends(Character p, string action, string name, string description, string iconId)
        {
            var friend = p.Friends.FirstOrDefault(f => string.Equals((string)f["Name"], name, StringComparison.OrdinalIgnoreCase));
            if (action == "add" && friend == null)
            {
                if (_players.TryGetValue(name ?? "", out var other) && other != p)
                    p.Friends.Add(new JObject { ["Name"] = other.Name, ["Description"] = "", ["IconId"] = "" });
                else
                    Say(p, $"There is no player named {name}.");
            }
            else if (action == "remove" && friend != null)
            {
                p.Friends.Remove(friend);
            }
            else if (action == "edit" && friend != null)
            {
                friend["Description"] = description ?? "";
                friend["IconId"] = iconId ?? "";
            }
            p.Session.Send("FriendList", FriendList(p));
        }

        private void PartyRequest(Character p, string action, string targetName, string message)
        {
            var target = Online().FirstOrDefault(c => string.Equals(c.Name, targetName, StringComparison.OrdinalIgnoreCase));
            if (action == "invite")
            {
                if (target == null || target == p)
                {
                    Say(p, $"{targetName} is not online.");
                }
                else if (p.Party != null && p.Party.Leader != p)
                {
                    Say(p, "Only the party leader can invite.");
                }
                else if (target.Party != null)
                {
                    Say(p, $"{target.Name} is already in a party.");
                }
                else
                {
                    if (p.Party == null)
                    {
                        p.Party = new Party { Id = $"party{_nextPartyId++}", Leader = p };
                        p.Party.Members.Add(p);
                        p.Session.Send("PartyCreated", new { partyId = p.Party.Id });
                        SendRoster(p.Party);
                    }
                    target.InvitedBy = p;
                    target.Session.Send("PartyInvite", new { fromPlayer = p.Name, fromPlayerId = p.PlayerId, partyId = p.Party.Id, expiresAt = DateTime.UtcNow.AddMinutes(2).ToString("o") });
                    Say(p, $"You invited {target.Name} to your party.");
                }
            }
            else if (action == "revoke" && target?.InvitedBy == p)
            {
                target.InvitedBy = null;
                var revoked = new { fromPlayer = p.Name, toPlayer = target.Name };
                p.Session.Send("PartyInviteRevoked", revoked);
                target.Session.Send("PartyInviteRevoked", revoked);
            }
            else if (action == "accept")
            {
                var party = p.InvitedBy?.Party;
                p.InvitedBy = null;
                if (party != null && p.Party == null)
                {
                    party.Members.Add(p);
                    p.Party = party;
                    SendRoster(party);
                }
            }
            else if (action == "leave")
            {
                LeaveParty(p);
            }
            else if (action == "chat" && p.Party != null)
            {
                foreach (var m in p.Party.Members)
                    m.Session.Send("PartyChat", new { from = p.Name, message });
            }
        }

        private void LeaveParty(Character p)
        {
            var party = p.Party;
            if (party == null)
                return;
            party.Members.Remove(p);
            p.Party = null;
            p.Session?.Send("PartyRoster", null);
            if (party.Members.Count > 1)
            {
                if (party.Leader == p)
                    party.Leader = party.Members[0];
                SendRoster(party);
                return;
            }
            foreach (var m in party.Members)
            {
                m.Party = null;
                m.Session?.Send("PartyRoster", null);
            }
            party.Members.Clear();
        }

        private void Chat(Character p, int channelId, string text, string recipient)
        {
            if (string.IsNullOrWhiteSpace(text))
                return;
            channelId = channelId == 0 ? 1 : channelId;
            if (string.IsNullOrEmpty(recipient))
            {
                ToAll("ChatMessage", new { action = "chat", ChannelId = channelId, Sender = p.Name, Message = text, Recipient = (string)null });
                return;
            }
            var to = Online().FirstOrDefault(c => string.Equals(c.Name, recipient, StringComparison.OrdinalIgnoreCase));
            if (to == null)
            {
                Say(p, $"{recipient} is not online.");
                return;
            }
            var message = new { action = "chat", ChannelId = channelId, Sender = p.Name, Message = text, Recipient = to.Name };
            to.Session.Send("ChatMessage", message);
            if (to != p)
                p.Session.Send("ChatMessage", message);
        }

        private Character NewPlayer(string name)
        {
            var p = new Character
            {
                PlayerId = _nextPlayerId++,
                Name = name,
                Kind = "Player",
                LookType = 128,
                X = SpawnX,
                Y = SpawnY,
                Health = 100,
                HealthMax = 100,
                Mana = 80,
                ManaMax = 80,
                Experience = 250,
                Balance = 500,
                Backpacks = new[]
                {
                    new List<Thing> { new Thing(2193, 30), new Thing(2362, 5), new Thing(2268), new Thing(2268), new Thing(2006), new Thing(2389, 5) },
                    new List<Thing> { new Thing(2050) },
                    new List<Thing>(),
                    new List<Thing> { new Thing(2386) }
                },
                Equipment = new Dictionary<string, Thing>
                {
                    ["RightHand"] = new Thing(2376),
                    ["Backpack1"] = new Thing(2382),
                    ["Backpack2"] = new Thing(2382),
                    ["Backpack3"] = new Thing(2382),
                    ["Backpack4"] = new Thing(2382)
                },
                Quests = new List<JObject>
                {
                    Quest("First Steps", "Find your way around the village and talk to its people.", null, 1, 1, true, true),
                    Quest("Demon Slayer", "Trainer Eric dares you to slay the demon east of the house.", "Demon", 0, 1, false, false),
                    Quest("Pond Watch", "Trader Sam wants to know what lives in the pond north-east of the house.", null, 0, 1, false, false),
                    Quest("The Lost Torch", "Someone dropped a torch south of the house. Find out whose it is.", null, 0, 1, false, false),
                    Quest("Wall Patrol", "Walk along the village wall and tell Elder Mary of any gap you find.", null, 2, 4, false, false),
                    Quest("Campfire Tales", "Sit by the campfire south-west of the house and hear the old tales.", null, 0, 3, false, false),
                    Quest("Winter Pantry", "Bring five hams to the house before the winter comes.", null, 1, 5, false, false)
                },
                Friends = new List<JObject>(),
                Cooldowns = new Dictionary<string, DateTime>()
            };
            p.Id = $"p{p.PlayerId}";
            return p;
        }

        private void AddNpc(string id, string name, string kind, int lookType, int x, int y)
        {
            _creatures.Add(new Character { Id = id, Name = name, Kind = kind, LookType = lookType, X = X0 + x, Y = Y0 + y, Health = 100, HealthMax = 100 });
        }

        private void AddMonster(string id, string name, int lookType, int x, int y, int health, int hitBack, int corpseId, int experience, params (int Id, int Count)[] loot)
        {
            _creatures.Add(new Character
            {
                Id = id,
                Name = name,
                Kind = "Monster",
                LookType = lookType,
                X = X0 + x,
                Y = Y0 + y,
                StartX = X0 + x,
                StartY = Y0 + y,
                Health = health,
                HealthMax = health,
                HitBack = hitBack,
                CorpseId = corpseId,
                Experience = experience,
                Loot = loot
            });
        }

        private void Put(int x, int y, Thing thing)
        {
            Items(X0 + x, Y0 + y).Add(thing);
        }

        private List<Thing> Items(int x, int y)
        {
            if (!_items.TryGetValue((x, y), out var list))
                _items[(x, y)] = list = new List<Thing>();
            return list;
        }

        private static Thing Take(List<Thing> list, Thing thing, int count)
        {
            if (thing.Stackable && count < thing.Count)
            {
                thing.Count -= count;
                return new Thing(thing.Id, count);
            }
            list.Remove(thing);
            return thing;
        }

        private static void PutOn(List<Thing> list, Thing thing)
        {
            var top = list.LastOrDefault();
            if (thing.Stackable && top?.Id == thing.Id)
                top.Count += thing.Count;
            else
                list.Add(thing);
        }

        private static Thing FromBackpacks(Character p, int id, out List<Thing> bag)
        {
            bag = p.Backpacks.FirstOrDefault(b => b.Any(t => t.Id == id));
            return bag?.First(t => t.Id == id);
        }

        private static bool AddToBackpacks(Character p, Thing thing)
        {
            var stack = thing.Stackable ? p.Backpacks.SelectMany(b => b).FirstOrDefault(t => t.Id == thing.Id) : null;
            if (stack != null)
            {
                stack.Count += thing.Count;
                return true;
            }
            for (int i = 0; i < BackpackSizes.Length; i++)
            {
                if (p.Backpacks[i].Count < BackpackSizes[i])
                {
                    p.Backpacks[i].Add(thing);
                    return true;
                }
            }
            return false;
        }

        private bool InWorld(int x, int y) => x >= X0 && y >= Y0 && x < X0 + Size && y < Y0 + Size;

        private bool Free(int x, int y) => InWorld(x, y) && _ground[x - X0, y - Y0] != 104 && !Items(x, y).Any(t => t.Blocking);

        private bool Walkable(int x, int y) => Free(x, y) && !_creatures.Any(c => c.Health > 0 && c.X == x && c.Y == y);

        private (int X, int Y) FreeSpotNear(int x, int y)
        {
            for (int r = 0; r < 4; r++)
                for (int dx = -r; dx <= r; dx++)
                    for (int dy = -r; dy <= r; dy++)
                        if (Walkable(x + dx, y + dy))
                            return (x + dx, y + dy);
            return (x, y);
        }

        private IEnumerable<(int X, int Y)> View(Character p)
        {
            for (int x = p.X - ViewX; x <= p.X + ViewX; x++)
                for (int y = p.Y - ViewY; y <= p.Y + ViewY; y++)
                    if (InWorld(x, y))
                        yield return (x, y);
        }

        private static bool InView(Character viewer, int x, int y) => Math.Abs(x - viewer.X) <= ViewX && Math.Abs(y - viewer.Y) <= ViewY;

        private Character Target(string id) => _creatures.FirstOrDefault(c => c.Id == id && c.Health > 0);

        private List<Character> Online() => _creatures.Where(c => c.Session != null).ToList();

        private void ToAll(string type, object payload)
        {
            foreach (var c in Online())
                c.Session.Send(type, payload);
        }

        private void ToAllLines(object message)
        {
            foreach (var c in Online())
                c.Session.SendLine(message);
        }

        private void Say(Character p, string text) => p.Session.SendLine(SystemMessage("white", text));

        private void SendCreature(Character c)
        {
            foreach (var viewer in Online())
                Show(viewer, c, true);
        }

        // After the viewer moved or logged in: the creatures that came into its view or left it.
        private void Look(Character viewer)
        {
            foreach (var c in _creatures)
                Show(viewer, c, false);
        }

        // A viewer hears of a creature while it is in view: Creature when it comes into view (or changed), RemoveCreature
        // when it leaves; a monster that dies in view goes with its dead Creature.
        private void Show(Character viewer, Character c, bool changed)
        {
            var known = viewer.Session.Known;
            if (!InView(viewer, c.X, c.Y))
            {
                if (known.Remove(c))
                    viewer.Session.Send("RemoveCreature", new { id = c.Id });
                return;
            }
            bool news = (c.Health > 0 || c.IsPlayer) ? known.Add(c) : known.Remove(c);
            if (news || changed)
                viewer.Session.Send("Creature", CreatureJson(c, viewer));
        }

        // Changed tiles go to each player who has them in view.
        private void SendTiles(params (int X, int Y)[] positions)
        {
            foreach (var viewer in Online())
            {
                var seen = positions.Distinct().Where(v => InWorld(v.X, v.Y) && InView(viewer, v.X, v.Y)).ToList();
                if (seen.Count > 0)
                    viewer.Session.Send("AddTiles", new { Tiles = seen.Select(Tile) });
            }
        }

        private void SendContainers() => ToAll("Containers", Containers());

        private void ContainerChanged(Character p, (int X, int Y) pos, Thing container)
        {
            ToAll("UpdateContainer", Container(pos, container));
            SendContainers();
            p.Session.Send("LootItems", LootItems(pos, container));
        }

        private void SendExperience(Character p) => p.Session.Send("Experience", new { p.Experience, Level = LevelJson(p) });

        private void SendRoster(Party party)
        {
            foreach (var m in party.Members)
                m.Session?.Send("PartyRoster", Roster(party));
        }

        private void SendFriendStatus(Character p)
        {
            foreach (var viewer in Online().Where(c => c.Friends.Any(f => string.Equals((string)f["Name"], p.Name, StringComparison.OrdinalIgnoreCase))))
                viewer.Session.Send("FriendStatus", new { p.PlayerId, p.Name, IsOnline = p.Session != null });
        }

        private void Interaction(Character p, string kind, string message, string[] options, IEnumerable<object> itemOptions)
        {
            p.Session.Send("NpcInteraction", new { Typeofnpc = kind, Message = message, Options = options, ItemOptions = itemOptions ?? new object[0] });
        }

        private void Effect(int effect, Character at, int radius, bool track)
        {
            var coordinates = new List<object>();
            for (int dx = -radius; dx <= radius; dx++)
                for (int dy = -radius; dy <= radius; dy++)
                    coordinates.Add(Loc(at.X + dx, at.Y + dy));
            ToAllLines(new
            {
                Type = "AnimationEffect",
                StartPosition = Loc(at.X, at.Y),
                Effect = effect,
                Coordinates = coordinates,
                UpdatedHealth = at.Health,
                TrackCreatureId = track ? at.Id : null,
                LoopDurationMs = 0
            });
        }

        private void Projectile(int type, Character from, Character to)
        {
            ToAllLines(new { Type = "Projectile", ProjectileType = type, FromX = from.X, FromY = from.Y, FromZ = Z, ToX = to.X, ToY = to.Y, ToZ = Z });
        }

        private static object SystemMessage(string color, string text) => new { Type = "SystemMessage", Color = color, Text = text };

        private static object Loc(int x, int y) => new { X = x, Y = y, Z = Z };

        private object Tile((int X, int Y) v)
        {
            int ground = _ground[v.X - X0, v.Y - Y0];
            return new
            {
                Location = Loc(v.X, v.Y),
                Ground = new { Id = ground, Name = Thing.NameOf(ground) },
                Items = Items(v.X, v.Y).Select((t, i) => t.TileJson(i)).ToList()
            };
        }

        private object CreatureJson(Character c, Character viewer) => new
        {
            id = c.Id,
            name = c.Name,
            looktype = c.LookType,
            Location = Loc(c.X, c.Y),
            HealthNow = c.Health,
            c.HealthMax,
            ManaNow = c.Mana,
            c.ManaMax,
            c.Level,
            c.Experience,
            ExperiencePercent = c.Experience % 100,
            Speed = 220,
            CorpseSpriteId = c.CorpseId,
            VocationId = c.IsPlayer ? 1 : (int?)null,
            Vocation = c.IsPlayer ? "Mage" : null,
            huntersMark = c.HuntersMark,
            IsDead = c.Health <= 0,
            c.IsPlayer,
            IsSelf = c == viewer
        };

        private object PlayerData(Character p) => new
        {
            p.PlayerId,
            p.Name,
            Vocation = "Mage",
            p.LookType,
            PosX = p.X,
            PosY = p.Y,
            PosZ = Z,
            p.X,
            p.Y,
            Z = Z,
            Speed = 220,
            Level = LevelJson(p),
            p.Experience,
            p.Health,
            p.HealthMax,
            p.Mana,
            p.ManaMax,
            p.Balance,
            PartyInfo = p.Party == null ? null : Roster(p.Party),
            Inventory = Inventory(p),
            Spells = Spells()
        };

        private static object Roster(Party party) => new
        {
            party.Id,
            LeaderId = party.Leader.PlayerId,
            Members = party.Members.Select(m => new { m.PlayerId, m.Name, Vocation = 1, IsLeader = m == party.Leader }).ToList()
        };

        private static object LevelJson(Character p) => new { Value = p.Level, Percent = p.Experience % 100, LongName = $"Level {p.Level}" };

        private static List<object> Spells() => SpellBook.Select(s => (object)new { SpellName = s.Name, s.Level, s.Mana, s.ChargeUp, s.Description }).ToList();

        private static object Inventory(Character p) => new
        {
            Backpack1 = p.Backpacks[0].Select(t => t.InventoryJson()).ToList(),
            Backpack2 = p.Backpacks[1].Select(t => t.InventoryJson()).ToList(),
            Backpack3 = p.Backpacks[2].Select(t => t.InventoryJson()).ToList(),
            Backpack4 = p.Backpacks[3].Select(t => t.InventoryJson()).ToList()
        };

        private static List<object> Equipment(Character p) => p.Equipment.Select(e =>
        {
            var weapon = Thing.Weapon(e.Value.Id);
            int size = e.Key.StartsWith("Backpack") ? BackpackSizes[e.Key[^1] - '1'] : 0;
            return (object)new { EquipmentSlot = e.Key, Sid = e.Value.Id, e.Value.Name, ContainerSize = size, weapon.Attack, weapon.Defense, WeaponType = weapon.Type };
        }).ToList();

        private List<object> FriendList(Character p) => p.Friends.Select(f =>
        {
            var other = _players[(string)f["Name"]];
            return (object)new { other.PlayerId, other.Name, IsOnline = other.Session != null, Description = (string)f["Description"], IconId = (string)f["IconId"] };
        }).ToList();

        // The containers lying on the map (chest, corpses) with their contents.
        private List<object> Containers() => _items.Where(kv => kv.Value.Any(t => t.Contents != null))
            .Select(kv => Container(kv.Key, kv.Value.Last(t => t.Contents != null))).ToList();

        private static object Container((int X, int Y) pos, Thing container) => new
        {
            Location = Loc(pos.X, pos.Y),
            Items = new[]
            {
                new { UniqueId = container.Uid, otcontainerint = 0, ContainerItemsLoot = container.Contents.Select(t => new { t.Id, t.Name, t.Count }).ToList() }
            }
        };

        private static List<object> LootItems((int X, int Y) pos, Thing container) => container.Contents
            .Select(t => (object)new { t.Id, t.Name, t.Count, Uid = container.Uid, otcontainerint = 0, Location = Loc(pos.X, pos.Y) }).ToList();

        private static object ItemOption(int id, int price, int experience)
        {
            var weapon = Thing.Weapon(id);
            string name = Thing.NameOf(id);
            return new { ItemId = id, SpriteID = id, ItemName = name, Label = name, Price = price, ExperienceAmount = experience, weapon.Attack, weapon.Defense, WeaponType = weapon.Type };
        }

        private static JObject Quest(string name, string description, string target, int progress, int required, bool completed, bool rewarded)
        {
            return JObject.FromObject(new
            {
                QuestName = name,
                Description = description,
                TargetCreature = target,
                Progress = progress,
                RequiredAmount = required,
                IsCompleted = completed,
                IsRewarded = rewarded
            });
        }

        private static string Describe(Thing t)
        {
            var weapon = Thing.Weapon(t.Id);
            return $"You see: {t.Name}" + (t.Count > 1 ? $" x{t.Count}" : "") + (weapon.Type != null ? $" (attack {weapon.Attack}, defense {weapon.Defense})." : ".");
        }

        private static string Str(JObject o, string name) => (string)o.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static int Int(JObject o, string name) => (int?)o.GetValue(name, StringComparison.OrdinalIgnoreCase) ?? 0;

        private static int Count(JObject o) => Math.Max(1, Int(o, "count"));

        private static (int X, int Y) Pos(string text)
        {
            var parts = (text ?? "").Split(',');
            return parts.Length > 1 && int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y) ? (x, y) : (0, 0);
        }
    }
}
