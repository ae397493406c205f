/*
 * Picks combat animation timings and effects by attack power, then drives the attack and defend
 * animations for creatures and for attacks on a player. GetAttackAnimationSpec is the common
 * entry: every timing helper and every Begin method asks it for a spec. BeginAttackCreature and
 * BeginDefend each build AnimPath node arrays whose times are cumulative offsets added up from
 * that spec. Contact and overrun effects are queued on GameController at the moment the strike
 * lands. The Begin methods return a duration so callers can wait for the animation to finish.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A position, a rotation and a time. Every constructor starts the rotation at
    /// Quaternion.identity.
    /// </summary>
    public class ContactNode
    {
        public Vector3 position;
        public Quaternion rotation;

        public float time;

        public ContactNode(Vector3 position)
        {
            this.position = position;
            this.rotation = Quaternion.identity;
            this.time = 0;
        }

        /// <summary>
        /// Same as the single-argument constructor, but takes an explicit time instead of 0.
        /// </summary>
        public ContactNode(Vector3 position, float time)
        {
            this.position = position;
            this.rotation = Quaternion.identity;
            this.time = time;
        }
    }

    /// <summary>
    /// Timing, distance and effect settings for one band of attack power. GetAttackAnimationSpec
    /// picks one of these per attack by comparing the attack power against MinDamageThreshold.
    /// </summary>
    [System.Serializable]
    public class AttackAnimationSpec
    {
        /// <summary>
        /// Sums only wind-up, strike and release, and leaves out AttackUnwindTime. With the
        /// defaults that is 1.0 + 0.04 + 0.04 = 1.08.
        /// </summary>
        public float TotalTime
        {
            get
            {
                return AttackWindUpTime + AttackStrikeTime + AttackReleaseTime;
            }
        }

        /// <summary>
        /// A spec applies when the attack power is at least this value. Among the specs that apply,
        /// the one with the highest threshold wins.
        /// </summary>
        [Tooltip("Minimum damage before displaying this animation spec")]
        public int MinDamageThreshold;

        [Tooltip("Time to wind up prior to attack")]
        public float AttackWindUpTime = 1.0f;
        [Tooltip("Time to strike on attack")]
        public float AttackStrikeTime = .04f;
        [Tooltip("Time before playing unwind")]
        public float AttackReleaseTime = .04f;
        [Tooltip("Time settle back into being idle")]
        public float AttackUnwindTime = 1.0f;

        /// <summary>
        /// Counterparts used by BeginAttackPlayer. Its path has an extra strike-lane step, so the
        /// attacker first reaches the defender's lane and then the player target.
        /// </summary>
        [Tooltip("Time to wind up prior to attack")]
        public float AttackPlayerWindUpTime = 1.0f;
        [Tooltip("Time to strike on attack")]
        public float AttackPlayerStrikeLaneTime = .04f;
        [Tooltip("Time to strike on attack")]
        public float AttackPlayerStrikeTime = .04f;
        [Tooltip("Time before playing unwind")]
        public float AttackPlayerReleaseTime = .04f;
        [Tooltip("Time settle back into being idle")]
        public float AttackPlayerUnwindTime = 1.0f;

        /// <summary>
        /// Defender timings. BeginDefend reads DefendWindUpTime and shortens it when the attack is
        /// shorter.
        /// </summary>
        [Tooltip("Time to setup defending")]
        public float DefendWindUpTime = .5f;
        [Tooltip("Time handle the attack impact defending")]
        public float DefendHandleImpactTime = .2f;
        [Tooltip("Time handle the attack impact defending")]
        public float DefendHandleImpactPauseTime = .4f;
        [Tooltip("Time to reset after handling an attack impact combat")]
        public float DefendHandleImpactUnwindTime = .8f;
        [Tooltip("How far to push back the defender.")]
        public float DefenderImpactDistance = 1.1f;

        /// <summary>
        /// A local offset, rotated by the attacker's facing before it is added to the attacker's
        /// lane position. The default (0, -1, 0) moves the attacker one unit along its rotated down
        /// axis.
        /// </summary>
        [Tooltip("How far to pull back before attacking")]
        public Vector3 PullbackVector = new Vector3(0, -1, 0);

        /// <summary>
        /// Effect prefabs. The contact and overrun ones may be null, and the Begin methods skip
        /// queuing them when they are.
        /// </summary>
        public FxRoot AttackCreatureFx;
        public FxRoot AttackCreatureUnwindFx;
        public FxRoot AttackCreatureContactFx;
        public FxRoot CreatureDefendFx;
        public FxRoot CreatureDefendUnwindFx;

        public FxRoot AttackPlayerFx;
        public FxRoot AttackPlayerUnwindFx;
        public FxRoot AttackPlayerContactFx;
        public FxRoot AttackCreatureOverrunFx;
    }

    public class Combat
    {

        /// <summary>
        /// Holds the geometry of one creature-on-creature strike. Calculate must run before the
        /// fields are read.
        /// </summary>
        public struct CreatureAttackCreatureContact
        {
            public Vector3 AttackerWindUpPosition;
            public Vector3 AttackerPosition;
            public Quaternion AttackerRotation;
            public Vector3 AttackerScale;
            public Vector3 ContactPoint;
            public Vector3 DefenderPosition;
            /// <summary>
            /// Fills every field from the two creatures' lane slots. If any check fails it returns
            /// early and leaves the fields as they were, which is zero for a freshly created
            /// struct.
            /// </summary>
            public void Calculate(Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower)
            {
                if (!XDebug.Verify(attacker != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 334))
                    return;
                if (!XDebug.Verify(defender != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 335))
                    return;
                if (!XDebug.Verify(attacker.Controller != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 336))
                    return;
                if (!XDebug.Verify(defender.Controller != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 337))
                    return;

                // Only PullbackVector is read from the spec here.
                AttackAnimationSpec spec = Combat.GetAttackAnimationSpec(animationAttackPower);
                Lane attackerLane = attacker.Controller.GetLaneByIndex(attackerLaneIdx);
                Lane defenderLane = defender.Controller.GetLaneByIndex(defenderLaneIdx);

                Vector3 attackerCreaturePosition;
                Vector3 defenderScale;
                Quaternion attackerRotation;
                // AttackerScale is written directly from the attacker's lane slot. The slot
                // rotation is thrown away, and the lane's own orientation is used instead.
                attackerLane.GetCreaturePosition(out attackerCreaturePosition, out attackerRotation, out AttackerScale, attacker.GetLaneLine());
                Quaternion attackerLaneRotation = Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);

                Quaternion defenderRotation;
                defenderLane.GetCreaturePosition(out DefenderPosition, out defenderRotation, out defenderScale, defender.GetLaneLine());

                // The ray starts at the defender and points back toward the attacker, so distances
                // along it are measured out from the defender.
                Vector3 contactPointDirection = attackerCreaturePosition - DefenderPosition;
                Vector3 contactPointNormal = DefenderPosition - attackerCreaturePosition;
                Ray ray = new Ray(DefenderPosition, contactPointDirection);
                // The attacker stops where the two creatures' noses meet. For example, with an
                // attacker TokenNose of 0.5 and a defender TokenNose of 0.4, it stops 0.9 from the
                // defender.
                AttackerPosition = ray.GetPoint(attacker.TokenNose + defender.TokenNose);
                AttackerRotation = Quaternion.LookRotation(contactPointNormal, Vector3.up) * attackerLaneRotation;
                // Wind-up starts from the attacker's lane position, not from AttackerPosition, so
                // the pullback happens before the creature moves forward.
                AttackerWindUpPosition = attackerCreaturePosition + AttackerRotation * spec.PullbackVector;
                // The contact point is one defender nose length from the defender (0.4 in the
                // example above). Contact and overrun effects spawn here.
                ContactPoint = ray.GetPoint(defender.TokenNose);
            }
        }

        /// <summary>
        /// Adds up the same three parts as TotalTime on the chosen spec.
        /// </summary>
        public static float GetAttackCreatureTime(int animationAttackPower)
        {
            AttackAnimationSpec spec = GetAttackAnimationSpec(animationAttackPower);
            return spec.AttackWindUpTime + spec.AttackStrikeTime + spec.AttackReleaseTime;
        }

        /// <summary>
        /// Returns the attack time, so a defend animation lasts exactly as long as the matching
        /// attack.
        /// </summary>
        public static float GetDefendCreatureTime(int animationAttackPower)
        {
            return GetAttackCreatureTime(animationAttackPower);
        }

        /// <summary>
        /// With the defaults this is 1.0 + 0.04 + 0.04 + 0.04 = 1.12, which is when the last node
        /// of the player-attack path is reached.
        /// </summary>
        public static float GetAttackPlayerTime(int animationAttackPower)
        {
            AttackAnimationSpec spec = GetAttackAnimationSpec(animationAttackPower);
            return spec.AttackPlayerWindUpTime + spec.AttackPlayerStrikeLaneTime + spec.AttackPlayerStrikeTime + spec.AttackPlayerReleaseTime;
        }

        /// <summary>
        /// Starts from CombatAnimationBase and lets the configured specs replace it. If nothing
        /// applies, the base spec is returned.
        /// </summary>
        public static AttackAnimationSpec GetAttackAnimationSpec(int attack)
        {
            GameDatabase.UIData uiData = GameDatabase.Instance.uiData;
            AttackAnimationSpec spec = uiData.CombatAnimationBase;

            XDebug.Verify(spec != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 112);

            if (uiData.CombatAttackSpecs != null)
            {
                // The sort works on a copy, so the order of the configured list is left untouched.
                List<AttackAnimationSpec> sortedList = new List<AttackAnimationSpec>(uiData.CombatAttackSpecs);
                sortedList.Sort(AttackAnimationSpec);

                // The loop scans thresholds in ascending order and does not break, so the last
                // spec that applies wins. For example, with thresholds 0, 5 and 10 and an attack
                // of 7, the threshold-5 spec is chosen. List.Sort is not stable, so with duplicate
                // thresholds it is not fixed which one wins. Null entries fail Verify and are
                // skipped.
                for (int i = 0; i < sortedList.Count; ++i)
                {
                    AttackAnimationSpec thisSpec = sortedList[i];
                    if (XDebug.Verify(thisSpec != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 119) && attack >= thisSpec.MinDamageThreshold)
                        spec = thisSpec;
                }
            }

            return spec;
        }

        /// <summary>
        /// Ascending comparison by MinDamageThreshold, passed to Sort as a method group.
        /// </summary>
        private static int AttackAnimationSpec(AttackAnimationSpec a, AttackAnimationSpec b)
        {
            return a.MinDamageThreshold - b.MinDamageThreshold;
        }

        /// <summary>
        /// Power is Attack plus the Slayer cache, plus the Focused cache only when the creature
        /// sits in the attacked lane. For example, Attack 3, Slayer 2 and Focused 1 give 6 in the
        /// same lane and 5 in any other lane.
        /// </summary>
        private static int GetAttackerAnimationPower(Creature creature, int attackedLane)
        {
            int focused = 0;
            if (creature.Lane == attackedLane)
                focused = creature.GetCachedValue(CardEffect.EffectCache.Focused);

            return creature.Attack + creature.GetCachedValue(CardEffect.EffectCache.Slayer) + focused;
        }

        /// <summary>
        /// Same formula as the private Creature overload, applied to an SCreature.
        /// </summary>
        public static int GetAttackerAnimationPower(SCreature creature, int attackedLane)
        {
            int focused = 0;
            if (creature.Lane == attackedLane)
                focused = creature.GetCachedValue(CardEffect.EffectCache.Focused);

            return creature.Attack + creature.GetCachedValue(CardEffect.EffectCache.Slayer) + focused;
        }

        /// <summary>
        /// Animates a creature striking a player through the defender's lane. If the attacker is
        /// invalid or the defender is null, nothing plays, but the wind-up plus strike-lane time is
        /// still returned.
        /// </summary>
        public static float BeginAttackPlayer(Creature attacker, Player defender, int animationAttackPower, int lane)
        {
            float attackDuration = 0;

            // The spec is fetched before the validity check because the fallback duration at the
            // end needs it.
            AttackAnimationSpec spec = GetAttackAnimationSpec(animationAttackPower);

            if (Creature.IsValid(attacker) && XDebug.Verify(defender != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 161))
            {
                attacker.SetIsPendingAttack(false);

                Vector3 initialPosition;
                Vector3 scale;
                Quaternion initialRotation;
                attacker.lane.GetCreaturePosition(out initialPosition, out initialRotation, out scale, attacker.GetLaneLine());

                // Replaces the slot rotation with the lane orientation, which is the same basis
                // Calculate uses for creature attacks.
                initialRotation = Quaternion.LookRotation(attacker.lane.transform.forward, attacker.lane.transform.up);

                Vector3 middlePosition;
                Vector3 endPosition;
                Quaternion endRotation;
                Lane defenderLane = defender.Team.Lanes.Get(lane);
                // The lane-line argument is fixed at 1 here. The third output, stored as
                // endPosition, goes into the third slot of every path node.
                defenderLane.GetCreaturePosition(out middlePosition, out endRotation, out endPosition, 1);

                Vector3 attackNormal = middlePosition - initialPosition;

                float animTime = spec.AttackPlayerWindUpTime;
                Quaternion targetRotation = Quaternion.LookRotation(attackNormal, Vector3.up) * initialRotation;
                Vector3 windUpPosition = initialPosition + targetRotation * spec.PullbackVector;

                // Node times are cumulative. With the defaults they are 1.0, 1.04, 1.08 and 1.12.
                float attackStartTime = animTime + spec.AttackPlayerStrikeLaneTime;
                float attackContactTime = attackStartTime + spec.AttackPlayerStrikeTime;
                float attackReleaseTime = attackContactTime + spec.AttackPlayerReleaseTime;
                Vector3 playerPosition = defenderLane.PlayerAttackTarget.position;
                Quaternion playerTargetRotation = defenderLane.PlayerAttackTarget.rotation;
                // The blend factor is strike-lane time divided by (strike-lane + strike) time,
                // which is 0.5 with the defaults. The mid node's rotation therefore sits halfway
                // between facing the lane and facing the player target.
                Quaternion midPointRotation = Quaternion.Slerp(targetRotation, playerTargetRotation, (attackStartTime - animTime) / (attackContactTime - animTime));

                // The last two nodes share the same pose, so the attacker holds at the player for
                // the release time.
                AnimPath.Node[] pathNodes = new AnimPath.Node[]
                {
                    new AnimPath.Node(windUpPosition,   targetRotation,     endPosition,    animTime                ),
                    new AnimPath.Node(middlePosition,   midPointRotation,   endPosition,    attackStartTime         ),
                    new AnimPath.Node(playerPosition,   playerTargetRotation, endPosition,    attackContactTime       ),
                    new AnimPath.Node(playerPosition,   playerTargetRotation, endPosition,    attackReleaseTime    )
                };

                attackDuration = attacker.BeginAttackAnimation(pathNodes);

                attacker.PlayFxFromPrefab(spec.AttackPlayerFx, defender);

                FxRoot contactFx = spec.AttackPlayerContactFx;
                if(contactFx != null)
                {
                    FxRoot attackContactFx = FxRoot.CreateFromPrefab(contactFx);
                    FxEntity target = new FxEntity(defender.PlayerIdx, defenderLane.PlayerAttackTarget);
                    FxParams fxParams = new FxParams(null, target);
                    // Queued at the contact time, so the effect appears when the path reaches the
                    // player target.
                    GameController.Instance.EnqueueCombatFx(attackContactTime, attackContactFx, fxParams);
                }

                TutorialController.OnAttack(attacker, defender);
                GameController.Instance.Hints.OnAttack(attacker, defender);
                return attackDuration;
            }

            // Lets callers keep the combat timeline in step even when the animation was skipped.
            attackDuration += spec.AttackPlayerWindUpTime + spec.AttackPlayerStrikeLaneTime;

            return attackDuration;
        }

        /// <summary>
        /// Returns 0 without animating when either creature is null. Otherwise it returns whatever
        /// BeginAttackAnimation reports.
        /// </summary>
        public static float BeginAttackCreature(Creature attacker, Creature defender, int attackerLaneIdx, int defenderLaneIdx, int animationAttackPower, bool isDealingOverrunDamage)
        {
            float attackDuration = 0;

            if (XDebug.Verify(attacker != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 221) == true
                && XDebug.Verify(defender != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 222) == true)
            {
                attacker.SetIsPendingAttack(false);

                CreatureAttackCreatureContact contact = new CreatureAttackCreatureContact();
                // Calculate and GetAttackAnimationSpec run with the same power, so the pullback
                // and the timings come from the same spec.
                contact.Calculate(attacker, defender, attackerLaneIdx, defenderLaneIdx, animationAttackPower);
                AttackAnimationSpec spec = GetAttackAnimationSpec(animationAttackPower);

                // With the defaults the nodes fall at 1.0, 1.04 and 1.08. The last two share the
                // same pose, so the attacker holds at contact during release.
                float animTime = spec.AttackWindUpTime;
                float attackStartTime = animTime + spec.AttackStrikeTime;
                float attackReleaseTime = attackStartTime + spec.AttackReleaseTime;

                AnimPath.Node[] pathNodes = new AnimPath.Node[]
                {
                    new AnimPath.Node(contact.AttackerWindUpPosition,   contact.AttackerRotation, contact.AttackerScale,     spec.AttackWindUpTime ),
                    new AnimPath.Node(contact.AttackerPosition,         contact.AttackerRotation, contact.AttackerScale,     attackStartTime  ),
                    new AnimPath.Node(contact.AttackerPosition,         contact.AttackerRotation, contact.AttackerScale,     attackReleaseTime   )
                };

                attackDuration = attacker.BeginAttackAnimation(pathNodes);

                attacker.PlayFxFromPrefab(spec.AttackCreatureFx, defender);

                FxRoot contactFx = spec.AttackCreatureContactFx;
                if (contactFx != null)
                {
                    FxRoot attackContactFx = FxRoot.CreateFromPrefab(contactFx);
                    FxEntity target = new FxEntity(defender.PlayerIdx, contact.ContactPoint, Vector3.zero, Vector3.one);
                    FxParams fxParams = new FxParams(attacker, target);
                    // Queued at the strike-arrival time, the same moment the attacker reaches
                    // contact.AttackerPosition.
                    GameController.Instance.EnqueueCombatFx(attackStartTime, attackContactFx, fxParams);
                }

                // The overrun effect is extra. It spawns at the same point and time as the contact
                // effect, not instead of it.
                if (isDealingOverrunDamage)
                {
                    FxRoot overrunFx = spec.AttackCreatureOverrunFx;
                    if (overrunFx != null)
                    {
                        FxRoot attackContactFx = FxRoot.CreateFromPrefab(overrunFx);
                        FxEntity target = new FxEntity(defender.PlayerIdx, contact.ContactPoint, Vector3.zero, Vector3.one);
                        FxParams fxParams = new FxParams(attacker, target);
                        GameController.Instance.EnqueueCombatFx(attackStartTime, attackContactFx, fxParams);
                    }
                }

                TutorialController.OnAttack(attacker, defender);
                GameController.Instance.Hints.OnAttack(attacker, defender);
            }

            return attackDuration;
        }

        /// <summary>
        /// Turns the defender toward the attacker and holds that pose until the attack ends. It
        /// returns 0 if either creature or either controller is missing.
        /// </summary>
        public static float BeginDefend(Creature defender, Creature attacker, int defenderLaneIdx, int attackerLaneIdx, int animationAttackPower)
        {
            if (!XDebug.Verify(defender != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 275) ||
                !XDebug.Verify(attacker != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 276))
                return 0;

            if (!XDebug.Verify(defender.Controller != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 281) ||
                !XDebug.Verify(attacker.Controller != null, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 282))
                return 0;

            AttackAnimationSpec spec = GetAttackAnimationSpec(animationAttackPower);

            Lane attackerLane = attacker.Controller.GetLaneByIndex(attackerLaneIdx);
            Lane defenderLane = defender.Controller.GetLaneByIndex(defenderLaneIdx);
            Vector3 attackerPosition = attackerLane.GetCreaturePosition(attacker.GetLaneLine());
            Vector3 defeneraderPosition = defenderLane.GetCreaturePosition(defender.GetLaneLine());

            Quaternion attackerRotation = Quaternion.LookRotation(attackerLane.transform.forward, attackerLane.transform.up);
            // The defender looks from its own position toward the attacker, combined with the
            // attacker lane's orientation.
            Quaternion targetRotation = Quaternion.LookRotation(attackerPosition - defeneraderPosition, Vector3.up) * attackerRotation;

            // The timing comes from the attacker's own animation power against the defender's
            // lane. That power can differ from animationAttackPower, so it can select a different
            // spec from the one used for the wind-up.
            float attackTime = Combat.GetAttackCreatureTime(GetAttackerAnimationPower(attacker, defender.Lane));
            float defenderWindUpTime = spec.DefendWindUpTime;

            // The wind-up is clamped so it never runs past the attack. For example, an attack time
            // of 0.3 with DefendWindUpTime 0.5 sets the wind-up to 0.3 and logs a warning. With
            // the default 1.08 the wind-up stays at 0.5.
            if (attackTime < spec.DefendWindUpTime)
            {
                XDebug.LogWarning("GameDatabase.AttackAnimationSpec AttackWindUpTime: {0} {1} {2} total time {3} is less than the defender wind up time: {4}. Defender wind up time should be less.", spec.AttackWindUpTime, spec.AttackStrikeTime, spec.AttackReleaseTime, attackTime, spec.DefendWindUpTime, ParamGuard.None, "D:\\Program Files (x86)\\Jenkins\\workspace\\CCGGit_branches_v15.3\\CCG\\Assets\\Scripts\\Combat.cs", 303);
                defenderWindUpTime = attackTime;
            }



            // Both nodes use the same position, so the defender only rotates in place, then holds
            // the pose until attackTime.
            AnimPath.Node[] resetPathNodes = new AnimPath.Node[]
            {
                new AnimPath.Node(defeneraderPosition, targetRotation, defenderWindUpTime ),
                new AnimPath.Node(defeneraderPosition, targetRotation, attackTime )
            };

            defender.DefendAnimation(resetPathNodes, animationAttackPower);

            // Callers get the attack length, not the wind-up, so defend and attack finish
            // together.
            return attackTime;
        }
    }
}
