/*
 * Shows a path card, layering on BaseCard the path-card sizes, an ownership check against unlocked
 * relics, zoom and play rules for selection, and art setup that adds a text-art mesh. Art for Path
 * and Power cards comes from relic data looked up by card guid, while Brand cards use one fixed
 * art path. A nested class supplies the font sizes, text area height and flavor material used when
 * the card text is built.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
	[RequireComponent(typeof(HighlightSelector))]
	public class PathCard : BaseCard {
		public GameObject OneStageCastingEffect;
		public MeshRenderer textArtMesh;

		public override Vector3 CardSize => GameDatabase.UiData.PathCardSize;
		public override float ArtInverseAspectRatio => GameDatabase.UiData.PathCardArtInverseAspectRatio;

		void Awake() {
			awake();
		}

		void OnDestroy() {
			onDestroy();
		}

		/// <summary>Whether this card is owned by the current player</summary>
		public override bool IsOwned {
			get {
				if(!XDebug.Verify(CardData != null))
					return false;
				// Brand cards count as owned without any check; every other type needs relic data
				// loaded and its guid among the unlocked relics.
				if(CardData.type == CardType.Brand)
					return true;
				if(!XDebug.Verify(GlobalSingleton<ClientController>.Instance.HasRelics))
					return false;
				return GlobalSingleton<ClientController>.Instance.UnlockedRelics.Contains(CardGuid);
			}
		}

		/// <summary>
		/// Only cards in play or zooming or zoomed can be selected, so a relic shown anywhere else
		/// ignores clicks.
		/// </summary>
		public override bool IsSelectable(SelectionController controller) {
			//Code for rendering relics unplayable so they can't be clicked on.
			return InPlay || Zooming || Zoomed;
		}

		public static PathCard Instantiate() {
			return Instantiate(GlobalSingleton<GameDatabase>.Instance.prefabs.PathCard);
		}

		protected override void updateType() {
			if(XDebug.Verify(typeText != null && CardData != null))
				typeText.Text = CardData.LocalizedPathCardTypeString;
		}

		public override IBuildCardTextData GetBuildCardTextData() {
			return new BuildCardTextDataPathCard(this);
		}

		protected override void zoomEnableDetail(bool showTooltips = true) {
			base.zoomEnableDetail(showTooltips);
		}

		protected override void SetupArt(CardData carddata, bool isFullArt, ISEntity entity = null) {
			// Full art is always passed as false, whatever the caller asked for.
			base.SetupArt(carddata, false, entity);
			if(carddata.type == CardType.Path || carddata.type == CardType.Power){
				var relic = CardDatabase.Instance.Relics.GetRelicData(carddata.guid);
				if(XDebug.Verify(relic != null)){
					// A relic with empty textart leaves the text-art mesh unchanged.
					if(!string.IsNullOrEmpty(relic.textart))
						CardUtil.SetupMeshArt(textArtMesh, relic.textart, false, true, ArtTextureQuality.Default, ArtInverseAspectRatio, carddata.name);
				}

			} else if(XDebug.Verify(carddata.type == CardType.Brand))
				CardUtil.SetupMeshArt(textArtMesh, "OtherArt/brandcard", false, true, ArtTextureQuality.Default, ArtInverseAspectRatio, carddata.name);
		}

		//custom objects that provide methods to fill card text for this card
		class BuildCardTextDataPathCard: BuildCardTextDataBaseCard {
			/// <summary>
			/// Holds the card the text data was built for.
			/// </summary>
			readonly PathCard Card;

			public override float CardTextFontSize => GameDatabase.UiData.PathCardFontSize;
			public override float CardTextMinFontSize => GameDatabase.UiData.PathCardFontSizeMin;
			public override float CardTextAreaHeight => GameDatabase.UiData.PathCardTextAreaHeight;
			public override Material FlavorMaterial => GameDatabase.UiData.PathCardFlavorTextMaterial;

			public BuildCardTextDataPathCard(PathCard card): base(card) {
				Card = card;
			}
		}
	}
}
