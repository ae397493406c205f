/*
 * Gives banished cards a container that takes them in and animates them out, but keeps no cards of
 * its own. AddLogical, Select and Unselect accept calls and do nothing. The other members that
 * would locate, index or remove a card reach XDebug.Verify with a false condition and return null,
 * -1, false or a zero transform. Unzoom does the real work: it cancels any running path on the
 * card, marks it for destruction, plays the banish effect, and sends it along a one-node path that
 * ends by scheduling the object for destruction.
 */
using UnityEngine;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class BanishContainer : ICardContainer
    {
        /// <summary>
        /// The container has no transform of its own, so this getter reaches the false verification
        /// and returns null.
        /// </summary>
        public Transform transform
        {
            get
            {
                XDebug.Verify(false);
                return null;
            }
        }

        public void AddLogical(BaseCard card)
        {
            // Do nothing.
        }

        public void RemoveLogical(BaseCard card)
        {
            XDebug.Verify(false);
        }

        public void AddVisual(BaseCard card, int index)
        {
            XDebug.Verify(false);
        }

        public void RemoveVisual(BaseCard card)
        {
            XDebug.Verify(false);
        }

        public int LogicalIndex(BaseCard card)
        {
            XDebug.Verify(false);
            return -1;
        }

        public int VisualIndex(BaseCard card)
        {
            XDebug.Verify(false);
            return -1;
        }

        public void Select(BaseCard card, SelectionController selector)
        {
            // Do nothing.
        }

        public void Unselect(BaseCard card, SelectionController selector)
        {
            // Do nothing.
        }

        /// <summary>
        /// Banished cards cannot be stepped through with selection, so this reaches the false
        /// verification and reports that no next card was selected.
        /// </summary>
        public bool SelectNext(int dir)
        {
            XDebug.Verify(false);
            return false;
        }

        /// <summary>
        /// Returns null without a verification, so callers asking for a placeholder parent get null
        /// and no check fires.
        /// </summary>
        public Transform PlaceholderParent
        {
            get { return null; }
        }

        /// <summary>
        /// No banished card has a layout slot: this reaches the false verification and returns zero
        /// position, identity rotation and zero scale.
        /// </summary>
        public void GetCardPosition(BaseCard card, out Vector3 pos,
            out Quaternion rot, out Vector3 sca)
        {
            XDebug.Verify(false);
            pos = Vector3.zero;
            rot = Quaternion.identity;
            sca = Vector3.zero;
        }

        public void GetCardPosition(Placeholder placeholder, out Vector3 pos,
            out Quaternion rot, out Vector3 sca)
        {
            // Forwards the placeholder's card to the card overload, so it gets the same
            // verification and zero result.
            GetCardPosition(placeholder.card, out pos, out rot, out sca);
        }

        /// <summary>
        /// Starts the banish exit: the card is marked PendingDestruction first, and its GameObject
        /// is only scheduled for destruction when the banish path finishes.
        /// </summary>
        public void Unzoom(BaseCard card)
        {
            if(XDebug.Verify(card != null))
            {
                // The zoom hint is disabled only when a GameController exists, so the method also
                // runs when none is in the scene.
                if(SceneSingleton<GameController>.IsInstantiated)
                {
                    ZoomHint hintZoom = SceneSingleton<GameController>.Instance
                        .Hints.GetHintControl<ZoomHint>();
                    if(hintZoom != null)
                        hintZoom.Disable();
                }

                // Cancels any path already running on the card before the banish path is started,
                // so the new path begins from the card's current pose.
                AnimPath.Cancel(card.gameObject);

                card.SetState(CardState.PendingDestruction);

                card.PlayFxFromPrefab(GameDatabase.Instance.prefabs.CardBanishFxDefault, null, 0);

                Transform banishTarget = (card.Owner != null) ? card.Owner.BanishTarget : null;
                // With no owner or no BanishTarget, the card's own transform is used, so the card
                // animates in place and is still destroyed at the end.
                if(!XDebug.Verify(banishTarget != null))
                    banishTarget = card.transform;

                float animTime = GameDatabase.Instance.uiData.CardBanishTime;
                AnimPath.Node node = new AnimPath.Node(banishTarget.position,
                    banishTarget.rotation, animTime);

                // The flags ask for the finish callback on destroy, disable, cancel and append, so
                // destruction is scheduled however the path ends; DisallowAppend keeps later paths
                // from being chained after it.
                AnimPath.Animate(card.gameObject, new AnimPath.Node[] { node }, () =>
                {
                    SceneSingleton<GameController>.Instance.ScheduleForDestruction(card.gameObject);
                }, AnimPath.PathFlags.CallFinishOnDestroy | AnimPath.PathFlags.CallFinishOnDisable |
                AnimPath.PathFlags.CallFinishOnCancel | AnimPath.PathFlags.CallFinishOnAppend |
                AnimPath.PathFlags.DisallowAppend | AnimPath.PathFlags.DestroyOnDisable |
                AnimPath.PathFlags.EaseIn | AnimPath.PathFlags.EaseOut);
            }
        }
    }
}
