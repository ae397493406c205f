/*
 * Defines the entries of a trigger queue: each node carries a kind tag and the SActivationContext
 * it runs with, and subclasses add what that kind needs. Ability-update nodes name a source and a
 * set of ability GUIDs, the damage node carries an amount, and the activation node records an
 * ability's data, flags, values and source when it is queued. Activate later builds a fresh
 * SCardAbility from that record, runs it with the stored context, and removes it if the activation
 * marks it for removal. Each ToString writes a one-line summary for logs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;
using XDebug = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    public class TriggerQueueNode
    {
        public Type type;
        public SActivationContext context;

        public TriggerQueueNode(Type type, SActivationContext context)
        {
            this.type = type;
            this.context = context;
        }

        public override string ToString()
        {
            return string.Format($"TriggerQueueNode(type={type};)");
        }

        /// <summary>
        /// These are the kinds of work a node stands for; the ActivateAbility and DamageArtifacts
        /// subclasses fix their own kind in the constructor, while TriggerQueueNodeUpdateAbilities
        /// takes its kind from the creator.
        /// </summary>
        public enum Type
        {
            Invalid,
            ActivateAbility,
            SuppressedSourceAbilities,
            UnsuppressSourcedAbilities,
            RemoveSourcedAbilities,
            UpdateConditionalEvalAbilities,
            AddMovingIntoRangeAbilities,
            ExpiresWhenSourceLeavesAbilities,
            ExpiresWhenSourceUnoccupiedAbilities,
            ExpiresWhenSourceOutOfRangeAbilities,
            ExpiresWhenSourceRelationChangedAbilities,
            ExpireTagRestrictedAbilities,
            CheckPersistWhileEvalAbilities,
            FinalizeEnterPlay,
            FinalizeDeathRemoveFromPlay,
            FinalizeDeath,
            LeavePlay,
            Occupied,
            DamageArtifacts
        }
    }

    public class TriggerQueueNodeUpdateAbilities : TriggerQueueNode
    {
        public IID Source { get; private set; }
        /// <summary>
        /// The set is stored as given and not copied, so changes its owner makes to it after
        /// queuing show up here.
        /// </summary>
        public HashSet<GUID> AbilityGuids { get; private set; }

        public TriggerQueueNodeUpdateAbilities(Type type, SActivationContext context, IID source,
            HashSet<GUID> abilityGuids)
            : base(type, context)
        {
            Source = source;
            AbilityGuids = abilityGuids;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat($"TriggerQueueNodeUpdateAbilities(type={type};  source={Source};  " +
                $"abilityGuids=");
            // A null set prints as null, and an empty set prints nothing after the key, as in
            // "abilityGuids=)"; GUIDs are separated by ", ".
            if (AbilityGuids != null)
            {
                var isFirst = true;
                foreach (var abilityGuid in AbilityGuids)
                {
                    if(!isFirst)
                        sb.Append(", ");
                    sb.Append(abilityGuid.ToString());
                    isFirst = false;
                }
            }
            else
            {
                sb.Append("null");
            }

            sb.Append(')');

            return sb.ToString();
        }
    };

    public class TriggerQueueNodeDamageArtifacts : TriggerQueueNode
    {
        public int Damage;

        public TriggerQueueNodeDamageArtifacts(SActivationContext context, int damage)
        : base(Type.DamageArtifacts, context)
        {
            Damage = damage;
        }

        public override string ToString()
        {
            return string.Format($"TriggerQueueNodeDamageArtifact(type={type};  damage={Damage})");
        }

    };

    public class TriggerQueueNodeActivateAbility : TriggerQueueNode
    {
        public CardAbilityData Data { get; private set; }
        public SCardAbility.Flags Flags { get; private set; }
        public AbilityValue[] Values { get; private set; }
        public GUID CardGuid { get; private set; }
        public IID Source { get; private set; }
        public uint RevealedStealth { get; private set; }

        /// <summary>
        /// The ability's properties are copied when the node is queued, so later reassignments on
        /// the ability object do not change what this node activates.
        /// </summary>
        public TriggerQueueNodeActivateAbility(SActivationContext context, SCardAbility ability)
        : base(Type.ActivateAbility, context)
        {
            this.context = context;
            Data = ability.Data;
            CardGuid = ability.CardGuid;
            Flags = ability.AbilityFlags;
            Source = ability.Source;
            // The Values array itself is cloned, so changes to the ability's array after queuing
            // do not reach this node; a null array stays null.
            Values = ability.Values != null? (AbilityValue[])ability.Values.Clone() : null;
            RevealedStealth = ability.revealedStealth;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendFormat($"SScheduledTriggerAbility(Ability={Data}; source={Source}; " +
                $"flags={Flags}; revealedStealth={RevealedStealth} values=");
            if (Values != null)
            {
                var isFirst = true;
                foreach (var value in Values)
                {
                    if (!isFirst)
                        sb.Append(", ");
                    sb.Append(value.ToString());
                    isFirst = false;
                }
            }
            else
            {
                sb.Append("null");
            }

            sb.Append(')');

            return sb.ToString();
        }

        public string Activate()
        {
            // A creature actor that has been destroyed since queuing skips the activation. The
            // check runs only when XDebug.Verify accepts the non-null actor; other actor types go
            // straight on.
            if (XDebug.Verify(context.sactor != null) && context.sactor.ActionTargetType == ActionTarget.Type.Creature)
            {
                var sCreature = context.sactor as SCreature;
                if (sCreature.Destroyed)
                {
                    if (context.sgame.IsPresentation)
                    {
                        XDebug.Log($"Skip ability activation for destroyed creature. " +
                            $"creature={sCreature.Name};  iid={sCreature.Iid}  ability={Data.name};");
                    }
                    // Returning null reports success, so the caller does not treat a skipped
                    // activation as an error; the log line appears only in presentation games.
                    return null;
                }
            }

            // The new SCardAbility is built from the recorded values with no cost. It is stored on
            // the context before Activate, so the context refers to this ability while it runs.
            var ability = new SCardAbility(Data, CardGuid, cost : null, Flags, Values, Source, IID.Invalid,
                RevealedStealth);
            context.Ability = ability;
            bool markedForRemoval;
            // An error string stops the method and is returned. Removal is attempted only after a
            // successful activation that set markedForRemoval.
            var error = ability.Activate(context, out markedForRemoval);
            if (error != null)
                return error;

            if (markedForRemoval)
            {
                // The context field is passed by reference, so any changes RemoveAbility makes
                // remain in this node's context.
                error = GameSimulator.RemoveAbility(ref context, Data, sourceIid: ability.Source);
                if (error != null)
                    return error;
            }

            return null;
        }
    };

}
