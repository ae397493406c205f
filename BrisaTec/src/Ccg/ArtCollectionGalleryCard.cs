/*
 * Adapts an ArtCollectionSlug to IGalleryCard so the gallery viewer can show it: most members read
 * through to the wrapped slug, there are no colliders, Owned is always true and ShowCard does
 * nothing.
 */
using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg {
	internal class ArtCollectionGalleryCard : IGalleryCard
	{
		public GameObject GameObject => Card != null ? Card.gameObject : null;
		public Transform Transform => Card != null ? Card.transform : null;
		public GUID Framing => Card.Framing;

		public MeshRenderer ArtMesh => Card.artMesh;
		public float ArtInverseAspectRatio => Card.ArtInverseAspectRatio;
		public Transform ArtMeshParent => Card.ArtMeshParent;

		public Collider Collider => null;
		public Collider GalleryButtonCollider => null;

		public bool Owned => true;

		public readonly ArtCollectionSlug Card;
		public IGalleryCard Prefab => Card.ArtCollectionUi.DefaultGalleryCardPrefab;
		public string Name => Card.Name;

		public ArtCollectionGalleryCard(ArtCollectionSlug card)
		{
			Card = card;
		}

		/// <summary>
		/// Forces the slug to reload its art, at Default quality while the gallery shows it and at
		/// Low quality once it is hidden again.
		/// </summary>
		public void OnGalleryShow(bool show)
		{
			if (Card != null)
				Card.SetupArt(true, show ? ArtTextureQuality.Default : ArtTextureQuality.Low);
		}

		public void ShowCard(float alpha, bool lerp)
		{
		}
	}
}
