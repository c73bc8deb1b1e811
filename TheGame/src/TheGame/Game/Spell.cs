using System;

namespace TheGame.Game
{
    public class Spell
    {
        public string SpellName { get; set; }
        public int Level { get; set; }
        public int Mana { get; set; }
        public string ChargeUp { get; set; }
        public string Description { get; set; }
        public string ResolvedEffect { get; set; }
        public string ApproximateDamage { get; set; }
        public bool IsApproximateHealing { get; set; }

        // ChargeUp is a TimeSpan text such as "00:00:01.5", read the same way as PlayerActions.CastSpell.
        public float GetCastingTime()
        {
            // A null or unparsable ChargeUp gives 0 seconds instead of throwing. "00:00:02" gives
            // 2.0.
            return TimeSpan.TryParse(ChargeUp, out var time) ? (float)time.TotalSeconds : 0f;
        }
    }
}
