/*
 * Displays the relic icon of a player's path, swaps between normal and hover sprites on pointer
 * enter and exit, and shows a tooltip for the path card while hovered. Init must run first,
 * because it stores the player and finds the Image that SetIcon and the pointer handlers use.
 * SetIcon loads both sprites through LoadIcon, which looks the relic up by GUID and picks the
 * matching sprite from one sprite sheet; the object is deactivated when no icon applies. The
 * tooltip reads the player's current path card, not the card InitTooltipCard parents under
 * CardTooltipTarget.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class PathIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		public Transform CardTooltipTarget;

		public Text Text;

		#region fields

		public const string SpriteSheetPath = "Sprites/pathicons";
		public const string NormalSuffix = "_normal";
		public const string HoverSuffix = "_hover";

		private Player player;
		private Image image;
		private Sprite normal;
		private Sprite hover;

		private PathCard tooltipPathCard;
		#endregion

		#region properties
		/// <summary>
		/// Resolves the path card from the player on each read, returning null before Init or when
		/// the player has no path.
		/// </summary>
		private PathCard PathCard
		{
			get
			{
				if (player == null || player.Path == null)
				{
					return null;
				}

				return player.Path.Card as PathCard;
			}
		}

		public RectTransform PointerHitRect
		{
			get 
			{
				return image?.rectTransform;
			}
		}
		#endregion

		#region public

		public void Init(Player player)
		{
			this.player = player;
			gameObject.SetActive(false);

			XDebug.Verify((image = GetComponentInChildren<Image>()) != null);

			if (XDebug.Verify(Text != null))
			{
				Text.text = "";
			}
		}

		public void InitTooltipCard(PathCard card)
		{
			if (!XDebug.Verify(CardTooltipTarget != null)) { return; }

			// Only the first non-null card is parented and hidden; later calls only change the icon.
			if (tooltipPathCard == null && card != null)
			{
				tooltipPathCard = card;
				tooltipPathCard.transform.SetParent(CardTooltipTarget);
				tooltipPathCard.transform.localPosition = Vector3.zero;
				tooltipPathCard.transform.localRotation = Quaternion.identity;
				tooltipPathCard.transform.localScale = Vector3.one;

				tooltipPathCard.gameObject.SetActive(false);
			}

			if (card != null)
			{
				SetIcon(card.CardGuid);
			}
		}

		public virtual void OnDestroy()
		{
			CardTooltipController.Hide(this, true);
		}

		/// <summary>
		/// The sprite name is the relic's icon name plus the suffix, compared ignoring case; for
		/// icon name "x" and HoverSuffix the sprite sought is "x_hover". Returns null when the
		/// relic has no icon or no sprite matches.
		/// </summary>
		public static Sprite LoadIcon(GUID cardGuid, string suffix = null)
		{
			RelicData relicData = CardDatabase.Instance.Relics.GetRelicData(cardGuid);
			if (!XDebug.Verify(relicData != null)) { return null; }
			if (string.IsNullOrEmpty(relicData.icon))
			{
				return null;
			}

			UnityEngine.Object[] objs = GlobalSingleton<AssetBundleLoader>.Instance.LoadAssetWithSubAssets(SpriteSheetPath);
			string file = relicData.icon + suffix;
			UnityEngine.Object subAsset = Array.Find(objs, s => { return string.Compare(s.name, file, ignoreCase: true) == 0; });
			return subAsset as Sprite;
		}

		public void SetIcon(GUID cardGuid)
		{
			// Invalid GUIDs and default relics get no icon.
			if (!XDebug.Verify(player != null) || cardGuid == GUID.Invalid || CardDatabase.Instance.Relics.IsDefaultRelic(cardGuid))
			{
				gameObject.SetActive(false);
				return;
			}

			normal = LoadIcon(cardGuid, NormalSuffix);
			hover = LoadIcon(cardGuid, HoverSuffix);
			// Both sprites are required because the pointer handlers swap between them.
			if (XDebug.Verify(normal != null && hover != null && image != null))
			{
				image.sprite = normal;
				gameObject.SetActive(true);
			}
			else
			{
				gameObject.SetActive(false);
			}
		}
		#endregion

		#region private
		private void ShowCardTooltip(bool show, bool delay = true, bool lerp = true)
		{
			// Any tooltip this icon already owns is hidden first, so showing again restarts it and
			// a call with show false only hides it.
			CardTooltipController.Hide(this, lerp: lerp);

			PathCard card = PathCard;
			if (show && card != null)
			{
				if (delay)
				{
					CardTooltipController.ShowDelayed(this, CardTooltipTarget, card);
				}
				else
				{
					CardTooltipController.Show(this, CardTooltipTarget, card);
				}
			}
		}
		#endregion
		
		#region IPointerEnterHandler
		// Hover version of sprite.
		public void OnPointerEnter(PointerEventData eventData)
		{
			if (XDebug.Verify(image != null && hover != null))
			{
				image.sprite = hover;
			}

			PathCard card = PathCard;
			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
			{
				ShowCardTooltip(show: true);
			}
		}
		#endregion
		#region IPointerExitHandler
		// Back to normal sprite.
		public void OnPointerExit(PointerEventData eventData)
		{
			if (XDebug.Verify(image != null && normal != null))
			{
				image.sprite = normal;
			}

			PathCard card = PathCard;
			if (card != null && !CardDatabase.Instance.Relics.IsDefaultRelic(card.CardGuid))
			{
				ShowCardTooltip(show: false);
			}
		}
		#endregion
	}
}
