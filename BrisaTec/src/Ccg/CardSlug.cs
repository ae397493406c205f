/*
 * Shows a card as a compact slug row. Init fills in the cost text, rarity bar, burn color and type
 * emblem from CardData and lays out one mana gem per unit of cost. UpdateCount stores a copy count
 * and a phantom flag, and switches the art mask, grayscale and colors only when either of them
 * changes.
 */
using System.Collections.Generic;
using BrisaTec.Util;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
	public class CardSlug : BaseCardSlug
	{
		/// <summary>
		/// Starts at -1 so that the first UpdateCount with a count of zero or more applies its
		/// visuals.
		/// </summary>
		private int count = -1;

		public TextMeshProUGUI CostText;
		public TextMeshProUGUI CountText;
		public Image ManaGem;
		public Image BurnColor;
		public Image CardType;
		public Image Rarity;
		public Image Border;

		public int Count => count;

		public bool Phantom { get; set; }

		public EditorCard EditorCard => Card as EditorCard;

		public override float ArtInverseAspectRatio => GameDatabase.Instance.uiData.SlugArtInverseAspectRatio;

		/// <summary>
		/// Indexed by the total number of gems (0 to 4). Each entry holds offsets from the template
		/// gem's anchored position; for example, two gems sit at +0.14 and -0.14.
		/// </summary>
		private static List<List<Vector2>> GemPositions = new List<List<Vector2>>
		{
			new List<Vector2>(),
			new List<Vector2>{new Vector2(0f, 0f)},
			new List<Vector2>{ new Vector2(0f, .14f), new Vector2(0f, -.14f)},
			new List<Vector2>{ new Vector2(0f, .2f), new Vector2(0f, 0f), new Vector2(0f, -.2f)},
			new List<Vector2>{ new Vector2(0f, .28f), new Vector2(0f, .093333f), new Vector2(0f, -.093333f), new Vector2(0f, -.28f)}
		};

		public override BaseEditorCard InstantiateCard()
		{
			// Returns null when the prefab is missing, instead of instantiating nothing.
			if (!XDebug.Verify(GameDatabase.Instance.prefabs.EditorCard != null))
			{
				return null;
			}

			return Instantiate(GameDatabase.Instance.prefabs.EditorCard, transform, false);
		}

		public override void Init(BaseEditorCard baseCard)
		{
			base.Init(baseCard);

			if (CostText != null)
			{
				// A variable-cost card shows a star in place of its numeric cost.
				CostText.text = CardData.VariableCost ? "☆" : CardData.ConvertedManaCost.ToString();
			}

			initManaGems();

			if (XDebug.Verify(Rarity != null))
			{
				Rarity.sprite = GameDatabase.Instance.uiData.SlugRarityBar[(int)CardData.rarity];
			}

			if (XDebug.Verify(BurnColor != null))
			{
				BurnColor.color = GameDatabase.Instance.uiData.BurnCircleColor[(int)CardData.burn];
			}

			if (XDebug.Verify(CardType != null))
			{
				Sprite sprite = null;
				// An index past the end of the emblem array, or a null sprite, hides the type
				// icon.
				if ((int)CardData.type < GameDatabase.Instance.uiData.CardEmblems.Length)
				{
					sprite = GameDatabase.Instance.uiData.CardEmblems[(int)CardData.type];
				}

				if (sprite != null)
				{
					CardType.gameObject.SetActive(true);
					CardType.sprite = GameDatabase.Instance.uiData.CardEmblems[(int)CardData.type];
				}
				else
				{
					CardType.gameObject.SetActive(false);
				}
			}
		}

		private void initManaGems()
		{
			if (XDebug.Verify(ManaGem != null && Canvas != null))
			{
				var gemCost = CardData.TotalGemCost;

				// A card with no gem cost hides the template gem entirely.
				if (gemCost <= 0)
				{
					ManaGem.gameObject.SetActive(false);
					return;
				}

				// A gem total above four fails verification, and the template keeps its position
				// and sprite.
				if (XDebug.Verify(gemCost < GemPositions.Count))
				{
					var gemPositions = GemPositions[gemCost];

					if (XDebug.Verify(gemPositions != null && gemPositions.Count == gemCost))
					{
						var startPosition = Vector2.zero;
						if (XDebug.Verify(ManaGem.GetComponent<RectTransform>() != null))
						{
							startPosition = ManaGem.GetComponent<RectTransform>().anchoredPosition;
						}
						
						var gemIndex = 0;
						// Walks the mana types in order and places one gem per unit of GetCost.
						// The first gem reuses the template, and the rest are cloned under Canvas.
						// For example, costs of 1 for type 0 and 2 for type 2 give gems at 0.2, 0
						// and -0.2 with the sprites for type 0, type 2 and type 2.
						for (var manaIndex = 0; manaIndex < ManaTypes.ManaTypeCount; manaIndex++)
						{
							for (var i = 0; i < CardData.GetCost(manaIndex); i++)
							{
								Image manaGemInstance = ManaGem;
								if (gemIndex > 0)
								{
									manaGemInstance = Instantiate(ManaGem, Canvas.transform, false);
								}

								if (XDebug.Verify(manaGemInstance.GetComponent<RectTransform>() != null))
								{
									manaGemInstance.GetComponent<RectTransform>().anchoredPosition = startPosition + gemPositions[gemIndex];
								}

								manaGemInstance.sprite = GameDatabase.Instance.uiData.manaSymbols[manaIndex];

								gemIndex++;
							}
						}
					}
				}
			}
		}

		private void OnDestroy()
		{
			onDestroy();
		}

		public override void OnUnzoomed()
		{
			base.OnUnzoomed();
			// EditorCard is null when Card is not an EditorCard.
			if (EditorCard != null)
			{
				EditorCard.HideCount();
			}
		}

		public void UpdateCount(int newCount, bool phantom = false)
		{
			// Skips all the work when neither the count nor the phantom state changed.
			if (count != newCount || Phantom != phantom)
			{
				count = newCount;
				Phantom = phantom;
				CountText.text = count.ToString();
				// A single copy hides the number and uses the mask without the number area. Any
				// other count shows the number.
				if (count == 1)
				{
					CountText.gameObject.SetActive(false);
					if (artMaterialInstance != null)
					{
						artMaterialInstance.SetTexture("_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskSingle);
					}

				}
				else
				{
					CountText.gameObject.SetActive(true);
					if (artMaterialInstance != null)
					{
						artMaterialInstance.SetTexture("_AlphaTex", GameDatabase.Instance.uiData.SlugArtMaskNumber);
					}
				}

				if (artMaterialInstance != null)
				{
					artMaterialInstance.SetFloat("_Grayscale", phantom ? 1.0f : 0.0f);
				}

				// Turning the image off and back on, keeping its previous enabled state, makes it
				// redraw with the changed material values.
				var artEnabled = Art.enabled;
				Art.enabled = false;
				Art.enabled = artEnabled;

				if (XDebug.Verify(Name != null))
				{
					Name.color = (phantom) ? GameDatabase.UiData.SlugNameColorPhantom : GameDatabase.UiData.SlugNameColor;
				}
				if (XDebug.Verify(Border != null))
				{
					Border.color = (phantom) ? GameDatabase.UiData.SlugBorderColorPhantom : GameDatabase.UiData.SlugBorderColor;
				}
			}
		}

		/// <summary>
		/// Left empty, so the slug keeps its size and the base adjustment does not run.
		/// </summary>
		protected override void adjustCardSize(ref Vector3 cardSize)
		{
		}
	}
}
