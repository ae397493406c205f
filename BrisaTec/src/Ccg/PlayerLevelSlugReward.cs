/*
 * A Unity UI cell that shows one reward from a level's reward list, in one of three display modes:
 * a sprite with a formatted count, a bare sprite, or a portrait texture loaded by GUID. Each setup
 * method stores the owning slug and reward index, hides the widgets of the other modes, and sets
 * the LayoutElement minimum width from the panel. On hover, the cell looks up its reward in the
 * slug's LevelRewards and, by reward type, shows a tooltip under the panel's TooltipParent;
 * pointer exit hides it. A setup method must run before any pointer event, because Panel reads
 * through slug.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
  public class PlayerLevelSlugReward : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
  {
    /// <summary>
    /// Owning slug, assigned by the setup methods; it supplies both the panel (layout widths,
    /// tooltip prefabs, tooltip parent) and the LevelRewards list that rewardIndex points into.
    /// </summary>
    private BaseRewardSlug slug;
    public PlayerProfileDetailsPanel Panel { get { return slug.Panel; } }
    /// <summary>
    /// Portrait is used by the portrait mode, Icon with CountSocket and Count by the counted mode,
    /// and Icon2 by the uncounted mode; each setup method turns off the widgets of the other two
    /// modes.
    /// </summary>
    public RawImage Portrait;
    public Image Icon2;
    public Image Icon;
    public Image CountSocket;
    public Text Count;
    /// <summary>
    /// Position in slug.LevelRewards; it is not range-checked when stored, only when read back in
    /// getReward.
    /// </summary>
    private int rewardIndex;

    /// <summary>
    /// Counted mode: Icon shows the sprite and CountSocket, tinted with rewardSocketColor, holds
    /// the number. Returns false and deactivates the whole cell when a required widget or the
    /// sprite is missing.
    /// </summary>
    public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon,
        int value, Color rewardSocketColor, bool gray)
    {
      // The checks run before slug and rewardIndex are stored, so a failed call leaves any earlier
      // binding in place.
      if (!XDebug.Verify(Icon != null && Count != null && CountSocket != null && icon != null))
      {
        gameObject.SetActive(false);
        return false;
      }

      this.slug = slug;
      this.rewardIndex = rewardIndex;
      // The other mode's widgets are hidden only when both exist; if either is missing, neither is
      // turned off.
      if (XDebug.Verify(Portrait != null && Icon2 != null))
      {
        Portrait.gameObject.SetActive(false);
        Icon2.gameObject.SetActive(false);
      }

      gameObject.SetActive(true);
      CountSocket.gameObject.SetActive(true);
      CountSocket.color = rewardSocketColor;
      Count.text = Localization.GetFormattedNumber(value);

      Icon.gameObject.SetActive(true);
      Icon.sprite = icon;
      // Gray dims the icon (Color.gray) instead of hiding it; otherwise the sprite is drawn
      // untinted with white.
      Icon.color = gray ? Color.gray : Color.white;

      // RewardWidthCount leaves room for the count socket, while the two other modes use
      // RewardWidthNoCount. A missing panel or LayoutElement keeps the old width but the method
      // still returns true.
      if (XDebug.Verify(Panel != null))
      {
        LayoutElement element = GetComponent<LayoutElement>();
        if (XDebug.Verify(element != null))
          element.minWidth = Panel.RewardWidthCount;
      }

      return true;
    }

    /// <summary>
    /// Uncounted mode: shows the sprite in Icon2 with no count socket and uses the narrower
    /// no-count width.
    /// </summary>
    public bool SetReward(BaseRewardSlug slug, int rewardIndex, Sprite icon, bool gray)
    {
      if (!XDebug.Verify(Icon2 != null && icon != null))
      {
        gameObject.SetActive(false);
        return false;
      }

      this.slug = slug;
      this.rewardIndex= rewardIndex;

      if (XDebug.Verify(Portrait != null && CountSocket != null && Icon != null))
      {
        Icon.gameObject.SetActive(false);
        Portrait.gameObject.SetActive(false);
        CountSocket.gameObject.SetActive(false);
      }

      gameObject.SetActive(true);
      Icon2.gameObject.SetActive(true);
      Icon2.sprite = icon;
      Icon2.color = gray ? Color.gray : Color.white;

      if (XDebug.Verify(Panel != null))
      {
        LayoutElement element = GetComponent<LayoutElement>();
        if (XDebug.Verify(element != null))
          element.minWidth = Panel.RewardWidthNoCount;
      }

      return true;
    }

    /// <summary>
    /// Portrait mode: loads the art texture for guid and shows it in the RawImage. Unlike the
    /// sprite modes, a failed precondition returns false without deactivating the cell.
    /// </summary>
    public bool SetPortraitReward(BaseRewardSlug slug, int rewardIndex, GUID guid, bool gray)
    {
      if (!XDebug.Verify(Portrait != null && guid != GUID.Invalid))
        return false;

      this.slug = slug;
      this.rewardIndex = rewardIndex;
      if (XDebug.Verify(CountSocket != null && Icon != null && Icon2 != null))
      {
        CountSocket.gameObject.SetActive(false);
        Icon.gameObject.SetActive(false);
        Icon2.gameObject.SetActive(false);
      }
      // webgl, content delivery network with cors policy
      //   load down locally instead
      Texture2D texture = CardUtil.LoadTexture(guid, ArtTextureQuality.Default);
      // On load failure only the portrait is hidden; slug and index are already stored and the
      // cell keeps its active state. The inactive Portrait then stops the portrait tooltip in
      // OnPointerEnter.
      if (!XDebug.Verify(texture != null))
      {
        Portrait.gameObject.SetActive(false);
        return false;
      }
      gameObject.SetActive(true);
      Portrait.gameObject.SetActive(true);
      Portrait.texture = texture;
      Portrait.color = gray ? Color.gray : Color.white;

      if (XDebug.Verify(Panel != null))
      {
        LayoutElement element = GetComponent<LayoutElement>();
        if (XDebug.Verify(element != null))
          element.minWidth = Panel.RewardWidthNoCount;
      }

      return true;
    }

    /// <summary>
    /// Builds a tooltip for the hovered reward. Each case checks its own prefab and data, then
    /// passes ShowTooltip a key naming the kind and a delegate that fills the created tooltip and
    /// returns whether that worked.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData)
    {
      PlayerProfileDetailsPanel panel = Panel;
      if (!XDebug.Verify(panel != null && panel.TooltipParent != null))
        return;

      Rewards.Reward reward = getReward();
      if (!XDebug.Verify(reward != null))
        return;

      RectTransform rewardRect = transform.GetComponent<RectTransform>();
      if (!XDebug.Verify(rewardRect != null))
        return;

      switch (reward.type)
      {
        case Rewards.Type.Gold:
          {
            if (!XDebug.Verify(panel.prefabRewardCoinTooltip != null))
              return;
            // Values are read into locals here so the delegate, which runs later inside
            // ShowTooltip, captures them.
            int amount = reward.value.iValue;
            // Every case uses the same (+150, 0) offset, passed with the cell's rect and
            // Camera.main to Geometry.TransformPoint to get an anchored position inside
            // TooltipParent.
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardCoinTooltip, "coin",
                delegate (UITooltip tooltip) {
                  return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_coins", amount), TextAnchor.MiddleCenter);
                });
          }
          break;

        case Rewards.Type.Essence:
          {
            if (!XDebug.Verify(panel.prefabRewardEssenceTooltip != null))
              return;
            int amount = reward.value.iValue;
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardEssenceTooltip, "essence",
                delegate (UITooltip tooltip) {
                  return tooltip.SetValues(Localization.GetFormatted("reward_tooltip_essence", amount), TextAnchor.MiddleCenter);
                });
          }
          break;

        case Rewards.Type.Item:
          {
            // Item rewards carry the item GUID in ulValue and the count in iValue; a count of zero
            // or less, or an item that is not a booster, shows no tooltip.
            GUID itemGuid = new GUID(reward.value.ulValue);
            int count = reward.value.iValue;
            if (count <= 0)
              return;
            if (Item.IsBooster(itemGuid))
            {
              if (!XDebug.Verify(panel.prefabRewardPackTooltip != null))
                return;
              Vector2 anyScreenPos = new Vector2(+150, 0);
              Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
              TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardPackTooltip, "pack",
                  delegate (UITooltip tooltip) {
                    // Singular or plural key: a count of 1 uses reward_tooltip_pack, a count of 3
                    // uses reward_tooltip_packs.
                    string countId = (count == 1) ? "reward_tooltip_pack" : "reward_tooltip_packs";
                    return tooltip.SetValues(Localization.GetFormatted(countId, count), TextAnchor.MiddleCenter);
                  });
            }
          }
          break;

        case Rewards.Type.PlayerModifier:
          {
            if (!XDebug.Verify(panel.prefabRewardRelicTooltip != null))
              return;
            GUID relicGuid = new GUID(reward.value.ulValue);
            if (!XDebug.Verify(relicGuid != GUID.Invalid))
              return;
            CardData relicData = MTSingleton<CardDatabase>.Instance.GetCardData(relicGuid);
            // Only Path and Power cards are accepted; the delegate uses the same type to choose
            // between the path and power format keys.
            if (!XDebug.Verify(relicData != null && (relicData.type == CardType.Path || relicData.type == CardType.Power)))
              return;
            Sprite icon = PathIcon.LoadIcon(relicGuid);
            if (!XDebug.Verify(icon != null))
              return;
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardRelicTooltip, "relic",
                delegate (UITooltip tooltip) {
                  RewardTooltip tip = tooltip as RewardTooltip;
                  if (!XDebug.Verify(tip != null))
                    return false;
                  string formatId = (relicData.type == CardType.Path) ? "reward_tooltip_path" : "reward_tooltip_power";
                  string name = Localization.Get(relicData.name);
                  return tip.SetValues(icon, Localization.GetFormatted(formatId, name));
                });
          }
          break;

        case Rewards.Type.Portrait:
          {
            // webgl, content delivery network with cors policy
            //   do not display if portrait texture did not load. busted icon is a handful of pixels
            if (!XDebug.Verify(Portrait.gameObject.activeSelf && panel.prefabRewardPortraitTooltip != null))
              return;
            GUID portraitGuid = new GUID(reward.value.ulValue);
            PlayerPortraitData portraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portraitGuid);
            if (!XDebug.Verify(portraitData != null && !string.IsNullOrEmpty(portraitData.Name)))
              return;
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardPortraitTooltip, "portrait",
                delegate (UITooltip tooltip) {
                  RewardTooltipRaw tip = tooltip as RewardTooltipRaw;
                  if (!XDebug.Verify(tip != null))
                    return false;
                  // Reuses the texture already loaded into Portrait by SetPortraitReward instead
                  // of loading it again.
                  return tip.SetValues(Portrait.texture, Localization.GetFormatted("reward_tooltip_portrait", Localization.Get(portraitData.Name)));
                });
          }
          break;

        case Rewards.Type.Cardback:
          {
            if (!XDebug.Verify(panel.prefabRewardCardbackTooltip != null))
              return;
            GUID cardbackGuid = new GUID(reward.value.ulValue);
            CardbackData cardbackData = MTSingleton<WorldDatabase>.Instance.GetCardback(cardbackGuid);
            if (!XDebug.Verify(cardbackData != null && !string.IsNullOrEmpty(cardbackData.Name) && !string.IsNullOrEmpty(cardbackData.File)))
              return;
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardCardbackTooltip, "cardback",
                delegate (UITooltip tooltip) {
                  RewardTooltipRaw tip = tooltip as RewardTooltipRaw;
                  if (!XDebug.Verify(tip != null))
                    return false;
                  // The cardback texture is loaded by file name only when the tooltip is filled; a
                  // Background cardback uses the material key and any other type the trim key.
                  Texture2D texture = CardUtil.LoadTexture(cardbackData.File);
                  string formatId = (cardbackData.Type == CardbackType.Background) ? "reward_tooltip_material" : "reward_tooltip_trim";
                  return tip.SetValues(texture, Localization.GetFormatted(formatId, Localization.Get(cardbackData.Name)));
                });
          }
          break;

        case Rewards.Type.ScheduledWildCard:
          {
            if (!XDebug.Verify(panel.prefabRewardWildTooltip != null))
              return;
            int count = reward.value.iValue;
            CardSet set;
            CardRarity rarity;
            int reserved;
            // Unpacking must succeed and the count must lie in 0..4 inclusive; reserved is
            // unpacked but not used. A count of 0 passes and takes the plural key.
            if (!XDebug.Verify(Rewards.UnpackScheduledWildCard(reward, out set, out rarity, out reserved) && count >= 0 && count <= 4))
              return;
            Vector2 anyScreenPos = new Vector2(+150, 0);
            Vector2 tooltipAnchoredPos = Geometry.TransformPoint(rewardRect, Camera.main, anyScreenPos, panel.TooltipParent);
            TooltipManager<UITooltip>.ShowTooltip(panel.TooltipParent.gameObject, tooltipAnchoredPos, panel.prefabRewardWildTooltip, "wild",
                delegate(UITooltip tooltip) {
                  RewardTooltip tip = tooltip as RewardTooltip;
                  if (!XDebug.Verify(tip != null))
                    return false;
                  Sprite icon = GlobalSingleton<GameDatabase>.Instance.GetWildCardIcon(set, rarity);
                  string countId = (count == 1) ? "reward_tooltip_wild" : "reward_tooltip_wilds";
                  // The rarity name key is built from the enum's integer value, so a rarity whose
                  // value is 2 looks up Rarity2.
                  string rarityName = Localization.Get("Rarity" + (int)rarity);
                  return tip.SetValues(icon, Localization.GetFormatted(countId, rarityName, count));
                });
          }
          break;

        default:
          // Reward types with no case get no tooltip; only their type is logged.
          XDebug.Log(string.Format("OnPointerEnter: {0}", reward.type));
          break;
      }
    }

    /// <summary>
    /// Hides the tooltip under TooltipParent whatever the reward type, even if OnPointerEnter
    /// showed nothing.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
      if (!XDebug.Verify(Panel != null && Panel.TooltipParent != null))
        return;
      TooltipManager<UITooltip>.HideTooltip(Panel.TooltipParent.gameObject);
    }

    /// <summary>
    /// Returns the bound reward, or null when no slug is set, its LevelRewards is null, or
    /// rewardIndex is out of range.
    /// </summary>
    Rewards.Reward getReward()
    {
      if (!XDebug.Verify(slug != null))
        return null;
      Rewards rewards = slug.LevelRewards;
      // With a list of 3 rewards, indexes 0 through 2 pass and 3 or -1 return null.
      if (!XDebug.Verify(rewards != null && rewardIndex >= 0 && rewardIndex < rewards.Count))
        return null;
      return rewards[rewardIndex];
    }
  }
}
