/*
 * Plain data holders for spell and system messages, with settable properties and no behaviour.
 * Every class carries a string Type alongside its payload. The nullable fields, such as Position
 * and the remaining cooldown and exhaust values, can be left null, which stays distinct from zero.
 */
using System;
using CTC;

namespace TheGame.Protocol
{
    public class SpellActivationMessage
    {
        public string Type { get; set; }
        public int Id { get; set; }
        public int PlayerId { get; set; }
        public string SpellName { get; set; }
        public string Target { get; set; }
        public MapPosition? Position { get; set; }
        public int DurationMs { get; set; }
        public bool IsBuff { get; set; }
        public string Description { get; set; }
    }

    public class SpellDeactivationMessage
    {
        public string Type { get; set; }
        public int Id { get; set; }
        public int PlayerId { get; set; }
    }

    public class SpellCastResult
    {
        public string Type { get; set; }
        public string Result { get; set; }
        public string SpellWords { get; set; }
        public string SpellName { get; set; }
        public int? SpellCooldownRemaining { get; set; }
        public int? OffensiveExhaustRemaining { get; set; }
        public int? DefensiveExhaustRemaining { get; set; }
    }

    public class SystemMessage
    {
        public string Type { get; set; }
        public string Color { get; set; }
        public string Text { get; set; }
    }
}
