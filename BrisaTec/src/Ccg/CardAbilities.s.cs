#pragma warning disable 1522
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BrisaTec.Util;
using UnityEngine;
using Debug = System.Diagnostics.Debug;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// The struct's only instance field is a reference to SAbilitiesInternal, so an ordinary struct
    /// copy shares that object without raising its refcount; CoW is the way to share it so that a
    /// later modify on either holder allocates a separate instance instead of changing both.
    /// </summary>
    [Serializable]
    // ReSharper disable once InconsistentNaming
    public struct SAbilities
    {
        /// <summary>
        /// Shared zero-length array returned by GetAbilities when an override exists but its
        /// ability array is null, so callers can still iterate without a null check.
        /// </summary>
        private static readonly SCardAbility[] EmptyAbilities = new SCardAbility[0];

        // Ability flags that must match for two abilities to be treated as the same when stacking
        private const int StackMatchFlagsMask = 0x1DFFFFFF;

        /// <summary>
        /// Nesting depth of TriggerAbilities, raised with Interlocked.Increment on entry and
        /// lowered in its finally block; being static, every SAbilities value and every game share
        /// this one counter.
        /// </summary>
        private static int triggerAbilitiesRecursionGuard;

        /// <summary>
        /// Null means the entity has no override and every getter falls back to its CardData;
        /// rebuild sets it back to null when a recomputed override turns out identical to CardData.
        /// </summary>
        [SerializeToJson] // Only SGame abilities are serialized
        private SAbilitiesInternal abilities;

        /// <summary>
        /// Reference-counted payload behind SAbilities: the private constructor sets refcount to 1,
        /// CoW adds a holder, and Modify reuses the instance only while exactly one holder exists,
        /// otherwise handing back a new empty one. Clone produces an independent deep copy with its
        /// own count of 1.
        /// </summary>
        [Serializable]
        private class SAbilitiesInternal
        {
            // ReSharper disable MemberHidesStaticFromOuterClass
            public SCardAbility[] abilitiesOverride;
            /// <summary>
            /// Union of the effect flags of abilities that applyAbility lets contribute;
            /// GetEffectFlags removes suppressedEffectFlags from it, and RebuildTags strips the
            /// tags named after suppressed flags.
            /// </summary>
            public CardEffectFlagSet effectFlags;
            public CardEffectFlagSet suppressedEffectFlags;
            /// <summary>
            /// Unions of trigger flags used as quick pre-filters: TriggerAbilities tests
            /// abilityTriggers before scanning the actor's abilities, and the global walk tests
            /// globalAbilityTriggers before visiting an entity.
            /// </summary>
            public TriggerSet abilityTriggers;
            public TriggerSet globalAbilityTriggers;
            /// <summary>
            /// OR of the flags of every ability placed in the list, whatever its state, plus
            /// IsTagRestrictedAbility when any ability has tag requirements; HasExpirableAbilities
            /// and similar checks use it to skip scanning when no ability carries a wanted flag.
            /// </summary>
            public SCardAbility.Flags abilityFlags;
            /// <summary>
            /// Null when the tags equal CardData.TagCache; GetTags then falls back to CardData.
            /// </summary>
            public HashSet<string> TagsOverride;
            public ECache effectCache;

            /// <summary>
            /// Unions of each contributing ability's cached-value and persist-while triggers and
            /// target flags, read by IsCachedValueAffected and IsPersistWhileAffected to decide
            /// whether an event needs re-evaluation.
            /// </summary>
            public TriggerSet CachedTriggers;
            public TargetFlagSet CachedValueTargetFlags;
            public TriggerSet CachedPersistWhileTriggers;
            public TargetFlagSet CachedPersistWhileTargetFlags;

            /// <summary>
            /// Collected from every ability not flagged Removed, including suppressed and failed
            /// ones, so a failed condition can still be re-evaluated and its ability restored by
            /// UpdateConditionalAbilities.
            /// </summary>
            public TriggerSet CachedConditionEvalTriggers;
            public TargetFlagSet CachedConditionEvalTargetFlags;
            public bool IsConditionEvalAffectedByChangeController;

            /// <summary>
            /// Null means fall back to CardData; rebuild fills these from alive abilities and
            /// leaves an empty set instead of null whenever CardData has a set of its own.
            /// </summary>
            public HashSet<string> DamageImmunityFromTags;
            public HashSet<string> AllowClobberTags;
            /// <summary>
            /// Fold of each ability's checksum and the effect cache checksum, cached by
            /// ComputeChecksum; the flag, trigger and tag aggregates are not part of it.
            /// </summary>
            public uint Checksum;
            // ReSharper restore MemberHidesStaticFromOuterClass

            private int refcount;

            /// <summary>
            /// Private so that instances are created only through Modify and Clone, each starting
            /// with one holder and the default effect cache values.
            /// </summary>
            private SAbilitiesInternal()
            {
                refcount = 1;
                effectCache = CardEffect.EffectCacheDefaults;
            }

            /// <summary>
            /// True while a single holder owns this instance, the same condition under which Modify
            /// reuses it in place.
            /// </summary>
            public bool IsMutable => refcount == 1;

            /// <summary>
            /// Shares rather than copies: the same instance is returned with one more holder, so
            /// the next Modify from any holder sees a count above 1 and allocates fresh state,
            /// leaving the other holders' view unchanged. A null source stays null.
            /// </summary>
            public static SAbilitiesInternal CoW(SAbilitiesInternal src)
            {
                if (src == null) return null;

                src.refcount += 1;
                return src;
            }

            /// <summary>
            /// Deep copy: each ability is cloned, tag sets get new HashSets, and the remaining
            /// fields are assigned directly; the result has one holder, so it can be modified
            /// without touching this instance. The checksum is copied, not recomputed.
            /// </summary>
            public SAbilitiesInternal Clone()
            {
                var dst = new SAbilitiesInternal();

                // When the ability array is null the verification fails and the copy keeps a null
                // array.
                if (XDebug.Verify(abilitiesOverride != null))
                {
                    dst.abilitiesOverride = new SCardAbility[abilitiesOverride.Length];
                    for (var ii = 0; ii < abilitiesOverride.Length; ++ii)
                        dst.abilitiesOverride[ii] = abilitiesOverride[ii].Clone();
                }

                dst.effectFlags = effectFlags;
                dst.suppressedEffectFlags = suppressedEffectFlags;
                dst.abilityTriggers = abilityTriggers;
                dst.globalAbilityTriggers = globalAbilityTriggers;
                dst.abilityFlags = abilityFlags;
                dst.TagsOverride = TagsOverride != null ? new HashSet<string>(TagsOverride) : null;
                dst.effectCache = effectCache;

                dst.CachedTriggers = CachedTriggers;
                dst.CachedValueTargetFlags = CachedValueTargetFlags;
                dst.CachedPersistWhileTriggers = CachedPersistWhileTriggers;
                dst.CachedPersistWhileTargetFlags = CachedPersistWhileTargetFlags;
                dst.CachedConditionEvalTriggers = CachedConditionEvalTriggers;
                dst.CachedConditionEvalTargetFlags = CachedConditionEvalTargetFlags;
                dst.IsConditionEvalAffectedByChangeController = IsConditionEvalAffectedByChangeController;
                dst.DamageImmunityFromTags = DamageImmunityFromTags != null ? new HashSet<string>(DamageImmunityFromTags) : null;
                dst.AllowClobberTags = AllowClobberTags != null ? new HashSet<string>(AllowClobberTags) : null;
                dst.Checksum = Checksum;

                return dst;
            }

            /// <summary>
            /// Returns an instance the caller may write: a null or shared input yields a new empty
            /// instance whose abilitiesOverride is null, while an unshared one is reused with every
            /// aggregate reset but its abilitiesOverride left in place. Either way the caller must
            /// take its snapshot via GetAbilities before this call, then assign a new array and
            /// re-add each ability through the copy helpers, because the aggregates now start
            /// empty.
            /// </summary>
            public static SAbilitiesInternal Modify(SAbilitiesInternal abilities)
            {
                // Debug here is System.Diagnostics.Debug through the using alias, so this
                // assertion checks that a non-null instance still has at least one holder.
                Debug.Assert(abilities == null || abilities.refcount > 0);

                if (abilities == null || abilities.refcount > 1)
                {
                    // Create new Abilities this instance is not allowed to be priveleged/mutable
                    return new SAbilitiesInternal();
                }

                abilities.effectFlags = CardEffectFlagSet.None;
                abilities.suppressedEffectFlags = CardEffectFlagSet.None;
                abilities.abilityTriggers.Clear();
                abilities.globalAbilityTriggers.Clear();
                abilities.abilityFlags = SCardAbility.Flags.None;
                abilities.TagsOverride = null;
                abilities.effectCache = CardEffect.EffectCacheDefaults;

                abilities.CachedTriggers.Clear();
                abilities.CachedValueTargetFlags = TargetFlagPreset.None;
                abilities.CachedPersistWhileTriggers.Clear();
                abilities.CachedPersistWhileTargetFlags = TargetFlagPreset.None;
                abilities.CachedConditionEvalTriggers.Clear();
                abilities.CachedConditionEvalTargetFlags = TargetFlagPreset.None;
                abilities.IsConditionEvalAffectedByChangeController = false;
                abilities.DamageImmunityFromTags = null;
                abilities.AllowClobberTags = null;
                abilities.Checksum = 0;
                return abilities;
            }

            /// <summary>
            /// First deserialization pass: lets each ability finish its own state and returns false
            /// at the first ability that reports failure, leaving the later ones unprocessed.
            /// </summary>
            public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity)
            {
                if (XDebug.Verify(abilitiesOverride != null))
                    for (var ii = 0; ii < abilitiesOverride.Length; ++ii)
                        if (!abilitiesOverride[ii].OnAfterJsonDeserialize1Self())
                            return false;
                return true;
            }

            /// <summary>
            /// Second deserialization pass: abilities whose own second pass fails are dropped from
            /// the list, then the checksum is recomputed for the pruned list; past that the method
            /// returns true.
            /// </summary>
            public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity)
            {
                if (XDebug.Verify(abilitiesOverride != null))
                {
                    // Indexes of failing abilities, created only on the first failure and filled
                    // in ascending order because the loop runs forward.
                    List<int> removed = null;
                    for (var ii = 0; ii < abilitiesOverride.Length; ++ii)
                    {
                        if (abilitiesOverride[ii].OnAfterJsonDeserialize2Post()) continue;
                        XList.GetAndCreateIfNull(ref removed).Add(ii);
                    }

                    if (removed != null)
                    {
                        // When every ability failed the list becomes an empty array rather than
                        // null, so later non-null verifications on it still pass.
                        if (removed.Count == abilitiesOverride.Length)
                        {
                            abilitiesOverride = new SCardAbility[0];
                        }
                        else
                        {
                            var oldOverride = abilitiesOverride;
                            abilitiesOverride = new SCardAbility[oldOverride.Length - removed.Count];
                            // Compaction walks the old array and pops the front of removed
                            // whenever it matches; with length 5 and removed [1, 3], entries 0, 2
                            // and 4 land at positions 0, 1 and 2 of a 3-slot array.
                            for (int ii = 0, jj = 0; ii < oldOverride.Length; ++ii)
                            {
                                if (removed.Count > 0 && ii == removed[0])
                                    removed.RemoveAt(0);
                                else
                                {
                                    abilitiesOverride[jj] = oldOverride[ii];
                                    ++jj;
                                }
                            }
                        }
                    }
                }

                ComputeChecksum();
                return true;
            }

            /// <summary>
            /// Folds each ability's checksum in list order and then the effect cache's into one
            /// value, so reordering abilities changes the result; Print repeats the same fold to
            /// check this cached value.
            /// </summary>
            public void ComputeChecksum()
            {
                var checksum = 0U;
                if (XDebug.Verify(abilitiesOverride != null))
                {
                    foreach (var ability in abilitiesOverride)
                        checksum = ability.Checksum(checksum);
                }
                checksum = effectCache.Checksum(checksum);
                Checksum = checksum;
            }
        }

        /// <summary>
        /// Adds this override's cached checksum into cur, recomputing it first when
        /// ForceRecalculate is set; an entity without an override leaves cur unchanged.
        /// </summary>
        public uint Checksum(uint cur, ChecksumFlags checksumFlags)
        {
            if (abilities != null)
            {
                if ((checksumFlags & ChecksumFlags.ForceRecalculate) != 0)
                    abilities.ComputeChecksum();
                cur = CRC32.Add(abilities.Checksum, cur);
            }
            return cur;
        }

        /// <summary>
        /// Writes a readable dump of each ability, the flag sets, the triggers and the effect cache
        /// while rebuilding the checksum from scratch, verifies it against the cached one, and adds
        /// the fresh value into cur. Only the ability and cache parts feed the checksum; the flag
        /// lines are text only.
        /// </summary>
        public uint Print(System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            if (abilities != null)
            {
                var newChecksum = 0U;
                if (XDebug.Verify(abilities.abilitiesOverride != null))
                {
                    foreach (var ability in abilities.abilitiesOverride)
                        newChecksum = ability.Print(strb, newChecksum, 0);
                }
                strb.AppendFormat("effectFlags: {0:x}\n", abilities.effectFlags);
                strb.AppendFormat("suppressedEffectFlags: {0:x}\n", abilities.suppressedEffectFlags);
                strb.AppendFormat("abilityTriggers: {0:x}\n", abilities.abilityTriggers.ToString());
                newChecksum = abilities.effectCache.Print(strb, newChecksum, checksumFlags);

                XDebug.Verify(newChecksum == abilities.Checksum, "Abilities checksum mismatch - calculated:{0}  cached:{1}", newChecksum, abilities.Checksum);

                cur = CRC32.Add(newChecksum, cur);
            }
            return cur;
        }

        public bool HasOverride => abilities != null;

        /// <summary>
        /// Returns the live array, not a copy; because mutators replace the array instead of
        /// editing it, a snapshot taken here before modify stays valid as the source for the
        /// rewrite.
        /// </summary>
        public SCardAbility[] GetAbilities(CardData data)
        {
            if (HasOverride)
            {
                if (!XDebug.Verify(abilities.abilitiesOverride != null)) return EmptyAbilities;
                return abilities.abilitiesOverride;
            }
            return data.Abilities;
        }

        /// <summary>
        /// Unlike CoW, produces an independent deep copy, so neither value can observe later
        /// changes to the other.
        /// </summary>
        public SAbilities Clone()
        {
            return new SAbilities
            {
                abilities = abilities?.Clone()
            };
        }

        /// <summary>
        /// Fix for the AbilityEditor to support Undo/Redo. We need to copy a saved state and overwrite in.
        /// </summary>
        public void Overwrite(SAbilities source)
        {
            // The source should have been cloned when it was previously serialized

            abilities = source.abilities;
        }

        /// <summary>
        /// An entity without an override has nothing to restore and passes.
        /// </summary>
        public bool OnAfterJsonDeserialize1Self(SGame sgame, ISEntity containingEntity)
        {
            if (abilities != null && !abilities.OnAfterJsonDeserialize1Self(sgame, containingEntity))
                return false;
            return true;
        }

        /// <summary>
        /// After pruning, re-derives every aggregate from the restored list: modify resets them or
        /// replaces a shared instance, the saved array is put back, each ability is re-applied, and
        /// rebuild recomputes tags, cache and tag sets. Passing match as false keeps the override
        /// even if it equals CardData.
        /// </summary>
        public bool OnAfterJsonDeserialize2Post(SGame sgame, ISEntity sentity)
        {
            if (abilities != null)
            {
                if (!abilities.OnAfterJsonDeserialize2Post(sgame, sentity))
                    return false;

                // Saved because Modify may return a new instance whose abilitiesOverride is null.
                var saveAbilitiesOverride = abilities.abilitiesOverride;

                var originalCardData = sentity.CardData;
                modify(originalCardData);
                abilities.abilitiesOverride = saveAbilitiesOverride;

                if (XDebug.Verify(abilities.abilitiesOverride != null))
                {
                    foreach (var saveAbility in abilities.abilitiesOverride)
                        applyAbility(saveAbility, saveAbility.AbilityFlags);
                }

                // Actor and target are both the entity itself and no trigger is set; rebuild uses
                // this context to evaluate ability effect values into the cache.
                var context = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
                rebuild(ref context, originalCardData, false);
            }
            return true;
        }

        public SCardAbility.Flags GetAbilityFlags(CardData data)
        {
            return HasOverride ? abilities.abilityFlags : data.AbilityFlags;
        }

        /// <summary>
        /// Effective flags are the accumulated flags minus the suppressed ones; with effectFlags
        /// {A, B} and suppressedEffectFlags {B} the result is {A}. Without an override CardData's
        /// flags are returned unchanged.
        /// </summary>
        public CardEffectFlagSet GetEffectFlags(CardData data)
        {
            return HasOverride
                ? abilities.effectFlags & ~abilities.suppressedEffectFlags
                : data.EffectFlags;
        }

        /// <summary>
        /// Same as GetEffectFlags but before the suppressed flags are subtracted.
        /// </summary>
        public CardEffectFlagSet GetPreSuppressionEffectFlags(CardData data)
        {
            return HasOverride
                ? abilities.effectFlags
                : data.EffectFlags;
        }

        /// <summary>
        /// Without an override nothing counts as suppressed.
        /// </summary>
        public CardEffectFlagSet GetSuppressedFlags()
        {
            return HasOverride ? abilities.suppressedEffectFlags : CardEffectFlagSet.None;
        }

        public TriggerSet GetAbilityTriggers(CardData data)
        {
            return HasOverride ? abilities.abilityTriggers : data.AbilityTriggers;
        }

        public TriggerSet GetGlobalAbilityTriggers(CardData data)
        {
            return HasOverride ? abilities.globalAbilityTriggers : data.GlobalAbilityTriggers;
        }

        /// <summary>
        /// An index outside 0 to 11 fails verification and yields 0 instead of reading the cache.
        /// </summary>
        public int GetCachedValue(CardData carddata, CardEffect.EffectCache cacheIndex)
        {
            if (!XDebug.Verify((int)cacheIndex >= 0 && (int)cacheIndex < 12)) return 0;
            return HasOverride
                ? abilities.effectCache[(int)cacheIndex]
                : carddata.GetEffectCacheValue(cacheIndex);
        }

        /// <summary>
        /// An override can still carry null tags, since RebuildTags nulls TagsOverride when it
        /// equals CardData's tag cache; that case falls back to CardData too.
        /// </summary>
        public HashSet<string> GetTags(CardData data)
        {
            return HasOverride && abilities.TagsOverride != null
                ? abilities.TagsOverride
                : data.TagCache;
        }

        /// <summary>
        /// Null tags count as not having the tag.
        /// </summary>
        public bool HasTag(CardData data, string tag)
        {
            var tags = GetTags(data);
            return tags != null && tags.Contains(tag);
        }

        public HashSet<string> GetDamageImmunityFromTags(CardData data)
        {
            return HasOverride && abilities.DamageImmunityFromTags != null
                ? abilities.DamageImmunityFromTags
                : data.DamageImmunityFromTags;
        }

        public HashSet<string> GetAllowClobberTags(CardData data)
        {
            return HasOverride && abilities.AllowClobberTags != null
                ? abilities.AllowClobberTags
                : data.AllowClobberTags;
        }

        /// <summary>
        /// Builds a new array of the alive abilities whose data is triggered by any of the given
        /// triggers, in list order; no match gives a zero-length array.
        /// </summary>
        public SCardAbility[] GetAbilitiesForTrigger(CardData data, TriggerSet triggers)
        {
            var abilities = GetAbilities(data);
            var result = new List<SCardAbility>();
            foreach (var ability in abilities)
            {
                if (ability.IsAlive && ability.Data.IsTriggered(triggers))
                    result.Add(ability);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Union of the target flags of every alive ability triggered by this trigger; none yields
        /// TargetFlagPreset.None.
        /// </summary>
        public TargetFlagSet GetTargetFlagsForTrigger(CardData data, Trigger trigger)
        {
            var flags = TargetFlagPreset.None;
            foreach (var ability in GetAbilitiesForTrigger(data, trigger))
                flags |= ability.Data.targetFlags;
            return flags;
        }

        /// <summary>
        /// An alive ability counts as active only when all of its own effect flags are still among
        /// the entity's effective flags; if one of them is suppressed it is inactive, and an
        /// ability with no effect flags is active whenever it is alive.
        /// </summary>
        public bool IsActiveAbility(CardData data, SCardAbility ability)
        {
            return
                ability.IsAlive &&
                (ability.Data.effectFlags & GetEffectFlags(data)) == ability.Data.effectFlags;
        }

        /// <summary>
        /// True only when the event shares a trigger, the target's type is allowed, and the
        /// relation between actor and target is allowed.
        /// </summary>
        private static bool MatchesTriggersAndTargetFlags(TriggerSet triggers, TargetFlagSet targetFlags, ref SActivationContext context)
        {
            return
                context.triggers.HasAny(triggers) &&
                targetFlags.CanTargetType(context.STarget.ActionTargetType) &&
                targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget));
        }

        /// <summary>
        /// Same three tests as MatchesTriggersAndTargetFlags, except that the relation test is
        /// skipped for change-controller events.
        /// </summary>
        private static bool MatchesTriggersAndTargetFlagsForCachedValueEffected(
            TriggerSet triggers, TargetFlagSet targetFlags, ref SActivationContext context
        )
        {
            if (!context.triggers.HasAny(triggers)) return false;
            if (!targetFlags.CanTargetType(context.STarget.ActionTargetType)) return false;

            // Skip relation check if this is a change controller trigger. Change controller
            // triggers are scheduled on both source and target so the relation may not be
            // correct on either source or target and these evals do not uses the triggering entity anyway
            if (!context.triggers.HasAny(Trigger.ChangeController) &&
                !targetFlags.CanTargetRelation(context.sgame.GetRelation(context.sactor, context.STarget)))
                return false;

            return true;
        }

        /// <summary>
        /// Picks the override's cached-value triggers and target flags, or CardData's without an
        /// override, and tests the event with the change-controller relaxation.
        /// </summary>
        public bool IsCachedValueAffected(CardData data, ref SActivationContext context)
        {
            TriggerSet triggers;
            TargetFlagSet targetFlags;

            if (HasOverride)
            {
                triggers = abilities.CachedTriggers;
                targetFlags = abilities.CachedValueTargetFlags;
            }
            else
            {
                triggers = data.CachedTriggers;
                targetFlags = data.CachedValueTargetFlags;
            }

            return MatchesTriggersAndTargetFlagsForCachedValueEffected(triggers, targetFlags, ref context);
        }

        /// <summary>
        /// Same selection for persist-while evaluations, tested with the strict relation check.
        /// </summary>
        public bool IsPersistWhileAffected(CardData data, ref SActivationContext context)
        {
            TriggerSet triggers;
            TargetFlagSet targetFlags;

            if (HasOverride)
            {
                triggers = abilities.CachedPersistWhileTriggers;
                targetFlags = abilities.CachedPersistWhileTargetFlags;
            }
            else
            {
                triggers = data.CachedPersistWhileTriggers;
                targetFlags = data.CachedPersistWhileTargetFlags;
            }

            return MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context);
        }

        /// <summary>
        /// Affected when the event matches the cached condition triggers and flags, or when it is a
        /// change-controller event and some ability's condition depends on control; the second test
        /// uses a non-short-circuit AND of two bools.
        /// </summary>
        public bool IsConditionalAbilityAffected(CardData data, ref SActivationContext context)
        {
            TriggerSet triggers;
            TargetFlagSet targetFlags;
            bool isChangeControllerAffected;

            if (HasOverride)
            {
                triggers = abilities.CachedConditionEvalTriggers;
                targetFlags = abilities.CachedConditionEvalTargetFlags;
                isChangeControllerAffected = abilities.IsConditionEvalAffectedByChangeController;
            }
            else
            {
                triggers = data.CachedConditionEvalTriggers;
                targetFlags = data.CachedConditionEvalTargetFlags;
                isChangeControllerAffected = data.IsConditionEvalAffectedByChangeController;
            }

            var changeController = context.triggers.HasTrigger(Trigger.ChangeController);
            return
                MatchesTriggersAndTargetFlags(triggers, targetFlags, ref context) ||
                changeController & isChangeControllerAffected;
        }

        /// <summary>
        /// Rewrites the list with the same abilities so rebuild re-evaluates the effect cache, then
        /// reports a change when the override appeared or disappeared or its checksum moved.
        /// Because rebuild is given match false the override is kept, so an entity that had none
        /// before reports true.
        /// </summary>
        public bool UpdateCachedEvalValues(CardData data, ref AddOrRemoveAbilityContext context)
        {
            var alreadyHadOverride = HasOverride;
            // The checksum covers the abilities and the effect cache, so a re-evaluated cache
            // value that differs shows up as a changed checksum.
            var before = alreadyHadOverride ? abilities.Checksum : 0;

            var saveOverride = GetAbilities(data);
            modify(data);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[saveOverride.Length];
            for (var ii = 0; ii < saveOverride.Length; ++ii)
                copyAbility(newOverride, ii, saveOverride[ii]);
            rebuild(ref context.ActivationContext, data, false);

            var overrideExists = HasOverride;
            return
                alreadyHadOverride != overrideExists ||
                (overrideExists && before != abilities.Checksum);
        }

        /// <summary>
        /// Sets each ability's revealed-stealth bits to revealed limited by the game's
        /// RevealedMask; with mask 0b0011 and revealed 0b0110 the stored value is 0b0010. Only
        /// abilities whose masked value differs are cloned and changed.
        /// </summary>
        public void SetRevealedStealth(CardData carddata, ref AddOrRemoveAbilityContext context, uint revealed)
        {
            var mask = context.ActivationContext.sgame.RevealedMask;

            // Ensure bits outside of the mask are removed
            var stealthBalls = (revealed & mask);

            var saveOverride = GetAbilities(carddata);
            // Starts true only when there was no override, and any changed ability clears it; so
            // if nothing changed on a card without an override, rebuild may drop the override that
            // modify just created.
            var match = !HasOverride;
            modify(carddata);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[saveOverride.Length];
            for (var ii = 0; ii < saveOverride.Length; ++ii)
            {
                if ((saveOverride[ii].revealedStealth & mask) == stealthBalls)
                    copyAbility(newOverride, ii, saveOverride[ii]);
                else
                {
                    // Cloned before the bits are set so the ability instance shared with the
                    // previous array, or with CardData, is left untouched.
                    cloneAbility(newOverride, ii, saveOverride[ii], false);
                    newOverride[ii].revealedStealth = stealthBalls;
                    match = false;
                }
            }
            rebuild(ref context.ActivationContext, carddata, match);
        }

        /// <summary>
        /// Same rewrite as SetRevealedStealth, but each ability's new bits come from SPlayer.Reveal
        /// applied to its own current bits for one player, so abilities can end up with different
        /// values.
        /// </summary>
        public void RevealStealthToPlayer(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal)
        {
            var mask = context.ActivationContext.sgame.RevealedMask;

            var saveOverride = GetAbilities(carddata);
            var match = !HasOverride;
            modify(carddata);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[saveOverride.Length];
            for (var ii = 0; ii < saveOverride.Length; ++ii)
            {
                // Already ensures bits outside of the mask are removed
                var newRevealed = SPlayer.Reveal(saveOverride[ii].revealedStealth, playerIndex, reveal) & mask;

                if ((saveOverride[ii].revealedStealth & mask) == newRevealed)
                    copyAbility(newOverride, ii, saveOverride[ii]);
                else
                {
                    cloneAbility(newOverride, ii, saveOverride[ii], false);
                    newOverride[ii].revealedStealth = newRevealed;
                    match = false;
                }
            }
            rebuild(ref context.ActivationContext, carddata, match);
        }

        /// <summary>
        /// Same rewrite, but the bits of the player's whole team, taken from TeamRevealMask, are
        /// revealed or hidden together through SPlayer.RevealMask.
        /// </summary>
        public void RevealStealthToTeam(CardData carddata, ref AddOrRemoveAbilityContext context, int playerIndex, bool reveal)
        {
            var mask = context.ActivationContext.sgame.RevealedMask;

            var saveOverride = GetAbilities(carddata);
            var match = !HasOverride;
            modify(carddata);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[saveOverride.Length];
            for (var ii = 0; ii < saveOverride.Length; ++ii)
            {
                // Already ensures bits outside of the mask are removed
                var newRevealed = SPlayer.RevealMask(
                    saveOverride[ii].revealedStealth,
                    context.ActivationContext.sgame.TeamRevealMask(playerIndex),
                    reveal) & mask;

                if ((saveOverride[ii].revealedStealth & mask) == newRevealed)
                    copyAbility(newOverride, ii, saveOverride[ii]);
                else
                {
                    cloneAbility(newOverride, ii, saveOverride[ii], false);
                    newOverride[ii].revealedStealth = newRevealed;
                    match = false;
                }
            }
            rebuild(ref context.ActivationContext, carddata, match);
        }

        /// <summary>
        /// Same rewrite, setting every ability to the game's all-players revealed flags within the
        /// mask.
        /// </summary>
        public void RevealStealthAll(CardData carddata, ref AddOrRemoveAbilityContext context)
        {
            var mask = context.ActivationContext.sgame.RevealedMask;

            var revealed = context.ActivationContext.sgame.AllPlayersRevealedFlags & mask;

            var saveOverride = GetAbilities(carddata);
            var match = !HasOverride;
            modify(carddata);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[saveOverride.Length];
            for (var ii = 0; ii < saveOverride.Length; ++ii)
            {
                if ((saveOverride[ii].revealedStealth & mask) == revealed)
                    copyAbility(newOverride, ii, saveOverride[ii]);
                else
                {
                    // Already ensures bits outside of the mask are removed
                    cloneAbility(newOverride, ii, saveOverride[ii], false);
                    newOverride[ii].revealedStealth = revealed;
                    match = false;
                }
            }
            rebuild(ref context.ActivationContext, carddata, match);
        }

        /// <summary>
        /// True as soon as any ability in the current list has a cost marked as taking remaining
        /// mana.
        /// </summary>
        public bool CostManaRemaining(CardData data)
        {
            foreach (var ability in GetAbilities(data))
            {
                if (ability.HasCost && ability.Cost.costManaRemaining)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True as soon as any ability has a cost with a non-zero gems-remaining value.
        /// </summary>
        public bool CostGemsRemaining(CardData data)
        {
            foreach (var ability in GetAbilities(data))
            {
                if (ability.HasCost && ability.Cost.costGemsRemaining != 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Recomputes TagsOverride from CardData's base tags for the current effective flags, adds
        /// the tags of alive abilities, and strips the tag named after each suppressed flag. It
        /// reads the aggregated flags, which is why rebuild calls it only after the copy helpers
        /// have applied every ability.
        /// </summary>
        private void RebuildTags(CardData data)
        {
            abilities.TagsOverride = CardData.BuildTagCache(
                data.TagCache,
                data.type,
                GetEffectFlags(data)
            );

            if (XDebug.Verify(abilities.abilitiesOverride != null))
            {
                foreach (var ability in abilities.abilitiesOverride)
                {
                    if (ability.IsAlive && ability.Data.abilityTags != null)
                    {
                        foreach (var tag in ability.Data.abilityTags)
                            abilities.TagsOverride.Add(tag);
                    }
                }
            }

            // Walks flag indexes upward from 0 and clears each suppressed bit once its tag is
            // removed, so the loop ends right after the highest suppressed index; with suppressed
            // flags at indexes 2 and 5 it visits 0 to 5 and removes two tags.
            var suppressFlags = GetSuppressedFlags();
            var flagIndex = 0;
            while (suppressFlags.HasAnyFlags)
            {
                var curFlag = new CardEffectFlagSet((CardEffectFlag)flagIndex);
                if ((suppressFlags & curFlag).HasAnyFlags)
                {
                    abilities.TagsOverride.Remove(EnumUtil.GetName((CardEffectFlag)flagIndex));
                    suppressFlags &= ~curFlag;
                }
                ++flagIndex;
            }

            // Equal to CardData's tags means no tag override is needed, so GetTags falls back to
            // CardData.
            if (abilities.TagsOverride.SetEquals(data.TagCache))
                abilities.TagsOverride = null;
        }

        /// <summary>
        /// Returns a second value sharing this state; both then refer to an instance with refcount
        /// 2 or more, so whichever is modified first gets its own copy.
        /// </summary>
        public SAbilities CoW()
        {
            return new SAbilities
            {
                abilities = SAbilitiesInternal.CoW(abilities)
            };
        }

        /// <summary>
        /// Afterwards abilities is non-null, owned by this value alone, and has empty aggregates;
        /// see SAbilitiesInternal.Modify for what is kept.
        /// </summary>
        private void modify(CardData carddata)
        {
            abilities = SAbilitiesInternal.Modify(abilities);
        }

        private void recomputeChecksum()
        {
            if (abilities != null)
                abilities.ComputeChecksum();
        }

        /// <summary>
        /// Merges an incoming ability into the existing one at index instead of adding a new entry.
        /// Each value slot becomes the simplified sum of both expressions when both are numeric,
        /// keeps whichever side is numeric otherwise, and becomes an empty-string value when
        /// neither is. Slots that have a matching effect also update the effect cache with the
        /// incoming value clamped to plus or minus the effect's CacheAbsMaxValue. When the target
        /// entry is dead, only the plain copy happens.
        /// </summary>
        private void stackAbility(CardData carddata, ref SActivationContext context, SCardAbility[] src, int index, ref SCardAbility ability)
        {
            // Create a working copy of the abilities
            var dst = abilities.abilitiesOverride = new SCardAbility[src.Length];

            // Copy abilities making new copies for referenced abilities
            if (copyForStack(src, src.Length, index, true)) // copyValues DOES clone for pairs of Eval<long>
            {
                // The evaluation below reads context.Ability, so it points at the incoming ability
                // during the merge and is restored afterwards.
                var savedAbility = context.Ability;
                context.Ability = ability;
                int[] effectCache = null;
                for (var ii = 0; ii < ability.Values.Length; ++ii)
                {
                    var evalLeft = dst[index].Values[ii].EvalLong;
                    var evalRight = ability.Values[ii].EvalLong;
                    if (evalLeft != null && evalRight != null)
                    {
                        dst[index].Values[ii] = new AbilityValue(
                            Eval.Simplify(
                                new EvalAdd(
                                    dst[index].Values[ii].EvalLong,
                                    ability.Values[ii].EvalLong)));
                    }
                    else if (evalLeft != null && evalRight == null)
                    {
                        dst[index].Values[ii] = new AbilityValue(evalLeft);
                    }
                    else if (evalLeft == null && evalRight != null)
                    {
                        dst[index].Values[ii] = new AbilityValue(evalRight);
                    }
                    else
                    {
                        dst[index].Values[ii] = new AbilityValue(string.Empty);
                    }

                    if (ii < ability.Data.effects.Length)
                    {
                        var cacheIndex = (int)ability.Data.effects[ii].Effect.CacheIndex;
                        if (effectCache == null)
                            effectCache = abilities.effectCache.GetValues();
                        var cacheAbsMaxValue = ability.Data.effects[ii].Effect.CacheAbsMaxValue;
                        // With CacheAbsMaxValue 10 and an incoming value of 14, 10 is used; a Sum
                        // slot holding 3 then becomes 13.
                        var value = XMath.Clamp(ability.Values[ii].EvaluateInteger(ref context), -cacheAbsMaxValue, cacheAbsMaxValue);
                        switch (ability.Data.effects[ii].Effect.CacheOperation)
                        {
                            case CardEffect.EffectCacheOperation.Sum:
                                effectCache[cacheIndex] += value;
                                break;

                            case CardEffect.EffectCacheOperation.Min:
                                effectCache[cacheIndex] = XMath.Min(abilities.effectCache[cacheIndex], value);
                                break;

                            case CardEffect.EffectCacheOperation.Max:
                                effectCache[cacheIndex] = XMath.Max(abilities.effectCache[cacheIndex], value);
                                break;

                            default:
                                // The other effect cache operations are not stackable
                                break;
                        }
                    }
                }

                // The cache is written back only if some value slot had an effect; rebuild, which
                // AddAbility calls next, recomputes the cache from the alive abilities when a game
                // is present.
                if (effectCache != null)
                    abilities.effectCache = new ECache(effectCache);

                context.Ability = savedAbility;
            }
        }

        /// <summary>
        /// Moves the existing ability's expiry to the incoming one; AddAbility calls this only when
        /// the existing expiry is positive and no later than the incoming, so an expiry of 3 with
        /// an incoming 5 becomes 5.
        /// </summary>
        private void stackExpiry(ref SActivationContext context, SCardAbility[] src, int index, SCardAbility ability)
        {
            // Create a working copy of the abilities
            var dst = abilities.abilitiesOverride = new SCardAbility[src.Length];

            // Copy abilities making new copies for referenced abilities
            if (copyForStack(src, src.Length, index, false))
            {
                dst[index].setExpiry(ability.Expiry);
            }
        }

        /// <summary>
        /// Fills the already-assigned abilitiesOverride from src: every entry is shared via
        /// copyAbility except the one at indexToStack, which is cloned so the merge edits a private
        /// copy. Returns false when that entry is dead, in which case it is shared too and callers
        /// skip the merge.
        /// </summary>
        private bool copyForStack(SCardAbility[] src, int count, int indexToStack, bool cloneValues)
        {
            var stacking = false;
            if (XDebug.Verify(abilities.abilitiesOverride != null))
            {
                var dst = abilities.abilitiesOverride;
                for (var ii = 0; ii < count; ++ii)
                {
                    // Make a copy of the ability for stacking if applicable...  if the ability is expired don't copy when stacking
                    if (ii == indexToStack && src[ii].IsAlive)
                    {
                        cloneAbility(dst, ii, src[ii], cloneValues);
                        stacking = true;
                    }
                    else
                    {
                        copyAbility(dst, ii, src[ii]);
                    }
                }
            }

            return stacking;
        }

        /// <summary>
        /// Folds one ability into the aggregates in tiers. Its flags always join abilityFlags.
        /// Unless it is Removed, its condition-eval triggers and flags join so the condition keeps
        /// being checked. Only when it is not failed, source-suppressed, suppressed or removed do
        /// its effect, suppression, trigger and cached sets join, and true is returned. Otherwise
        /// an ability source still registers its global triggers and the Occupied part of its
        /// triggers, so events that drive the abilities it granted still reach it.
        /// </summary>
        private bool applyAbility(SCardAbility ability, SCardAbility.Flags previousFlags)
        {
            abilities.abilityFlags |= ability.AbilityFlags;

            if (ability.TagRequirements != null && ability.TagRequirements.Count > 0)
                abilities.abilityFlags |= SCardAbility.Flags.IsTagRestrictedAbility;

            var isParticipating = (ability.AbilityFlags & SCardAbility.Flags.Removed) == 0;
            if (isParticipating)
            {
                abilities.CachedConditionEvalTriggers |= ability.CachedConditionEvalTriggers;
                abilities.CachedConditionEvalTargetFlags |= ability.CachedConditionEvalTargetFlags;
                abilities.IsConditionEvalAffectedByChangeController |= ability.IsConditionEvalAffectedByChangeController;
            }

            if ((ability.AbilityFlags & (SCardAbility.Flags.FailedConditionEval | SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Suppressed | SCardAbility.Flags.Removed)) == 0)
            {
                abilities.effectFlags |= ability.Data.effectFlags;
                abilities.suppressedEffectFlags |= ability.Data.suppressedEffectFlags;
                abilities.abilityTriggers |= ability.Data.triggerFlags;
                abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;

                abilities.CachedTriggers |= ability.CachedTriggers;
                abilities.CachedValueTargetFlags |= ability.CachedValueTargetFlags;
                abilities.CachedPersistWhileTriggers |= ability.CachedPersistWhileTrigger;
                abilities.CachedPersistWhileTargetFlags |= ability.CachedPersistWhileTargetFlags;
                return true;
            }

            if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
            {
                abilities.globalAbilityTriggers |= ability.Data.globalTriggerFlags;
                abilities.abilityTriggers |= ability.Data.triggerFlags & Trigger.Occupied;
            }

            return false;
        }

        /// <summary>
        /// With no override instance the check passes; otherwise the recomputed cache must equal
        /// CardData's.
        /// </summary>
        private bool compareEffectCache(CardData data)
        {
            if (!XDebug.Verify(abilities != null)) return true;
            return abilities.effectCache.Equals(data.EffectCache);
        }

        /// <summary>
        /// Recomputes derived state after the list has been rewritten, but only when the context
        /// has a game; without one, tags, cache, tag sets and checksum stay as the copy helpers
        /// left them. A true match asks rebuild to drop the override, which happens only if the
        /// effect cache and both tag sets also equal CardData's; false keeps the override.
        /// </summary>
        private void rebuild(ref SActivationContext context, CardData data, bool match)
        {
            if (context.sgame != null)
            {
                RebuildTags(data);
                // Reset so the cache reflects only the alive abilities visited below, whatever
                // earlier steps such as stackAbility wrote into it.
                abilities.effectCache = CardEffect.EffectCacheDefaults;
                if (XDebug.Verify(abilities.abilitiesOverride != null))
                {
                    int[] effectCache = null;
                    foreach (var ability in abilities.abilitiesOverride)
                    {
                        if (ability.IsAlive)
                        {
                            // Only alive abilities contribute to the cache and to the two tag
                            // sets; the local cache array is written back only if it ended up
                            // non-null.
                            ability.EffectsCacheAdd(ref context, ref effectCache, true);
                            if (ability.DamageImmunityFromTags != null)
                            {
                                if (abilities.DamageImmunityFromTags == null) abilities.DamageImmunityFromTags = new HashSet<string>();
                                abilities.DamageImmunityFromTags.UnionWith(ability.DamageImmunityFromTags);
                            }
                            if (ability.AllowClobberTags != null)
                            {
                                if (abilities.AllowClobberTags == null) abilities.AllowClobberTags = new HashSet<string>();
                                abilities.AllowClobberTags.UnionWith(ability.AllowClobberTags);
                            }
                        }
                    }
                    if (effectCache != null)
                        abilities.effectCache = new ECache(effectCache);
                }

                // match can only be narrowed here; a caller that passed false keeps the override
                // regardless.
                match &= compareEffectCache(data);

                // Both null, or both present with equal contents, counts as equal.
                match &= (data.DamageImmunityFromTags == null && abilities.DamageImmunityFromTags == null) ||
                         (data.DamageImmunityFromTags != null && abilities.DamageImmunityFromTags != null && data.DamageImmunityFromTags.SetEquals(abilities.DamageImmunityFromTags));

                match &= (data.AllowClobberTags == null && abilities.AllowClobberTags == null) ||
                         (data.AllowClobberTags != null && abilities.AllowClobberTags != null && data.AllowClobberTags.SetEquals(abilities.AllowClobberTags));

                // Dropping the override makes every getter read CardData again.
                if (match)
                {
                    // Remove the dead copy of the data constructed in this recomputation
                    abilities = null;
                }
                else
                {
                    // If either AllowClobberTags or DamageImmunityFromTags is not null, the other should be minimally an empty HashSet.
                    if (abilities.DamageImmunityFromTags == null && data.DamageImmunityFromTags != null)
                        abilities.DamageImmunityFromTags = new HashSet<string>();
                    // Without these empty sets the getters would fall back to CardData: if
                    // CardData grants immunity from tag X and no alive ability does, a null set
                    // here would make GetDamageImmunityFromTags return CardData's set containing
                    // X.
                    if (abilities.AllowClobberTags == null && data.AllowClobberTags != null)
                        abilities.AllowClobberTags = new HashSet<string>();
                }
                // Runs in both branches; with the override dropped it does nothing.
                recomputeChecksum();
            }
        }

        /// <summary>
        /// Stores the same ability instance as the source array, so the entry is shared between old
        /// and new lists; any change to an entry must go through cloneAbility or a clone taken
        /// before storing.
        /// </summary>
        private void copyAbility(SCardAbility[] dest, int index, SCardAbility ability)
        {
            dest[index] = ability;
            applyAbility(ability, ability.AbilityFlags);
        }

        /// <summary>
        /// The clone is stored but the aggregates are taken from the original, so changes the
        /// caller makes to the clone afterwards, such as new revealed bits or expiry, are not
        /// reflected in them.
        /// </summary>
        private void cloneAbility(SCardAbility[] dest, int index, SCardAbility ability, bool cloneValues)
        {
            dest[index] = ability.Clone(cloneValues);
            applyAbility(ability, ability.AbilityFlags);
        }

        /// <summary>
        /// Sets the suppression flag on a clone when not already set; an ability already carrying
        /// the flag is stored as it is. Newly suppressing a live ability source records its data in
        /// the context so the abilities it granted elsewhere can be suppressed later through
        /// TryScheduleOnAbilitiesChanged.
        /// </summary>
        private void copyAbilitySuppress(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability, SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed)
        {
            if ((ability.AbilityFlags & suppressionFlag) == 0)
            {
                ability = ability.Clone();
                ability.setFlag(suppressionFlag);
                if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
                    (ability.AbilityFlags & SCardAbility.Flags.Removed) == 0)
                {
                    context.AddSuppressedSourceAbility(ability.Data);
                }
            }
            dest[index] = ability;
            applyAbility(ability, ability.AbilityFlags);
        }

        /// <summary>
        /// Clears the flag on a clone when set, marks context.Unsilenced, and records a live
        /// ability source that is not source-suppressed for reinstatement of the abilities it
        /// granted.
        /// </summary>
        private void copyAbilityUnsuppress(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability, SCardAbility.Flags suppressionFlag = SCardAbility.Flags.Suppressed)
        {
            if ((ability.AbilityFlags & suppressionFlag) != 0)
            {
                ability = ability.Clone();
                ability.clearFlag(suppressionFlag);
                context.Unsilenced = true;
                if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
                    (ability.AbilityFlags & (SCardAbility.Flags.SuppressedSourceAbility | SCardAbility.Flags.Removed)) == 0)
                {
                    context.AddReinstatedSourceAbility(ability.Data);
                }
            }
            copyAbility(dest, index, ability);
        }

        /// <summary>
        /// Clears only SuppressedSourceAbility and reports nothing to the context.
        /// </summary>
        private void copyAbilityUnsuppressSource(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability)
        {
            if ((ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0)
            {
                ability = ability.Clone();
                ability.clearFlag(SCardAbility.Flags.SuppressedSourceAbility);
            }
            copyAbility(dest, index, ability);
        }

        /// <summary>
        /// Soft removal: the entry stays in the list with Removed set, which applyAbility treats as
        /// non-contributing. A newly removed ability source is reported unless it was already
        /// source-suppressed or its data is marked to remove or disable on activation.
        /// </summary>
        private void copyAbilityRemove(ref AddOrRemoveAbilityContext context, SCardAbility[] dest, int index, SCardAbility ability)
        {
            if ((ability.AbilityFlags & SCardAbility.Flags.Removed) == 0)
            {
                ability = ability.Clone();
                ability.setFlag(SCardAbility.Flags.Removed);
                if ((ability.AbilityFlags & SCardAbility.Flags.AbilitySource) != 0 &&
                    (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0 &&
                    (ability.Data.abilityFlags & (CardAbilityData.Flags.RemoveOnActivate | CardAbilityData.Flags.DisableOnActivate)) == 0)
                {
                    context.AddRemovedSourceAbility(ability.Data);
                }
            }
            copyAbility(dest, index, ability);
        }

        /// <summary>
        /// Builds the new list: existing abilities, then the incoming one, then one inner ability
        /// per triggered-targeted effect with a secondary ability. A silencing ability suppresses
        /// each existing ability not marked unsilenceable, unless the card is unsilenceable or the
        /// incoming ability failed its condition. If the card was already silenced, the incoming
        /// and inner abilities start suppressed under the same exemptions. With 3 existing
        /// abilities and 2 qualifying effects the array holds 6: existing at 0 to 2, the new one at
        /// 3, inner ones at 4 and 5.
        /// </summary>
        private void addAbility(CardData carddata, SCardAbility[] src, SCardAbility ability, bool alreadySilenced, bool isUnsilenceable, ref AddOrRemoveAbilityContext context)
        {
            var abilityFlagIsSilence = ability.Data.effectFlags.HasFlags(CardEffectFlag.Silenced);
            var isFailedConditionEval = ability.IsFailedConditionEval;
            // Create a working copy of the abilities
            var dst = abilities.abilitiesOverride = new SCardAbility[src.Length + getAddedAbilityCount(ref ability)];

            int index;
            // index keeps running after this loop, so the new and inner abilities are placed right
            // after the copied ones.
            for (index = 0; index < src.Length; ++index)
            {
                if (abilityFlagIsSilence && !isUnsilenceable &&
                    (src[index].Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
                    (src[index].AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0 &&
                    !isFailedConditionEval)
                {
                    copyAbilitySuppress(ref context, dst, index, src[index]);
                }
                else
                {
                    copyAbility(dst, index, src[index]);
                }
            }

            // Marked as non-base so isBaseAbility reports false for it and RemoveInPlayAbilities
            // drops it unless it persists out of play.
            ability.setFlag(SCardAbility.Flags.NonBaseAbility);
            if (alreadySilenced && !isUnsilenceable &&
                (ability.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
                (ability.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0)
            {
                copyAbilitySuppress(ref context, dst, index++, ability);
            }
            else
            {
                copyAbility(dst, index++, ability);
            }

            if (ability.Data.HasTriggeredActivation)
            {
                for (var ii = 0; ii < ability.Data.effects.Length; ++ii)
                {
                    if (ability.Data.effects[ii].effectType == CardEffect.Type.TriggeredTargetedAbility &&
                        ability.Data.effects[ii].secondaryAbility != GUID.Invalid)
                    {
                        var innerAbility = GrantAbilityEffect.SetupTriggeredAbility(context.ActivationContext.sgame, carddata, ability, ii);
                        if (alreadySilenced && !isUnsilenceable &&
                            (innerAbility.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
                            (innerAbility.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0)
                        {
                            copyAbilitySuppress(ref context, dst, index++, innerAbility);
                        }
                        else
                        {
                            copyAbility(dst, index++, innerAbility);
                        }
                    }
                }
            }

            rebuild(ref context.ActivationContext, carddata, false);
        }

        /// <summary>
        /// Must count exactly the effects addAbility expands, since addAbility sizes its array with
        /// this: 1 for the ability itself plus one per triggered-targeted effect with a valid
        /// secondary ability.
        /// </summary>
        private int getAddedAbilityCount(ref SCardAbility ability)
        {
            if (!ability.Data.HasTriggeredActivation)
                return 1;

            var count = 1;
            for (var ii = 0; ii < ability.Data.effects.Length; ++ii)
            {
                if (ability.Data.effects[ii].effectType == CardEffect.Type.TriggeredTargetedAbility &&
                    ability.Data.effects[ii].secondaryAbility != GUID.Invalid)
                {
                    ++count;
                }
            }

            return count;
        }

        /// <summary>
        /// Appends clones of srclist after the current abilities and rebuilds with match false, so
        /// the override is kept; a null or empty list changes nothing.
        /// </summary>
        public void AddPersistOutOfPlayAbilities(SGame sgame, ISEntity sentity, CardData carddata, SCardAbility[] srclist)
        {
            if (!XDebug.Verify(carddata != null)) return;

            if (srclist == null || srclist.Length == 0)
                return;

            var saveAbilities = GetAbilities(carddata);
            modify(carddata);
            var dst = abilities.abilitiesOverride = new SCardAbility[saveAbilities.Length + srclist.Length];
            for (var ii = 0; ii < saveAbilities.Length; ++ii)
                copyAbility(dst, ii, saveAbilities[ii]);

            for (int ii = saveAbilities.Length, jj = 0; jj < srclist.Length; ++ii, ++jj)
                cloneAbility(dst, ii, srclist[jj], false);

            // Same self-targeted, trigger-free context as used after deserialization, for
            // evaluating cache values in rebuild.
            var context = new SActivationContext(sgame, sentity, TriggerSet.None, sentity);
            rebuild(ref context, carddata, false);
        }

        /// <summary>
        /// Returns false with nothing changed when card data or ability is missing or a
        /// non-stacking rule finds a duplicate. Otherwise the ability is merged into a matching one
        /// (StacksWithSelf), extends a matching one's expiry (StackExtendExpiry), or is cloned and
        /// appended, and true is returned.
        /// </summary>
        public bool AddAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            if (!XDebug.Verify(carddata != null && ability != null)) return false;

            var saveAbilities = GetAbilities(carddata);

            if ((ability.Data.abilityFlags & CardAbilityData.Flags.Nonstacking) != 0)
            {
                // Nonstacking rejects any existing ability with the same guid whose flags agree
                // under StackMatchFlagsMask, whatever its source or expiry.
                for (var ii = 0; ii < saveAbilities.Length; ++ii)
                {
                    if (saveAbilities[ii].Data.guid == ability.Data.guid &&
                        ((int)ability.AbilityFlags & StackMatchFlagsMask) == ((int)saveAbilities[ii].AbilityFlags & StackMatchFlagsMask))
                    {
                        // An ability with this GUID already exists, and this should not stack
                        return false;
                    }
                }
            }
            else if ((ability.Data.abilityFlags & CardAbilityData.Flags.NonstackingIfSameSource) != 0)
            {
                // NonstackingIfSameSource additionally requires the same source and the same
                // expiry before rejecting.
                for (var ii = 0; ii < saveAbilities.Length; ++ii)
                {
                    if (saveAbilities[ii].Data.guid == ability.Data.guid &&
                        saveAbilities[ii].Source == ability.Source &&
                        ((int)ability.AbilityFlags & StackMatchFlagsMask) == ((int)saveAbilities[ii].AbilityFlags & StackMatchFlagsMask) &&
                        ability.Expiry == saveAbilities[ii].Expiry)
                    {
                        // An ability with this GUID and source already exists, and this should not stack
                        return false;
                    }
                }
            }

            // Read before modify, because modify resets the aggregated effect flags of the
            // instance and GetEffectFlags would then see none.
            var effectFlags = GetEffectFlags(carddata);
            var isAlreadySilenced = effectFlags.HasFlags(CardEffectFlag.Silenced);
            var isUnsilenceable = effectFlags.HasFlags(CardEffectFlag.Unsilenceable);

            modify(carddata);

            // The first existing ability with the same guid, source and masked flags takes the
            // incoming values; whether it is alive is settled in copyForStack.
            if ((ability.Data.abilityFlags & CardAbilityData.Flags.StacksWithSelf) != 0)
            {
                for (var ii = 0; ii < saveAbilities.Length; ++ii)
                {
                    if (saveAbilities[ii].Data.guid == ability.Data.guid &&
                        saveAbilities[ii].Source == ability.Source &&
                        ((int)ability.AbilityFlags & StackMatchFlagsMask) == ((int)saveAbilities[ii].AbilityFlags & StackMatchFlagsMask))
                    {
                        stackAbility(carddata, ref context.ActivationContext, saveAbilities, ii, ref ability);
                        rebuild(ref context.ActivationContext, carddata, false);
                        return true;
                    }
                }
            }

            // Only timed incoming abilities extend: an existing expiry of 4 with an incoming 6 is
            // extended, while an existing 7 falls through and the new ability is added as a
            // separate entry.
            if ((ability.Data.abilityFlags & CardAbilityData.Flags.StackExtendExpiry) != 0 && ability.Expiry > 0)
            {
                for (var ii = 0; ii < saveAbilities.Length; ++ii)
                {
                    if (saveAbilities[ii].Data.guid == ability.Data.guid &&
                        saveAbilities[ii].Source == ability.Source &&
                        ((int)ability.AbilityFlags & StackMatchFlagsMask) == ((int)saveAbilities[ii].AbilityFlags & StackMatchFlagsMask) &&
                        saveAbilities[ii].Expiry > 0 && saveAbilities[ii].Expiry <= ability.Expiry)
                    {
                        stackExpiry(ref context.ActivationContext, saveAbilities, ii, ability);
                        rebuild(ref context.ActivationContext, carddata, false);
                        return true;
                    }
                }
            }

            // Cloned so the caller's instance is not changed by the flag set here or by later
            // suppression.
            ability = ability.Clone();
            ability.setFlag(SCardAbility.Flags.NonBaseAbility);
            addAbility(carddata, saveAbilities, ability, isAlreadySilenced, isUnsilenceable, ref context);
            return true;
        }

        /// <summary>
        /// Returns the index of the first alive ability with the same guid, or -1.
        /// </summary>
        private static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData)
        {
            // Find ability of this type, prefer active abilities
            for (var ii = 0; ii < abilities.Length; ++ii)
            {
                if (abilities[ii].Data.guid == abilityData.guid &&
                    abilities[ii].IsAlive)
                    return ii;
            }
            return -1;
        }

        /// <summary>
        /// An invalid source IID means any source is accepted.
        /// </summary>
        private static int findAbilityIndex(SCardAbility[] abilities, CardAbilityData abilityData, IID sourceIid)
        {
            if (sourceIid == IID.Invalid)
                return findAbilityIndex(abilities, abilityData);

            for (var ii = 0; ii < abilities.Length; ++ii)
            {
                if (abilities[ii].Data.guid == abilityData.guid &&
                    abilities[ii].Source == sourceIid &&
                    abilities[ii].IsAlive)
                    return ii;
            }
            return -1;
        }

        /// <summary>
        /// A valid IID narrows the search to that exact instance; otherwise source and guid decide.
        /// </summary>
        private static int findAbilityIndex(SCardAbility[] abilities, SCardAbility ability)
        {
            var abilityData = ability.Data;
            if (!ability.Iid.IsValid)
            {
                return findAbilityIndex(abilities, abilityData, ability.Source);
            }

            for (var ii = 0; ii < abilities.Length; ++ii)
            {
                if (abilities[ii].Data.guid == abilityData.guid &&
                    abilities[ii].Source == ability.Source &&
                    abilities[ii].Iid ==  ability.Iid &&
                    abilities[ii].IsAlive)
                    return ii;
            }
            return -1;
        }

        /// <summary>
        /// Hard removal of one alive matching ability: the list shrinks by one and its data is
        /// reported as a removed source, whatever its flags. Returns false and changes nothing when
        /// no match is found.
        /// </summary>
        public bool RemoveAbility(CardData carddata, SCardAbility ability, ref AddOrRemoveAbilityContext context)
        {
            var saveAbilities = GetAbilities(carddata);
            var index = findAbilityIndex(saveAbilities, ability);
            if (index < 0)
                return false;

            modify(carddata);
            var dst = abilities.abilitiesOverride = new SCardAbility[saveAbilities.Length - 1];
            for (int ii = 0, jj = 0; ii < saveAbilities.Length; ++ii)
            {
                if (ii != index)
                {
                    copyAbility(dst, jj, saveAbilities[ii]);
                    ++jj;
                }
                else
                {
                    context.AddRemovedSourceAbility(saveAbilities[ii].Data);
                }
            }
            rebuild(ref context.ActivationContext, carddata, false);
            return true;
        }

        /// <summary>
        /// Returns false with no change unless an alive ability with this guid and source exists;
        /// then every entry with this guid, from any source, is marked Removed while keeping its
        /// slot.
        /// </summary>
        public bool RemoveAbilitySoft(CardData carddata, CardAbilityData abilityData, IID sourceIid, ref AddOrRemoveAbilityContext context)
        {
            var saveAbilities = GetAbilities(carddata);
            if (findAbilityIndex(saveAbilities, abilityData, sourceIid) < 0)
                return false;

            modify(carddata);
            var dst = abilities.abilitiesOverride = new SCardAbility[saveAbilities.Length];
            for (var ii = 0; ii < saveAbilities.Length; ++ii)
            {
                if (saveAbilities[ii].Data.guid == abilityData.guid)
                    copyAbilityRemove(ref context, dst, ii, saveAbilities[ii]);
                else
                    copyAbility(dst, ii, saveAbilities[ii]);
            }
            rebuild(ref context.ActivationContext, carddata, false);
            return true;
        }

        public void ResetDefaultAbilities()
        {
            // Destroy all abilities
            abilities = null;
        }

        /// <summary>
        /// Keeps abilities that persist out of play together with base abilities, or drops the
        /// override when none persist; without an override nothing happens. The new array is sized
        /// as CardData's ability count plus the persisting count, which fits when the override
        /// holds exactly CardData's base abilities; the verification reports when the fill does not
        /// reach the array's end.
        /// </summary>
        public void RemoveInPlayAbilities(CardData carddata, ref AddOrRemoveAbilityContext context)
        {
            if (HasOverride)
            {
                var count = 0;
                if (XDebug.Verify(abilities.abilitiesOverride != null))
                {
                    for (var ii = 0; ii < abilities.abilitiesOverride.Length; ++ii)
                    {
                        if (abilities.abilitiesOverride[ii].PersistOutOfPlay)
                            ++count;
                    }
                }
                // If there are some abilities that persist out of play, keep those

                if (count > 0)
                {
                    var cachedAbilities = abilities.abilitiesOverride;
                    modify(carddata);
                    abilities.abilitiesOverride = new SCardAbility[carddata.Abilities.Length + count];
                    var index = 0;
                    for (var ii = 0; ii < cachedAbilities.Length; ++ii)
                    {
                        var ability = cachedAbilities[ii];
                        if (ability.PersistOutOfPlay || ability.IsBaseAbility)
                        {
                            copyAbility(abilities.abilitiesOverride, index, cachedAbilities[ii]);
                            ++index;
                        }
                    }
                    XDebug.Verify(index == abilities.abilitiesOverride.Length, "Mismatch in copied abilities");
                    rebuild(ref context.ActivationContext, carddata, false);
                    return;
                }

                abilities = null;
            }
        }

        // Remove expirable - happens while in play and sometimes in hand
        private static bool isPersistOutOfPlay(SCardAbility ability)
        {
            return ability.PersistOutOfPlay;
        }

        /// <summary>
        /// Base means the NonBaseAbility flag is clear; AddAbility and addAbility set it on every
        /// ability they add.
        /// </summary>
        private static bool isBaseAbility(SCardAbility ability)
        {
            return (ability.AbilityFlags & SCardAbility.Flags.NonBaseAbility) == 0;
        }

        /// <summary>
        /// Decides whether the holder (target) is still in range of the ability's source; a holder
        /// outside any lane counts as in range. For abilities expiring when the source is not the
        /// owner, without the ally variant, a creature or lane enchantment source on the same team
        /// must be allowed to apply its owner ability to the holder's lane, and any other source
        /// must be able to control it. A non-negative Range then caps the distance: Range 1, source
        /// lane 2, holder lane 4 gives distance 2, out of range.
        /// </summary>
        private static bool checkSourceInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target)
        {
            var tlane = target.Lane;
            var slane = source.Lane;

            if (tlane >= 0)
            {
                // Expire in-play abilities if this creature is • in player's enchantment lane
                //                                             • in player's enchantment lane adjacent to ANOTHER adjacent friendly creature
                // Note that this is different to landmark auras needing to be within range of the source once to avoid suppression rules
                if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0 &&
                    (ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) == 0)
                {
                    var cteam = target.GetTeamIndex(sgame);
                    if (source.ActionTargetType == ActionTarget.Type.Creature ||
                        source.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                    {
                        if (slane >= 0 && cteam == source.GetTeamIndex(sgame) && !sgame.CanApplyPersistentOwnerAbility(slane, tlane))
                            return false;
                    }
                    else
                    {
                        // Source might be a player card, lane enchantment, power, path or nav
                        var court = source.GetPlayerIdx(sgame);  // Gets path index if source is creature other than power or path

                        if (!sgame.CanControlLane(court, cteam, tlane))
                            return false;
                    }
                }

                if (ability.Range >= 0 && slane >= 0 && XMath.Abs(tlane - slane) > ability.Range)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Decides whether a ranged source's ability should reach this target; a source outside any
        /// lane reaches nothing. Owner-ranged abilities use the team and lane-permission checks
        /// instead of distance. Otherwise a target in a lane needs Range below 0 or a distance
        /// within Range, and a target outside any lane is reached only with Range below 0; Range 2,
        /// source lane 1, target lane 3 passes.
        /// </summary>
        private static bool checkTargetInRange(SGame sgame, SCardAbility ability, ISEntity source, ISEntity target)
        {
            var slane = source.Lane;
            if (slane < 0)
                return false;

            var tlane = target.Lane;

            if ((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedExcludeSelf) != 0 &&
                source.Iid == target.Iid)
                return false;

            if ((ability.Data.abilityFlags & CardAbilityData.Flags.AbilitySourceRangedOwner) != 0)
            {
                var cteam = target.GetTeamIndex(sgame);
                if (target.ActionTargetType == ActionTarget.Type.Creature ||
                    target.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                {
                    return tlane >= 0 && cteam == source.GetTeamIndex(sgame) && sgame.CanApplyPersistentOwnerAbility(slane, tlane);
                }

                var courtIdx = target.GetPlayerIdx(sgame);  // Gets path index if source is creature other than power or path
                return sgame.CanControlLane(courtIdx, cteam, slane);
            }

            if (tlane >= 0)
                return (ability.Range < 0) || (XMath.Abs(tlane - slane) <= ability.Range);
            return (ability.Range < 0);
        }

        /// <summary>
        /// Tests one expiry category: the first category present in mask, in the order written
        /// here, is the only one evaluated, so each caller passes a single category. An ability
        /// lacking every bit of mask never expires here, and the source-based categories apply only
        /// to abilities granted by the given source.
        /// </summary>
        private static bool checkAbilityExpiration(ref SActivationContext context, SCardAbility ability, SCardAbility.Flags mask, ISEntity source)
        {
            if ((ability.AbilityFlags & mask) != 0)
            {
                if ((mask & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
                {
                    if (source.Iid.IsValid && ability.Source == source.Iid)
                        return true;
                }
                else if ((mask & SCardAbility.Flags.ExpireAtPhaseMask) != 0)
                {
                    // Turn-based expiry fires once the game turn reaches the stored expiry; with
                    // expiry 5 the ability expires on turn 5 and later.
                    if (context.sgame.Turn >= ability.Expiry)
                        return true;
                }
                else if ((mask & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0)
                {
                    if (source.Iid.IsValid && ability.Source == source.Iid)
                    {
                        // context.sactor is the holder here, checked against the source's current
                        // position.
                        if (!checkSourceInRange(context.sgame, ability, source, context.sactor))
                            return true;
                    }
                }
                else if ((mask & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
                {
                    if (source.Iid.IsValid && ability.Source == source.Iid)
                    {
                        // The lane is looked up on the team of the source's player; an empty lane
                        // or a dead occupant ends the ability.
                        var occupant = context.sgame.GetPlayer(source.GetPlayerIdx(context.sgame)).Team.GetCreatureFromLane(source.Lane);
                        if (occupant == null || !occupant.IsAlive)
                            return true;
                    }
                }
                else if ((mask & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) == SCardAbility.Flags.ExpiresWhenSourceRelationChanged)
                {
                    if (source.Iid.IsValid && ability.Source == source.Iid)
                    {
                        // Allowed relations are rebuilt from the ability's own NotOwner, NotAlly
                        // and NotEnemy flags; if the current relation between holder and source is
                        // not among them, the ability expires. This branch needs every bit of
                        // ExpiresWhenSourceRelationChanged in mask, not just one.
                        var targetFlags = TargetFlagPreset.None;
                        if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotOwner) != 0)
                            targetFlags |= TargetFlag.Owner;
                        if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotAlly) != 0)
                            targetFlags |= TargetFlag.Ally;
                        if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceNotEnemy) != 0)
                            targetFlags |= new TargetFlagSet(TargetFlag.Opponent, TargetFlag.OpponentAlly);
                        var changedRelation = context.sgame.GetRelation(context.sactor, source);
                        if (!targetFlags.CanTargetRelation(changedRelation))
                            return true;
                    }
                }
                else if ((mask & SCardAbility.Flags.PersistWhileEval) != 0)
                {
                    // A persist-while expression evaluating to 0 ends the ability.
                    if (ability.PersistWhileEval.Evaluate(ref context) == 0L)
                        return true;
                }
                else if ((mask & SCardAbility.Flags.IsTagRestrictedAbility) != 0)
                {
                    // The holder no longer having the required tags ends the ability.
                    if (!context.sactor.HasTags(ability.TagRequirements))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any ability would expire for this category and source; the aggregate
        /// abilityFlags check skips the scan when no ability carries the bits.
        /// </summary>
        public bool HasExpirableAbilities(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source)
        {
            if (!HasOverride) return false;
            if ((abilities.abilityFlags & mask) == 0) return false;
            if (XDebug.Verify(abilities.abilitiesOverride != null))
            {
                foreach (var ability in abilities.abilitiesOverride)
                    if (checkAbilityExpiration(ref context, ability, mask, source)) return true;
            }
            return false;
        }

        /// <summary>
        /// True when an ability this entity got from sourceEntity is set to expire on leaving range
        /// and is now out of range; the source must itself be flagged as a ranged source.
        /// </summary>
        public bool HasAbilitiesExpiryOnOutOfRange(SGame sgame, ISEntity thisEntity, ISEntity sourceEntity)
        {
            if (!HasOverride) return false;
            if ((sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData) & SCardAbility.Flags.AbilitySourceRanged) == 0) return false;
            if ((abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == 0) return false;
            if (XDebug.Verify(abilities.abilitiesOverride != null))
            {
                foreach (var ability in abilities.abilitiesOverride)
                {
                    if ((ability.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0 &&
                         ability.Source == sourceEntity.Iid)
                    {
                        if (!checkSourceInRange(sgame, ability, sourceEntity, thisEntity)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns ascending indexes of abilities that expire for this mask, or null when none do
        /// or there is no override. remainsSilenced reports whether a surviving ability still
        /// silences. context.Ability points at each checked ability so expressions can read it, and
        /// is restored after the loop.
        /// </summary>
        private List<int> removeExpirableAbilitiesHelper(ref SActivationContext context, SCardAbility.Flags mask, ISEntity source, out bool remainsSilenced)
        {
            remainsSilenced = false;
            if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
                return null;

            if ((abilities.abilityFlags & mask) == 0)
                return null;

            List<int> removedIndexes = null;
            var abilitiesCopy = abilities.abilitiesOverride;
            var savedAbility = context.Ability;
            for (var ii = 0; ii < abilitiesCopy.Length; ++ii)
            {
                context.Ability = abilitiesCopy[ii];
                if (checkAbilityExpiration(ref context, abilitiesCopy[ii], mask, source))
                    XList.GetAndCreateIfNull(ref removedIndexes).Add(ii);
                else if (abilitiesCopy[ii].Data.effectFlags.HasFlags(CardEffectFlag.Silenced))
                    remainsSilenced = true;
            }
            context.Ability = savedAbility;
            return removedIndexes;
        }

        /// <summary>
        /// Removes expired abilities and, when no silencing ability survives, clears Suppressed
        /// from the survivors, which also marks context.Unsilenced. Returns false when nothing
        /// expires.
        /// </summary>
        public bool RemoveExpiredAbilities(SCardAbility.Flags mask, ISEntity source, ref AddOrRemoveAbilityContext context)
        {
            if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
                return false;

            var removedSilenced = false;
            var removedIndexes = removeExpirableAbilitiesHelper(ref context.ActivationContext, mask, source, out removedSilenced);
            if (removedIndexes == null)
                return false;

            var abilitiesCopy = abilities.abilitiesOverride;
            var cardData = context.ActivationContext.sactor.CardData;
            if (!XDebug.Verify(cardData != null))
                return false;

            modify(cardData);
            var saveAbilities = cardData.Abilities;
            // Starts true only without a surviving silence and stays true only while each survivor
            // is the same instance as CardData's ability at the same position, which lets rebuild
            // drop the override.
            var match = !removedSilenced;
            var dst = abilities.abilitiesOverride = new SCardAbility[abilitiesCopy.Length - removedIndexes.Count];
            for (int ii = 0, jj = 0; ii < abilitiesCopy.Length; ++ii)
            {
                // ii - jj counts removals so far, which is also the position in removedIndexes of
                // the next candidate. With 5 abilities and removed [1, 3]: 0 is kept, 1 skipped, 2
                // kept at 1, 3 skipped, and 4 kept at 2 once the position reaches the list's
                // count.
                var index = ii - jj;
                if (index >= removedIndexes.Count || ii != removedIndexes[index])
                {
                    // Copy this ability (must be alive if we got here)
                    if (removedSilenced)
                        copyAbility(dst, jj, abilitiesCopy[ii]);
                    else
                        copyAbilityUnsuppress(ref context, dst, jj, abilitiesCopy[ii]);

                    if (jj >= saveAbilities.Length || dst[jj] != saveAbilities[jj])
                        match = false;
                    ++jj;
                }
                else if ((abilitiesCopy[ii].AbilityFlags & SCardAbility.Flags.AbilitySource) != 0)
                {
                    // Removed ability sources are reported so the abilities they granted elsewhere
                    // can be removed through the queue.
                    context.AddRemovedSourceAbility(abilitiesCopy[ii].Data);
                }
            }
            rebuild(ref context.ActivationContext, cardData, match);
            return true;
        }

        /// <summary>
        /// True when this holder already carries an out-of-range-expiring ability from sourceEntity
        /// that one of sourceAbility's persistent sourced grant effects names as its secondary
        /// ability; a sourceAbility without a valid IID matches any such ability from that source.
        /// </summary>
        public bool hasGrantedAbility(SGame sgame, ISEntity sourceEntity, SCardAbility sourceAbility)
        {
            if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
                return false;

            if ((abilities.abilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) == 0)
                return false;

            foreach (var abilityFromTarget in abilities.abilitiesOverride)
            {
                if ((abilityFromTarget.AbilityFlags & SCardAbility.Flags.ExpiresWhenSourceOutOfRange) != 0 &&
                    abilityFromTarget.Source == sourceEntity.Iid &&
                    (sourceAbility.Iid == IID.Invalid || sourceAbility.Iid == abilityFromTarget.Iid)) // Source ability did not grant this ability, or it did and it is this one
                {
                    for (var ii = 0; ii < sourceAbility.Data.effects.Length; ++ii)
                    {
                        if (CardAbilityData.IsPersistentSourcedGrantedAbility(sourceAbility.Data.effects[ii]) &&
                            sourceAbility.Data.effects[ii].SecondaryAbility == abilityFromTarget.Data)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when some ranged ability of sourceEntity would newly reach targetEntity: not
        /// already granted, in range, and triggered for a Global plus AddRangedAbilities event
        /// aimed at the target. A target outside any lane gets nothing.
        /// </summary>
        private static bool hasAbilitiesAddedOnMovingInRange(SGame sgame, ISEntity sourceEntity, ISEntity targetEntity)
        {
            var sourceFlags = sourceEntity.Abilities.GetAbilityFlags(sourceEntity.CardData);
            if ((sourceFlags & SCardAbility.Flags.AbilitySourceRanged) == 0)
                return false;

            if (targetEntity.Lane < 0)
                return false;

            var sourceAbilities = sourceEntity.Abilities;
            foreach (var sourceAbility in sourceAbilities.GetAbilities(sourceEntity.CardData))
            {
                if ((sourceAbility.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0)
                {
                    if (!targetEntity.Abilities.hasGrantedAbility(sgame, sourceEntity, sourceAbility) &&
                        checkTargetInRange(sgame, sourceAbility, sourceEntity, targetEntity) &&
                        sourceAbility.IsTriggeredOnTargetWhetherOrNotSuppressed(new SActivationContext(sgame, sourceEntity, TriggerSet.Global | Trigger.AddRangedAbilities, targetEntity, ACTargets.None, -1, -1)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Activates each ranged ability of the actor that newly reaches the context's target.
        /// Abilities whose activation reports issource are collected and removed from the actor
        /// after the loop, which requires the actor to be an SCreature.
        /// </summary>
        public bool AddMovingIntoRangeAbilities(ref AddOrRemoveAbilityContext context)
        {
            if ((context.ActivationContext.sactor.Abilities.GetAbilityFlags(context.ActivationContext.sactor.CardData) & SCardAbility.Flags.AbilitySourceRanged) == 0)
                return false;

            var sgame = context.ActivationContext.sgame;
            var source = context.ActivationContext.sactor;
            var target = context.ActivationContext.STarget;
            if (source.Lane < 0 || target.Lane < 0)
                return false;

            var allConditionsMet = true;
            List<STuple<CardAbilityData, IID>> issourceAbilities = null;
            var sactorAbilities = context.ActivationContext.sactor.Abilities;
            foreach (var sourceAbility in sactorAbilities.GetAbilities(source.CardData))
            {
                if ((sourceAbility.AbilityFlags & SCardAbility.Flags.AbilitySourceRanged) != 0)
                {
                    if (!target.Abilities.hasGrantedAbility(sgame, source, sourceAbility) &&
                        checkTargetInRange(sgame, sourceAbility, source, target) &&
                        sourceAbility.IsTriggeredOnTargetWhetherOrNotSuppressed(context.ActivationContext))
                    {
                        bool issource;
                        var result = sourceAbility.Activate(context.ActivationContext, out issource);
                        allConditionsMet |= result == null;
                        if (issource)
                        {
                            // Removal would affect abilities collection thus would affect loop iteration - so delay until after loop
                            if (issourceAbilities == null)
                                issourceAbilities = new List<STuple<CardAbilityData, IID>>();

                            issourceAbilities.Add(new STuple<CardAbilityData, IID>(sourceAbility.Data, sourceAbility.Source));
                        }
                    }
                }
            }

            if (issourceAbilities != null)
            {
                var card = context.ActivationContext.sactor as SCreature;
                if (XDebug.Verify(card != null))
                {
                    foreach (var data in issourceAbilities)
                    {
                        // Each removal gets its own copy of the context, so whatever one removal
                        // writes into it does not carry over to the next.
                        var activationContext = new SActivationContext(context.ActivationContext);
                        card.RemoveAbility(ref activationContext, data.Item1, data.Item2);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Counts abilities from this source with a listed guid that can still be newly
        /// source-suppressed: not unsilenceable in data or instance, and not already
        /// source-suppressed.
        /// </summary>
        private int countSuppressSourcedAbilities(IID source, HashSet<GUID> abilityGuids)
        {
            var count = 0;
            if (XDebug.Verify(source != IID.Invalid) &&
                HasOverride && XDebug.Verify(abilities.abilitiesOverride != null))
            {
                foreach (var ability in abilities.abilitiesOverride)
                {
                    if (ability.Source == source &&
                        abilityGuids.Contains(ability.Data.guid) &&
                        (ability.Data.abilityFlags & CardAbilityData.Flags.Unsilenceable) == 0 &&
                        (ability.AbilityFlags & SCardAbility.Flags.Unsilenceable) == 0 &&
                        (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) == 0)
                    {
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Does nothing unless that count is positive; the rewrite then sets
        /// SuppressedSourceAbility on every entry from the source with a listed guid. Returns
        /// whether the list was rewritten.
        /// </summary>
        public bool SuppressSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
        {
            if (abilityGuids != null)
            {
                var count = countSuppressSourcedAbilities(source, abilityGuids);
                // A positive count implies an override exists, so abilities is non-null here.
                if (count > 0 && XDebug.Verify(abilities.abilitiesOverride != null))
                {
                    var cachedOverride = abilities.abilitiesOverride;
                    var cardData = target.CardData;
                    modify(cardData);
                    var newOverride = abilities.abilitiesOverride = new SCardAbility[cachedOverride.Length];
                    for (var ii = 0; ii < cachedOverride.Length; ++ii)
                    {
                        if (cachedOverride[ii].Source == source && abilityGuids.Contains(cachedOverride[ii].Data.guid))
                            copyAbilitySuppress(ref context, newOverride, ii, cachedOverride[ii], SCardAbility.Flags.SuppressedSourceAbility);
                        else
                            copyAbility(newOverride, ii, cachedOverride[ii]);
                    }
                    rebuild(ref context.ActivationContext, cardData, false);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts source-suppressed abilities from this source with a listed guid; the aggregate
        /// flag check skips the scan when none is source-suppressed.
        /// </summary>
        private int countUnsuppressSourcedAbilities(IID source, HashSet<GUID> abilityGuids)
        {
            var count = 0;
            if (XDebug.Verify(source != IID.Invalid && abilityGuids != null) && HasOverride && XDebug.Verify(abilities.abilitiesOverride != null))
            {
                if ((abilities.abilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0)
                {
                    foreach (var ability in abilities.abilitiesOverride)
                    {
                        if (ability.Source == source &&
                            (ability.AbilityFlags & SCardAbility.Flags.SuppressedSourceAbility) != 0 &&
                            abilityGuids.Contains(ability.Data.guid))
                        {
                            ++count;
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Clears SuppressedSourceAbility from matching entries; unlike copyAbilityUnsuppress, no
        /// reinstatement is reported.
        /// </summary>
        public bool UnsuppressSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
        {
            if (!XDebug.Verify(abilityGuids != null))
                return false;

            if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
                return false;

            var count = countUnsuppressSourcedAbilities(source, abilityGuids);
            if (count <= 0)
                return false;

            var cachedOverride = abilities.abilitiesOverride;
            var cardData = target.CardData;
            modify(cardData);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[cachedOverride.Length];
            for (var ii = 0; ii < cachedOverride.Length; ++ii)
            {
                if (cachedOverride[ii].Source == source && abilityGuids.Contains(cachedOverride[ii].Data.guid))
                    copyAbilityUnsuppressSource(ref context, newOverride, ii, cachedOverride[ii]);
                else
                    copyAbility(newOverride, ii, cachedOverride[ii]);
            }
            rebuild(ref context.ActivationContext, cardData, false);

            return true;
        }

        /// <summary>
        /// Uses the same test as the filter in RemoveSourcedAbilities, so the shrunken array there
        /// is filled exactly.
        /// </summary>
        private int countRemovedSourcedAbilities(IID source, HashSet<GUID> abilityGuids)
        {
            var count = 0;
            if (XDebug.Verify(source != IID.Invalid) && HasOverride && XDebug.Verify(abilities.abilitiesOverride != null))
            {
                foreach (var ability in abilities.abilitiesOverride)
                {
                    if (ability.Source == source &&
                         abilityGuids.Contains(ability.Data.guid))
                    {
                        ++count;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Hard removal of every matching entry; returns false when abilityGuids is null, there is
        /// no override, or nothing matches.
        /// </summary>
        public bool RemoveSourcedAbilities(ISEntity target, IID source, HashSet<GUID> abilityGuids, ref AddOrRemoveAbilityContext context)
        {
            if (abilityGuids == null)
                return false;
            if (!HasOverride || !XDebug.Verify(abilities.abilitiesOverride != null))
                return false;

            var count = countRemovedSourcedAbilities(source, abilityGuids);
            if (count <= 0)
                return false;

            var cachedOverride = abilities.abilitiesOverride;
            var cardData = target.CardData;
            modify(cardData);
            var newOverride = abilities.abilitiesOverride = new SCardAbility[cachedOverride.Length - count];
            var index = 0;
            for (var ii = 0; ii < cachedOverride.Length; ++ii)
            {
                if (cachedOverride[ii].Source != source || !abilityGuids.Contains(cachedOverride[ii].Data.guid))
                {
                    copyAbility(newOverride, index, cachedOverride[ii]);
                    ++index;
                }
            }
            rebuild(ref context.ActivationContext, cardData, false);

            return true;
        }

        /// <summary>
        /// Re-evaluates condition expressions of abilities this event concerns and sets or clears
        /// FailedConditionEval. Newly failed guids go to RemovedConditionEvalAbilities and newly
        /// passing ones to AddedConditionEvalAbilities; the result is true only when at least one
        /// state flipped. Clearing the flag goes through copyAbilityUnsuppress, which also marks
        /// context.Unsilenced.
        /// </summary>
        public bool UpdateConditionalAbilities(ISEntity isentity, ref AddOrRemoveAbilityContext context)
        {
            const bool allConditionsMet = true;
            var changed = false;
            var data = isentity.CardData;
            if (!IsConditionalAbilityAffected(data, ref context.ActivationContext))
                return changed;

            var changeController = context.ActivationContext.triggers.HasTrigger(Trigger.ChangeController);
            var cachedAbilities = GetAbilities(isentity.CardData);
            modify(data);
            var newAbilities = abilities.abilitiesOverride = new SCardAbility[cachedAbilities.Length];
            for (var ii = 0; ii < cachedAbilities.Length; ++ii)
            {
                if (MatchesTriggersAndTargetFlags(cachedAbilities[ii].CachedConditionEvalTriggers, cachedAbilities[ii].CachedConditionEvalTargetFlags, ref context.ActivationContext) ||
                    changeController && cachedAbilities[ii].IsConditionEvalAffectedByChangeController)
                {
                    if (cachedAbilities[ii].Data.conditionEval != null)
                    {
                        var wasFailed = (cachedAbilities[ii].AbilityFlags & SCardAbility.Flags.FailedConditionEval) != 0;
                        // A result of 0 means the condition failed.
                        if (cachedAbilities[ii].Data.conditionEval.Evaluate(ref context.ActivationContext) == 0)
                        {
                            copyAbilitySuppress(ref context, newAbilities, ii, cachedAbilities[ii], SCardAbility.Flags.FailedConditionEval);
                            // The slot was already filled and applied by the suppress helper, so
                            // continue skips both the report and the plain copy below.
                            if (wasFailed)
                                continue;

                            changed |= allConditionsMet;
                            XHashSet.GetOrCreate(ref context.RemovedConditionEvalAbilities).Add(cachedAbilities[ii].Data.guid);
                        }
                        else
                        {
                            copyAbilityUnsuppress(ref context, newAbilities, ii, cachedAbilities[ii], SCardAbility.Flags.FailedConditionEval);
                            if (!wasFailed)
                                continue;

                            changed |= allConditionsMet;
                            XHashSet.GetOrCreate(ref context.AddedConditionEvalAbilities).Add(cachedAbilities[ii].Data.guid);
                        }
                        // Skips the plain copy, since the slot is already filled.
                        continue;
                    }
                }
                // Abilities the event does not concern, or without a condition, are carried over
                // unchanged.
                copyAbility(newAbilities, ii, cachedAbilities[ii]);
            }
            rebuild(ref context.ActivationContext, data, false);

            return changed;
        }

        /// <summary>
        /// Returns null on success or an error message. A triggered ability is activated and, on
        /// success, marked used this turn if once-per-turn; an untriggered one that may decline
        /// activation is only marked. remove comes from Activate and stays false otherwise.
        /// </summary>
        public string TriggerAbility(CardData cardData, SActivationContext context, int abilityIndex, out bool remove)
        {
            remove = false;
            if (!XDebug.Verify(context.sactor != null))
                return "null context.sactor";

            var abilities = GetAbilities(cardData);
            if (!abilities.IsValidIdx(abilityIndex))
                return "invalid ability index";

            var ability = abilities[abilityIndex];
            if (ability.IsTriggeredOnTarget(context))
            {
                var errorString = ability.Activate(context, out remove);
                if (errorString != null) return errorString;

                removeOncePerTurnAbility(context, cardData, abilities, abilityIndex, ref ability);
                return null;
            }

            if (ability.Data.CanDeclineActivation)
            {
                removeOncePerTurnAbility(context, cardData, abilities, abilityIndex, ref ability);
                return null;
            }

            return string.Format("ability: {0} target: {1} not valid", ability, context.STarget);
        }

        /// <summary>
        /// Marks a once-per-turn ability as used on the current turn in a clone stored in a
        /// rewritten list, returning whether it was marked. If no matching entry is found the list
        /// is rewritten unchanged.
        /// </summary>
        private bool removeOncePerTurnAbility(SActivationContext context, CardData cardData, SCardAbility[] abilitiesOrOverride, int abilityIndex, ref SCardAbility ability)
        {
            if (!ability.OncePerTurn)
                return false;

            var saveAbilities = GetAbilities(cardData);
            var cachedAbilities = saveAbilities;
            if (!XDebug.Verify(cachedAbilities != null)) return false;

            modify(cardData);
            var newAbilities = this.abilities.abilitiesOverride = new SCardAbility[cachedAbilities.Length];
            for (var ii = 0; ii < cachedAbilities.Length; ++ii)
                copyAbility(newAbilities, ii, cachedAbilities[ii]);

            // The passed abilities may not be the current ability list, so the index
            // cannot be trusted and the ability has to be looked up again.
            if (!ReferenceEquals(saveAbilities, abilitiesOrOverride))
            {
                abilityIndex = -1;
                // The match uses the data instance, flags and source, so an ability whose flags
                // changed during activation leaves abilityIndex at -1.
                for (var ii = 0; ii < this.abilities.abilitiesOverride.Length; ++ii)
                {
                    if (ReferenceEquals(this.abilities.abilitiesOverride[ii].Data, ability.Data) &&
                        this.abilities.abilitiesOverride[ii].AbilityFlags == ability.AbilityFlags &&
                        this.abilities.abilitiesOverride[ii].Source == ability.Source)
                    {
                        abilityIndex = ii;
                        break;
                    }
                }
            }

            var removed = false;
            if (abilityIndex >= 0)
            {
                // Cloned so the entry shared with the old list or with CardData is not stamped
                // with the turn.
                this.abilities.abilitiesOverride[abilityIndex] = this.abilities.abilitiesOverride[abilityIndex].Clone();
                this.abilities.abilitiesOverride[abilityIndex].setUsedOnTurn(context.sgame.Turn);
                removed = true;
            }

            rebuild(ref context, cardData, false);
            return removed;
        }

        /// <summary>
        /// Runs the actor's abilities whose global triggers match an event raised by self. An
        /// ability is skipped when it excludes self and the actor is self, when it is hidden from
        /// previews in a non-omniscient game, or when it has a range limit that the lanes fail.
        /// Each remaining ability enters the context as its own clone and is executed or scheduled
        /// by the game; the first error stops the walk.
        /// </summary>
        private static string triggerAbilitiesGlobally(SActivationContext context, ISEntity self)
        {
            var ability_pc = context.sactor.Abilities;
            foreach (var ability in ability_pc.GetAbilities(context.sactor.CardData))
            {
                if (ability.Data.globalTriggerFlags.NoMatch(context.triggers))
                    continue;
                if (ability.Data.globalTriggerFlags.HasTrigger(Trigger.ExcludeSelf) && (context.sactor == self))
                    continue;
                if (ability.IsHiddenFromPreviews && context.sgame.IsNonOmniscient)
                    continue;

                // A GlobalMaxRange of -1 turns the range test off. The other lane is the event's
                // source lane, destination lane or the target's lane according to the ability's
                // target flags; with min 0, max 1, actor lane 2 and other lane 4, distance 2 skips
                // the ability, as does a lane below 0 on either side.
                if (ability.Data.GlobalMaxRange != -1)
                {
                    var slane = context.sactor.Lane;
                    int tlane;
                    if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.SrcRange))
                        tlane = context.srcLane;
                    else if (ability.Data.globalTargetFlags.HasFlags(TargetFlag.DstRange))
                        tlane = context.dstLane;
                    else
                        tlane = context.STarget.Lane;

                    if (slane < 0 || tlane < 0)
                        continue;

                    var dist = XMath.Abs(slane - tlane);
                    if (dist > ability.Data.GlobalMaxRange || dist < ability.Data.GlobalMinRange)
                        continue;
                }

                // context is a by-value parameter, so setting Ability here does not reach the
                // caller.
                context.Ability = ability.Clone();
                if (ability.IsTriggeredOnTargetWhetherOrNotSuppressed(context))
                {
                    var errorString = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
                    if (errorString != null)
                        return errorString;
                }
            }
            return null;
        }

        /// <summary>
        /// Checks both directions between the moving entity and another: abilities either holds
        /// from the other that now expire by range, and ranged abilities either could now grant the
        /// other, scheduling one queue node per case.
        /// </summary>
        private static void scheduleMoveIntoAndOutOfRangeTriggers(SActivationContext context, ISEntity target, ISEntity entity)
        {
            if (target.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, target, entity))
                context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities, new SActivationContext(context.sgame, target, TriggerSet.None, entity, context.targets, context.srcLane, context.dstLane));

            if (entity.Abilities.HasAbilitiesExpiryOnOutOfRange(context.sgame, entity, target))
                context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceOutOfRangeAbilities, new SActivationContext(context.sgame, entity, TriggerSet.None, target, context.targets, context.srcLane, context.dstLane));

            if (hasAbilitiesAddedOnMovingInRange(context.sgame, entity, target))
                context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities, new SActivationContext(context.sgame, entity, TriggerSet.Global | Trigger.AddRangedAbilities, target, context.targets, context.srcLane, context.dstLane));

            if (hasAbilitiesAddedOnMovingInRange(context.sgame, target, entity))
                context.sgame.Schedule(TriggerQueueNode.Type.AddMovingIntoRangeAbilities, new SActivationContext(context.sgame, target, TriggerSet.Global | Trigger.AddRangedAbilities, entity, context.targets, context.srcLane, context.dstLane));
        }

        /// <summary>
        /// After entering play, moving or changing control, schedules an Occupied trigger when a
        /// creature and a lane enchantment now share the destination lane; the enchantment is the
        /// actor and the creature its target in both cases.
        /// </summary>
        private static void triggerAbilitiesLocally(ref SActivationContext context)
        {
            if (context.triggers.HasAny(new TriggerSet(Trigger.EnterPlay, Trigger.Move, Trigger.ChangeController)))
            {
                if (context.sactor.ActionTargetType == ActionTarget.Type.Creature)
                {
                    var enchantment = context.Team.GetEnchantmentFromLane(context.dstLane);
                    if (enchantment != null)
                    {
                        context.sgame.Schedule(TriggerQueueNode.Type.Occupied, new SActivationContext(context.sgame, enchantment, Trigger.Occupied, context.sactor, context.dstLane, context.ValueStore));
                        return;
                    }
                }
                else if (context.sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                {
                    var creature = context.Team.GetCreatureFromLane(context.dstLane);
                    if (creature != null)
                        context.sgame.Schedule(TriggerQueueNode.Type.Occupied, new SActivationContext(context.sgame, context.sactor, Trigger.Occupied, creature, context.dstLane, context.ValueStore));
                }
            }
        }

        // Search any and all outside sources/entities and leader power, player attributes, hand/graveyard cards, etc
        // (does not search lanes)
        // Invoked by triggers with a lane source as well AS triggers without lane sources.
        private static string triggerAbilitiesGlobally(ref SActivationContext context)
        {
            // First works out whether the actor is an ability source and which lane enchantment,
            // if any, has just become unoccupied; then visits each player's own abilities, path,
            // power, modifier chain, and triggered graveyard and hand cards, sweeps hand and
            // graveyard for expiries when a source left or control changed, and finally hands over
            // to the lane walk.
            var sactor = context.sactor;

            var leaveplaytrigger = context.triggers.HasTrigger(Trigger.LeavePlay);
            var changecontrollertrigger = context.triggers.HasTrigger(Trigger.ChangeController);
            var movetrigger = context.triggers.HasTrigger(Trigger.Move);

            var isabilitysource = false;
            SLaneEnchantment unoccupiedEnchantment = null;
            if (leaveplaytrigger || movetrigger || changecontrollertrigger)
            {
                var abilities = sactor.Abilities;
                isabilitysource = (abilities.GetAbilityFlags(sactor.CardData) & SCardAbility.Flags.AbilitySource) != 0;
                if (leaveplaytrigger || movetrigger)
                {
                    var team = context.Team;
                    // After a leave or move the source lane may hold no live creature; its
                    // enchantment then counts as unoccupied if it sources abilities that depend on
                    // occupancy.
                    var occupantCreature = team.GetCreatureFromLane(context.srcLane);
                    if (occupantCreature == null || !occupantCreature.IsAlive)
                    {
                        var occupantEnchantment = team.GetEnchantmentFromLane(context.srcLane);
                        if (occupantEnchantment != null)
                        {
                            abilities = occupantEnchantment.Abilities;
                            if ((abilities.GetAbilityFlags(occupantEnchantment.CardData) & SCardAbility.Flags.AbilitySourceUnoccupied) != 0)
                                unoccupiedEnchantment = occupantEnchantment;
                        }
                    }
                    else
                    {
                        // An enchantment that moved into a lane without a live creature counts as
                        // unoccupied as well.
                        if (movetrigger && sactor.ActionTargetType == ActionTarget.Type.LaneEnchantment)
                        {
                            var enchantment = team.GetEnchantmentFromLane(context.dstLane);
                            if (enchantment == sactor)
                            {
                                abilities = enchantment.Abilities;
                                var flags = abilities.GetAbilityFlags(enchantment.CardData);
                                occupantCreature = team.GetCreatureFromLane(context.dstLane);
                                if ((flags & SCardAbility.Flags.AbilitySourceUnoccupied) != 0 &&
                                    (occupantCreature == null || !occupantCreature.IsAlive))
                                {
                                    unoccupiedEnchantment = enchantment;
                                }
                            }
                        }
                    }
                }
            }
            else if (context.triggers.HasTrigger(Trigger.ExpireUnoccupiedAbilities))
            {
                var abilities = context.sactor.Abilities;
                isabilitysource = (abilities.GetAbilityFlags(context.sactor.CardData) & SCardAbility.Flags.AbilitySource) != 0;
                // For an explicit expire-unoccupied event the actor itself is the enchantment; the
                // cast gives null for any other actor type.
                unoccupiedEnchantment = context.sactor as SLaneEnchantment;
            }

            var dst = context.dstLane;
            foreach (var court in context.sgame.players)
            {
                var relation = context.sgame.GetRelation(context.sactor, court);
                // Adds the relation-specific global trigger so abilities can filter events by the
                // player's relation to the actor.
                var ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
                var courtNoMatch = court.Abilities.GetGlobalAbilityTriggers(court.CardData).NoMatch(ntriggers);
                // A player whose override carries source-leave or source-unoccupied expiry flags
                // is visited even when no global trigger matches.
                var courtHasOverrideAndFlags = court.Abilities.HasOverride && 0 != (court.Abilities.GetAbilityFlags(court.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied));
                if (!courtNoMatch || courtHasOverrideAndFlags)
                {
                    // The player is the actor and the original actor is the target of the nested
                    // context.
                    var ncontext = new SActivationContext(context.sgame, court, ntriggers, sactor, context.targets, relation, court.Lane, dst, context.srcLane, context.dstLane, context.ValueStore);

                    if (!courtNoMatch)
                    {
                        var errorString = triggerAbilitiesGlobally(
                            ncontext, context.sactor);
                        if (errorString != null) return errorString;
                    }

                    if (courtHasOverrideAndFlags)
                    {
                        tryTriggerExpiresWhenSourceUnoccupied(court, ref ncontext, unoccupiedEnchantment);
                        tryTriggerExpiresWhenSourceLeaves(court, ref ncontext, leaveplaytrigger, sactor);
                    }
                }
                // Relation-change expiry is checked separately, only for change-controller events
                // whose actor is an ability source.
                if (changecontrollertrigger && court.Abilities.HasOverride && isabilitysource && (court.Abilities.GetAbilityFlags(court.CardData) & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
                {
                    var ncontext = new SActivationContext(context.sgame, court, ntriggers, sactor, context.targets, relation, court.Lane, dst, context.srcLane, context.dstLane, context.ValueStore);
                    tryTriggerExpiresWhenSourceRelationChanged(court, ref ncontext, changecontrollertrigger, isabilitysource, sactor);
                }

                // Search last used card in path
                if (court.Path != null)
                {
                    var triggeredAbilities    = court.Path.Abilities;
                    var triggeredAbiltiesData = court.Path.CardData;
                    if (!triggeredAbilities.GetGlobalAbilityTriggers(triggeredAbiltiesData).NoMatch(ntriggers))
                    {
                        var errorString = triggerAbilitiesGlobally(
                            // for global auras we no longer match "lane"
                            new SActivationContext(context.sgame, court.Path, ntriggers, sactor, context.targets, context.srcLane, context.dstLane, context.ValueStore),
                            context.sactor);
                        if (errorString != null) return errorString;
                    }
                }

                // Search power
                if (court.Power != null)
                {
                    var triggeredAbilities    = court.Power.Abilities;
                    var triggeredAbiltiesData = court.Power.CardData;
                    if (!triggeredAbilities.GetGlobalAbilityTriggers(triggeredAbiltiesData).NoMatch(ntriggers))
                    {
                        var errorString = triggerAbilitiesGlobally(
                            new SActivationContext(context.sgame, court.Power, ntriggers, sactor, context.targets, context.srcLane, context.dstLane, context.ValueStore),
                            context.sactor);
                        if (errorString != null) return errorString;
                    }
                }

                // Search court attribute modifiers (must search all modifiers due to implementation of court's prevent ability method)
                for (var ii = 0; ii < court.PlayerModifiers.Length; ++ii)
                {
                    // Walks the modifier chain through SubEntity; it ends at a null entry, one
                    // without a card, a SubEntity that is not an SPlayerModifier, or the first
                    // modifier with neither a matching trigger nor expiry flags.
                    for (var modifier = court.PlayerModifiers[ii]; modifier != null && modifier.HasCard; modifier = modifier.SubEntity as SPlayerModifier)
                    {
                        var triggeredAbilities = modifier.Abilities;
                        var triggeredAbilitiesData = modifier.CardData;
                        var _courtAttrNoMatch = triggeredAbilities.GetGlobalAbilityTriggers(triggeredAbilitiesData).NoMatch(ntriggers);
                        var _courtAttrAbilitiesHasOverrideAndFlags = triggeredAbilities.HasOverride &&
                            0 != (triggeredAbilities.GetAbilityFlags(modifier.CardData) &
                                  (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied));
                        if (_courtAttrNoMatch && !_courtAttrAbilitiesHasOverrideAndFlags)
                            break;

                        var ncontext = new SActivationContext(context.sgame, modifier, ntriggers, sactor, context.targets, context.srcLane, context.dstLane, context.ValueStore);
                        if (!_courtAttrNoMatch)
                        {
                            var errorString = triggerAbilitiesGlobally(
                                ncontext, context.sactor);
                            if (errorString != null) return errorString;
                        }

                        if (_courtAttrAbilitiesHasOverrideAndFlags)
                        {
                            tryTriggerExpiresWhenSourceUnoccupied(modifier, ref ncontext, unoccupiedEnchantment);
                            tryTriggerExpiresWhenSourceLeaves(modifier, ref ncontext, leaveplaytrigger, sactor);
                        }
                    }
                }

                // Search graveyard
                if (court.Graveyard.CardsTriggeredFromGraveyard != null)
                {
                    foreach (var card in court.Graveyard.CardsTriggeredFromGraveyard)
                    {
                        var triggeredAbilities = card.Abilities;
                        var triggeredAbiltiesData = card.CardData;
                        if (!triggeredAbilities.GetGlobalAbilityTriggers(triggeredAbiltiesData).NoMatch(ntriggers))
                        {
                            var errorString = triggerAbilitiesGlobally(
                                new SActivationContext(context.sgame, card, ntriggers, sactor, context.targets, relation, context.srcLane, dst, context.srcLane, context.dstLane, context.ValueStore),
                                context.sactor);
                            if (errorString != null) return errorString;
                        }
                    }
                }

                // Triggered cards from hand
                if (court.CardsTriggeredFromHand != null)
                {
                    foreach (var card in court.CardsTriggeredFromHand)
                    {
                        var triggeredAbilities = card.Abilities;
                        var triggeredAbiltiesData = card.CardData;
                        if (!triggeredAbilities.GetGlobalAbilityTriggers(triggeredAbiltiesData).NoMatch(ntriggers))
                        {
                            var errorString = triggerAbilitiesGlobally(
                                new SActivationContext(context.sgame, card, ntriggers, sactor, context.targets, relation, context.srcLane, dst, context.srcLane, context.dstLane, context.ValueStore),
                                context.sactor);
                            if (errorString != null) return errorString;
                        }
                    }
                }

                // Search hand and graveyard for out of range abilities
                if ((isabilitysource && leaveplaytrigger || unoccupiedEnchantment != null) || changecontrollertrigger)
                {
                    for (var ii = 0; ii < court.hand.Count; ++ii)
                    {
                        var card = court.hand[ii];
                        var abilities = card.Abilities;
                        var _handHasOverrideAndFlags = abilities.HasOverride
                             ? (abilities.GetAbilityFlags(card.CardData) & (SCardAbility.Flags.ExpiresWhenSourceLeaves | SCardAbility.Flags.ExpiresWhenSourceUnoccupied | SCardAbility.Flags.ExpiresWhenSourceNotOwner | SCardAbility.Flags.ExpiresWhenSourceNotAlly | SCardAbility.Flags.ExpiresWhenSourceNotEnemy)) != 0
                             : false;
                        if (_handHasOverrideAndFlags)
                        {
                            var ncontext = new SActivationContext(context.sgame, card, context.triggers, sactor, context.targets, relation, context.srcLane, dst, context.srcLane, context.dstLane, context.ValueStore);
                            tryTriggerExpiresWhenSourceUnoccupied(card, ref ncontext, unoccupiedEnchantment);
                            tryTriggerExpiresWhenSourceLeaves(card, ref ncontext, leaveplaytrigger, sactor);
                            tryTriggerExpiresWhenSourceRelationChanged(card, ref ncontext, changecontrollertrigger, isabilitysource, sactor);
                        }
                    }

                    foreach (var card in court.Graveyard.Cards)
                    {
                        var ncontext = new SActivationContext(context.sgame, card, ntriggers, sactor, context.targets, context.srcLane, context.dstLane, context.ValueStore);
                        tryTriggerExpiresWhenSourceLeaves(card, ref ncontext, leaveplaytrigger, sactor);
                        tryTriggerExpiresWhenSourceUnoccupied(card, ref ncontext, unoccupiedEnchantment);
                        tryTriggerExpiresWhenSourceRelationChanged(card, ref ncontext, changecontrollertrigger, isabilitysource, sactor);
                    }
                }
            }

            // Lanes are walked last, with the unoccupied enchantment and source state found above.
            return triggerAbilitiesGloballyLanes(ref context, unoccupiedEnchantment, isabilitysource);
        }

        // Search if under this court's control. ability triggers must be relative and therefore agnostic to specific
        // yet irrelevant side variants.
        private static string triggerAbilitiesGloballyLanes(ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment, bool abilitySource)
        {
            var sactor = context.sactor;

            var leaveplaytrigger = context.triggers.HasTrigger(Trigger.LeavePlay);
            var changeController = context.triggers.HasTrigger(Trigger.ChangeController);
            var movetrigger = context.triggers.HasTrigger(Trigger.Move);
            var isFourPlayer = context.sgame.IsFourPlayer;

            foreach (var team in context.sgame.teams)
            {
                var relation = context.sgame.GetRelation(team.PrimaryPlayerIndex, sactor);
                var ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);

                var _relationReset = true;

                for (var jj = 0; jj < team.lanes.Count; ++jj)
                {
                    // Reset relation back to ally for 4p this is so the logic is the same as 2p
                    if (isFourPlayer)
                    {
                        if (jj == 6 || jj == 7)
                            _relationReset = false;
                    }

                    if (team.lanes[jj].creature != null)
                    {
                        // For 4p ability logic always changes the relationship from ally to owner depending
                        if (!_relationReset)
                        {
                            // On the 4p team's index.
                            if (jj > 6)
                            {
                                relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, sactor);
                                ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
                            }
                            else if (relation == Relation.Ally)
                            {
                                relation = Relation.Owner;
                                ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
                            }
                            _relationReset = true;
                        }

                        var errorString = triggerAbilitiesGloballyLaneCreature(ref context, team.lanes[jj].creature, jj, relation, ntriggers,
                            unoccupiedEnchantment, abilitySource, leaveplaytrigger, movetrigger, changeController);
                        if (errorString != null) return errorString;
                    }

                    if (team.lanes[jj].enchantment != null)
                    {
                        // For 4p ability logic always changes the relationship from ally to owner depending
                        if (!_relationReset)
                        {
                            // On the 4p team's index.
                            if (jj > 6)
                            {
                                relation = context.sgame.GetRelation(team.PrimaryPlayerIndex + 1, sactor);
                                ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
                            }
                            else if (relation == Relation.Ally)
                            {
                                relation = Relation.Owner;
                                ntriggers = context.triggers | CardAbilityData.GetGlobalRelationTrigger(relation);
                            }
                            _relationReset = true;
                        }

                        var errorString = triggerAbilitiesGloballyLaneEnchantment(ref context, team.lanes[jj].enchantment, jj, relation, ntriggers,
                            unoccupiedEnchantment, abilitySource, leaveplaytrigger, movetrigger, changeController);
                        if (errorString != null) return errorString;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Handles one live lane creature; dead ones are skipped. It schedules expiry checks only
        /// when the creature's override has the matching flags, schedules range work when the actor
        /// moved, runs the creature's global abilities, then refreshes cached values and schedules
        /// persist-while and condition re-evaluation.
        /// </summary>
        private static string triggerAbilitiesGloballyLaneCreature(
            ref SActivationContext context, SCreature creature, int ii,
            Relation relation, TriggerSet globalTriggers, SLaneEnchantment unoccupiedEnchantment, bool abilitySource,
            bool leavePlayTrigger, bool moveTrigger, bool isChangeControllerTrigger)
        {
            if (creature.IsAlive)
            {
                var sactor = context.sactor;
                var dst = context.dstLane;
                var srcLane = context.srcLane;
                var dstLane = context.dstLane;
                var ncontext = new SActivationContext(context.sgame, creature, globalTriggers, sactor, context.targets, relation, ii, dst, srcLane, dstLane, context.ValueStore);

                if (creature.Abilities.HasOverride)
                {
                    var flags = creature.Abilities.GetAbilityFlags(creature.CardData);
                    if (unoccupiedEnchantment != null && (flags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
                        tryTriggerExpiresWhenSourceUnoccupied(creature, ref ncontext, unoccupiedEnchantment);
                    if (leavePlayTrigger && sactor != null && (flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
                        tryTriggerExpiresWhenSourceLeaves(creature, ref ncontext, leavePlayTrigger, sactor);
                    if (isChangeControllerTrigger & abilitySource && (flags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
                        tryTriggerExpiresWhenSourceRelationChanged(creature, ref ncontext, isChangeControllerTrigger, abilitySource, sactor);
                }

                if (moveTrigger)
                    scheduleMoveIntoAndOutOfRangeTriggers(context, sactor, creature);

                if (!creature.Abilities.GetGlobalAbilityTriggers(creature.CardData).NoMatch(globalTriggers))
                {
                    var errorString = triggerAbilitiesGlobally(
                        new SActivationContext(
                            context.sgame,
                            creature,
                            globalTriggers,
                            sactor, context.targets, relation, ii, dst, srcLane, dstLane, context.ValueStore),
                        context.sactor);
                    if (errorString != null) return errorString;
                }

                // Cached values are updated directly here, while persist-while and condition
                // checks go through the queue.
                if (creature.SCard.IsCachedValueAffected(ref ncontext))
                    creature.UpdateCachedEvalValues(ref ncontext);
                if (creature.SCard.IsPersistWhileAffected(ref ncontext))
                    context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities, new SActivationContext(context.sgame, creature, TriggerSet.None, sactor, context.targets, ii, dst, srcLane, dstLane, context.ValueStore));
                if (creature.SCard.IsConditionalAbilityAffected(ref ncontext))
                    context.sgame.Schedule(TriggerQueueNode.Type.UpdateConditionalEvalAbilities, new SActivationContext(context.sgame, creature, ncontext.triggers, sactor, context.targets, ii, dst, srcLane, dstLane, context.ValueStore));
            }
            return null;
        }

        /// <summary>
        /// Same as the creature case but without a liveness check, and with only persist-while
        /// re-evaluation scheduled afterward.
        /// </summary>
        private static string triggerAbilitiesGloballyLaneEnchantment(
            ref SActivationContext context, SLaneEnchantment enchantment, int ii,
            Relation relation, TriggerSet globalTriggers, SLaneEnchantment unoccupiedEnchantment, bool abilitySource,
            bool leavePlayTrigger, bool moveTrigger, bool isChangeControllerTrigger)
        {
            var sactor = context.sactor;

            var dst = context.dstLane;

            var srcLane = context.srcLane;
            var dstLane = context.dstLane;
            var ncontext = new SActivationContext(context.sgame, enchantment, globalTriggers, sactor, context.targets, relation, ii, dst, srcLane, dstLane, context.ValueStore);

            var flags = enchantment.Abilities.GetAbilityFlags(enchantment.CardData);

            if (enchantment.Abilities.HasOverride)
            {
                if (unoccupiedEnchantment != null && (flags & SCardAbility.Flags.ExpiresWhenSourceUnoccupied) != 0)
                    tryTriggerExpiresWhenSourceUnoccupied(enchantment, ref ncontext, unoccupiedEnchantment);
                if (leavePlayTrigger && sactor != null && (flags & SCardAbility.Flags.ExpiresWhenSourceLeaves) != 0)
                    tryTriggerExpiresWhenSourceLeaves(enchantment, ref ncontext, leavePlayTrigger, sactor);
                if (isChangeControllerTrigger & abilitySource && (flags & SCardAbility.Flags.ExpiresWhenSourceRelationChanged) != 0)
                    tryTriggerExpiresWhenSourceRelationChanged(enchantment, ref ncontext, isChangeControllerTrigger, abilitySource, sactor);
            }

            if (moveTrigger)
                scheduleMoveIntoAndOutOfRangeTriggers(context, sactor, enchantment); // Includes expire abilities trigger

            if (!enchantment.Abilities.GetGlobalAbilityTriggers(enchantment.CardData).NoMatch(globalTriggers))
            {
                var errorString = triggerAbilitiesGlobally(
                    new SActivationContext(
                        context.sgame,
                        enchantment,
                        globalTriggers,
                        sactor, context.targets, relation, ii, dst, srcLane, dstLane, context.ValueStore),
                    context.sactor);
                if (errorString != null) return errorString;
            }

            // Persist while enchantment
            if (enchantment.SCard.IsPersistWhileAffected(ref ncontext))
            {
                context.sgame.Schedule(TriggerQueueNode.Type.CheckPersistWhileEvalAbilities, new SActivationContext(context.sgame, enchantment, TriggerSet.None, sactor, context.targets, ii, dst, srcLane, dstLane, context.ValueStore));
            }
            return null;
        }

        /// <summary>
        /// Only schedules a queue node, with the entity as actor and the unoccupied enchantment as
        /// target; nothing is removed here, and a null enchantment does nothing.
        /// </summary>
        private static void tryTriggerExpiresWhenSourceUnoccupied(ISEntity entity, ref SActivationContext context, SLaneEnchantment unoccupiedEnchantment)
        {
            if (unoccupiedEnchantment != null)
            {
                if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceUnoccupied, unoccupiedEnchantment))
                {
                    context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceUnoccupiedAbilities, new SActivationContext(context.sgame, entity, Trigger.ExpireUnoccupiedAbilities, unoccupiedEnchantment, context.targets, entity.Lane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
                }
            }
        }

        /// <summary>
        /// Schedules expiry of abilities the entity holds from abilitySource, only for leave-play
        /// events.
        /// </summary>
        private static void tryTriggerExpiresWhenSourceLeaves(ISEntity entity, ref SActivationContext context, bool leavePlayTrigger, ISEntity abilitySource)
        {
            if (leavePlayTrigger)
            {
                if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceLeaves, abilitySource))
                {
                    context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceLeavesAbilities, new SActivationContext(context.sgame, entity, context.triggers, abilitySource, context.targets, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
                }
            }
        }

        /// <summary>
        /// Schedules relation-change expiry only for change-controller events whose actor is an
        /// ability source.
        /// </summary>
        private static void tryTriggerExpiresWhenSourceRelationChanged(ISEntity entity, ref SActivationContext context, bool isChangeControllerTrigger, bool abilitySource, ISEntity source)
        {
            if (isChangeControllerTrigger & abilitySource)
            {
                if (entity.Abilities.HasExpirableAbilities(ref context, SCardAbility.Flags.ExpiresWhenSourceRelationChanged, source))
                    context.sgame.Schedule(TriggerQueueNode.Type.ExpiresWhenSourceRelationChangedAbilities, new SActivationContext(context.sgame, entity, TriggerSet.None, source, context.targets, context.srcLane, context.dstLane, context.originalSrcLane, context.originalLane, context.ValueStore));
            }
        }

        /// <summary>
        /// With the Conditional attribute, calls to these are left out unless UNITY_EDITOR is
        /// defined, and the bodies are empty anyway.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void DebugAbilityGlobal(params object[] unused) { }
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void DebugAbilityGlobalSkip(params object[] unused) { }

        /// <summary>
        /// Entry point for an event: fires the actor's own triggered abilities, schedules occupancy
        /// triggers, then runs the global walk when any trigger is in
        /// NeverGlobalTriggerInverseMask. count rises for each own ability executed or scheduled.
        /// Returns null or the first error.
        /// </summary>
        public static string TriggerAbilities(SActivationContext context, ref int count)
        {
            const int triggerAbilitiesRecursionMax = 1000;
            var recursionDepth = Interlocked.Increment(ref triggerAbilitiesRecursionGuard);
            try
            {
                // Past 1000 nested calls the event is refused with an error string; the finally
                // block still lowers the counter on this and every other return.
                if (!XDebug.Verify(recursionDepth < triggerAbilitiesRecursionMax))
                    return "TriggerAbilities recursion guard reached";

                if (!XDebug.Verify(context.sactor != null))
                    return "TriggerAbilities sactor is null";

                CardData carddata = null;
                // Players are read for card data directly; other actors only when they hold a
                // card.
                if (context.sactor.ActionTargetType == ActionTarget.Type.Player)
                {
                    carddata = context.sactor.CardData;
                }
                else if (context.sactor.HasCard)
                {
                    carddata = context.sactor.CardData;
                }

                if (carddata != null)
                {
                    context.sactor.Abilities.GetAbilityTriggers(carddata);
                    if (context.sactor.Abilities.GetAbilityTriggers(carddata).HasAny(context.triggers))
                    {
                        foreach (var ability in context.sactor.Abilities.GetAbilities(carddata))
                        {
                            if (ability.IsTriggeredOnTarget(context))
                            {
                                // The game decides between running the activation now and queuing
                                // it; the first error stops the loop.
                                var errorString = context.sgame.ExecuteOrScheduleTriggeredActivation(context, ability);
                                if (errorString != null)
                                    return errorString;

                                ++count;
                            }
                        }
                    }
                }

                triggerAbilitiesLocally(ref context);
                return context.triggers.HasAny(TriggerSet.NeverGlobalTriggerInverseMask) ? triggerAbilitiesGlobally(ref context) : null;
            }
            finally
            {
                Interlocked.Decrement(ref triggerAbilitiesRecursionGuard);
            }
        }

        /// <summary>
        /// Schedule sub context to process abilities
        /// Skipping count is quick since inline
        /// </summary>
        public static string TriggerAbilities(SActivationContext context)
        {
            // The count is discarded; callers that need it use the other overload.
            var count = 0;
            return TriggerAbilities(context, ref count);
        }

        /// <summary>
        /// Call after a mutation, with the same context, to turn what the copy helpers recorded
        /// into work: queued suppression, reinstatement and removal of sourced abilities, an
        /// immediate Unsilenced trigger on the entity, and a tag-restricted expiry check.
        /// </summary>
        public static void TryScheduleOnAbilitiesChanged(ref AddOrRemoveAbilityContext context, ISEntity sentity)
        {
            if (context.SuppressedSourceAbilities != null)
                ScheduleSourcedAbilitiesSuppression(ref context, sentity);
            if (context.ReinstatedSourceAbilities != null)
                ScheduleSourcedAbilitiesReinstatement(ref context, sentity);
            if (context.RemovedSourceAbilities != null)
                ScheduleSourcedAbilitiesRemoval(ref context, sentity);
            if (context.Unsilenced)
                TriggerAbilities(new SActivationContext(context.ActivationContext.sgame, sentity, Trigger.Unsilenced, sentity));
            TryScheduleExpireTagRestrictedAbilities(ref context, sentity);
        }

        /// <summary>
        /// Queues one node carrying the recorded ability data, so abilities sourced by sentity are
        /// suppressed on other entities later.
        /// </summary>
        public static void ScheduleSourcedAbilitiesSuppression(ref AddOrRemoveAbilityContext context, ISEntity sentity)
        {
            if (context.SuppressedSourceAbilities == null) return;

            var sgame = context.ActivationContext.sgame;
            if (!XDebug.Verify(sgame != null && sentity != null)) return;

            sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.SuppressedSourceAbilities, sentity, context.SuppressedSourceAbilities);
        }

        /// <summary>
        /// Visits every player, then each lane's creature and enchantment, skipping the source
        /// entity itself, and lets each suppress abilities from source with a listed guid. Returns
        /// null.
        /// </summary>
        public static string SuppressSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids)
        {
            foreach (var player in context.sgame.players)
                player.SuppressSourcedAbilities(ref context, source, abilityGuids);

            foreach (var team in context.sgame.teams)
            {
                for (var ii = 0; ii < team.lanes.Count; ++ii)
                {
                    var creature = team.lanes[ii].creature;
                    if (creature != null && creature.Iid != source)
                        creature.SuppressSourcedAbilities(ref context, source, abilityGuids);

                    var enchantment = team.lanes[ii].enchantment;
                    if (enchantment != null && enchantment.Iid != source)
                        enchantment.SuppressSourcedAbilities(ref context, source, abilityGuids);
                }
            }

            return null;
        }

        /// <summary>
        /// Queues reinstatement of the abilities sourced by sentity.
        /// </summary>
        public static void ScheduleSourcedAbilitiesReinstatement(ref AddOrRemoveAbilityContext context, ISEntity sentity)
        {
            if (context.ReinstatedSourceAbilities == null) return;

            var sgame = context.ActivationContext.sgame;
            if (!XDebug.Verify(sgame != null && sentity != null)) return;

            sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.UnsuppressSourcedAbilities, sentity, context.ReinstatedSourceAbilities);
        }

        /// <summary>
        /// Unlike the suppress and remove passes, uses one fresh context whose actor is switched to
        /// each visited entity before its call.
        /// </summary>
        public static string UnsuppressSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids)
        {
            var _context = new SActivationContext(context.sgame, NullSEntity.Instance);
            foreach (var player in context.sgame.players)
            {
                _context.sactor = player;
                player.UnsuppressSourcedAbilities(ref _context, source, abilityGuids);
            }

            foreach (var team in context.sgame.teams)
            {
                for (var ii = 0; ii < team.lanes.Count; ++ii)
                {
                    var creature = team.lanes[ii].creature;
                    if (creature != null && creature.Iid != source)
                    {
                        _context.sactor = creature;
                        creature.UnsuppressSourcedAbilities(ref _context, source, abilityGuids);
                    }
                    var enchantment = team.lanes[ii].enchantment;
                    if (enchantment != null && enchantment.Iid != source)
                    {
                        _context.sactor = enchantment;
                        enchantment.UnsuppressSourcedAbilities(ref _context, source, abilityGuids);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Queues removal of the abilities sourced by sentity.
        /// </summary>
        public static void ScheduleSourcedAbilitiesRemoval(ref AddOrRemoveAbilityContext context, ISEntity sentity)
        {
            if (context.RemovedSourceAbilities == null) return;

            var sgame = context.ActivationContext.sgame;
            if (!XDebug.Verify(sgame != null && sentity != null)) return;

            sgame.ScheduleUpdateAbilityId(TriggerQueueNode.Type.RemoveSourcedAbilities, sentity, context.RemovedSourceAbilities);
        }

        /// <summary>
        /// Compares current tags with the snapshot in context.OldTags and schedules an expiry check
        /// when null state or contents differ; old {a} with new {a, b} schedules, old {a} with new
        /// {a} does not.
        /// </summary>
        public static void TryScheduleExpireTagRestrictedAbilities(ref AddOrRemoveAbilityContext context, ISEntity sentity)
        {
            var newTags = sentity.Abilities.GetTags(sentity.CardData);
            if (newTags == null && context.OldTags != null || newTags != null && (context.OldTags == null || !newTags.SetEquals(context.OldTags)))
            {
                context.ActivationContext.sgame.Schedule(TriggerQueueNode.Type.ExpireTagRestrictedAbilities, new SActivationContext(context.ActivationContext.sgame, sentity, TriggerSet.None, sentity));
            }
        }

        /// <summary>
        /// Same traversal as SuppressSourcedAbilities, removing the matching abilities outright.
        /// Returns null.
        /// </summary>
        public static string RemoveSourcedAbilities(ref SActivationContext context, IID source, HashSet<GUID> abilityGuids)
        {
            foreach (var player in context.sgame.players)
                player.RemoveSourcedAbilities(ref context, source, abilityGuids);

            foreach (var team in context.sgame.teams)
            {
                for (var ii = 0; ii < team.lanes.Count; ++ii)
                {
                    var creature = team.lanes[ii].creature;
                    if (creature != null && creature.Iid != source)
                        creature.RemoveSourcedAbilities(ref context, source, abilityGuids);

                    var enchantment = team.lanes[ii].enchantment;
                    if (enchantment != null && enchantment.Iid != source)
                        enchantment.RemoveSourcedAbilities(ref context, source, abilityGuids);
                }
            }

            return null;
        }

        // Helper method for easier authoring of abilities
        public static AbilityValue[] BuildAbilityValues(params long[] values)
        {
            var abilityValues = new AbilityValue[4];

            // Copy up to min length
            var index = 0;
            for (index = 0; index < XMath.Min(abilityValues.Length, values.Length); ++index)
                abilityValues[index] = new AbilityValue(values[index]);

            // Zero the rest
            for (; index < abilityValues.Length; ++index)
                abilityValues[index] = new AbilityValue(0L);

            return abilityValues;
        }

        /// <summary>
        /// Uses the aggregate trigger set as a pre-filter, then returns the data of the first alive
        /// ability with the trigger, or null.
        /// </summary>
        public static CardAbilityData GetFirstAbilityWithTrigger(ISEntity isentity, Trigger trigger)
        {
            if (!XDebug.Verify(isentity != null)) return null;

            var carddata = isentity.CardData;
            if (carddata != null)
            {
                if (isentity.Abilities.GetAbilityTriggers(carddata).HasTrigger(trigger))
                {
                    foreach (var ability in isentity.Abilities.GetAbilities(carddata))
                    {
                        if (ability.IsAlive && ability.IsTriggered(trigger))
                            return ability.Data;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the index in the current list of the first ability with this guid, alive or not,
        /// or -1.
        /// </summary>
        public int GetFirstAbilityWithGuid(CardData cardData, GUID abilityGuid)
        {
            if (cardData == null)
                return -1;

            var abilities = GetAbilities(cardData);
            if (abilities != null)
            {
                for (var ii = 0; ii < abilities.Length; ++ii)
                {
                    if (abilities[ii].Data.guid == abilityGuid)
                        return ii;
                }
            }

            return -1;
        }

        /// <summary>
        /// Both counts default to 1; each ability for these triggers overwrites them with its
        /// evaluated expressions, so the last one in list order decides.
        /// </summary>
        public static void GetTargetCounts(SGame sgame, ISEntity sentity, TriggerSet triggers, ISEntity starget, out int targetsMin, out int targetsMax)
        {
            targetsMin = 1;
            targetsMax = 1;

            var abilities = sentity.Abilities.GetAbilitiesForTrigger(sentity.CardData, triggers);
            foreach (var ability in abilities)
            {
                var context = new SActivationContext(sgame, sentity, triggers, starget);
                var newMin = (int)ability.TargetsMin.Evaluate(ref context);
                var newMax = (int)ability.TargetsMax.Evaluate(ref context);

                targetsMin = newMin;
                targetsMax = newMax;
            }
        }

        /// <summary>
        /// Compares this presentation-side value with the game-side one and stops at the first
        /// mismatch, reporting it through verification; without an override on both sides nothing
        /// else is compared. Tags are compared as sequences, so both sets must enumerate in the
        /// same order, and abilities are compared position by position on data, flags, source and
        /// expiry.
        /// </summary>
        public bool Validate(SAbilities sabilities, IEntity entity, ISEntity sentity)
        {
            if (!XDebug.Verify(HasOverride == sabilities.HasOverride, "Abilities override mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, HasOverride, sabilities.HasOverride))
                return false;
            if (!HasOverride)
                return true;
            if (!XDebug.Verify(GetAbilityFlags(entity.CardData) == sabilities.GetAbilityFlags(sentity.CardData), "Ability flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, GetAbilityFlags(entity.CardData), sabilities.GetAbilityFlags(sentity.CardData)))
                return false;
            if (!XDebug.Verify(GetEffectFlags(entity.CardData) == sabilities.GetEffectFlags(sentity.CardData), "Effect flags mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, GetEffectFlags(entity.CardData), sabilities.GetEffectFlags(sentity.CardData)))
                return false;

            // Walks cache indexes from ModifyAttack up to 11, the range GetCachedValue accepts.
            for (var kk = CardEffect.EffectCache.ModifyAttack; (int)kk < 12; ++kk)
            {
                if (!XDebug.Verify(GetCachedValue(entity.CardData, kk) == sabilities.GetCachedValue(sentity.CardData, kk), "Effect cache mismatch Entity:{0} (CacheIndex:{1} Presentation:{2}  SGame:{3})", entity.Desc, kk, GetCachedValue(entity.CardData, kk), sabilities.GetCachedValue(sentity.CardData, kk)))
                    return false;
            }

            var tags = GetTags(entity.CardData);
            var sTags = sabilities.GetTags(sentity.CardData);
            if (!XDebug.Verify(
                (tags == null && sTags == null) ||
                ((tags != null && sTags != null) && tags.SequenceEqual(sTags)),
                "Tags mismatch Entity:{0} (Presentation:{1}  SGame:{2})",
                entity.Desc,
                tags != null ? tags.ToDelimitedString(", ") : "(null)",
                sTags != null ? sTags.ToDelimitedString(", ") : "(null)"
                )) return false;

            var ab = GetAbilities(entity.CardData);
            var sab = sabilities.GetAbilities(sentity.CardData);
            if (!XDebug.Verify(ab.Length == sab.Length, "Abilities count mismatch Entity:{0} (Presentation:{1}  SGame:{2})", entity.Desc, ab.Length, sab.Length))
                return false;
            for (var ii = 0; ii < ab.Length; ++ii)
            {
                if (!XDebug.Verify(ab[ii].Data == sab[ii].Data, "Ability data mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, ab[ii].Data.description, sab[ii].Data.description))
                    return false;
                if (!XDebug.Verify(ab[ii].AbilityFlags == sab[ii].AbilityFlags, "Ability flags mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, ab[ii].AbilityFlags, sab[ii].AbilityFlags))
                    return false;
                if (!XDebug.Verify(ab[ii].Source == sab[ii].Source, "Ability source mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, ab[ii].Source, sab[ii].Source))
                    return false;
                if (!XDebug.Verify(ab[ii].Expiry == sab[ii].Expiry, "Ability expiry mismatch Entity:{0} Ability:{1} (Presentation:{2}  SGame:{3})", entity.Desc, ii, ab[ii].Expiry, sab[ii].Expiry))
                    return false;
            }
            return true;
        }
    }
}
