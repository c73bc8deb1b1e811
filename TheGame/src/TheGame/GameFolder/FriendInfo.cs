/*
 * One friend-list entry: player id, name, online state, description and icon id.
 */
namespace TheGame.GameFolder
{
    public class FriendInfo
    {
        public int PlayerId { get; set; }
        public string Name { get; set; }
        public bool IsOnline { get; set; }
        public string Description { get; set; }
        public string IconId { get; set; }
    }
}
