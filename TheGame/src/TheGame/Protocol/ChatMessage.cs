/*
 * Two plain property holders: a chat channel with its id, name, logging flag, level, mute value
 * and condition, and a chat message with action, channel, sender, text and recipient.
 */
namespace TheGame.Protocol
{
    public class ChatChannel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool Logged { get; set; }
        public int Level { get; set; }
        public int Muted { get; set; }
        public int ConditionId { get; set; }
        public string ConditionMessage { get; set; }
    }


    public class ChatMessage
    {

        public string action { get; set; }
        public int ChannelId { get; set; }
        public string Sender { get; set; }   // name char
        public string Message { get; set; }
        public string Recipient { get; set; }
    }
}
