/*
 * A quest log entry; the QuestLog message deserializes into a list of these, which is passed whole
 * to GameUI.UpdateQuestLog.
 */
namespace TheGame.GameFolder
{
    public class Quest
    {
        public string QuestName { get; set; }
        public string Description { get; set; }
        public string TargetCreature { get; set; }
        public int Progress { get; set; }
        public int RequiredAmount { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsRewarded { get; set; }
    }
}
