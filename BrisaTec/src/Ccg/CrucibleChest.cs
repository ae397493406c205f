/*
 * Reveals a chest's reward items one tap at a time. Open moves the chest to the controller's
 * reward target and enters the CrucibleReward modal state. It starts listening for pointer-down
 * only once that move finishes. Each tap spawns a CrucibleChestRewardWrapper for the next item and
 * blocks further taps until the wrapper reports its animation done. The tap after the last item
 * hides the final wrapper, clears the modal state, stops listening and runs the caller's callback.
 */
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class CrucibleChest : MonoBehaviour
	{
		public Transform ItemSpawnTarget;

		private CrucibleController controller;
		private CrucibleNode node;
		private List<Item> items;
		/// <summary>
		/// Index of the next item to reveal; Open does not reset it, so it only counts forward
		/// through the list given to Open.
		/// </summary>
		private int itemIndex;
		/// <summary>
		/// True from a wrapper's spawn until OnItemAnimated runs, so taps during an animation are
		/// dropped rather than queued.
		/// </summary>
		private bool animatingItem;
		private CrucibleChestRewardWrapper rewardWrapper;
		private Action callback;

		public void Initialize(CrucibleController controller, CrucibleNode node)
		{
			this.controller = controller;
			this.node = node;
		}

		private void OnDestroy()
		{
			if (InputController.Instance != null)
			{
				// Removes the handler in case the chest is destroyed mid-reveal while still
				// subscribed; the null check covers the input singleton already being gone.
				InputController.Instance.OnPointerDown -= OnPointerDown;
			}
		}

		public void Open(List<Item> items, Action callback)
		{
			this.items = items;
			this.callback = callback;
			AnimPath.Animate(gameObject, new AnimPath.Node[] { new AnimPath.Node(controller.RewardTarget.position, controller.RewardTarget.rotation, controller.NodeRewardToDisplayTime) }, onReachedDisplayTarget);
			// node.DestroyChest is registered as the end action of this modal state, which is
			// cleared after the last tap.
			ModalStates.Instance.Set(ModalState.CrucibleReward, this, node.DestroyChest);
		}

		private void onReachedDisplayTarget()
		{
			InputController.Instance.OnPointerDown += OnPointerDown;
		}

		private void OnPointerDown(object sender, EventArgs args)
		{
			// With two items, taps one and two reveal them and tap three takes the else branch and
			// finishes; an empty list finishes on the first tap.
			if (items != null && itemIndex < items.Count)
			{
				if (!animatingItem)
				{
					if (rewardWrapper != null)
					{
						rewardWrapper.Hide();
					}

					Item item = items[itemIndex];
					++itemIndex;

					rewardWrapper = Instantiate(GameDatabase.Instance.prefabs.CrucibleChestRewardWrapper, ItemSpawnTarget, false);
					Transform rewardParent = rewardWrapper.Reward;

					animatingItem = true;
					string rewardText = string.Empty;
					GameObject rewardGameObject = null;
					// Only gold and core booster packs get a visual. Any other item type leaves
					// rewardGameObject null, and its wrapper is discarded below.
					if (item.ItemTypeGuid == Item.Gold)
					{
						rewardText = Localization.Get("Crucible_RewardGold");
						rewardGameObject = Instantiate(GameDatabase.Instance.prefabs.CrucibleChestRewardGold, rewardParent, false);
					}
					else if (item.ItemTypeGuid == Item.CoreBoosterPack)
					{
						rewardText = Localization.Get("Crucible_RewardCorePack");
						rewardGameObject = Instantiate(GameDatabase.Instance.prefabs.CrucibleChestRewardCorePack, rewardParent, false);
					}

					if (rewardGameObject != null)
					{
						// The wrapper calls OnItemAnimated back through its OnAnimated, which
						// unlocks the next tap.
						rewardWrapper.Initialize(rewardGameObject.transform, rewardText, item.Quantity, OnItemAnimated);
					}
					else
					{
						animatingItem = false;
						Destroy(rewardWrapper.gameObject);
						rewardWrapper = null;
					}
				}
			}
			else
			{
				if (rewardWrapper != null)
				{
					rewardWrapper.Hide();
				}

				ModalStates.Instance.Clear(ModalState.CrucibleReward);
				InputController.Instance.OnPointerDown -= OnPointerDown;
				if (callback != null)
				{
					callback();
				}
			}
		}

		private void OnItemAnimated()
		{
			animatingItem = false;
		}
	}
}
