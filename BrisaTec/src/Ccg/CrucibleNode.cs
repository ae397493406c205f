  /*
   * Drives one node of a crucible map: Initialize places it from the layout data, fills in the mob
   * portrait and description, optionally spawns a chest and applies the saved completion state.
   * After that its look is steered through animator parameters for reachability, completion,
   * occlusion and pointer selection. Animated completion takes two steps. SetIsComplete(Action)
   * stores a callback and starts the globe animation. OnMobGlobeDefeated then asks each connector
   * to animate toward its neighbor and runs the stored callback once every one of them has
   * reported back.
   */
  using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.EventSystems;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class CrucibleNode : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler
    {
        public int Id { get; private set; }
        /// <summary>
        /// The setter also pushes the value to the highlight animator; CrucibleNodeConnector sets
        /// it to true when its travelling head reaches this node.
        /// </summary>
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
        /// <summary>
        /// Read straight from the node state, which SetIsComplete writes.
        /// </summary>
        public bool IsComplete { get { return state.IsComplete; } }

        public bool IsExit { get; set; }

        [NonSerialized]
        public List<CrucibleNodeConnection> Connections = new List<CrucibleNodeConnection>();

        /// <summary>
        /// Starts true, so a first Occlude(true) does nothing and only an actual change reaches the
        /// animators.
        /// </summary>
        private bool isOccluding = true;

        private static readonly int animatorParamIsSelected = Animator.StringToHash("IsSelected");
        private static readonly int animatorParamIsReachable = Animator.StringToHash("IsReachable");
        private static readonly int animatorParamIsComplete = Animator.StringToHash("IsComplete");
        private static readonly int animatorParamAnimateIsComplete = Animator.StringToHash("AnimateIsComplete");
        private static readonly int animatorParamOcclude = Animator.StringToHash("Occlude");

        public Animator SelectionAnimator;
        public Animator HighlightAnimator;
        public Animator Animator;
        public Animator GlobeAnimator;

        public MeshRenderer BaseMesh;
        public MeshRenderer MobFace;
        public GameObject Pedestal;

        public TypogenicText NodeDescriptionText;

        private CrucibleController crucibleController;
        private CrucibleNodeState state;
        private Material mobFaceMaterial;
        private CrucibleChest crucibleChest;
        private Action animateCompleteCallback;
        private bool isReachable;

        /// <summary>
        /// Must run before the other members are used, since they read the controller, id and state
        /// stored here.
        /// </summary>
        public void Initialize(CrucibleController controller, int id, CrucibleNodeState state)
        {
            crucibleController = controller;
            Id = id;
            this.state = state;

            name = String.Format("CrucibleNode({0})", id);

            CrucibleLayoutData layoutData = BrisaTec.Util.MTSingleton<CrucibleLayoutDatabase>.Instance.Get(controller.CrucibleState.LayoutGuid);
            if (XDebug.Verify(layoutData != null))
            {
                if (XDebug.Verify(layoutData.Nodes.IsValidIdx(id)))
                {
                    CrucibleLayoutNodeData nodeData = layoutData.Nodes[id];
                    // Layout X and Y are scaled by the UI offset multiplier and mapped to world X
                    // and Z, keeping the current height; for example PositionX 2 with multiplier x
                    // 3 gives world x 6.
                    transform.position = new Vector3(
                        nodeData.PositionX * BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.CrucibleNodeOffsetMultiplier.x,
                        transform.position.y,
                        nodeData.PositionY * BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.uiData.CrucibleNodeOffsetMultiplier.y);

                    if (layoutData.ExitNode == id)
                    {
                        IsExit = true;
                    }
                }
            }

            CrucibleTileData tileData = BrisaTec.Util.MTSingleton<CrucibleTileDatabase>.Instance.Get(state.TileGuid);
            if (XDebug.Verify(tileData != null))
            {
                XDebug.LogError("NOT IMPLEMENTED");
            }

            if (state.MobGuid.IsValid)
            {
                MobData mobData = BrisaTec.Util.MTSingleton<WorldDatabase>.Instance.mobdb.Get(state.MobGuid);
                if (XDebug.Verify(mobData != null))
                {
                    string nodeNameString = Localization.Get(tileData.Name);
                    // Empty localized names fall back to the generic unknown-location and
                    // unknown-mob strings.
                    if (String.IsNullOrEmpty(nodeNameString))
                    {
                        nodeNameString = Localization.Get("Crucible_UnknownLocation");
                    }

                    string mobNameString = Localization.Get(mobData.NameKey);
                    if (String.IsNullOrEmpty(mobNameString))
                    {
                        mobNameString = Localization.Get("Crucible_UnknownMob");
                    }

                    NodeDescriptionText.Text = Localization.GetFormatted("Crucible_NodeDescription", mobData.Level, mobNameString, nodeNameString);

                    CardData portraitCardData = null;
                    // Linear search over every card for one whose name equals the mob's portrait
                    // name; the first match wins.
                    foreach (var cardData in BrisaTec.Util.MTSingleton<CardDatabase>.Instance.byguid.Values)
                    {
                        if (cardData.name == mobData.CruciblePortrait)
                        {
                            portraitCardData = cardData;
                            break;
                        }
                    }

                    if (XDebug.Verify(portraitCardData != null))
                    {
                        // The node gets its own material holding the portrait texture, kept in
                        // mobFaceMaterial so OnDestroy can destroy it with the node.
                        mobFaceMaterial = new Material(MobFace.material);
                        Texture2D texture = CardUtil.LoadTexture(portraitCardData.art);
                        mobFaceMaterial.mainTexture = texture;
                        ArtDatabase.Instance.SetMaterialOffsetScale(mobFaceMaterial, texture, portraitCardData.square);
                        MobFace.material = mobFaceMaterial;
                    }
                }
            }
            else
            {
                // Nodes without a mob hide the pedestal instead.
                Pedestal.SetActive(false);
            }

            switch (state.EventHint)
            {
                case CrucibleEventHint.Chest:
                    // The chest is parented to the node with worldPositionStays false, so the
                    // prefab's transform is taken relative to the node.
                    crucibleChest = Instantiate(BrisaTec.Util.GlobalSingleton<GameDatabase>.Instance.prefabs.CrucibleChest, transform, false);
                    crucibleChest.Initialize(crucibleController, this);
                    break;
            }

            // Applies the stored completion without the completion animation, so a reloaded node
            // shows its saved state at once.
            SetIsComplete(state.IsComplete);
        }

        private void OnDestroy()
        {
            if (mobFaceMaterial.ExistsInScene())
            {
                Destroy(mobFaceMaterial);
            }
        }

        public void Occlude(bool occlude)
        {
            if (isOccluding != occlude)
            {
                isOccluding = occlude;
                if (occlude)
                {
                    Animator.SetBool(animatorParamOcclude, true);
                    GlobeAnimator.SetBool(animatorParamOcclude, true);
                }
                else
                {
                    Animator.SetBool(animatorParamOcclude, false);
                    GlobeAnimator.SetBool(animatorParamOcclude, false);
                }
            }
        }

        /// <summary>
        /// Non-animated path: writes the state and sets AnimateIsComplete false.
        /// </summary>
        public void SetIsComplete(bool isComplete)
        {
            state.IsComplete = isComplete;
            SetAnimateComplete(false, isComplete);
        }

        /// <summary>
        /// Animated path: the callback is kept until OnMobGlobeDefeated hands it to the connector
        /// animations, and state.IsComplete is only written once that method calls
        /// SetIsComplete(true).
        /// </summary>
        public void SetIsComplete(Action callback)
        {
            animateCompleteCallback = callback;
            SetAnimateComplete(true, true);
        }

        /// <summary>
        /// The globe animator's parameters are set only while it is initialized, whereas the
        /// highlight animator is updated on every call.
        /// </summary>
        private void SetAnimateComplete(bool animateIsComplete, bool isComplete)
        {
            if (GlobeAnimator.isInitialized)
            {
                GlobeAnimator.SetBool(animatorParamAnimateIsComplete, animateIsComplete);
                GlobeAnimator.SetBool(animatorParamIsComplete, isComplete);
            }
            HighlightAnimator.SetBool(animatorParamIsComplete, isComplete);
        }

        public void OnMobGlobeDefeated()
        {
            // The count is taken before the loop; each connector reply bumps the shared counter,
            // and the reply that reaches the count runs the callback, so with 3 connections it
            // fires on the third. A connector that is already reachable replies at once, so the
            // count can complete inside this loop.
            int connectionCount = this.Connections.Count;
            int connectionsAnimated = 0;
            Action completeCallback = this.animateCompleteCallback;
            foreach (var c in this.Connections)
            {
                c.Connector.AnimateReachable(c.Other, () =>
                {
                    if (++connectionsAnimated >= connectionCount)
                    {
                        if (completeCallback != null)
                        {
                            completeCallback();
                        }
                    }
                });
            }

            // Resets AnimateIsComplete to false while keeping IsComplete true and records
            // completion in the state.
            SetIsComplete(true);
            // Cleared after the loop; callbacks deferred by path animations use the captured copy
            // when they finish later.
            this.animateCompleteCallback = null;
        }

        public void OpenChest(List<Item> items, Action callback)
        {
            if (XDebug.Verify(crucibleChest != null))
            {
                crucibleChest.Open(items, callback);
                // Clearing the hint in the state marks this node's chest event as used up.
                state.EventHint = CrucibleEventHint.None;
            }
        }

        public void DestroyChest()
        {
            GameObjectUtil.SafeDestroy(ref crucibleChest);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // Hovering only toggles the selection animator.
            SelectionAnimator.SetBool(animatorParamIsSelected, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SelectionAnimator.SetBool(animatorParamIsSelected, false);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicking asks the scene's CrucibleController to zoom onto this node.
            BrisaTec.Util.SceneSingleton<CrucibleController>.Instance.Zoom(this);
        }
    }

    /// <summary>
    /// One edge from a node: the neighboring node and the connector between them, passed as target
    /// and connector in OnMobGlobeDefeated.
    /// </summary>
    public struct CrucibleNodeConnection
    {
        public CrucibleNode Other;
        public CrucibleNodeConnector Connector;

        public CrucibleNodeConnection(CrucibleNode other, CrucibleNodeConnector connector)
        {
            this.Other = other;
            this.Connector = connector;
        }
    }
}
