/*
 * Shows the daily bonus gold pool: a coin total, then a progress bar or completion text for the
 * PvE bonus (which also counts the persistent bonus), and the same for the PvP bonus. While
 * enabled it listens to four client-controller properties, and any change re-runs updateDisplay,
 * which recomputes everything from the controller's player data and game settings. The animator's
 * Update trigger fires only when a shown text actually changed. Hovering shows a tooltip built
 * from the per-day PvE and PvP bonus settings.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;
using System;
using UnityEngine.EventSystems;

namespace BrisaTec.Ccg
{
public class BonusPoolMission : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// Text displaying the amount of gold currently available.
	/// </summary>
	public Text CoinText;

	/// <summary>
	/// Progress display for pve bonus.
	/// </summary>
	public ProgressBar CommonProgress;

	/// <summary>
	/// Text displayed when pve bonus is completed.
	/// </summary>
	public Text CommonCompletedText;

	/// <summary>
	/// Progress display for pvp bonus.
	/// </summary>
	public ProgressBar PvpProgress;

	/// <summary>
	/// Text displayed when pvp bonus is completed.
	/// </summary>
	public Text PvpCompletedText;

	/// <summary>
	/// Animator used to trigger update and complete animations.
	/// </summary>
	public Animator Animator;

	/// <summary>
	/// The same localization key formats both completion texts, each with its own earned amount.
	/// </summary>
	const string completedKey = "BonusPool_Completed";

	private bool isPointerOver;
	/// <summary>
	/// Records whether this object has asked for a tooltip, so that show and hide are only called
	/// when the hover state changes.
	/// </summary>
	private bool isTooltipShowing;

	void OnEnable()
	{
		// The first fill passes true so that it never fires the Update animation.
		updateDisplay(true);

		ClientController controller = GlobalSingleton<ClientController>.Instance;
		controller.RegisterPropertyChangeHandler(Property.PveBonusEarnedToday, propertyChangeHandler);
		controller.RegisterPropertyChangeHandler(Property.PvpBonusEarnedToday, propertyChangeHandler);
		controller.RegisterPropertyChangeHandler(Property.PersistentBonusEarnedToday, propertyChangeHandler);
		controller.RegisterPropertyChangeHandler(Property.PersistentBonus, propertyChangeHandler);
	}

	void OnDisable()
	{
		// During shutdown the controller singleton is not looked up, and the handlers are left
		// registered.
		if (ClientController.HasApplicationQuit == false)
		{
			ClientController controller = GlobalSingleton<ClientController>.Instance;
			controller.UnregisterPropertyChangeHandler(Property.PveBonusEarnedToday, propertyChangeHandler);
			controller.UnregisterPropertyChangeHandler(Property.PvpBonusEarnedToday, propertyChangeHandler);
			controller.UnregisterPropertyChangeHandler(Property.PersistentBonusEarnedToday, propertyChangeHandler);
			controller.UnregisterPropertyChangeHandler(Property.PersistentBonus, propertyChangeHandler);
		}
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		isPointerOver = true;
		updateTooltipShowing();
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		isPointerOver = false;
		updateTooltipShowing();
	}

	private void updateTooltipShowing()
	{
		if(isPointerOver && isTooltipShowing == false)
		{
			isTooltipShowing = true;
			// The callback fills the tooltip lazily, at a preferred width of 350 and centered,
			// with text formatted from PveBonusPerDay and PvpBonusPerDay.
			TooltipManager<UITooltip>.ShowTooltip(gameObject, new Vector3(220, 0, -1),
				tooltip =>
				{
					tooltip.SetPreferredSize(350);
					string text = Localization.GetFormatted("Hint_BonusPoolDetail", 
						GlobalSingleton<ClientController>.Instance.GameSettings.PveBonusPerDay, 
						GlobalSingleton<ClientController>.Instance.GameSettings.PvpBonusPerDay);
					return tooltip.SetValues(text, TextAnchor.MiddleCenter);
				});
		}
		else if(isPointerOver == false && isTooltipShowing)
		{
			isTooltipShowing = false;
			TooltipManager<UITooltip>.HideTooltip(gameObject);
		}
	}

	/// <summary>
	/// The property and value are ignored, and every registered change leads to the same full
	/// recompute.
	/// </summary>
	public void propertyChangeHandler(Property property, int value)
	{
		updateDisplay(false);
	}

	public void updateDisplay(bool firstUpdate)
	{
		bool animationNeeded = false;
		GameSettings gameSettings = GlobalSingleton<ClientController>.Instance.GameSettings;
		PlayerData playerData = GlobalSingleton<ClientController>.Instance.PlayerData;
		int persistentMax = playerData.PersistentBonus + playerData.PersistentBonusEarnedToday;
		// Each daily pool counts as at least its per-day setting. Example: PveBonusPerDay 100 with
		// 40 earned, PvpBonusPerDay 50 with 60 earned, and persistent 20 plus 10 earned today
		// gives 100 + 60 + 30 = 190.
		int totalGold = Math.Max(playerData.PveBonusEarnedToday, gameSettings.PveBonusPerDay) +
			Math.Max(playerData.PvpBonusEarnedToday, gameSettings.PvpBonusPerDay) +
			persistentMax;
		string coinString = totalGold.ToString();
		// The flag accumulates across all three texts, so any single change is enough to animate.
		animationNeeded |= CoinText.text != coinString;
		CoinText.text = coinString;

		// pve bonus progress
		int pveMax = gameSettings.PveBonusPerDay + persistentMax;
		// With the numbers above, the PvE bar shows 40 + 10 = 50 of 100 + 30 = 130 and is not yet
		// completed.
		int pveEarned = playerData.PveBonusEarnedToday + playerData.PersistentBonusEarnedToday;
		bool pveCompleted = pveEarned >= pveMax;
		// The bar and the completion text swap visibility, but both are still updated on every
		// call.
		CommonProgress.gameObject.SetActive(pveCompleted == false);
		CommonProgress.MaximumValue = pveMax;
		CommonProgress.CurrentValue = pveEarned;

		CommonCompletedText.gameObject.SetActive(pveCompleted);
		string commonCompletedString = Localization.GetFormatted(completedKey, pveEarned);
		animationNeeded |= CommonCompletedText.text != commonCompletedString;
		CommonCompletedText.text = commonCompletedString;

		// pvp bonus progress
		int pvpMax = gameSettings.PvpBonusPerDay;
		int pvpEarned = playerData.PvpBonusEarnedToday;
		// A PvpBonusPerDay of 0 makes the PvP part count as completed at once.
		bool pvpCompleted = pvpEarned >= pvpMax;
		PvpProgress.gameObject.SetActive(pvpCompleted == false);
		PvpProgress.MaximumValue = pvpMax;
		PvpProgress.CurrentValue = pvpEarned;

		PvpCompletedText.gameObject.SetActive(pvpCompleted);
		string pvpCompletedString = Localization.GetFormatted(completedKey, pvpEarned);
		animationNeeded |= PvpCompletedText.text != pvpCompletedString;
		PvpCompletedText.text = pvpCompletedString;

		if (animationNeeded && firstUpdate == false)
		{
			Animator.SetTrigger("Update");
		}
	}
}
}
