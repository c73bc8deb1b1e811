/*
 * A player's id, name and online state, without a description or icon.
 */
namespace TheGame.GameFolder
{
    public class FriendStatusMessage
    {
        public int PlayerId { get; set; }
        public string Name { get; set; }
        public bool IsOnline { get; set; }
    }
}
