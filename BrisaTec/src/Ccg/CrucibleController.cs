/*
 * Drives the crucible map scene. It loads the crucible state once, builds one node per state entry
 * and connectors from the layout, and marks reachability. After that it polls server messages
 * every frame. Reward and completion messages become actions in a queue that Update runs one at a
 * time, and only when no other presentation or camera zoom is in progress. Zoom moves the camera
 * to a node under the CrucibleNodeZoom modal state, and clearing that state animates the camera
 * back. Engage starts a match on the zoomed node and loads the combat scene.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class CrucibleController : SceneSingleton<CrucibleController>
    {
        private static readonly int animatorParamEngageInactive = Animator.StringToHash("Inactive");

        public CrucibleState CrucibleState { get { return crucibleState; } }

        public Transform MainCameraTarget;
        public Transform NodeZoomTarget;
        public Transform ConnectorsParent;
        public Transform NodeParent;
        public float NodeZoomTime;
        public float NodeUnzoomTime;
        public Button EngageButton;
        public Button BackButton;
        public Transform RewardTarget;
        public float NodeRewardToDisplayTime;
        public Transform ZoomOcclusionVolumeScalar;
        public BoxCollider ZoomOcclusionVolume;

        /// <summary>
        /// Static, so the state outlives this scene object; a later Start reuses the cached state
        /// instead of fetching it again.
        /// </summary>
        private static CrucibleState crucibleState;

        private CrucibleNode zoomedNode;
        private bool isPresenting;
        private bool zooming;
        /// <summary>
        /// Keyed by a node's index in state.Nodes; layout connections, server messages and
        /// CurrentNodeId all look nodes up by this index.
        /// </summary>
        private Dictionary<int, CrucibleNode> idToCrucibleNode = new Dictionary<int, CrucibleNode>();
        /// <summary>
        /// Every action dequeued here must eventually call OnPresentationComplete, or isPresenting
        /// stays true and later presentations never run.
        /// </summary>
        private readonly Queue<System.Action> presentationQueue = new Queue<System.Action>();

        private void Start()
        {
            ClientController.ApplicationInitialize();

            if (crucibleState == null)
            {
                ClientController.Instance.GetCrucibleState(OnLoadedCrucibleState);
            }
            else
            {
                // The cached path passes no deck list; the handler does not read it.
                OnLoadedCrucibleState(crucibleState, null);
            }
        }

		private void OnLoadedCrucibleState(CrucibleState state, List<STuple<DBID, string>> decks)
		{
            crucibleState = state;

            for (int nodeIndex = 0; nodeIndex < state.Nodes.Count; ++nodeIndex)
            {
                CrucibleNode node = Instantiate(GameDatabase.Instance.prefabs.CrucibleNode, NodeParent, false);
                node.Initialize(this, nodeIndex, state.Nodes[nodeIndex]);
                // Indices come from the loop, so Add never sees a duplicate key on the first load.
                idToCrucibleNode.Add(nodeIndex, node);
            }

            CrucibleLayoutData layoutData = MTSingleton<CrucibleLayoutDatabase>.Instance.Get(state.LayoutGuid);
			if (XDebug.Verify(layoutData != null))
			{
				foreach (CrucibleNodeConnectionData connectionData in layoutData.Connections)
				{
					CrucibleNode node0 = GetNodeOrVerify(connectionData.Id1);
					CrucibleNode node1 = GetNodeOrVerify(connectionData.Id2);

					// A connection naming an unknown node is skipped after the warning, so no
					// connector is linked at only one end.
					if (node0 != null && node1 != null)
					{
						CrucibleNodeConnector connector = Instantiate(GameDatabase.Instance.prefabs.CrucibleNodeConnector, ConnectorsParent);
						connector.Initialize(node0, node1);

						// Each connection is recorded on both nodes so reachability can be walked
						// from either end.
						node0.Connections.Add(new CrucibleNodeConnection(node1, connector));
						node1.Connections.Add(new CrucibleNodeConnection(node0, connector));
					}
				}
			}

            // Update reachability
			foreach (CrucibleNode node in idToCrucibleNode.Values)
			{
				// A node is reachable if it or a neighbour is complete: with A-B-C and only A
				// complete, A, B and the A-B connector become reachable, but C does not.
				if (node.IsComplete)
				{
					node.IsReachable = true;
					foreach (CrucibleNodeConnection connection in node.Connections)
					{
						connection.Connector.IsReachable = true;
						connection.Other.IsReachable = true;
					}
				}
			}

            // A match in progress means the camera jumps straight to its node with a zero-length
            // zoom.
            if (state.CurrentSGameId.IsValid)
            {
                CrucibleNode currentNode;
                if (XDebug.Verify(idToCrucibleNode.TryGetValue(state.CurrentNodeId, out currentNode)))
                {
                    Zoom(currentNode, 0f);
                }
            }
        }

        private CrucibleNode GetNodeOrVerify(int id)
        {
            CrucibleNode node = null;
            // Returns null when the id is unknown; callers must check it.
            if (!XDebug.Verify(idToCrucibleNode.TryGetValue(id, out node)))
            {
                XDebug.LogWarning("Failed to get crucible node with id: {0}", id);
            }

            return node;
        }

        private void Update()
        {
            if (crucibleState != null)
            {
                HandleNetMessages();
            }

            // Waits while the camera is zooming, so a presentation never starts mid-move.
            if (presentationQueue.Count > 0 && !isPresenting && !zooming)
            {
                isPresenting = true;
                // The flag is set before invoking, so an action that completes synchronously still
                // leaves it correctly reset.
                presentationQueue.Dequeue()();
            }
        }

        private void HandleNetMessages()
        {
            foreach (var msg in ClientController.Instance.GetCrucibleMessages())
            {
                // Message types not listed here are ignored.
                switch (msg.EMessage)
                {
                    case EMessage.CrucibleEventRewardGold:
                        HandleTypedMessage<CrucibleEventRewardGold_FeCl>(msg, HandleCrucibleEventRewardGold);
                        break;
                    case EMessage.CrucibleEventRewardChest:
                        HandleTypedMessage<CrucibleEventRewardChest_FeCl>(msg, HandleCrucibleEventRewardChest);
                        break;
				    case EMessage.CrucibleNodeComplete:
					    HandleTypedMessage<CrucibleNodeComplete_FeCl>(msg, HandleCrucibleNodeComplete);
					    break;
                }
            }
        }

        private static void HandleTypedMessage<T>(NetMessage message, System.Action<T> handler) where T : NetMessage
        {
            if (XDebug.Verify(message != null))
            {
                // A type mismatch makes "as" yield null instead of throwing, which the check below
                // catches.
                T typedMessage = message as T;
                if (XDebug.Verify(typedMessage != null))
                {
                    handler(typedMessage);
                }
                else
                {
                    XDebug.LogWarning("Failed to cast message of type: {0} to {1}", message.GetType(), typeof(T));
                }
            }
        }

        private void HandleCrucibleEventRewardGold(CrucibleEventRewardGold_FeCl message)
        {
            // The reward object is instantiated when the message arrives but only initialized when
            // its turn in the queue comes.
            CrucibleReward reward = Instantiate(GameDatabase.Instance.prefabs.CrucibleRewardGoldPieces);
            string rewardText = Localization.Get("Crucible_RewardGold");
            // The amount is appended only when a localized string exists, e.g. the label followed
            // by "×50".
            if (!string.IsNullOrEmpty(rewardText))
            {
                rewardText += "×" + message.Amount;
            }
            presentationQueue.Enqueue(() => reward.Initialize(message.Amount, rewardText, OnPresentationComplete));
        }

        private void HandleCrucibleEventRewardChest(CrucibleEventRewardChest_FeCl message)
        {
            // Chest rewards addressed to a different crucible are dropped.
            if (XDebug.Verify(message.CrucibleId == CrucibleState.Id))
            {
                CrucibleNode node;
                if (XDebug.Verify(idToCrucibleNode.TryGetValue(message.NodeId, out node)))
                {
                    presentationQueue.Enqueue(() => node.OpenChest(message.Items, OnPresentationComplete));
                }
            }
        }

		private void HandleCrucibleNodeComplete(CrucibleNodeComplete_FeCl message)
		{
            CrucibleNode node;
			if (XDebug.Verify(idToCrucibleNode.TryGetValue(message.NodeId, out node)))
			{
				presentationQueue.Enqueue(() =>
				{
					// An exit node starts loading the main menu but still runs its completion
					// step.
					if (node.IsExit)
					{
						ClientController.Instance.LoadScene("MainMenu");
					}
                    
					node.SetIsComplete(OnPresentationComplete);
				});
			}
		}

        private void OnPresentationComplete()
        {
            isPresenting = false;
        }

		public void Zoom(CrucibleNode node)
		{
			// Uses the configured NodeZoomTime; the private overload lets loading pass 0.
			Zoom(node, NodeZoomTime);
		}

        private void Zoom(CrucibleNode node, float animLength)
        {
            zoomedNode = node;
            zooming = true;
            // OnNodeZoomModalStateEnd is this state's end action, so Unzoom works simply by
            // clearing the state.
            ModalStates.Instance.Set(ModalState.CrucibleNodeZoom, node, OnNodeZoomModalStateEnd);

            GameObject cameraGO = Camera.main.gameObject;
            Vector3 localPos = node.transform.position - cameraGO.transform.position;
            // The camera-to-node direction is flattened onto the ground, so the zoomed view turns
            // only around the vertical axis.
            Quaternion localRot = Quaternion.LookRotation(new Vector3(localPos.x, 0f, localPos.z));
            // NodeZoomTarget's local offset and rotation are applied in that frame, so the camera
            // ends at the same spot relative to the node whichever side of the map it is on.
            Vector3 endPos = node.transform.position + (localRot * NodeZoomTarget.transform.localPosition);
            Quaternion endRot = localRot * NodeZoomTarget.rotation;

            // The camera is detached so it animates in world space; OnNodeZoomEnd reparents it.
            cameraGO.transform.SetParent(null);

            AnimPath.Animate(cameraGO, new AnimPath.Node[] { new AnimPath.Node(endPos, endRot, animLength) }, OnZoomed);

            // The prefab's description offset is rotated the same way, so the text faces the
            // zoomed camera.
            node.NodeDescriptionText.transform.localPosition = localRot * GameDatabase.Instance.prefabs.CrucibleNode.NodeDescriptionText.transform.localPosition;

            ZoomOcclusionVolumeScalar.rotation = localRot;

            // The occlusion box sits on the ground halfway between camera and node, turned toward
            // the node and stretched along z by their distance: a node 10 units away gives a z
            // scale of 10.
            Vector3 occlusionPos = (cameraGO.transform.position + node.transform.position) * 0.5f;
            occlusionPos.y = 0f;

            ZoomOcclusionVolumeScalar.position = occlusionPos;
            ZoomOcclusionVolumeScalar.localScale = new Vector3(1f, 1f, localPos.magnitude);

            foreach (CrucibleNode other in idToCrucibleNode.Values)
            {
                if (other != node)
                {
                    // Other nodes inside the box's world bounds, which span the camera-to-node
                    // path, are hidden with Occlude(false).
                    if (ZoomOcclusionVolume.bounds.Contains(other.transform.position))
                    {
                        other.Occlude(false);
                    }
                }
            }
        }

        private void OnZoomed()
        {
            zooming = false;

            EngageButton.gameObject.SetActive(true);
            BackButton.gameObject.SetActive(true);
            EngageButton.gameObject.GetComponent<Animator>().SetBool(animatorParamEngageInactive, false);
            // Engage is enabled only for a node that is reachable and not yet complete.
            EngageButton.interactable = zoomedNode.IsReachable && !zoomedNode.IsComplete;
        }

        public void Unzoom()
        {
            ModalStates.Instance.Clear(ModalState.CrucibleNodeZoom);
        }

        private void OnNodeZoomModalStateEnd()
        {
            EngageButton.gameObject.GetComponent<Animator>().SetBool(animatorParamEngageInactive, true);
            AnimPath.Animate(Camera.main.gameObject, new AnimPath.Node[] { new AnimPath.Node(MainCameraTarget.position, MainCameraTarget.rotation, NodeUnzoomTime) }, OnNodeZoomEnd);
            // Cleared at once, so during the return animation Back does nothing and Engage fails
            // its check.
            zoomedNode = null;
        }

        private void OnNodeZoomEnd()
        {
            Camera.main.transform.SetParent(MainCameraTarget);
            EngageButton.gameObject.SetActive(false);
            BackButton.gameObject.SetActive(false);

            foreach (CrucibleNode node in idToCrucibleNode.Values)
            {
                // Undoes Zoom's occlusion on every node.
                node.Occlude(true);
            }
        }

        public void OnEngageButtonClicked()
        {
            if (XDebug.Verify(zoomedNode != null))
            {
                // The result arrives in OnCrucibleMatchStarted.
                ClientController.Instance.StartCrucibleMatch(crucibleState.Id, zoomedNode.Id, OnCrucibleMatchStarted);
            }
        }

        public void OnBackeButtonClicked()
        {
            if (zoomedNode != null)
            {
                Unzoom();
            }
        }

        private void OnCrucibleMatchStarted(GameSetup gameSetup, string error)
        {
            // On error the scene stays and only a warning is logged.
            if (XDebug.Verify(string.IsNullOrEmpty(error)))
            {
                ClientController.Instance.SetGameSetup(gameSetup);
                ClientController.Instance.LoadCombatScene(null);
            }
            else
            {
                XDebug.LogWarning("Failed to start match: {0}", error);
            }
        }
    }
}
