/*
 * Draws the path between two crucible nodes and animates it becoming reachable. Initialize centers
 * the connector between the nodes at its own height, aims it from node1 to node2 and stretches
 * Path to their distance. AnimateReachable turns the connector to face the requested target. On
 * the first call it grows the highlight and sends a head object from the other node to the target,
 * marking the target reachable and calling back on arrival. Later calls just call back at once.
 */
using System;

using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleNodeConnector : MonoBehaviour
    {
        private static readonly int animatorParamIsReachable = Animator.StringToHash("IsReachable");
        private static readonly int animatorParamDestroy = Animator.StringToHash("Destroy");

        public Animator HighlightAnimator;

        public Transform Path;
        public Transform Highlight;

        private CrucibleNode node1;
        private CrucibleNode node2;
        /// <summary>
        /// True while the connector has been turned 180 degrees to face node1 instead of node2.
        /// </summary>
        private bool reversed;
        private bool isReachable;

        public bool IsReachable
        {
            get
            {
                return isReachable;
            }

            set
            {
                isReachable = value;
                HighlightAnimator.SetBool(animatorParamIsReachable, value);
            }
        }

        public void Initialize(CrucibleNode node1, CrucibleNode node2)
        {
            this.node1 = node1;
            this.node2 = node2;

            name = String.Format("CrucibleNodeConnector({0}-{1})", node1.Id, this.node2.Id);

            // Example: nodes at (0,0,0) and (6,0,8) give a midpoint of (3,y,4) and a distance of
            // 10, so Path's z scale becomes 10 and the rotation looks along (6,0,8).
            Vector3 middleVector = (node1.transform.position + node2.transform.position) / 2;
            float distance = (node2.transform.position - node1.transform.position).magnitude;

            middleVector.y = transform.position.y;
            transform.position = middleVector;

            transform.rotation = Quaternion.LookRotation(node2.transform.position - node1.transform.position);
            Path.transform.localScale = new Vector3(Path.transform.localScale.x, Path.transform.localScale.y, distance);
        }

        public void AnimateReachable(CrucibleNode target, Action callback)
        {
            CrucibleNode referenceNode;

            // Picks the source node and turns the connector so it faces from source to target:
            // when the target is the node it currently faces away from, it rotates 180 degrees and
            // flips reversed. A target that is neither endpoint returns without animating or
            // calling back.
            if (!reversed)
            {
                referenceNode = node1;
                if (target == node1)
                {
                    referenceNode = node2;
                    transform.rotation *= Quaternion.Euler(0, 180, 0);
                    reversed = true;
                }
                else if (!XDebug.Verify(target == node2))
                {
                    return;
                }
            }
            else
            {
                referenceNode = node2;
                if (target == node2)
                {
                    referenceNode = node1;
                    transform.rotation *= Quaternion.Euler(0, 180, 0);
                    reversed = false;
                }
                else if (!XDebug.Verify(target == node1))
                {
                    return;
                }
            }

            // Only the first call animates; the orientation above is still updated, and later
            // calls only run the callback so callers counting replies still advance.
            if (!IsReachable)
            {
                IsReachable = true;

                // The highlight's center moves from the source to the midpoint while its z scale
                // grows from 0 to the full distance, so with distance 10 it ends centered 5 units
                // out and 10 long, spanning source to target; its height stays at the highlight's
                // current y.
                Vector3 highlightMiddleVector = (referenceNode.transform.position + target.transform.position) / 2;
                highlightMiddleVector.y = Highlight.transform.position.y;

                Vector3 highlightStartingVector = referenceNode.transform.position;
                highlightStartingVector.y = Highlight.transform.position.y;

                float distance = (target.transform.position - referenceNode.transform.position).magnitude;

                var highlightAnimationNodes = new AnimPath.Node[]
                {
                    new AnimPath.Node(highlightStartingVector, Highlight.transform.rotation, new Vector3(Highlight.transform.localScale.x, 1, 0), 0),
                    new AnimPath.Node(highlightMiddleVector, Highlight.transform.rotation, new Vector3(Highlight.transform.localScale.x, 1, distance), distance)
                };

                AnimPath.Animate(Highlight.gameObject, highlightAnimationNodes);

                // Create head
                var head = Instantiate(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CrucibleNodeConnectorHead, transform);
                // The head travels from source to target using the same 0 and distance values as
                // the highlight.
                var headAnimationNodes = new AnimPath.Node[]
                {
                    new AnimPath.Node(referenceNode.transform.position, 0),
                    new AnimPath.Node(target.transform.position, distance)
                };

                // On arrival the target becomes reachable and the head is removed, through its
                // Destroy trigger or directly if it has no Animator, before the callback runs.
                AnimPath.Animate(head.gameObject, headAnimationNodes, () =>
                {
                    target.IsReachable = true;

                    var headAnimator = head.GetComponent<Animator>();
                    if (XDebug.Verify(headAnimator != null))
                    {
                        headAnimator.SetTrigger(animatorParamDestroy);
                    }
                    else
                    {
                        Destroy(head.gameObject);
                    }

                    if (callback != null)
                    {
                        callback();
                    }
                });
            }
            else
            {
                if (callback != null)
                {
                    callback();
                }
            }
        }
    }
}
