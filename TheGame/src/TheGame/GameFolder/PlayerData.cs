/*
 * Plain data for the local player, filled by JSON deserialization. NetworkManager reads the
 * PlayerData, PlayerStatus and Experience messages into whole instances, and reads the
 * PlayerHealth message into an instance from which only Health is used.
 */
using System.Collections.Generic;
using TheGame.Game;

namespace TheGame.GameFolder
{
    public class PlayerData
    {
        public int PlayerId { get; set; }
        public string Name { get; set; }
        public string Vocation { get; set; }
        public int LookType { get; set; }
        /// <summary>
        /// Renderer centres the view on PosX, PosY and shows floor PosZ. When the local player's
        /// Creature message arrives, NetworkManager writes the same location into both these and X,
        /// Y, Z.
        /// </summary>
        public int PosX { get; set; }
        public int PosY { get; set; }
        public int PosZ { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Speed { get; set; }
        public Level Level { get; set; }
        public long Experience { get; set; }
        public int Health { get; set; }
        public int HealthMax { get; set; }
        public int Mana { get; set; }
        public int ManaMax { get; set; }
        public int Balance { get; set; }
        public PartyInfo PartyInfo { get; set; }
        public InventoryData Inventory { get; set; }
        public List<Spell> Spells { get; set; }
    }
}
