/*
 * Wraps two kinds of card object, editor cards and in-game cards, behind IGalleryCard so gallery
 * code can read their art, colliders, ownership and name the same way. Each wrapper's Prefab asks
 * GalleryPrefabs, which builds one wrapper per card kind from the database prefabs on first
 * request and keeps it in a static field. ShowCard turns the card on or off by alpha, and
 * OnGalleryShow hides tooltips while the gallery shows the card.
 */
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg {

	#region Other

	#region GalleryPrefabs

	internal abstract class GalleryPrefabs {
		#region Fields

		private static EditorGalleryCard cardPrefab;
		private static EditorGalleryCard pathPrefab;

		#endregion

		#region Methods

		/// <summary>
		/// A null carddata yields null. UsePathCard picks the path-card wrapper; once built, each
		/// cached wrapper is reused for every later call.
		/// </summary>
		public static EditorGalleryCard GetPrefab(CardData carddata) {
			if (!XDebug.Verify(carddata != null)) {
				return null;
			}
			if (carddata.UsePathCard) {
				if (pathPrefab == null) {
					pathPrefab = new EditorGalleryCard(GameDatabase.Instance.prefabs.EditorPathCard);
				}
				return pathPrefab;
			}
			if (cardPrefab == null) {
				cardPrefab = new EditorGalleryCard(GameDatabase.Instance.prefabs.EditorCard);
			}
			return cardPrefab;
		}

		#endregion
	}

	#endregion

	#region EditorGalleryCard

	internal class EditorGalleryCard : IGalleryCard {
		#region Fields

		private readonly BaseEditorCard Card;

		#endregion

		#region Properties

		public GameObject GameObject => Card != null ? Card.gameObject : null;
		public Transform Transform => Card != null ? Card.transform : null;
		/// <summary>
		/// Only GameObject and Transform check Card for null; these members and the methods
		/// dereference it directly.
		/// </summary>
		public CardData CardData => Card.CardData;
		public GUID Framing => CardData.art;
		public MeshRenderer ArtMesh => Card.artMesh;
		public float ArtInverseAspectRatio => Card.ArtInverseAspectRatio;
		public Transform ArtMeshParent => Card.Face.transform;
		public Collider Collider => Card.Collider;
		public Collider GalleryButtonCollider => Card.GalleryButton.gameObject.GetComponent<Collider>();
		/// <summary>
		/// A card with no info counts as not owned.
		/// </summary>
		public bool Owned => Card.info != null && Card.info.isOwned;
		public IGalleryCard Prefab => GalleryPrefabs.GetPrefab(CardData);
		public string Name => Card.name;

		#endregion

		public EditorGalleryCard(BaseEditorCard card) {
			Card = card;
		}

		#region IGalleryCard implementation

		public void OnGalleryShow(bool show) {
			// Passing !show hides tooltips while the gallery is open and brings them back when it
			// closes.
			Card.ShowTooltipCollection(!show, false);
			if (Card.OnGalleryFn != null) {
				Card.OnGalleryFn(show);
			}
		}

		public void ShowCard(float alpha, bool lerp) {
			// Any nonzero alpha shows the card; lerp is not used.
			Card.SetActive(alpha != 0);
		}

		#endregion
	}

	#endregion

	#region GalleryCard

	internal class GalleryCard : IGalleryCard {
		#region Fields

		private readonly BaseCard Card;

		#endregion

		#region Properties

		public GameObject GameObject => Card != null ? Card.gameObject : null;
		public Transform Transform => Card != null ? Card.transform : null;
		public CardData CardData => Card.CardData;
		public GUID Framing => CardData.art;
		public MeshRenderer ArtMesh => Card.ArtMesh;
		public float ArtInverseAspectRatio => Card.ArtInverseAspectRatio;
		public Transform ArtMeshParent => Card.Face.transform;
		public Collider Collider => Card.Collider;
		/// <summary>
		/// A card without a gallery button yields a null collider here.
		/// </summary>
		public Collider GalleryButtonCollider => Card.GalleryButton != null ? Card.GalleryButton.gameObject.GetComponent<Collider>() : null;
		public bool Owned => Card.IsOwned;
		public IGalleryCard Prefab => GalleryPrefabs.GetPrefab(CardData);
		public string Name => Card.name;

		#endregion

		public GalleryCard(BaseCard card) {
			Card = card;
		}

		#region IGalleryCard implementation

		public void OnGalleryShow(bool show) {
			if (!show) {
				// On close, tooltips return only for a card that is zoomed or zooming.
				if (Card.Zoomed || Card.Zooming) {
					Card.ShowTooltipCollection(true);
				}
			} else {
				Card.HideTooltipCollection();
			}
		}

		public void ShowCard(float alpha, bool lerp) {
			Card.SetActive(alpha != 0);
		}

		#endregion
	}

	#endregion

	#endregion
}
