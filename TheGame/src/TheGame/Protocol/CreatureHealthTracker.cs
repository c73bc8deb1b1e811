using Microsoft.Xna.Framework;

namespace TheGame.Protocol
{
    public class CreatureHealthChange
    {
        public int HealthChange { get; set; }
        public float TimeRemaining { get; set; }

        public CreatureHealthChange(int healthChange, float initialTime)
        {
            HealthChange = healthChange;
            TimeRemaining = initialTime;
        }
    }

    public class CreatureHealthTracker
    {
        private readonly Dictionary<string, CreatureHealthChange> _currentHealthChanges = new();
        private readonly Dictionary<string, int> _previousHealth = new();

        /// <summary>Seconds the damage / heal float stays up (once per distinct new value; repeated values are ignored).</summary>
        public float DamageTextSeconds { get; set; } = 1.75f;

        public void UpdateTime(GameTime gameTime)
        {
            // Keys are copied first because entries are removed inside the loop, and removing
            // while enumerating the live key collection would throw.
            var creatureIds = _currentHealthChanges.Keys.ToList();

            foreach (var creatureId in creatureIds)
            {
                var change = _currentHealthChanges[creatureId];
                change.TimeRemaining -= (float)gameTime.ElapsedGameTime.TotalSeconds;
                if (change.TimeRemaining <= 0)
                    _currentHealthChanges.Remove(creatureId);
            }
        }

        public void CheckAndRecordHealthChange(string creatureId, int currentHealth)
        {
            // Negative HP counts as 0, so repeated negative readings compare equal and raise no
            // new float.
            currentHealth = Math.Max(0, currentHealth);

            // The first reading of a creature only sets the baseline and shows no float.
            if (!_previousHealth.TryGetValue(creatureId, out var previousHealth))
            {
                _previousHealth[creatureId] = currentHealth;
                return;
            }

            if (previousHealth == currentHealth)
                return;

            var healthChange = currentHealth - previousHealth;

            // Packets often resend the same post-hit HP (e.g. 0 repeated). One change per new value only.
            if (healthChange < 0 && previousHealth > 0)
                healthChange = Math.Max(-previousHealth, healthChange);

            _previousHealth[creatureId] = currentHealth;

            // A floor of 0.05 s keeps a zero or negative DamageTextSeconds from dropping the float
            // before it is ever drawn.
            float life = Math.Max(0.05f, DamageTextSeconds);

            // Replace any existing float with the new value (do NOT add to its value).
            _currentHealthChanges[creatureId] = new CreatureHealthChange(healthChange, life);
        }

        /// <summary>Float for life packets; lasts until <see cref="DamageTextSeconds"/> elapses (re-armed on each new HP change).</summary>
        public CreatureHealthChange GetHealthChange(string creatureId)
        {
            // An entry that has timed out but has not yet been pruned by UpdateTime returns null.
            return _currentHealthChanges.TryGetValue(creatureId, out var change) && change.TimeRemaining > 0
                ? change
                : null;
        }

        /// <summary>
        /// Removes the entry on success, so each change is handed out once. A later GetHealthChange
        /// then returns null.
        /// </summary>
        public bool TryConsumeHealthChange(string creatureId, out int change)
        {
            change = 0;
            if (_currentHealthChanges.TryGetValue(creatureId, out var current) && current.TimeRemaining > 0)
            {
                change = current.HealthChange;
                _currentHealthChanges.Remove(creatureId);
                return true;
            }
            return false;
        }

        public void PruneCreature(string creatureId)
        {
            _previousHealth.Remove(creatureId);
            _currentHealthChanges.Remove(creatureId);
        }
    }
}
