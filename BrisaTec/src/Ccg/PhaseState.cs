/*
 * Models the game's pending decision points as phase state objects that can be copied, hashed,
 * printed and resolved. The base PhaseState carries an IID, a GamePhaseT and a Pending flag, and
 * BasePhaseState adds the single player who must decide. The divination and draw-and-shuffle
 * subclasses add the data their effects need, overriding Clone, Checksum and PrintInternal and
 * chaining to the base. Checksum and PrintInternal fold the same fields in the same order, so the
 * CRC that Print returns matches Checksum for the same starting value and flags. On the server,
 * Activate and HardClose resolve a state, while Present, PresentPreEndPhaseState and PresentEnd
 * queue client presentation, including a marquee shown while another player decides.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Represents a state that the game can be in.
    /// It's a snapshot in time to describe what's about to happen.
    /// This allows us to change state and to be able to present what's occurred via history.
    /// </summary>
    public class PhaseState
    {
        /// <summary>
        /// The iid is written to JSON through this attribute. It is exposed only through the
        /// read-only Iid property, so only the constructor and clone set it.
        /// </summary>
        [SerializeToJson]
        private IID iid;

        public IID Iid { get { return iid; } }
        public GamePhaseT GamePhase;
        public bool Pending;

        // PresentEndLocalUIAction and PresentEndApply need to be keyed by the IID of a PhaseState to know what about the PhaseState has been processed,
        // but if a PhaseState is canceled, it's removed from the game's internal list of PhaseStates, and we wont be able to key into anything about it.
        // Use this flag to track if processing occurred in PresentEnd to properly handle canceled PhaseStates during PresentEnd
        [System.NonSerialized]
        private bool calledPreEndPhaseState = false;

        /// <summary>
        /// Clone uses this parameterless constructor to make an empty instance, then fills it
        /// through clone.
        /// </summary>
        protected PhaseState() { }

        public PhaseState(IID iid, GamePhaseT phase, bool pending = true)
        {
            // For state that won't get networked, use IID.Invalid for the iid
            this.iid = iid;
            this.GamePhase = phase;
            this.Pending = pending;
        }

        /// <summary>
        /// The base version always builds a plain PhaseState. A subclass with its own fields must
        /// override this and construct its own type, or its data is lost in the copy. The sgame
        /// argument lets subclasses clone game objects they hold.
        /// </summary>
        public virtual PhaseState Clone(SGame sgame)
        {
            var clone = new PhaseState();
            clone.clone(this);
            return clone;
        }

        /// <summary>
        /// Copies only the three base fields. Subclass clone overloads call this first and then
        /// copy their own fields.
        /// </summary>
        protected void clone(PhaseState other)
        {
            this.iid = other.iid;
            this.GamePhase = other.GamePhase;
            this.Pending = other.Pending;
        }

        // is it this player's turn to respond to this PhaseState?
        public virtual bool CanAct(SGame sgame, int playerIndex)
        {
            // Acting requires that the game exists, that it is that player's turn, and that the
            // player is still alive.
            return sgame != null && sgame.IsPlayersTurn(playerIndex) && sgame.IsPlayerAlive(playerIndex);
        }

        // can this card be played?
        // reasons it can't:
        // - not in the correct phase, or the cost is too high
        // - being blocked by effects (such as cards in play that say you can't play cards with certain conditions)
        // - targeting restrictions etc.
        public virtual CastError CanPlayCard(SGame sgame, SCard scard)
        {
            // Null arguments return InternalError. After that, the card's owner must be on turn
            // and alive, otherwise OwnerCantPlay is returned.
            if (!XDebug.Verify(sgame != null) || !XDebug.Verify(scard != null))
            {
                return CastError.InternalError;
            }

            // default behavior is to check if it's player's turn
            if (!sgame.IsPlayersTurn(scard.owner) || !sgame.IsPlayerAlive(scard.owner))
            {
                return CastError.OwnerCantPlay;
            }

            return CastError.None;
        }

        // can this action be performed?
        public virtual bool CanPerform(SGame sgame, GameAction gameAction)
        {
            // The gameAction argument is not inspected here. Only the game's current ActingPlayer
            // is checked, for both turn and alive state.
            return (sgame != null) && sgame.IsPlayersTurn(sgame.ActingPlayer) && sgame.IsPlayerAlive(sgame.ActingPlayer);
        }

        // Called firstly and isolated, for cleanup purposes and on demand from other cards (in which case we must consider the IID)
        public virtual bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            return true;
        }

        // Called only upon a full rebuild, once per deserialization, and after all other objects have been successfully generated.
        public virtual bool OnAfterJsonDeserialize2Post(SGame sgame)
        {
            return true;
        }

        #region Checksum, ToString, and Print

        public virtual uint Checksum(uint crc, ChecksumFlags checksumFlags = 0)
        {
            // With IgnoreIid set, the iid is left out, so two states that differ only by iid hash
            // alike.
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) crc = CRC32.Add((uint)this.Iid, crc);
            crc = CRC32.Add((uint)GamePhase, crc);
            crc = CRC32.Add(Pending, crc);
            return crc;
        }

        /// <summary>
        /// Wraps PrintInternal's field dump in a header naming the runtime type. The value it
        /// returns is the running CRC produced while printing.
        /// </summary>
        public uint Print(System.Text.StringBuilder strb, uint cur = 0, ChecksumFlags checksumFlags = 0)
        {
            strb.Append($"PhaseState({GetType()}):{{ ");
            var crc = PrintInternal(strb, cur, checksumFlags);
            strb.Append("}\n");
            return crc;
        }

        protected virtual uint PrintInternal(System.Text.StringBuilder strb, uint cur, ChecksumFlags checksumFlags)
        {
            var crc = cur;

            // Each format argument both updates crc and prints the updated value, so every printed
            // line shows the CRC after that field is added.
            if ((checksumFlags & ChecksumFlags.IgnoreIid) == 0) strb.AppendFormat("Iid: {0} [{1:x}]\n", Iid, crc = CRC32.Add((uint)Iid, crc));
            strb.AppendFormat("GamePhase: {0} [{1:x}]\n", GamePhase, crc = CRC32.Add((uint)GamePhase, crc));
            strb.AppendFormat("Pending: {0} [{1:x}]\n", Pending, crc = CRC32.Add(Pending, crc));
            return crc;
        }

        #endregion

        // Server-only methods

        public virtual void Activate(SGame sgame)
        {
            // Pending is cleared before the state is popped. An EndTurn state also triggers the
            // end-of-turn finalization right after the pop.
            Pending = false;
            sgame.PopPhaseState();
            if (GamePhase == GamePhaseT.EndTurn)
            {
                XDebug.Log("GameSimulator.FinalizeEndTurn");
                GameSimulator.FinalizeEndTurn(sgame, false);
            }
        }

        // whether or not this phasestate needs a value returned when it's closed
        public virtual bool RequiresClose
        {
            get
            {
                // In the base class, only a still-pending EndTurn state needs closing with a
                // value.
                return Pending && GamePhase == GamePhaseT.EndTurn;
            }
        }

        public virtual string HardClose(SGame sgame, bool isLocalUIAction)
        {
            // The base close just activates the state and returns null, which callers treat as
            // success. The subclass overrides return an error string when they cannot resolve.
            Activate(sgame);
            return null;
        }

        // Client-only methods (If you define these in a subclass, be sure to base call these if your client is a participant or listener of the event)
        // (Since these methods are only called in Reload or in PresentUpdate, we send a bool so it knows whether it's reloading or not.)

        public virtual void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            // no-op
        }

        public void Cancel(SGame sgame)
        {
            // The flag is set before the pop because, as the field's comment explains, a popped
            // state can no longer be looked up by IID during PresentEnd.
            calledPreEndPhaseState = true;
            sgame.PopPhaseState();
        }

        public virtual void PresentPreEndPhaseState(Presentation presentation)
        {
            // Subclasses that override this call the base first so the flag is still recorded.
            calledPreEndPhaseState = true;
        }
        public virtual void PresentEnd(Presentation presentation)
        {
        }

        public override string ToString()
        {
            var str = new StringBuilder();
            // Prints from a starting CRC of 0 with default flags, so the iid is included in the
            // text.
            Print(str, 0);
            return str.ToString();
        }
    }

    /// <summary>
    /// Represents a phase state where a single player is making a single decision like attacker or target selection.
    /// </summary>
    public abstract class BasePhaseState : PhaseState
    {
        // The actor making the decision
        public int actingPlayerIndex = 0;
        /// <summary>
        /// Kept alongside the index so deserialization can check that the player at
        /// actingPlayerIndex is still the same player.
        /// </summary>
        public IID actingPlayerIID;

        [System.NonSerialized]
        protected int MarqueeId;

        protected BasePhaseState() { }

        protected BasePhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer) : base(iid, gamePhase, true)
        {
            // A null acting player leaves an index of -1 and IID.Invalid. CanAct then matches only
            // a playerIndex of -1.
            if (actingPlayer != null)
            {
                actingPlayerIndex = actingPlayer.Index;
                actingPlayerIID = actingPlayer.Iid;
            }
            else
            {
                actingPlayerIndex = -1;
                actingPlayerIID = IID.Invalid;
            }
        }

        protected void clone(BasePhaseState other)
        {
            base.clone(other);
            this.actingPlayerIndex = other.actingPlayerIndex;
            this.actingPlayerIID = other.actingPlayerIID;
            MarqueeId = other.MarqueeId;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);
            strb.AppendFormat("actingPlayerIndex:{0} [{1:x}]\n", actingPlayerIndex, crc = CRC32.Add((uint)actingPlayerIndex, crc));
            strb.AppendFormat("actingPlayerIID:{0} [{1:x}]\n", actingPlayerIID, crc = CRC32.Add((uint)actingPlayerIID, crc));
            return crc;
        }

        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.Checksum(crc, checksumFlags);
            crc = CRC32.Add((uint)actingPlayerIndex, crc);
            crc = CRC32.Add((uint)actingPlayerIID, crc);
            return crc;
        }

        // can this action be performed?
        public override bool CanPerform(SGame sgame, GameAction gameAction)
        {
            // Stricter than the base: the game's ActingPlayer must be the player this state is
            // waiting on, not just the one on turn, and must be alive.
            return (sgame != null) && (actingPlayerIndex == sgame.ActingPlayer) && sgame.IsPlayerAlive(sgame.ActingPlayer);
        }

        public override bool CanAct(SGame sgame, int playerIndex)
        {
            // Compares indexes only. Unlike the base, it checks neither turn nor alive state.
            return actingPlayerIndex == playerIndex;
        }

        public override bool RequiresClose
        {
            get
            {
                // Every single-decision state must be closed with a value, whatever its phase or
                // Pending flag.
                return true;
            }
        }

        public override void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            PresentAnotherPlayerIsMakingDecision(presentation);
        }

        public override void PresentPreEndPhaseState(Presentation presentation)
        {
            base.PresentPreEndPhaseState(presentation);
            // The marquee cancel is queued from here and again from PresentEnd, which covers
            // states canceled before PresentEnd.
            PresentEndAnotherPlayerIsMakingDecision(presentation);
        }

        public override void PresentEnd(Presentation presentation)
        {
            base.PresentEnd(presentation);
            PresentEndAnotherPlayerIsMakingDecision(presentation);
        }

        // Display a marquee indicating that an opponent of the local player is making a decision
        protected virtual void PresentAnotherPlayerIsMakingDecision(Presentation presentation)
        {
            var localPlayer = GameController.Instance.LocalPlayer;
            if (!XDebug.Verify(localPlayer != null))
            { return; }

            // The callback runs later on the Marquee channel. For that reason, game-over and the
            // acting player lookup are checked inside it rather than at queue time.
            presentation.Sequence(localPlayer.Iid, PresentationChannel.Marquee, 0, 0, () =>
            {
                if (GameController.Instance.SGame.IsGameOver)
                {
                    return;
                }

                var actingPlayer = GameController.GetPlayer(actingPlayerIndex);
                if (!XDebug.Verify(actingPlayer != null))
                { return; }

                var marqueeContent = null as string;
                // Only Ally, Opponent and OpponentAlly produce text. Owner leaves it null and
                // unknown relations leave it empty, so neither displays anything below.
                var relation = GameController.Instance.GetRelation(actingPlayer.Index, localPlayer.Index);
                switch (relation)
                {
                    case Relation.Ally:
                        marqueeContent = Localization.Get("AllyMakingDecision");
                        break;
                    case Relation.Opponent:
                    case Relation.OpponentAlly:
                        marqueeContent = Localization.Get("OpponentMakingDecision");
                        break;
                    case Relation.Owner:
                        break; // Should never happen, they wouldn't be an "opponent" if they are the owner. Don't use Debug.Assert because in release the "default" clause would be used.
                    default:
                        XDebug.LogWarning($"Unhandled relation: {relation}");
                        marqueeContent = string.Empty;
                        break;
                }

                var isActingPlayersTurn = GameController.Instance.IsPlayersTurn(localPlayer.Index);
                // The marquee shows only when there is text and either it is the local player's
                // turn or the decider is an ally.
                if (!string.IsNullOrEmpty(marqueeContent) && (isActingPlayersTurn || relation == Relation.Ally)) // Perform the check here and not above because we always want to ensure PresentationPresentEnd gets called
                {
                    // An infinite duration keeps the marquee up until TryCancel removes it.
                    MarqueeId = GameController.Instance.Marquee.Display(marqueeContent, TextAnchor.MiddleCenter, GameDatabase.Instance.uiData.MarqueeHintColor, float.PositiveInfinity);
                }
            });
        }

        protected virtual void PresentEndAnotherPlayerIsMakingDecision(Presentation presentation)
        {
            var localPlayer = GameController.Instance.LocalPlayer;
            if (!XDebug.Verify(localPlayer != null))
            { return; }

            presentation.Sequence(localPlayer.Iid, PresentationChannel.Marquee, 0, 0, () =>
            {
                // MarqueeId is passed by reference so TryCancel can update the stored handle.
                GameController.Instance.Marquee.TryCancel(ref MarqueeId);
            });
        }
    }

    public class DivinationPhaseState : BasePhaseState
    {
        public int targetPlayerIndex = 0;
        public IID targetPlayerIID;
        public GUID cardGuid;
        public GUID abilityGuid;
        public int count;

        /// <summary>
        /// These are card objects the acting player chooses from. They are deep-cloned, hashed and
        /// re-linked after deserialization, and the list may be null.
        /// </summary>
        public List<SCard> Candidates;

        DivinationPhaseState() { }

        /// <summary>
        /// targetPlayer is dereferenced here, so it must not be null.
        /// </summary>
        public DivinationPhaseState(IID iid, GamePhaseT gamePhase, SPlayer actingPlayer, SPlayer targetPlayer, GUID cardguid, GUID ability, int count) : base(iid, gamePhase, actingPlayer)
        {
            this.targetPlayerIndex = targetPlayer.Index;
            this.targetPlayerIID = targetPlayer.Iid;
            this.cardGuid = cardguid;
            this.abilityGuid = ability;
            this.count = count;
        }

        public override PhaseState Clone(SGame sgame)
        {
            var clone = new DivinationPhaseState();
            clone.clone(this);
            clone.cardGuid = cardGuid;
            clone.targetPlayerIndex = targetPlayerIndex;
            clone.targetPlayerIID = targetPlayerIID;
            clone.abilityGuid = abilityGuid;
            clone.count = count;

            // Each candidate is cloned against the given game. Any clone that returns null is
            // skipped, so the copied list can be shorter than the original.
            if (null != Candidates)
            {
                clone.Candidates = new List<SCard>(Candidates.Count);
                foreach (var candidate in Candidates)
                {
                    var candidateClone = candidate.Clone(sgame);
                    if (candidateClone != null)
                    {
                        clone.Candidates.Add(candidateClone);
                    }
                }
            }

            return clone;
        }

        /// <summary>
        /// cardGuid is left out of the hash, and PrintInternal leaves it out too, so the two stay
        /// consistent.
        /// </summary>
        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.Checksum(crc, checksumFlags);
            crc = CRC32.Add((uint)targetPlayerIndex, crc);
            crc = CRC32.Add((uint)targetPlayerIID, crc);
            crc = CRC32.Add(abilityGuid.value, crc);
            crc = CRC32.Add(count, crc);

            if (null != Candidates)
            {
                foreach (var candidate in Candidates)
                {
                    // Candidates are folded in list order, so reordering them changes the
                    // checksum.
                    crc = candidate.Checksum(crc, checksumFlags);
                }
            }

            return crc;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);
            strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
            strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));
            strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
            strb.AppendFormat("count:{0} [{1:x}]\n", count, crc = CRC32.Add(count, crc));

            // Print the DivinationChoices
            if (null != Candidates)
            {
                strb.Append(" DivinationChoices:{\n");
                foreach (var choice in Candidates)
                {
                    crc = choice.Print(strb, crc, checksumFlags);
                }
                strb.Append("}");
            }

            return crc;
        }

        /// <summary>
        /// Runs only if the base pass succeeds. It then checks that the acting player at the stored
        /// index still has the stored IID, and passes that player's reveal mask as both visibility
        /// arguments to each candidate. The first failure returns false.
        /// </summary>
        public override bool OnAfterJsonDeserialize1Self(SGame sgame)
        {
            if (!base.OnAfterJsonDeserialize1Self(sgame))
            {
                return false;
            }

            if (null != Candidates)
            {
                var actingPlayer = sgame.GetPlayer(actingPlayerIndex);
                if (!XDebug.Verify(actingPlayer != null)) { return false; }
                if (!XDebug.Verify(actingPlayer.Iid == actingPlayerIID)) { return false; }

                var visibility = sgame.RevealMask(actingPlayer.Index);
                foreach (var candidate in Candidates)
                {
                    if (!candidate.OnAfterJsonDeserialize1Self(sgame, null, visibility, visibility))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public override bool OnAfterJsonDeserialize2Post(SGame sgame)
        {
            if (!base.OnAfterJsonDeserialize2Post(sgame))
            {
                return false;
            }

            if (null != Candidates)
            {
                foreach (var candidate in Candidates)
                {
                    // The result of each candidate's second pass is not checked, so this method
                    // returns true whenever the base pass does.
                    candidate.OnAfterJsonDeserialize2Post(sgame, candidate);
                }
            }

            return true;
        }

        public override void Activate(SGame sgame)
        {
            // Resolution is left to DivinationEffect, which does not use the base logic that
            // clears Pending and pops the state.
            DivinationEffect.ActivatePhaseState(sgame);
        }

        public override string HardClose(SGame sgame, bool isLocalUIAction)
        {
            if (null == Candidates || Candidates.Count <= 0)
            {
                return $"invalid divination state";
            }

            SPlayer actingPlayer = sgame.GetPlayer(actingPlayerIndex);
            if (null == actingPlayer)
            {
                return $"invalid acting player in divination state";
            }

            // Given the values submitted, randomly split the candidates to the relevant ActionBuilder function.
            int choiceMinimum, choiceMaximum;
            CardAbilityData divinationAbilityData;
            int divinationCount;
            // Only choiceMinimum is used below. The other outputs are read but not applied to the
            // random choice.
            DivinationEffect.GetDivinationEffect(sgame, this, out choiceMinimum, out choiceMaximum, out divinationAbilityData, out divinationCount);

            List<SCard> finalDivined = new List<SCard>();
            var picker = new Picker<SCard>();
            picker.AddRange(Candidates);

            // PickAndRemove uses the game's rng and removes each picked card, so all picks are
            // distinct. For example, five candidates with a minimum of 2 yield two different
            // cards.
            for (int i = 0; i < choiceMinimum; ++i)
            {
                var choice = picker.PickAndRemove(sgame.rng);
                finalDivined.Add(choice);
            }

            var action = GameAction.BuildDivinationChoice(actingPlayer, finalDivined);
            // The choice goes through the normal action path as the acting player. A non-null
            // error is wrapped into this method's error string.
            var err = GameSimulator.ApplyAction(sgame, actingPlayer.Index, action, isLocalUIAction);
            if (err != null)
            {
                return $"failed to resolve active divination: {err}";
            }

            return null;
        }

        public override void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            base.Present(sgame, presentation, isReload);
            // The base call queues the decision marquee first, then DivinationEffect presents the
            // choices themselves.
            DivinationEffect.PresentDivinationChoices(sgame, presentation, this, isReload);
        }
    }

    public class DrawCardAndShufflePhaseState : BasePhaseState
    {
        public IID actorIid;
        public int targetPlayerIndex = 0;
        public IID targetPlayerIID;
        public int minCount;
        public int maxCount;
        public GUID cardGuid;
        public GUID abilityGuid;
        public int effectIndex;

        DrawCardAndShufflePhaseState() { }

        public DrawCardAndShufflePhaseState(IID iid,
            SPlayer actingPlayer,
            IID actorIid,
            SPlayer targetPlayer,
            GUID cardguid,
            GUID ability,
            int effectIndex,
            int minCount,
            int maxCount) :
            base(iid, GamePhaseT.DrawCardAndShuffle, actingPlayer)
        {
            this.actorIid = actorIid;
            this.targetPlayerIndex = targetPlayer.Index;
            this.targetPlayerIID = targetPlayer.Iid;
            this.cardGuid = cardguid;
            this.abilityGuid = ability;
            this.effectIndex = effectIndex;
            this.minCount = minCount;
            this.maxCount = maxCount;
        }

        /// <summary>
        /// Every field is a value copied directly, so no game objects need cloning.
        /// </summary>
        public override PhaseState Clone(SGame sgame)
        {
            var clone = new DrawCardAndShufflePhaseState();
            clone.clone(this);
            clone.actorIid = actorIid;
            clone.targetPlayerIndex = targetPlayerIndex;
            clone.targetPlayerIID = targetPlayerIID;
            clone.minCount = minCount;
            clone.maxCount = maxCount;
            clone.cardGuid = cardGuid;
            clone.abilityGuid = abilityGuid;
            clone.effectIndex = effectIndex;
            return clone;
        }

        public override uint Checksum(uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.Checksum(crc, checksumFlags);
            crc = CRC32.Add(actorIid.value, crc);
            crc = CRC32.Add((uint)targetPlayerIndex, crc);
            crc = CRC32.Add((uint)targetPlayerIID, crc);
            crc = CRC32.Add(abilityGuid.value, crc);
            crc = CRC32.Add(effectIndex, crc);
            crc = CRC32.Add((uint)minCount, crc);
            crc = CRC32.Add((uint)maxCount, crc);
            return crc;
        }

        protected override uint PrintInternal(StringBuilder strb, uint crc, ChecksumFlags checksumFlags = 0)
        {
            crc = base.PrintInternal(strb, crc, checksumFlags);
            strb.AppendFormat("actorIid:{0} [{1:x}]\n", actorIid, crc = CRC32.Add(actorIid.value, crc));
            strb.AppendFormat("targetPlayerIndex:{0} [{1:x}]\n", targetPlayerIndex, crc = CRC32.Add((uint)targetPlayerIndex, crc));
            strb.AppendFormat("targetPlayerIID:{0} [{1:x}]\n", targetPlayerIID, crc = CRC32.Add((uint)targetPlayerIID, crc));
            strb.AppendFormat("abilityGuid:{0} [{1:x}]\n", abilityGuid, crc = CRC32.Add(abilityGuid.value, crc));
            strb.AppendFormat("effectIndex:{0} [{1:x}]\n", effectIndex, crc = CRC32.Add(effectIndex, crc));
            strb.AppendFormat("minCount:{0} [{1:x}]\n", minCount, crc = CRC32.Add((uint)minCount, crc));
            strb.AppendFormat("maxCount:{0} [{1:x}]\n", maxCount, crc = CRC32.Add((uint)maxCount, crc));
            return crc;
        }

        public override void Activate(SGame sgame)
        {
            DrawCardAndShuffleEffect.ActivatePhaseState(sgame);
        }

        public override string HardClose(SGame sgame, bool isLocalUIAction)
        {
            SPlayer player = sgame.GetPlayer(actingPlayerIndex);
            if (player == null)
            {
                return $"invalid acting player in draw and shuffle state";
            }

            SPlayer target = sgame.GetPlayer(targetPlayerIndex);
            if (target == null)
            {
                return $"invalid target player in draw and shuffle state";
            }

            // An empty hand is rejected before the random index is drawn.
            if (target.hand.Count <= 0)
            {
                return $"target player has no cards in hand in draw and shuffle state";
            }

            var cardsDrawnIid = new List<SCard>();
            // A single card from the target's hand is chosen with the game's rng.
            var pickCardsDiscarded = sgame.rng.GenerateInt(0, target.hand.Count - 1);
            cardsDrawnIid.Add(target.hand[pickCardsDiscarded]);

            // The action is built for the acting player with that one card, and is applied under
            // the acting player's index.
            var action = GameAction.BuildShuffleHandCardsIntoLibrary(player, cardsDrawnIid);
            var err = GameSimulator.ApplyAction(sgame, player.Index, action, isLocalUIAction);
            if (err != null)
            {
                return $"failed to resolve active draw and shuffle action: {err}";
            }

            return null;
        }

        public override void Present(SGame sgame, Presentation presentation, bool isReload)
        {
            base.Present(sgame, presentation, isReload);
            // The base call queues the decision marquee, then DrawCardAndShuffleEffect presents
            // the choices.
            DrawCardAndShuffleEffect.PresentDrawAndShuffleChoices(presentation, sgame, this, isReload);
        }
    }
}
