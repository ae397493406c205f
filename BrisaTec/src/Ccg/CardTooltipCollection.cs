/*
 * Builds a scrollable stack of tooltip entries for one card and places that stack beside the card
 * on screen. The entries cover energy, keyword effects, abilities with their awaken and addition
 * tooltips, and previews of referenced cards. Show and Update hand TooltipManager a callback, and
 * that callback runs Init on the spawned collection. Init clears old entries, computes the icon
 * gutter, builds entries in createTooltips and stacks them in positionTooltips. SetBias then
 * sizes, scales, reparents and places the panel using the cardobj, positionHint and fullZoom
 * values stored by Init. HasTooltips repeats the creation filters without creating anything, and
 * ComputeExtents runs the same build on a shared template only to measure size and scale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg {
	/// <summary>
	/// A UITooltip whose children are ICardTooltip entries under ScrollRect.content. The tooltips
	/// list holds every instantiated entry, and clear destroys them before each rebuild.
	/// </summary>
	public class CardTooltipCollection : UITooltip, IRefreshText {
		/// <summary>
		/// Vertical gap that positionTooltips inserts between consecutive entries. No gap is added
		/// before the first entry.
		/// </summary>
		public float Spacing = 10f;
		public CanvasGroup CanvasGroup;
		public ScrollRect ScrollRect;
		/// <summary>
		/// Activated when the panel height is cut short, either by a positionHint height or by the
		/// minimum-scaling clamp, but not in full zoom. clear hides it again.
		/// </summary>
		public GameObject PageBreak;
		public Margin Margins;
		public CardTooltip TooltipPrefab;
		public CardTooltipCard TooltipCardPrefab;
		public CardTooltipCard TooltipRelicCardPrefab;
		public CardTooltip TooltipCardTextPrefab;
		public CardTooltip TooltipCardTagsPrefab;
		public CardTooltipModifiers TooltipCardModifiersPrefab;

		/// <summary>
		/// Key passed to TooltipManager so that show, update, hide and visibility queries address
		/// only this kind of tooltip.
		/// </summary>
		public static string Style = "card";

		public bool IsEditor => isEditor;
		public bool IsFullZoom => fullZoom;

		private bool isEditor;
		private bool hasGutter;
		private bool fullZoom;
		/// <summary>
		/// True only while computeExtents builds on the template. createTooltipCard then skips
		/// initialising card previews.
		/// </summary>
		private bool computeExtentsOnly;
		private CardTooltipPosition positionHint;
		/// <summary>
		/// Null during computeExtents. isRevealedToLocalPlayer treats a null object as revealed,
		/// and getPositionRelativeToCard refuses to place the panel without it.
		/// </summary>
		private GameObject cardobj;
		private GUID cardguid;
		/// <summary>
		/// Room the root rect takes beyond the content width and the viewport height, each clamped
		/// at 0. positionTooltips recomputes it, and resize adds margins.y to the content height
		/// again.
		/// </summary>
		private Vector2 margins;
		/// <summary>
		/// Local y of the panel's top edge, set during placement. resize keeps this edge fixed by
		/// setting localPosition.y to anchorY - height * scale / 2.
		/// </summary>
		private float anchorY;
		private List<ICardTooltip> tooltips = new List<ICardTooltip>();
		private Coroutine resizeCoroutine;

		/// <summary>
		/// Returns false and shows nothing if the manager is not instantiated, the prefab is
		/// missing, or HasTooltips finds nothing. Otherwise it queues the tooltip and returns true
		/// before Init has run.
		/// </summary>
		public static bool Show( GameObject go, CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom = false, CardTooltipPosition positionHint = null, Func<CardTooltipCollection, bool> customTooltipFunc = null ) {
			if( !XDebug.Verify(
				TooltipManager<UITooltip>.IsInstantiated &&
				GameDatabase.Instance.prefabs.CardTooltipCollection != null )
			)
				return false;

			if( !HasTooltips( go, carddata, abilities, energy, isEditor, customTooltipFunc ) )
				return false;

			// Full zoom opens at once; otherwise the configured hover delay applies.
			float delay = fullZoom ? 0f : GameDatabase.UiData.CardTooltipDelay;
			// The lambda runs after the delay, so it captures this clone rather than the caller's
			// abilities object.
			abilities = abilities.Clone();

			TooltipManager<UITooltip>.ShowTooltipEx( go, Vector2.zero, GameDatabase.Instance.prefabs.CardTooltipCollection, Style, delay, ( tt ) => {
				return setTooltipValues( go, tt as CardTooltipCollection, carddata, abilities, energy, isEditor, fullZoom, positionHint, customTooltipFunc );
			} );

			return true;
		}


		/// <summary>
		/// Measures the panel without showing it, by building on the manager's shared template. On
		/// failure the outputs keep their defaults: zero size, scale 1, zero anchored height and
		/// zero spacing. The anchored height and scale parallel the anchoredHeight and tooltipScale
		/// fields that getPositionRelativeToCard reads from a CardTooltipPosition.
		/// </summary>
		public static bool ComputeExtents( CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom, Func<CardTooltipCollection, bool> customTooltipFunc, out Vector2 size, out float anchoredHeight, out float scale, out float spacing ) {
			size = Vector2.zero;
			scale = 1f;
			anchoredHeight = 0f;
			spacing = 0f;

			if( !XDebug.Verify( TooltipManager<UITooltip>.IsInstantiated ) )
				return false;

			CardTooltipCollection tooltipCollectionTemplate = TooltipManager<UITooltip>.Instance.GetOrCreateCardTooltipCollectionTemplate();

			if( !XDebug.Verify(tooltipCollectionTemplate != null ) )
				return false;
			
			return tooltipCollectionTemplate.computeExtents( carddata, abilities, energy, isEditor, fullZoom, customTooltipFunc,
				ref size, ref anchoredHeight, ref scale, ref spacing );
		}

		/// <summary>
		/// Rebuilds the contents of the tooltip already shown for go. If HasTooltips reports
		/// nothing, it returns and leaves the current tooltip as it is.
		/// </summary>
		public static void Update( GameObject go, CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom, CardTooltipPosition positionHint = null, Func<CardTooltipCollection, bool> customTooltipFunc = null ) {
			if( !HasTooltips( go, carddata, abilities, energy, false, customTooltipFunc ) )
				return;

			if( !XDebug.Verify( TooltipManager<UITooltip>.IsInstantiated ) )
				return;

			abilities = abilities.Clone();

			TooltipManager<UITooltip>.UpdateTooltip( go, Vector2.zero, Style, ( tt ) => {
				return setTooltipValues( go, tt as CardTooltipCollection, carddata, abilities, energy, isEditor, fullZoom, positionHint, customTooltipFunc );
			} );
		}

		/// <summary>
		/// The as cast yields null when the manager supplies a UITooltip of another type, and false
		/// is returned in that case.
		/// </summary>
		private static bool setTooltipValues( GameObject go, CardTooltipCollection tooltipCollection, CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom, CardTooltipPosition positionHint, Func<CardTooltipCollection, bool> customTooltipFunc ) {
			if( go == null || tooltipCollection == null )
				return false;

			return tooltipCollection.Init( go, carddata, abilities, energy, isEditor, fullZoom, positionHint, customTooltipFunc );
		}

		public static void Hide( GameObject go ) {
			TooltipManager<UITooltip>.HideTooltip( go );
		}

		/// <summary>
		/// Hides every tooltip shown under Style, whichever object it belongs to.
		/// </summary>
		public static void HideAll() {
			TooltipManager<UITooltip>.HideAll( Style );
		}

		public static bool IsTooltipVisible( GameObject go ) {
			return TooltipManager<UITooltip>.IsTooltipVisible( go, Style );
		}

		/// <summary>
		/// Answers whether Init would produce any entry, stopping at the first hit and creating no
		/// objects. customTooltipFunc is probed here with a null argument, while createTooltips
		/// passes the real collection. A custom function must therefore accept null and return true
		/// when it would add entries.
		/// </summary>
		public static bool HasTooltips( GameObject go, CardData carddata, SAbilities abilities, int energy, bool isEditor, Func<CardTooltipCollection, bool> customTooltipFunc = null ) {
			if( customTooltipFunc != null && customTooltipFunc( null ) )
				return true;

			// The energy entry needs a card with energy and a non-negative value, so passing a
			// negative energy suppresses it.
			if( carddata.HasEnergy && energy >= 0 ) {
				if( isRevealedToLocalPlayer( go ) ) {
					CardAbilityData energyAbility = CardAbilityDatabase.Instance.Energy;
					if( XDebug.Verify( energyAbility != null ) && !string.IsNullOrEmpty( energyAbility.tooltip ) ) {
						if( ClientController.Instance.GetShowAbilityTooltip( energyAbility.guid ) )
							return true;
					}
				}
			}

			// Created lazily by hasTooltip through ref. A guid that a keyword or an earlier
			// ability has already claimed is not counted again.
			HashSet<GUID> createdGuids = null;

			var visibleEffectFlags = getVisibleEffectFlags( carddata, abilities, isEditor );

			foreach( var keyword in CardEffect.KeywordList ) {
				if( !ClientController.Instance.GetShowAbilityTooltip( keyword.data.guid ) ) {
					continue;
				}
				// A keyword whose effect carries a non-zero cached value gets that value as its
				// only input. For example, a cached 3 becomes inputValues {"3"} on the dummy
				// ability.
				int cachedValue = 0;
				if( hasKeyword( keyword, carddata, abilities, visibleEffectFlags, ref cachedValue ) ) {
					string[] inputValues = null;
					if( cachedValue != 0 ) {
						inputValues = new string[1] { cachedValue.ToString() };
					}
					if( hasTooltip( ref createdGuids, CreateDummyAbility( keyword.data, inputValues ) ) )
						return true;
				}
			}

			// Skips abilities that are dead, hidden from the local player (the editor sees all),
			// or switched off in the client's tooltip settings.
			foreach( var ability in abilities.GetAbilities( carddata ) ) {
				if( !ability.IsAlive )
					continue;

				if( !isEditor && !Player.IsAbilityRevealedToLocalPlayer( ability ) )
					continue;

				if( !ClientController.Instance.GetShowAbilityTooltip( ability.Data.guid ) )
					continue;

				// Counts even without tooltip text, because createTooltips adds a card preview for
				// any ability that names a card tooltip.
				if( ability.Data.CardTooltipGuid != GUID.Invalid )
					return true;

				if( hasTooltip( ref createdGuids, ability ) )
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns true only if at least one entry was created. clear runs first, so a reused
		/// instance drops its earlier entries. cardobj and isEditor are assigned before hasIcon
		/// because hasIcon reads both fields. hasGutter must be known before createTooltips because
		/// each entry's Init receives it.
		/// </summary>
		public bool Init( GameObject cardobj, CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom, CardTooltipPosition positionHint, Func<CardTooltipCollection, bool> customTooltipFunc ) {
			if( !XDebug.Verify( carddata != null && ScrollRect != null ) )
				return false;

			clear();

			this.cardobj = cardobj;
			this.cardguid = carddata.guid;
			this.isEditor = isEditor;
			this.hasGutter = hasIcon( carddata, abilities, energy );
			this.fullZoom = fullZoom;
			this.positionHint = positionHint;
			this.computeExtentsOnly = false;

			createTooltips( carddata, abilities, energy, customTooltipFunc );

			positionTooltips();

			// Interaction and raycast blocking are on only in full zoom, so a hover tooltip lets
			// pointer events pass through to what lies beneath.
			if( CanvasGroup != null ) {
				CanvasGroup.interactable = fullZoom;
				CanvasGroup.blocksRaycasts = fullZoom;
			}

			return tooltips != null && tooltips.Count > 0;
		}

		/// <summary>
		/// Same build order as Init, but on the template with no card object, so the energy reveal
		/// check passes. After stacking, computeTooltipSizeAndScaling derives the size and scale.
		/// The entries stay on the template until the next clear.
		/// </summary>
		private bool computeExtents( CardData carddata, SAbilities abilities, int energy, bool isEditor, bool fullZoom, Func<CardTooltipCollection, bool> customTooltipFunc, ref Vector2 tooltipSize, ref float anchoredHeight, ref float tooltipScaling, ref float tooltipSpacing ) {
			clear();

			this.cardobj = null;
			this.cardguid = carddata.guid;
			this.isEditor = isEditor;
			this.fullZoom = fullZoom;
			this.hasGutter = hasIcon( carddata, abilities, energy );
			this.computeExtentsOnly = true;

			createTooltips( carddata, abilities, energy, customTooltipFunc );

			positionTooltips();

			computeTooltipSizeAndScaling( out tooltipSize, out anchoredHeight, out tooltipScaling, out tooltipSpacing );

			return true;
		}

		/// <summary>
		/// Stacks entries top to bottom by offset. Each entry's height comes from CalculateHeight
		/// at the content width. With heights 40 and 60 and Spacing 10, the entries sit at 0 and 50
		/// and the content height is 110. The root rect is then 110 + margins.y. Null entries are
		/// skipped and add no spacing.
		/// </summary>
		private void positionTooltips() {
			if( !XDebug.Verify(
				ScrollRect != null &&
				ScrollRect.viewport != null &&
				ScrollRect.content != null )
			)
				return;

			// margins is measured from the root and viewport sizes before the root is resized
			// below.
			margins = Vector2.zero;

			RectTransform rectTransform = GetComponent<RectTransform>();
			Rect viewportRect = ScrollRect.viewport.rect;
			Rect contentRect = ScrollRect.content.rect;

			float contentWidth = ScrollRect.content.rect.width;

			if( rectTransform != null ) {
				margins = new Vector2(
					XMath.Max( rectTransform.rect.width - contentWidth, 0f ),
					XMath.Max( rectTransform.rect.height - viewportRect.height, 0f )
				);
			}

			bool first = true;
			float yPosition = 0f;
			foreach( var tooltip in tooltips ) {
				if( tooltip != null ) {
					float height = tooltip.CalculateHeight( contentWidth );

					if( !first ) {
						yPosition += Spacing;
					}

					tooltip.SetPositionAndHeight( yPosition, height );

					yPosition += height;
					first = false;
				}
			}

			ScrollRect.content.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, yPosition );

			if( rectTransform != null ) {
				rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, yPosition + margins.y );
			}
		}

		/// <summary>
		/// Defers the height check to the end of the frame, after UI layout has settled.
		/// </summary>
		public void Resize() {
			this.SafeStartSingleCoroutine( ref resizeCoroutine, resize() );
		}

		/// <summary>
		/// If content height plus margins already matches the panel height, nothing changes. A
		/// shorter height is applied directly. A taller one is applied only at scale 1 or more and
		/// when canvas coordinates are available. In every change the top edge stays at anchorY.
		/// </summary>
		private IEnumerator resize() {
			yield return new WaitForEndOfFrame();

			RectTransform rectTransform = GetComponent<RectTransform>();
			Rect contentRect = ScrollRect.content.rect;
			Rect rect = rectTransform.rect;
			Vector3 pos = rectTransform.localPosition;
			float scale = rectTransform.localScale.x;

			if( XMath.Approximately( contentRect.height + margins.y, rectTransform.rect.height ) )
				yield break;

			float newHeight = contentRect.height + margins.y;

			if( newHeight <= rectTransform.rect.height ) {
				rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, newHeight );
				rectTransform.localPosition = new Vector2( pos.x, anchorY - newHeight * scale / 2f );
			} else if( rectTransform.localScale.x >= 1f && TooltipManager<UITooltip>.Instance.GetCanvasCoordinates(
				out Vector2 pivot,
				out Vector2 anchorTopLeft,
				out float totalWidth,
				out float totalHeight ) ) {

				// The cap is measured down to the y of the second value from GetCanvasCoordinates,
				// which getPositionRelativeToCard uses as the lower bound. With pos.y 100, rect
				// height 200, bound -300 and scale 1, the cap is (100 + 100 + 300) / 1 = 500.
				float halfHeight = rect.height / 2f;
				float top = anchorTopLeft.y;
				float anchorBottom = ( pos.y + halfHeight - top ) / scale;
				
				newHeight = newHeight < anchorBottom ? newHeight : anchorBottom;

				rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, newHeight );
				rectTransform.localPosition = new Vector2( pos.x, anchorY - newHeight * scale / 2f );
			}
		}

		/// <summary>
		/// Entry order, which is also stacking order, runs as follows. The custom function comes
		/// first and may add entries through the public Create methods. Then come energy, keywords
		/// and abilities, each ability followed by its awaken and addition tooltips. Card previews
		/// come last.
		/// </summary>
		private void createTooltips( CardData carddata, SAbilities abilities, int energy, Func<CardTooltipCollection, bool> customTooltipFunc ) {
			if( customTooltipFunc != null ) {
				customTooltipFunc( this );
			}

			GameDatabase.UIData uiData = GameDatabase.Instance.uiData;

			List<GUID> cardTooltipGuids = null;

			if( carddata.HasEnergy && energy >= 0 ) {
				if( isRevealedToLocalPlayer( cardobj ) ) {
					if( XDebug.Verify( TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null ) ) {
						CardAbilityData energyAbility = CardAbilityDatabase.Instance.Energy;
						if( XDebug.Verify( energyAbility != null ) && !string.IsNullOrEmpty( energyAbility.tooltip ) ) {
							if( ClientController.Instance.GetShowAbilityTooltip( energyAbility.guid ) ) {
								// The energy text is formatted with the current energy value and
								// shown with the creature energy icon.
								CreateTooltip( Localization.Get( "Energy" ), Localization.GetFormatted( "EnergyTooltip", energy ), uiData.CreatureEnergyIcon );
							}
						}
					}
				}
			}

			var visibleEffectFlags = getVisibleEffectFlags( carddata, abilities, isEditor );

			// Shared by the keyword and ability loops, so a guid reached by both yields one entry.
			var createdGuids = new HashSet<GUID>();

			foreach( var keyword in CardEffect.KeywordList ) {
				if( !ClientController.Instance.GetShowAbilityTooltip( keyword.data.guid ) )
					continue;

				int cachedValue = 0;
				if( hasKeyword( keyword, carddata, abilities, visibleEffectFlags, ref cachedValue ) ) {
					string[] inputValues = null;
					if( cachedValue != 0 ) {
						inputValues = new string[1] { cachedValue.ToString() };
					}
					createTooltip( createdGuids, CreateDummyAbility( keyword.data, inputValues ) );
				}
			}

			foreach( var ability in abilities.GetAbilities( carddata ) ) {
				if( !ability.IsAlive )
					continue;

				if( !isEditor && !Player.IsAbilityRevealedToLocalPlayer( ability ) )
					continue;

				if( !ClientController.Instance.GetShowAbilityTooltip( ability.Data.guid ) )
					continue;

				// Referenced card guids are de-duplicated here, and their previews are created
				// after all text entries so they sit at the bottom of the stack.
				if( ability.Data.CardTooltipGuid != GUID.Invalid ) {
					XList.AddIfNotContains( XList.GetAndCreateIfNull( ref cardTooltipGuids ), ability.Data.CardTooltipGuid );
				}
				createTooltip( createdGuids, ability );
			}

			if( cardTooltipGuids != null ) {
				foreach( var guid in cardTooltipGuids ) {
					createTooltipCard( guid );
				}
			}
		}

		/// <summary>
		/// Note: has the side-effect of updating createdGuids
		/// </summary>
		private static bool hasTooltip( ref HashSet<GUID> createdGuids, SCardAbility ability ) {
			// The guid is marked before its text is checked, so a second visit returns false.
			// Without text, the awaken tooltip is checked once, then each unseen and enabled
			// addition is checked recursively as a dummy ability, so additions of additions are
			// followed too. An unknown addition guid logs a warning and is skipped.
			if( XHashSet.NotNullAndContains( ref createdGuids, ability.Data.guid ) )
				return false;

			XHashSet.GetOrCreate( ref createdGuids ).Add( ability.Data.guid );

			if( !string.IsNullOrEmpty( ability.Data.tooltip ) )
				return true;

			if( ability.Data.IsAwaken ) {
				CardAbilityData awaken = CardAbilityDatabase.Instance.Awaken;
				if( XDebug.Verify( awaken != null ) && !XHashSet.NotNullAndContains( ref createdGuids, awaken.guid ) ) {
					XHashSet.GetOrCreate( ref createdGuids ).Add( awaken.guid );
					if( ClientController.Instance.GetShowAbilityTooltip( awaken.guid ) ) {
						if( !string.IsNullOrEmpty( awaken.tooltip ) )
							return true;
					}
				}
			}

			if( ability.Data.tooltipAdditionGuids != null ) {
				foreach( var tooltipAdditionGuid in ability.Data.tooltipAdditionGuids ) {
					if( !XHashSet.NotNullAndContains( ref createdGuids, tooltipAdditionGuid.Guid ) ) {
						if( ClientController.Instance.GetShowAbilityTooltip( tooltipAdditionGuid.Guid ) ) {
							CardAbilityData abilityData;
							if( CardAbilityDatabase.Instance.byguid.TryGetValue( tooltipAdditionGuid.Guid, out abilityData ) ) {
								if( hasTooltip( ref createdGuids, CreateDummyAbility( abilityData, tooltipAdditionGuid.Values ) ) )
									return true;
							} else {
								XDebug.LogWarning( "In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipAdditionGuid.Guid );
							}
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Lets a custom tooltip function append a plain entry. It needs ScrollRect to be set,
		/// which Init verifies, and it aligns with hasGutter as computed for this build.
		/// </summary>
		public void CreateTooltip( string title, string text, Sprite icon = null ) {
			var tooltip = GameObject.Instantiate( TooltipPrefab, ScrollRect.content, false );

			if( XDebug.Verify( tooltip != null ) ) {
				tooltip.Init( title, text, icon, hasGutter );
				tooltips.Add( tooltip );
			}
		}

		public void CreateCardTextTooltip( string title, string text, Sprite icon = null ) {
			var tooltip = GameObject.Instantiate( TooltipCardTextPrefab, ScrollRect.content, false );

			if( XDebug.Verify( tooltip != null ) ) {
				tooltip.Init( title, text, icon, hasGutter );
				tooltips.Add( tooltip );
			}
		}

		public void CreateCardTagsTooltip( string title, string text, Sprite icon = null ) {
			var tooltip = GameObject.Instantiate( TooltipCardTagsPrefab, ScrollRect.content, false );

			if( XDebug.Verify( tooltip != null ) ) {
				tooltip.Init( title, text, icon, hasGutter );
				tooltips.Add( tooltip );
			}
		}

		/// <summary>
		/// Unlike the other creators, this passes the collection itself to the entry's Init along
		/// with the list of modifier name and guid pairs.
		/// </summary>
		public void CreateModifiersTooltip( string title, List<STuple<string, GUID>> modifiers ) {
			var tooltip = GameObject.Instantiate( TooltipCardModifiersPrefab, ScrollRect.content, false );

			if( XDebug.Verify( tooltip != null ) ) {
				tooltip.Init( this, title, modifiers );
				tooltips.Add( tooltip );
			}
		}

		/// <summary>
		/// Each guid produces at most one entry per build. The awaken guid and each addition guid
		/// are marked before the show-setting check, so a hidden awaken or addition is not
		/// reconsidered by later abilities. Additions are built as dummy abilities from their data
		/// and configured values.
		/// </summary>
		private void createTooltip( HashSet<GUID> createdGuids, SCardAbility ability ) {
			if( !createdGuids.Contains( ability.Data.guid ) ) {
				createdGuids.Add( ability.Data.guid );
				createTooltip( ability );

				if( ability.Data.IsAwaken ) {
					CardAbilityData awaken = CardAbilityDatabase.Instance.Awaken;
					if( XDebug.Verify( awaken != null ) ) {
						createdGuids.Add( awaken.guid );
						if( ClientController.Instance.GetShowAbilityTooltip( awaken.guid ) ) {
							createTooltip( CreateDummyAbility( awaken, null ) );
						}
					}
				}

				if( ability.Data.tooltipAdditionGuids != null ) {
					foreach( var tooltipAdditionGuid in ability.Data.tooltipAdditionGuids ) {
						if( !createdGuids.Contains( tooltipAdditionGuid.Guid ) ) {
							createdGuids.Add( tooltipAdditionGuid.Guid );
							if( ClientController.Instance.GetShowAbilityTooltip( tooltipAdditionGuid.Guid ) ) {
								CardAbilityData abilityData;
								if( CardAbilityDatabase.Instance.byguid.TryGetValue( tooltipAdditionGuid.Guid, out abilityData ) ) {
									createTooltip( CreateDummyAbility( abilityData, tooltipAdditionGuid.Values ) );
								} else {
									XDebug.LogWarning( "In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipAdditionGuid.Guid );
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Abilities with empty tooltip text produce no entry here, though the caller still
		/// processes their awaken and additions.
		/// </summary>
		private void createTooltip( SCardAbility ability ) {
			if( !string.IsNullOrEmpty( ability.Data.tooltip ) ) {
				if( XDebug.Verify( TooltipPrefab != null && ScrollRect != null && ScrollRect.content != null ) ) {
					var tooltip = GameObject.Instantiate( TooltipPrefab, ScrollRect.content, false );
					if( XDebug.Verify( tooltip != null ) ) {
						tooltip.Init( ability, hasGutter );
						tooltips.Add( tooltip );
					}
				}
			}
		}

		/// <summary>
		/// An unknown card guid fails the check and adds nothing. During measurement the preview is
		/// not initialised but is still added to the list, so it takes part in layout.
		/// </summary>
		private void createTooltipCard( GUID cardguid ) {
			if( !XDebug.Verify( TooltipCardPrefab != null && ScrollRect != null && ScrollRect.content != null ) )
				return;

			var card = CardDatabase.Instance.GetCardData( cardguid );
			if( !XDebug.Verify( card != null ) )
				return;

			var tooltipCard = GameObject.Instantiate( TooltipCardPrefab, ScrollRect.content, false );
			if( XDebug.Verify( tooltipCard != null ) ) {
				if( !computeExtentsOnly ) {
					tooltipCard.Init( card );
				}

				tooltips.Add( tooltipCard );
			}
		}

		/// <summary>
		/// A null object, or one without a Card component, counts as revealed. Otherwise the card's
		/// revealed stealth flags decide.
		/// </summary>
		private static bool isRevealedToLocalPlayer( GameObject go ) {
			bool ret = true;

			if( go != null ) {
				Card card = go.GetComponent<Card>();
				if( card != null ) {
					ret = Player.IsRevealedToLocalPlayer( card.RevealedStealthFlags );
				}
			}

			return ret;
		}

		// Optimized version for figuring out if we need icons or not
		private bool hasIcon( CardData carddata, SAbilities abilities, int energy ) {
			// Returns true on the first icon found among the energy ability, the shown keywords,
			// and each live visible ability together with its addition data. Entries then reserve
			// a gutter so their text lines up.
			if( carddata.HasEnergy && energy >= 0 ) {
				if( isRevealedToLocalPlayer( cardobj ) ) {
					CardAbilityData energyAbility = CardAbilityDatabase.Instance.Energy;
					if( XDebug.Verify( energyAbility != null ) && !string.IsNullOrEmpty( energyAbility.tooltip ) && CardAbilities.GetAbilityIcon( energyAbility, true ) != null ) {
						if( ClientController.Instance.GetShowAbilityTooltip( energyAbility.guid ) ) {
							return true;
						}
					}
				}
			}

			var visibleEffectFlags = getVisibleEffectFlags( carddata, abilities, isEditor );

			foreach( var keyword in CardEffect.KeywordList ) {
				if( !ClientController.Instance.GetShowAbilityTooltip( keyword.data.guid ) )
					continue;
				int value = 0;
				if( hasKeyword( keyword, carddata, abilities, visibleEffectFlags, ref value ) && CardAbilities.GetAbilityIcon( keyword.data, true ) != null ) {
					return true;
				}
			}

			foreach( var ability in abilities.GetAbilities( carddata ) ) {
				if( !ability.IsAlive )
					continue;

				if( !isEditor && !Player.IsAbilityRevealedToLocalPlayer( ability ) )
					continue;

				if( CardAbilities.GetAbilityIcon( ability.Data, true ) != null ) {
					return true;
				}

				if( ability.Data.tooltipAdditionGuids != null ) {
					foreach( var tooltipAdditionGuid in ability.Data.tooltipAdditionGuids ) {
						CardAbilityData abilityData;
						if( CardAbilityDatabase.Instance.byguid.TryGetValue( tooltipAdditionGuid.Guid, out abilityData ) && CardAbilities.GetAbilityIcon( abilityData, true ) != null ) {
							return true;
						}
					}
				}
			}

			return false;
		}
		/// <summary>
		/// The editor sees every effect flag; play mode sees only the flags that CardAbilities
		/// reports as visible.
		/// </summary>
		private static CardEffectFlagSet getVisibleEffectFlags( CardData carddata, SAbilities abilities, bool isEditor ) {
			if( isEditor ) {
				return abilities.GetEffectFlags( carddata );
			} else {
				return CardAbilities.VisibleCardEffectFlags( abilities, carddata );
			}
		}

		/// <summary>
		/// A keyword is defined by its first effect's flags and cache index. If both are None, it
		/// never matches. A non-zero cached value matches even when the flag is hidden. For
		/// example, a cache of 2 returns true and sets cachedValue to 2. Otherwise a match needs
		/// overlap with the visible flags, and cachedValue is left untouched when there is no cache
		/// index.
		/// </summary>
		private static bool hasKeyword( CardEffect.KeywordData keywordData, CardData carddata, SAbilities abilities, CardEffectFlagSet visibleEffectFlags, ref int cachedValue ) {
			var keywordFlags = keywordData.data.effects[0].Effect.Flags;
			var keywordCacheIndex = keywordData.data.effects[0].Effect.CacheIndex;

			if( keywordFlags == CardEffectFlagSet.None && keywordCacheIndex == CardEffect.EffectCache.None ) {
				return false;
			}

			bool hasEffectKeyword = ( visibleEffectFlags & keywordFlags ).HasAnyFlags;

			if( keywordCacheIndex != CardEffect.EffectCache.None ) {
				cachedValue = abilities.GetCachedValue( carddata, keywordCacheIndex );
				if( cachedValue != 0 ) {
					return true;
				}
			}

			return hasEffectKeyword;
		}

		/// <summary>
		/// Wraps ability data in an SCardAbility attached to no card (GUID.Invalid, no owner
		/// object, no flags) so it can drive tooltip creation. Each input string becomes one
		/// AbilityValue, and null input gives an empty array.
		/// </summary>
		public static SCardAbility CreateDummyAbility( CardAbilityData abilityData, string[] inputValues ) {
			AbilityValue[] values;
			if( inputValues != null ) {
				values = new AbilityValue[inputValues.Length];
				for( int i = 0; i < inputValues.Length; i++ ) {
					values[i] = new AbilityValue( inputValues[i] );
				}
			} else {
				values = new AbilityValue[0];
			}

			return new SCardAbility( abilityData, GUID.Invalid, null, SCardAbility.Flags.None, values, uint.MaxValue );
		}

		/// <summary>
		/// The passed bias is ignored. Bias is replaced by the card-relative position, and the
		/// panel is sized, scaled and reparented as a side effect.
		/// </summary>
		public override void SetBias( Vector3 bias ) {
			Bias = getPositionRelativeToCard();
		}

		/// <summary>
		/// With a positionHint, the precomputed height, scale and position are applied as given.
		/// For example, pos.y 0, height 400 and scale 0.5 give anchorY 100. Otherwise the card's
		/// corners are projected into canvas space, and the panel is scaled and placed beside the
		/// card within the canvas bounds. The method returns zero wherever a required object is
		/// missing.
		/// </summary>
		private Vector3 getPositionRelativeToCard() {
			if( !XDebug.Verify( TooltipManager<UITooltip>.IsInstantiated && cardobj != null && transform != null ) )
				return Vector3.zero;

			var rectTransform = transform.GetComponent<RectTransform>();
			if( !XDebug.Verify( rectTransform != null ) )
				return Vector3.zero;

			if( positionHint != null ) {
				if( positionHint.anchoredHeight > 0f ) {
					rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, positionHint.anchoredHeight );
					if( PageBreak != null && !fullZoom ) {
						PageBreak.SetGameObjectActive( true );
					}
				}
				rectTransform.localScale = new Vector3( positionHint.tooltipScale, positionHint.tooltipScale, positionHint.tooltipScale );
				rectTransform.localPosition = positionHint.tooltipPos;
				anchorY = positionHint.tooltipPos.y + positionHint.anchoredHeight * positionHint.tooltipScale / 2f;
				return positionHint.tooltipPos;
			}

			Vector2 anchorTopLeft;
			Vector2 anchorBottomRight;
			float totalWidth;
			float totalHeight;
			if( !TooltipManager<UITooltip>.Instance.GetCanvasCoordinates( out anchorTopLeft, out anchorBottomRight, out totalWidth, out totalHeight ) )
				return Vector3.zero;

			var carddata = CardDatabase.Instance.GetCardData( cardguid );

			Transform tform = null;
			if( XDebug.Verify( cardobj != null ) ) {
				if( !XDebug.Verify( carddata != null && ( tform = cardobj.transform ) != null ) ) {
					return Vector3.zero;
				}
			} else {
				return Vector3.zero;
			}

			Vector3 cardBottomRight;
			Vector3 cardTopLeft;
			CardPositioning.GetCardCorners( carddata, tform.position, tform.rotation, tform.lossyScale, out cardTopLeft, out cardBottomRight );

			Camera camera;
			// The panel goes to the canvas of the card's layer, converted through that canvas's
			// camera.
			if( cardobj.layer == Layers.AboveOverlay ) {
				camera = TooltipManager<UITooltip>.Instance.AboveOverlayCamera;
				transform.SetParent( TooltipManager<UITooltip>.Instance.AboveOverlayCanvasContent );
				SetLayerRecursively( Layers.AboveOverlay );
			} else {
				camera = TooltipManager<UITooltip>.Instance.DefaultCamera;
				transform.SetParent( TooltipManager<UITooltip>.Instance.DefaultCanvasContent );
				SetLayerRecursively( Layers.Default );
			}
			// Conversion runs after SetParent because worldToLocal maps into the current parent's
			// rect.
			cardBottomRight = worldToLocal( camera, cardBottomRight );
			cardTopLeft = worldToLocal( camera, cardTopLeft );

			float cardWidth = XMath.Max( cardBottomRight.x - cardTopLeft.x, 0f );
			float cardHeight = XMath.Max( cardBottomRight.y - cardTopLeft.y, 0f );

			// Placement is abandoned unless the projected card is more than 10 units in each
			// direction.
			if( !XDebug.Verify( cardWidth > 10f && cardHeight > 10f ) )
				return Vector3.zero;

			// Here is a worked case: with totalHeight 800 and tooltipHeight 1000 at scaling 1,
			// scaling becomes 0.8. If the minimum is 0.9, the panel height is cut to 800 / 0.9 ≈
			// 889 at scale 0.9, and the page break is shown. In full zoom the minimum is 1.
			float scaling = fullZoom ? GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;
			float tooltipWidth = rectTransform.rect.width * scaling;
			float tooltipHeight = rectTransform.rect.height * scaling;
			Vector3 newPosition = Vector3.zero;

			if( tooltipHeight > totalHeight ) {
				scaling = scaling * ( totalHeight / tooltipHeight );
				float minScaling = fullZoom ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
				if( scaling < minScaling ) {
					rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, totalHeight / minScaling );
					if( PageBreak != null && !fullZoom ) {
						PageBreak.SetGameObjectActive( true );
					}
					scaling = minScaling;
				}
				tooltipWidth = rectTransform.rect.width * scaling;
				tooltipHeight = rectTransform.rect.height * scaling;
			}

			rectTransform.localScale = new Vector3( scaling, scaling, scaling );

			// The panel's top is aligned with cardBottomRight.y, the larger y of the two projected
			// corners. It is pushed up if its bottom would pass the second bound's y, and hung
			// from the first bound's y if the card sits above it.
			if( cardBottomRight.y - tooltipHeight < anchorBottomRight.y )
				newPosition.y = anchorBottomRight.y + tooltipHeight / 2f;
			else if( cardBottomRight.y > anchorTopLeft.y )
				newPosition.y = anchorTopLeft.y - tooltipHeight / 2f;
			else
				newPosition.y = cardBottomRight.y - tooltipHeight / 2f;

			float spacing = fullZoom ? GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;

			// The panel goes to the right of the card when it fits before the first bound's x,
			// else to the left when it clears the second bound's x.
			if( cardBottomRight.x + spacing + tooltipWidth <= anchorTopLeft.x )
				newPosition.x = cardBottomRight.x + spacing + tooltipWidth / 2f;
			else if( cardTopLeft.x - spacing - tooltipWidth >= anchorBottomRight.x )
				newPosition.x = cardTopLeft.x - spacing - tooltipWidth / 2f;
			else {
				// Try and fit the tooltip in
				float rightFit = anchorTopLeft.x - cardBottomRight.x - spacing;
				// When neither side fits, the scale becomes the larger room divided by the current
				// scaled width, but not below 0.5. That value replaces the earlier scale. For
				// example, rightFit 300, leftFit 200 and width 400 give a ratio of 0.75. The
				// vertical position is then redone for the new height, and the panel takes the
				// side with more room.
				float leftFit = cardTopLeft.x - anchorTopLeft.x - spacing;
				float ratio = XMath.Max( rightFit, leftFit ) / tooltipWidth;
				ratio = XMath.Max( ratio, 0.5f );

				tooltipWidth = rectTransform.rect.width * ratio;
				tooltipHeight = rectTransform.rect.height * ratio;

				rectTransform.localScale = new Vector3( ratio, ratio, ratio );

				// Update vertically
				if( cardBottomRight.y - tooltipHeight < anchorBottomRight.y )
					newPosition.y = anchorBottomRight.y + tooltipHeight / 2f;
				else if( cardBottomRight.y > anchorTopLeft.y )
					newPosition.y = anchorTopLeft.y - tooltipHeight / 2f;
				else
					newPosition.y = cardBottomRight.y - tooltipHeight / 2f;

				if( rightFit >= leftFit )
					newPosition.x = cardBottomRight.x + spacing + tooltipWidth / 2f;
				else
					newPosition.x = cardTopLeft.x - spacing - tooltipWidth / 2f;
			}

			rectTransform.localPosition = newPosition;

			// Records the top edge so a later resize keeps it fixed.
			anchorY = newPosition.y + tooltipHeight / 2f;

			return newPosition;
		}

		/// <summary>
		/// Applies the same scaling rules as getPositionRelativeToCard without placing anything.
		/// anchoredHeight stays 0 unless the minimum-scaling clamp shortens the panel, in which
		/// case it holds the shortened unscaled height.
		/// </summary>
		private void computeTooltipSizeAndScaling( out Vector2 tooltipSize, out float anchoredHeight, out float scalingFactor, out float spacing ) {
			tooltipSize = Vector2.zero;
			scalingFactor = 1f;
			anchoredHeight = 0f;
			spacing = 0f;

			Vector2 anchorTopLeft;
			Vector2 anchorBottomRight;
			float totalWidth = 0f;
			float totalHeight = 0f;
			if( !XDebug.Verify( TooltipManager<UITooltip>.IsInstantiated && TooltipManager<UITooltip>.Instance.GetCanvasCoordinates( out anchorTopLeft, out anchorBottomRight, out totalWidth, out totalHeight ) ) ) {
				return;
			}

			var rectTransform = transform.GetComponent<RectTransform>();
			if( !XDebug.Verify( rectTransform != null ) )
				return;

			anchoredHeight = 0;
			scalingFactor = fullZoom ? GameDatabase.UiData.CardTooltipScalingFullZoom : 1f;
			tooltipSize.x = rectTransform.rect.width * scalingFactor;
			tooltipSize.y = rectTransform.rect.height * scalingFactor;

			if( tooltipSize.y > totalHeight ) {
				scalingFactor = scalingFactor * ( totalHeight / tooltipSize.y );

				float minScaling = fullZoom ? 1f : GameDatabase.UiData.CardTooltipMinScaling;
				if( scalingFactor < minScaling ) {
					anchoredHeight = totalHeight / minScaling;
					rectTransform.SetSizeWithCurrentAnchors( RectTransform.Axis.Vertical, anchoredHeight );
					scalingFactor = minScaling;
				}

				tooltipSize.x = rectTransform.rect.width * scalingFactor;
				tooltipSize.y = rectTransform.rect.height * scalingFactor;
			}

			spacing = fullZoom ? GameDatabase.UiData.CardTooltipSpacingFullZoom : GameDatabase.UiData.CardTooltipSpacing;
		}

		/// <summary>
		/// Maps a world point to screen space through the camera, then into the parent rect's local
		/// space. It returns zero when the camera, parent or parent RectTransform is missing.
		/// </summary>
		private Vector2 worldToLocal( Camera camera, Vector3 world ) {
			if( !XDebug.Verify( camera != null && transform != null && transform.parent != null ) ) {
				return Vector3.zero;
			}

			var parentRect = transform.parent.GetComponent<RectTransform>();
			if( !XDebug.Verify( parentRect != null ) ) {
				return Vector3.zero;
			}

			var screenPoint = camera.WorldToScreenPoint( world );
			Vector2 localPoint;
			RectTransformUtility.ScreenPointToLocalPointInRectangle( parentRect, screenPoint, camera, out localPoint );

			return localPoint;
		}

		/// <summary>
		/// Destroys and forgets every entry and resets isEditor and hasGutter. cardobj,
		/// positionHint and the other fields stay until Init or computeExtents overwrites them.
		/// </summary>
		private void clear() {
			isEditor = false;
			hasGutter = false;

			foreach( var tooltip in tooltips ) {
				tooltip.Destroy();
			}
			tooltips.Clear();

			if( PageBreak != null ) {
				PageBreak.SetGameObjectActive( false );
			}
		}

		#region IRefreshText implementation

		public void RefreshText() {
		}

		#endregion


		/// <summary>
		/// Applies the layer to the whole hierarchy so the entries match the canvas chosen during
		/// placement.
		/// </summary>
		public void SetLayerRecursively( int layer ) {
			gameObject.SetLayerRecursively( layer );
		}
	}
}
