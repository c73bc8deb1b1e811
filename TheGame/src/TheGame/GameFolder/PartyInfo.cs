/*
 * A party: its id, the leader's player id and its member entries.
 */
using System.Collections.Generic;

namespace TheGame.GameFolder
{
    public class PartyInfo
    {
        public string Id { get; set; }
        public int LeaderId { get; set; }
        public List<PartyMemberInfo> Members { get; set; }
    }
}
