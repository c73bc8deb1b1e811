/*
 * One party member: player id, name, vocation number and leader flag.
 */
namespace TheGame.GameFolder
{
    public class PartyMemberInfo
    {
        public int PlayerId { get; set; }
        public string Name { get; set; }
        public int Vocation { get; set; }
        public bool IsLeader { get; set; }
    }
}
