/*
 * Shows one enlarged card tooltip at a time on behalf of a hovering UI behaviour. The card is
 * either the caller's own card or a pooled copy filled from card data, a game entity or another
 * card. The public static entry points check that the scene instance exists and skip the request
 * when the same behaviour already shows the same card. They then record the request in the single
 * `cur` Node. The delayed variants wait ShowCardDelay in a coroutine and recheck whether the
 * tooltip is still wanted; showInternal then positions and fades in the card and, after a second
 * delay, its secondary tooltips. Hiding stops both coroutines and fades the card out, and Update
 * returns temporary copies to a per-prefab-type cache once they are inactive so getOrCreateCard
 * can reuse them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class CardTooltipController : SceneSingleton<CardTooltipController>
    {
        /// <summary>
        /// Handle of the pending card-delay coroutine; doShowCardDelayed clears it once its wait
        /// ends, and hide stops it so a pending tooltip cannot appear after being hidden.
        /// </summary>
        private                 Coroutine                                                                         showCardDelayedCoroutine;
        /// <summary>
        /// Handle of the pending secondary-tooltip coroutine, cleared and stopped the same way as
        /// the card-delay handle.
        /// </summary>
        private                 Coroutine                                                                         showTooltipsDelayedCoroutine;
        /// <summary>
        /// Pool of inactive tooltip cards keyed by prefab type. Only Update fills it, from the
        /// hiding list, and getOrCreateCard takes entries from the front of each list.
        /// </summary>
        private Dictionary<CardPrefabType, List<GameObject>> cardCache = new Dictionary<CardPrefabType, List<GameObject>>();
        /// <summary>
        /// Temporary cards that were hidden or abandoned and still wait for their object to become
        /// inactive before Update moves them into the cache.
        /// </summary>
        private List<BaseCard> hiding = new List<BaseCard>();
        /// <summary>
        /// Set while hideOthers calls into VisualHistory, so a call that comes back into hideOthers
        /// during that time returns at once instead of repeating it.
        /// </summary>
        private bool recursionGuard;

        /// <summary>
        /// State of the single tooltip that is shown or pending; cur holds it, every new show
        /// replaces it, and hide sets it to null.
        /// </summary>
        private class Node
        {
            /// <summary>
            /// The requesting component; only a call with this same behaviour can update, refresh
            /// or hide the tooltip.
            /// </summary>
            public MonoBehaviour behaviour;
            /// <summary>
            /// Transform the tooltip is parented to and positioned near; showInternal abandons the
            /// tooltip when it is null.
            /// </summary>
            public Transform     target;
            public BaseCard      card;
            /// <summary>
            /// Optional predicate checked after each delay; when it returns false the tooltip is
            /// not shown.
            /// </summary>
            public Func<bool>    stillShow;
            /// <summary>
            /// When true, showInternal runs getCardPosition before showing the card.
            /// </summary>
            public bool          reposition;
            /// <summary>
            /// When true, a modal state that disables selection also prevents the delayed tooltip
            /// from appearing.
            /// </summary>
            public bool          checkModalStateSelectionDisabled;
            /// <summary>
            /// True when the card belongs to this controller (pooled or newly created); only such
            /// cards are queued in hiding and end up in the cache.
            /// </summary>
            public bool          temp;
        }

        public static Vector3 Offset
        {
            get { return GameDatabase.UiData.TooltipOffset; }
        }

        public float ShowCardDelay
        {
            get { return GameDatabase.UiData.TooltipDelay; }
        }

        public float ShowTooltipsDelay
        {
            get { return GameDatabase.UiData.SecondaryTooltipDelay; }
        }

        public static float CameraZOffset
        {
            get { return Card.GetSelectionCameraPlaneOffset(); }
        }

        /// <summary>
        /// Current tooltip state, or null when nothing is shown or pending.
        /// </summary>
        Node cur;

        /// <summary>
        /// Key of the card cache; None marks a card that cannot be pooled.
        /// </summary>
        private enum CardPrefabType
        {
            None, Card, PathCard, DepletionCard
        }

        /// <summary>
        /// Chooses the prefab from data alone. The path-card flag is tested first. A depletion card
        /// is an Event whose guid equals the database's depletion card data, and anything else is a
        /// regular Card.
        /// </summary>
        private static CardPrefabType getCardType(CardData cardData)
        {
            if (cardData.UsePathCard)
            {
                // path card
                return CardPrefabType.PathCard;
            }
            else if ((cardData.type == CardType.Event) &&
                     (CardDatabase.Instance.DepletionCardData != null) &&
                     (cardData.guid == CardDatabase.Instance.DepletionCardData.guid))
            {
                // depletion card
                return CardPrefabType.DepletionCard;
            }
            else
            {
                // card
                return CardPrefabType.Card;
            }
        }

        /// <summary>
        /// Chooses the prefab from the components on the card's object, for cards returning from
        /// hiding. A PathCard component wins over a Card component, and an object with neither
        /// gives None.
        /// </summary>
        private static CardPrefabType getCardType(BaseCard baseCard)
        {
            if (!XDebug.Verify(baseCard != null)) return CardPrefabType.None;
            GameObject go = baseCard.gameObject;
            if (go.GetComponent<PathCard>() != null)
            {
                return CardPrefabType.PathCard;
            }
            else if (go.GetComponent<Card>() != null)
            {
                // A Card without data cannot be compared with the depletion card, so it is pooled
                // as a regular Card.
                if (!XDebug.Verify(baseCard.CardData != null)) return CardPrefabType.Card;
                if (baseCard.CardData.type == CardType.Event &&
                    CardDatabase.Instance.DepletionCardData != null &&
                    baseCard.CardData.guid == CardDatabase.Instance.DepletionCardData.guid)
                {
                    // depletion card
                    return CardPrefabType.DepletionCard;
                }
                else
                {
                    // card
                    return CardPrefabType.Card;
                }
            }
            return CardPrefabType.None;
        }

        /// <summary>
        /// Creates a new, empty card object for the prefab type. The depletion card is created with
        /// the depletion data already set, and the regular and path cards are created without data.
        /// None and any other value log a warning and return null.
        /// </summary>
        private static BaseCard instantiateCard(CardPrefabType cardPrefabType)
        {
            switch (cardPrefabType)
            {
                case CardPrefabType.Card:
                    {
                        Card card = Card.Instantiate(null);
                        card.Init(IID.Invalid, -1);
                        return card;
                    }
                case CardPrefabType.PathCard:
                    {
                        PathCard pathCard = PathCard.Instantiate();
                        pathCard.Init(IID.Invalid, null, -1, CardFlags.None, false);
                        return pathCard;
                    }
                case CardPrefabType.DepletionCard:
                    {
                        Card card = Card.Instantiate(CardDatabase.Instance.DepletionCardData);
                        card.Init(IID.Invalid, null, -1, CardFlags.None, false);
                        return card;
                    }
                default:
                    XDebug.LogWarning("CardTooltipController.instantiateCard() unhandled CardPrefabType.");
                    return null;
            }
        }

        /// <summary>
        /// Reuses the first pooled card of the type that fits the data, cleared before return, or
        /// creates a new one. For example, with two cached PathCard objects, a request for
        /// path-card data takes the first and leaves one. A cached object without a BaseCard is
        /// destroyed and a fresh card is made instead.
        /// </summary>
        private BaseCard getOrCreateCard(Transform parent, CardData cardData)
        {
            CardPrefabType cardPrefabType = getCardType(cardData);
            List<GameObject> cards;
            GameObject go;
            if (cardCache.TryGetValue(cardPrefabType, out cards) &&
                cards != null &&
                cards.Count > 0)
            {
                go = cards[0];
                cards.RemoveAt(0);
                if (XDebug.Verify(go != null))
                {
                    BaseCard baseCard = go.GetComponent<BaseCard>();
                    if (XDebug.Verify(baseCard != null))
                    {
                        baseCard.Clear();
                        return baseCard;
                    }
                    else
                    {
                        GameObject.Destroy(go);
                    }
                }
            }

            {
                // Reached when the pool for this type is empty or its first entry was unusable.
                BaseCard baseCard = instantiateCard(cardPrefabType);
                if (!XDebug.Verify(baseCard != null)) return null;
                return baseCard;
            }
        }

        /// <summary>
        /// Resets the local transform so the card sits at the parent's origin and takes the
        /// parent's rotation and scale; getCardPosition later overrides its world pose when
        /// reposition is set.
        /// </summary>
        private static void setCardParent(BaseCard card, Transform parent)
        {
            if (!XDebug.Verify(card != null)) return;
            card.transform.SetParent(parent);
            card.transform.localPosition = Vector3.zero;
            card.transform.localRotation = Quaternion.identity;
            card.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// Fills a card from static data only: owner, data and reveal flags set from all players'
        /// revealed flags. The face imposter is rebuilt and the object is left inactive until
        /// showInternal calls ShowCard.
        /// </summary>
        private static void setCardData(BaseCard baseCard, CardData cardData, int playerIndex)
        {
            if (!XDebug.Verify(baseCard != null && cardData != null)) return;
            baseCard.SetOwnerIndex(playerIndex);
            baseCard.SetData(cardData);
            Card card = baseCard as Card;
            if (card != null)
            {
                uint revealFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
                card.SetReveal(revealFlags, revealFlags, false);
            }
            baseCard.RebuildFaceImposter();
            baseCard.gameObject.SetActive(false);
        }

        /// <summary>
        /// Fills a card from a live entity. It copies iid, owner, flags, burn state and abilities
        /// from the SCard, and for creatures also attack and current and maximum health, so the
        /// tooltip matches the card's in-game state rather than its base data.
        /// </summary>
        private static void setCardData(BaseCard baseCard, ISEntity sentity)
        {
            if (!XDebug.Verify(baseCard != null && sentity != null)) return;
            SCard scard = sentity.SCard;
            if (!XDebug.Verify(scard != null && scard.CardData != null)) return;
            baseCard.SetIid(scard.Iid);
            baseCard.SetOwnerIndex(scard.GetPlayerIdx(scard.SGame));
            baseCard.SetData(scard);
            baseCard.CardFlags = scard.Flags;
            Card card = baseCard as Card;
            if (card != null)
            {
                uint revealFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
                card.SetReveal(revealFlags, revealFlags, false, sentity);
                card.BurnState = scard.BurnState;
                // Only creature targets carry attack and health; other entity types keep the
                // values set by SetData.
                switch (sentity.ActionTargetType)
                {
                    case ActionTarget.Type.Creature:
                        {
                            SCreature screature = sentity as SCreature;
                            if (XDebug.Verify(screature != null))
                            {
                                card.Attack = screature.UnclampedAttack;
                                card.SetHealth(screature.CurHealth, screature.MaxHealth);
                            }
                            break;
                        }
                }
            }
            baseCard.OverwriteAbilities(scard);
            baseCard.Setup(scard);
            baseCard.SetDisplayOnly(scard);
            baseCard.RebuildFaceImposter();
            baseCard.gameObject.SetActive(false);
        }

        /// <summary>
        /// Copies another on-screen card into a tooltip card. Iid, owner, flags, burn state and a
        /// clone of its abilities are taken from the source. Setup and SetDisplayOnly receive null
        /// because no SCard is available here.
        /// </summary>
        private static void setCardData(BaseCard baseCard, BaseCard other)
        {
            if (!XDebug.Verify(baseCard != null && other != null)) return;
            if (!XDebug.Verify(other.CardData != null)) return;
            baseCard.SetIid(other.Iid);
            // Requires the source card to have an Owner, since it is read without a check.
            baseCard.SetOwnerIndex(other.Owner.Index);
            baseCard.SetData(other.CardData);
            baseCard.CardFlags = other.CardFlags;
            Card card = baseCard as Card;
            if (card != null)
            {
                uint revealFlags = GameController.Instance.SGame.AllPlayersRevealedFlags;
                card.SetReveal(revealFlags, revealFlags, false);

                Card otherCard = other as Card;
                // If a Card copy was made from a source that is not a Card, the verify logs and
                // the burn state is left as Clear set it.
                if (XDebug.Verify(otherCard != null))
                {
                    card.BurnState = otherCard.BurnState;
                }
            }

            baseCard.OverwriteAbilities(other.Abilities.Clone());
            baseCard.Setup(null);
            baseCard.SetDisplayOnly(null);
            baseCard.RebuildFaceImposter();
            baseCard.gameObject.SetActive(false);
        }

        /// <summary>
        /// True when cur belongs to the same behaviour and its card matches by iid when the iid is
        /// valid, otherwise by the same CardData reference. With IID.Invalid, two distinct cards
        /// that share data count as already shown. Pending delayed tooltips count as showing too.
        /// </summary>
        private bool isShowing(MonoBehaviour behaviour, IID iid, CardData cardData)
        {
            if (cur == null ||
                cur.behaviour != behaviour ||
                cur.card == null) return false;
            if (iid != IID.Invalid && cur.card.Iid == iid) return true;
            return (cur.card.CardData == cardData);
        }

        /// <summary>
        /// Shows the caller's own card immediately with temp false, so hiding fades it but never
        /// moves it into the cache.
        /// </summary>
        public static void Show(MonoBehaviour behaviour, Transform target, BaseCard card, bool reposition = true)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && card != null)) return;

            if (Instance.isShowing(behaviour, card.Iid, card.CardData)) return;
            Instance.show(behaviour, target, card, false, reposition);
        }
        /// <summary>
        /// Shows a pooled copy filled from data immediately; the copy is temp and returns to the
        /// cache after hiding.
        /// </summary>
        public static void Show(MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex, bool reposition = true)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && cardData != null)) return;

            if (Instance.isShowing(behaviour, IID.Invalid, cardData)) return;
            BaseCard card = Instance.getOrCreateCard(target, cardData);
            if (!XDebug.Verify(card != null)) return;
            setCardParent(card, target);
            setCardData(card, cardData, playerIndex);
            Instance.show(behaviour, target, card, true, reposition);
        }

        /// <summary>
        /// With clone set, copies the source card into a pooled temp card; otherwise the caller's
        /// card itself is shown after the delay and is not pooled. The temp flag equals clone.
        /// </summary>
        public static void ShowDelayed(MonoBehaviour behaviour, Transform target, BaseCard card, bool clone = false, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null)) return;
            if (!XDebug.Verify(card != null)) return;
            // Checked against the source before any copy is made, so repeated hovering over the
            // same card does not take a card from the pool.
            if (Instance.isShowing(behaviour, card.Iid, card.CardData)) return;

            if (clone)
            {
                BaseCard src = card;
                card = Instance.getOrCreateCard(target, src.CardData);
                if (!XDebug.Verify(card != null)) return;
                setCardParent(card, target);
                setCardData(card, src);
            }
            Instance.showDelayed(behaviour, target, card, clone, stillShow, checkModalStateSelectionDisabled, reposition);
        }
        /// <summary>
        /// Delayed tooltip for a pooled copy filled from static card data.
        /// </summary>
        public static void ShowDelayed(MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && cardData != null)) return;

            if (Instance.isShowing(behaviour, IID.Invalid, cardData)) return;
            BaseCard card = Instance.getOrCreateCard(target, cardData);
            if (!XDebug.Verify(card != null)) return;
            setCardParent(card, target);
            setCardData(card, cardData, playerIndex);
            Instance.showDelayed(behaviour, target, card, true, stillShow, checkModalStateSelectionDisabled, reposition);
        }
        /// <summary>
        /// Delayed tooltip for a pooled copy filled from a live entity; the duplicate check uses
        /// the entity's iid.
        /// </summary>
        public static void ShowDelayed(MonoBehaviour behaviour, Transform target, ISEntity sentity, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && sentity != null)) return;

            SCard scard = sentity.SCard;
            if (!XDebug.Verify(scard != null)) return;

            if (Instance.isShowing(behaviour, scard.Iid, scard.CardData)) return;
            BaseCard card = Instance.getOrCreateCard(target, scard.CardData);
            if (!XDebug.Verify(card != null)) return;
            setCardParent(card, target);
            setCardData(card, sentity);
            Instance.showDelayed(behaviour, target, card, true, stillShow, checkModalStateSelectionDisabled, reposition);
        }

        /// <summary>
        /// Refills and reparents whichever card cur holds without restarting any delay, including a
        /// caller's own card passed to Show; ignored when another behaviour owns the tooltip.
        /// </summary>
        public static void UpdateCard(MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && cardData != null)) return;
            Instance.updateCard(behaviour, target, cardData, playerIndex);
        }
        public static void UpdateCard(MonoBehaviour behaviour, Transform target, ISEntity sentity)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && sentity != null)) return;
            Instance.updateCard(behaviour, target, sentity);
        }
        public static void UpdateCard(MonoBehaviour behaviour, Transform target, BaseCard card)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && target != null && card != null)) return;
            Instance.updateCard(behaviour, target, card);
        }
        /// <summary>
        /// Redraws the card text when the current tooltip matches the given data and, for a valid
        /// iid, the given iid.
        /// </summary>
        public static void RefreshCardText(MonoBehaviour behaviour, IID iid, CardData cardData)
        {
            if (!IsInstantiated) return;
            if (!XDebug.Verify(behaviour != null && cardData != null)) return;
            Instance.refreshCardText(behaviour, iid, cardData);
        }

        /// <summary>
        /// Asks VisualHistory to hide its tooltip so only one tooltip is visible; the finally block
        /// resets the guard even if HideTooltip throws.
        /// </summary>
        private void hideOthers()
        {
            if (recursionGuard) return;
            try
            {
                recursionGuard = true;
                if (VisualHistory.IsInstantiated)
                {
                    VisualHistory.Instance.HideTooltip();
                }
            }
            finally
            {
                recursionGuard = false;
            }
        }

        /// <summary>
        /// Hides any previous tooltip first, then shows the new one at once. No predicate is set
        /// and checkModalStateSelectionDisabled stays false, and showInternal checks neither.
        /// </summary>
        private void show(MonoBehaviour behaviour, Transform target, BaseCard card, bool temp, bool reposition)
        {
            hideOthers();
            hideAll();

            cur = new Node();
            cur.behaviour = behaviour;
            cur.target = target;
            cur.reposition = reposition;
            cur.card = card;
            cur.temp = temp;
            showInternal();
        }
        private void showDelayed(MonoBehaviour behaviour, Transform target, BaseCard card, bool temp, Func<bool> stillShow = null, bool checkModalStateSelectionDisabled = true, bool reposition = true)
        {
            // The same behaviour hovering again over the same card does not restart the delay timer.
            if (cur != null && cur.behaviour == behaviour && cur.card == card) return;
            // The previous node must be hidden before cur is replaced, because hide only acts on
            // the behaviour stored in cur.
            hideOthers();
            hideAll();

            cur = new Node();
            cur.behaviour = behaviour;
            cur.card = card;
            cur.temp = temp;
            cur.target = target;
            cur.stillShow = stillShow;
            cur.checkModalStateSelectionDisabled = checkModalStateSelectionDisabled;
            cur.reposition = reposition;

            // The handle is kept in showCardDelayedCoroutine so hide can stop the pending show.
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showCardDelayedCoroutine, doShowCardDelayed());
        }
        /// <summary>
        /// Refills the current card from data when this behaviour owns the tooltip; a destroyed
        /// card is skipped.
        /// </summary>
        private void updateCard(MonoBehaviour behaviour, Transform target, CardData cardData, int playerIndex)
        {
            if (cur == null ||
                cur.behaviour != behaviour ||
                !XDebug.Verify(cardData != null)) return;
            BaseCard card = cur.card;
            if (card == null ||
                card.gameObject == null) return;
            setCardParent(card, target);
            setCardData(card, cardData, playerIndex);
        }
        /// <summary>
        /// Refills the current card from a live entity under the same ownership and destroyed-card
        /// checks.
        /// </summary>
        private void updateCard(MonoBehaviour behaviour, Transform target, ISEntity sentity)
        {
            if (cur == null ||
                cur.behaviour != behaviour ||
                !XDebug.Verify(sentity != null)) return;
            BaseCard card = cur.card;
            if (card == null ||
                card.gameObject == null) return;
            setCardParent(card, target);
            setCardData(card, sentity);
        }
        /// <summary>
        /// Refills the current card from another card under the same ownership and destroyed-card
        /// checks.
        /// </summary>
        private void updateCard(MonoBehaviour behaviour, Transform target, BaseCard other)
        {
            if (cur == null ||
                cur.behaviour != behaviour ||
                !XDebug.Verify(other != null)) return;
            BaseCard card = cur.card;
            if (card == null ||
                card.gameObject == null) return;
            setCardParent(card, target);
            setCardData(card, other);
        }
        /// <summary>
        /// Refreshes text only when the shown card has the same CardData reference and, if iid is
        /// valid, the same iid, so an older refresh cannot change a different tooltip.
        /// </summary>
        private void refreshCardText(MonoBehaviour behaviour, IID iid, CardData cardData)
        {
            if (cur == null ||
                cur.behaviour != behaviour ||
                !XDebug.Verify(cardData != null)) return;
            BaseCard card = cur.card;
            if (card == null ||
                card.gameObject == null) return;
            // Both conditions must pass: the data must match, and a valid iid must match as well.
            if ((card.CardData != cardData) ||
                (iid != IID.Invalid && card.Iid != iid)) return;
            Card cardComp = card as Card;
            if (cardComp != null) cardComp.RefreshCardText();
        }

        /// <summary>
        /// Besides this controller's tooltip, also hides every CardTooltipCollection.
        /// </summary>
        public static void HideAll()
        {
            if (!IsInstantiated) return;
            Instance.hideAll();
            CardTooltipCollection.HideAll();
        }
        /// <summary>
        /// Does nothing unless the behaviour owns the current tooltip, so one component cannot
        /// close another's tooltip.
        /// </summary>
        public static void Hide(MonoBehaviour behaviour, bool lerp = true)
        {
            if (!IsInstantiated) return;
            Instance.hide(behaviour, lerp);
        }
        private void hideAll(bool lerp = true)
        {
            hideOthers();
            if (cur != null) hide(cur.behaviour, lerp);
        }
        /// <summary>
        /// Stops both coroutines before touching the card so a pending show cannot fire after the
        /// hide. A temp card is queued in hiding, its secondary tooltips are hidden and it fades
        /// out through ShowCard(0f, lerp). A zoom-locked card is not faded, yet cur is still
        /// cleared.
        /// </summary>
        private void hide(MonoBehaviour behaviour, bool lerp)
        {
            if (cur == null ||
                cur.behaviour != behaviour) return;
            MonoBehaviourUtil.SafeStopCoroutine(this, ref showCardDelayedCoroutine);
            MonoBehaviourUtil.SafeStopCoroutine(this, ref showTooltipsDelayedCoroutine);
            BaseCard card = cur.card;
            if (card != null)
            {
                if (cur.temp)
                {
                    // Queued here but only cached once Update sees its object inactive, so a fade
                    // in progress is never reused early.
                    hiding.Add(card);
                }
                card.HideTooltipCollection();
                if (XDebug.VerifyWarn(!card.ZoomLocked))
                {
                    if (XDebug.VerifyWarn(card.gameObject != null))
                    {
                        card.ShowCard(0f, lerp);
                    }
                }
            }
            cur = null;
        }

        /// <summary>
        /// Walks hiding backwards so RemoveAt does not skip entries. Destroyed cards are dropped,
        /// cards that are still active stay for a later frame, and inactive ones go to the cache
        /// for their type, reparented under this controller.
        /// </summary>
        private void Update()
        {
            for (int ii = hiding.Count - 1; ii >= 0; --ii)
            {
                BaseCard card = hiding[ii];
                if (card == null)
                {
                    hiding.RemoveAt(ii);
                }
                else if (card.gameObject == null ||
                         !card.gameObject.activeSelf)
                {
                    hiding.RemoveAt(ii);
                    CardPrefabType cardPrefabType = getCardType(card);
                    // Cards of type None leave the hiding list but are not cached.
                    if (cardPrefabType != CardPrefabType.None)
                    {
                        List<GameObject> cards;
                        if (!cardCache.TryGetValue(cardPrefabType, out cards))
                        {
                            cards = new List<GameObject>();
                            cardCache.Add(cardPrefabType, cards);
                        }
                        cards.Add(card.gameObject);
                        card.transform.SetParent(transform);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the current card, or null when there is no node or the card is destroyed or no
        /// longer in the scene.
        /// </summary>
        private BaseCard getCard()
        {
            if (cur == null) return null;
            BaseCard card = cur.card;
            if (card == null ||
                !card.ExistsInScene() ||
                card.gameObject == null) return null;
            return card;
        }

        /// <summary>
        /// False when there is no node, when selection is disabled while the node checks for it, or
        /// when the node's predicate returns false.
        /// </summary>
        private bool stillShow()
        {
            if (cur == null) return false;
            if (cur.checkModalStateSelectionDisabled &&
                ModalStates.Instance.IsSelectionDisabled()) return false;
            if (cur.stillShow != null &&
                !cur.stillShow()) return false;
            return true;
        }

        /// <summary>
        /// After the delay the handle is cleared and the request checked again. If it is no longer
        /// wanted, a temp card is queued in hiding and cur cleared, while a caller's own card
        /// leaves cur in place.
        /// </summary>
        private IEnumerator doShowCardDelayed()
        {
            yield return new WaitForSeconds(ShowCardDelay);
            showCardDelayedCoroutine = null;

            BaseCard card = getCard();
            if (card == null || card.gameObject == null) yield break;

            if (!stillShow())
            {
                // cur is known to be non-null here because getCard returned a card.
                if (cur.temp)
                {
                    hiding.Add(card);
                    cur = null;
                }
                yield break;
            }

            showInternal();
        }
        /// <summary>
        /// Does nothing while the game-end modal state is active and unsuppressed. A missing target
        /// or main camera abandons the show, queuing a temp card but keeping cur. Otherwise the
        /// card is positioned if needed, fades in, and its secondary tooltips follow after
        /// ShowTooltipsDelay.
        /// </summary>
        private void showInternal()
        {
            if (ModalStates.Instance.IsActiveAndUnsuppressed(ModalState.GameEnd)) return;
            BaseCard card = getCard();
            if (card == null || card.gameObject == null) return;

            if (cur.target == null)
            {
                if (cur.temp)
                {
                    hiding.Add(card);
                }
                return;
            }
            if (Camera.main == null)
            {
                if (cur.temp)
                {
                    hiding.Add(card);
                }
                return;
            }

            if (cur.reposition)
            {
                Vector3 position;
                Quaternion rotation;
                Vector3 localScale;
                // Called for its effect on the card: it sets the card's scale, rotation and
                // TooltipPosition.
                getCardPosition(card, cur.target, out position, out rotation, out localScale);
            }
            // Shadow casting is turned off for the tooltip card before it fades in.
            card.SetCastsShadows(false);
            card.UpdateFaceActive();
            card.ShowCard(1f);
            if (card.HasTooltipCollection)
            {
                // The collection is hidden first so it only appears once the secondary delay has
                // passed.
                card.HideTooltipCollection();
                MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref showTooltipsDelayedCoroutine, doShowTooltipsDelayed());
            }
        }
        /// <summary>
        /// After the secondary delay, shows the tooltip collection only if the card still exists
        /// and the request is still wanted, passing whether the card is zoomed.
        /// </summary>
        private IEnumerator doShowTooltipsDelayed()
        {
            yield return new WaitForSeconds(ShowTooltipsDelay);
            showTooltipsDelayedCoroutine = null;

            BaseCard card = getCard();
            if (card == null || !stillShow()) yield break;

            card.ShowTooltipCollection(card.IsZoomed);
        }

        /// <summary>
        /// Without a scene instance, returns zero position, unit scale and identity rotation.
        /// </summary>
        public static void GetCardPosition(BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale)
        {
            if (!IsInstantiated)
            {
                position = Vector3.zero;
                localScale = Vector3.one;
                rotation = Quaternion.identity;
                return;
            }
            Instance.getCardPosition(card, target, out position, out rotation, out localScale);
        }
        /// <summary>
        /// Projects the target onto a plane CameraZOffset from the camera, resets the card's scale
        /// and turns it to face like the camera. It then runs CardPositioning with vertical nudging
        /// disabled and stores the result in TooltipPosition. The outputs are read back from the
        /// card's transform, and invalid input returns the identity defaults without touching the
        /// card.
        /// </summary>
        private void getCardPosition(BaseCard card, Transform target, out Vector3 position, out Quaternion rotation, out Vector3 localScale)
        {
            Camera camera = Camera.main;
            if (camera == null ||
                card == null ||
                !card.ExistsInScene() ||
                card.CardData == null ||
                target == null)
            {
                position = Vector3.zero;
                localScale = Vector3.one;
                rotation = Quaternion.identity;
                return;
            }
            Vector3 targetPos = camera.ProjectToCameraPlane(target.position, CameraZOffset);
            card.transform.localScale = Vector3.one;
            card.transform.rotation = camera.transform.rotation;
            CardData cardData = card.CardData;
            CardPositioningParams pos_param = new CardPositioningParams();
            pos_param.AllowNudgeY = false;
            CardPosition pos = CardPositioning.PositionCard(
                card.gameObject,
                cardData,
                card.Abilities,
                card.Energy,
                false,
                false,
                targetPos,
                Offset,
                new CardPosition(card),
                card.Collider.size,
                card.HasOrAddCustomTooltips,
                pos_param );
            card.TooltipPosition = pos;
            position = card.transform.position;
            localScale = card.transform.localScale;
            rotation = card.transform.rotation;
        }

        /// <summary>
        /// True when the card's lerp proportion is zero or more and its object is active; the card
        /// must be non-null, and this check does not require the scene instance.
        /// </summary>
        public static bool CardShown(BaseCard card)
        {
            return (card.LerpToggleCard.ConversionProportion >= 0f && card.gameObject.activeSelf);
        }
    }
}
