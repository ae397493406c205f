/*
 * Bundles everything a game script trigger needs to judge and react to one game event: the game,
 * the acting entity, the set of events that fired, the targets, the presentation and an optional
 * key-value store of amounts. Private constructors turn a single event into a GameScriptEventSet
 * and a single target into a one-element array, so code outside the struct builds contexts only
 * through the static factory methods. Damage and health factories put their amount in the store
 * under a fixed key, which TryGetValue reads back. SActivationContext repackages the same data,
 * with the event set converted to a TriggerSet, for the eval layer.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public struct GameScriptContext
    {
        public readonly SGame SGame;
        /// <summary>
        /// Holds more than one event when a factory such as DealCombatDamageToCreature fires a
        /// specific event together with its general DealDamage form.
        /// </summary>
        public readonly GameScriptEventSet EventType;
        public readonly Presentation Presentation;

        public readonly ISEntity Actor;
        /// <summary>
        /// Single-target factories wrap their target in a one-element array, but CastSpell passes
        /// the caller's array through unchanged, so it may be empty or null.
        /// </summary>
        public readonly ISEntity[] Targets;

        /// <summary>
        /// Null unless a damage or health factory created it; it is a reference to a mutable
        /// dictionary, so copies of this struct share the same entries.
        /// </summary>
        public Dictionary<string, object> KeyValueStore;

        /// <summary>
        /// Every other constructor chains here; with the default null store, TryGetValue reports no
        /// value for any key.
        /// </summary>
        private GameScriptContext(SGame sgame, ISEntity actor, GameScriptEventSet eventType, ISEntity[] targets,
            Presentation presentation, Dictionary<string, object> keyValueStore = null)
        {
            SGame = sgame;
            Actor = actor;
            EventType = eventType;
            Targets = targets;
            Presentation = presentation;
            KeyValueStore = keyValueStore;
        }

        /// <summary>
        /// For events without a target, the targets become one NullSEntity rather than an empty
        /// array, so Target returns NullSEntity.Instance instead of null.
        /// </summary>
        private GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, Presentation presentation,
            Dictionary<string, object> keyValueStore = null)
            : this(sgame, actor, new GameScriptEventSet(eventType), new[] {NullSEntity.Instance}, presentation,
                keyValueStore)
        {
        }

        private GameScriptContext(SGame sgame, ISEntity actor, GameScriptEventSet eventType, ISEntity target,
            Presentation presentation, Dictionary<string, object> keyValueStore = null)
            : this(sgame, actor, eventType, new[] {target}, presentation, keyValueStore)
        {
        }

        /// <summary>
        /// Keeps the caller's target array as is; CastSpell relies on this to pass several targets.
        /// </summary>
        private GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, ISEntity[] targets,
            Presentation presentation, Dictionary<string, object> keyValueStore = null)
            : this(sgame, actor, new GameScriptEventSet(eventType), targets, presentation, keyValueStore)
        {
        }

        private GameScriptContext(SGame sgame, ISEntity actor, GameScriptEvent eventType, ISEntity target,
            Presentation presentation, Dictionary<string, object> keyValueStore = null)
            : this(sgame, actor, new GameScriptEventSet(eventType), new[] {target}, presentation, keyValueStore)
        {
        }

        /// <summary>
        /// Returns the first target, or null when the array is missing or empty, as in a
        /// default(GameScriptContext).
        /// </summary>
        public ISEntity Target =>
            Targets == null || Targets.Length == 0
                ? null
                : Targets[0];

        /// <summary>
        /// Built anew on every read, converting the event set through EventType.ToTrigger and
        /// passing the same store reference.
        /// </summary>
        public SActivationContext SActivationContext => new SActivationContext(
            SGame, Actor, EventType.ToTrigger(), Targets, KeyValueStore);

        public static GameScriptContext None(SGame sgame, Presentation presentation)
        {
            // Actor and target are both NullSEntity, so scripts see placeholder entities rather
            // than null.
            return new GameScriptContext(sgame, NullSEntity.Instance, GameScriptEvent.None, presentation);
        }

        public static GameScriptContext BeginGame(SGame sgame, Presentation presentation)
        {
            return new GameScriptContext(sgame, NullSEntity.Instance, GameScriptEvent.BeginGame, presentation);
        }

        public static GameScriptContext EndGame(SGame sgame, Presentation presentation)
        {
            return new GameScriptContext(sgame, NullSEntity.Instance, GameScriptEvent.EndGame, presentation);
        }

        public static GameScriptContext WinMatch(SGame sgame, ISEntity player, Presentation presentation)
        {
            // The winning player is both actor and target.
            return new GameScriptContext(sgame, player, GameScriptEvent.WinMatch, player, presentation);
        }

        public static GameScriptContext BeginTurn(SGame sgame, ISEntity player, Presentation presentation)
        {
            // Turn begin and end map to the play-phase events, with the player as actor and
            // target.
            return new GameScriptContext(sgame, player, GameScriptEvent.BeginPlayPhase, player, presentation);
        }

        public static GameScriptContext EndTurn(SGame sgame, ISEntity player, Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.EndPlayPhase, player, presentation);
        }

        public static GameScriptContext Burn(SGame sgame, ISEntity player, ISEntity burnedCard,
            Presentation presentation)
        {
            // The player is the actor and the burned card the target.
            return new GameScriptContext(sgame, player, GameScriptEvent.Burn, burnedCard, presentation);
        }

        public static GameScriptContext PlayCard(SGame sgame, ISEntity player, ISEntity playedCard,
            Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.PlayCard, playedCard, presentation);
        }

        public static GameScriptContext Summon(SGame sgame, ISEntity card, ISEntity summonedEntity,
            Presentation presentation)
        {
            // The card doing the summoning is the actor and the summoned entity the target.
            return new GameScriptContext(sgame, card, GameScriptEvent.Summon, summonedEntity, presentation);
        }

        public static GameScriptContext PreCombatAttack(SGame sgame, ISEntity attacker, ISEntity target,
            Presentation presentation)
        {
            return new GameScriptContext(sgame, attacker, GameScriptEvent.PreCombatAttack, target, presentation);
        }

        public static GameScriptContext DealDamage(SGame sgame, ISEntity attacker, ISEntity target, int amount,
            Presentation presentation)
        {
            // The amount is stored boxed as an int under DamageDealt, which is the key readers
            // must use.
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.DamageDealt, amount}
            };

            return new GameScriptContext(sgame, attacker, GameScriptEvent.DealDamage, target, presentation, valueStore);
        }

        public static GameScriptContext DealCombatDamageToPlayer(SGame sgame, ISEntity attacker, ISEntity player,
            int amount, Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.DamageDealt, amount}
            };
            // Both flags are set so that triggers listening for plain DealDamage also fire on
            // combat damage to a player. The attacker is the actor and the player is the target.
            GameScriptEventSet events =
                new GameScriptEventSet(GameScriptEvent.DealCombatDamageToPlayer, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, events, player, presentation, valueStore);
        }

        public static GameScriptContext DealCombatDamageToCreature(SGame sgame, ISEntity attacker, ISEntity defender,
            int amount, Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.DamageDealt, amount}
            };
            // Same pairing as for players: the creature-specific flag plus general DealDamage, so
            // a trigger on DealDamage fires for combat damage of either kind.
            GameScriptEventSet events =
                new GameScriptEventSet(GameScriptEvent.DealCombatDamageToCreature, GameScriptEvent.DealDamage);
            return new GameScriptContext(sgame, attacker, events, defender, presentation, valueStore);
        }

        public static GameScriptContext TakeCombatDamage(SGame sgame, ISEntity actor, int amount,
            Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.DamageTaken, amount}
            };
            // The damaged entity is both actor and target, both TakeCombatDamage and TakeDamage
            // are set, and the amount goes under DamageTaken rather than DamageDealt.
            GameScriptEventSet events = new GameScriptEventSet(GameScriptEvent.TakeCombatDamage, GameScriptEvent.TakeDamage);
            return new GameScriptContext(sgame, actor, events, actor, presentation, valueStore);
        }

        public static GameScriptContext TakeDamage(SGame sgame, ISEntity actor, int amount,
            Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.DamageTaken, amount}
            };
            // Unlike TakeCombatDamage, only the general TakeDamage flag is set here.
            return new GameScriptContext(sgame, actor, GameScriptEvent.TakeDamage, actor, presentation, valueStore);
        }

        public static GameScriptContext HealthGained(SGame sgame, ISEntity entity, int amount,
            Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.HealthGained, amount}
            };

            return new GameScriptContext(sgame, entity, GameScriptEvent.HealthGained, entity, presentation, valueStore);
        }

        public static GameScriptContext HealthLost(SGame sgame, ISEntity entity, int amount,
            Presentation presentation)
        {
            var valueStore = new Dictionary<string, object>
            {
                {GameScriptContextValueStoreKeys.HealthLost, amount}
            };

            return new GameScriptContext(sgame, entity, GameScriptEvent.HealthLost, entity, presentation, valueStore);
        }

        public static GameScriptContext Death(SGame sgame, ISEntity entity, Presentation presentation)
        {
            // The dying entity is both actor and target.
            return new GameScriptContext(sgame, entity, GameScriptEvent.Death, entity, presentation);
        }

        public static GameScriptContext CastSpell(SGame sgame, ISEntity card, ISEntity[] targets,
            Presentation presentation)
        {
            // A null or empty targets array leaves Target null for this event.
            return new GameScriptContext(sgame, card, GameScriptEvent.CastSpell, targets, presentation);
        }

        public static GameScriptContext CombatKill(SGame sgame, ISEntity killer, ISEntity killedEntity,
            Presentation presentation)
        {
            return new GameScriptContext(sgame, killer, GameScriptEvent.CombatKill, killedEntity, presentation);
        }

        public static GameScriptContext SelectionChanged(SGame sgame, ISEntity player, ISEntity selected,
            Presentation presentation)
        {
            // The selection and drag events map to Trigger.Last in GameScriptEventSet.ToTrigger.
            return new GameScriptContext(sgame, player, GameScriptEvent.SelectionChanged, selected, presentation);
        }

        public static GameScriptContext BeginDrag(SGame sgame, ISEntity player, ISEntity dragging,
            Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.BeginDrag, dragging, presentation);
        }

        public static GameScriptContext EndDrag(SGame sgame, ISEntity player, ISEntity dragging,
            Presentation presentation)
        {
            return new GameScriptContext(sgame, player, GameScriptEvent.EndDrag, dragging, presentation);
        }

        /// <summary>
        /// Without a store, every lookup reports false and sets value to null.
        /// </summary>
        public bool TryGetValue(string key, out object value)
        {
            if (KeyValueStore != null)
            {
                return KeyValueStore.TryGetValue(key, out value);
            }

            value = null;
            return false;
        }

        /// <summary>
        /// Succeeds only if the key exists and the stored object is a T; a DamageDealt of 3 stored
        /// as int reads as 3 with T=int, but with T=long the is test fails, since it does not
        /// convert, and value becomes 0.
        /// </summary>
        public bool TryGetValue<T>(string key, out T value)
        {
            if (TryGetValue(key, out var objValue) && objValue is T tcast)
            {
                value = tcast;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Nested without an access modifier, so it is private to the struct and only code inside
        /// the struct can refer to these key constants.
        /// </summary>
        static class GameScriptContextValueStoreKeys
        {
            public const string DamageTaken = "DamageTaken";
            public const string DamageDealt = "DamageDealt";
            public const string HealthGained = "HealthGained";
            public const string HealthLost = "HealthLost";
        }
    }
}
