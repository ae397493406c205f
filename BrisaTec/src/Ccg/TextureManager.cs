/*
 * Loads textures from asset bundles and prefers a generated low-quality variant when low quality
 * is requested. If no such variant exists, it falls back to the original path.
 */
using System.IO;
using UnityEngine;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public class TextureManager : SceneSingleton<TextureManager>
	{
		public const string GeneratedFolderNameLow = "GeneratedLow";
		public const string GeneratedTextureSuffixLow = "_low";
		public const string GeneratedFolderNameSlugs = "GeneratedSlugs";
		public const string GeneratedTextureSuffixSlug = "_slug";

		public const long HighQualityTextureLoadInterval = 100L;
		public long LastTextureLoadTime { get; set; }

		public Texture2D LoadTexture(string assetPath, ArtTextureQuality textureQuality)
		{
			if (textureQuality == ArtTextureQuality.Low)
			{
				// For a path ending in name, this builds its directory plus GeneratedLow and
				// name_low. Backslashes are replaced by forward slashes.
				var generatedLowTexturePath = Path.Combine(
					FileSystem.GetDirectoryFromFilePath(assetPath), 
					GeneratedFolderNameLow,
					Path.GetFileName(assetPath) + GeneratedTextureSuffixLow
				).Replace('\\', '/');

				var lowQualityTexture = AssetBundleLoader.Instance.Load<Texture2D>(generatedLowTexturePath);
				if (lowQualityTexture != null)
				{
					return lowQualityTexture;
				}

				return AssetBundleLoader.Instance.Load<Texture2D>(assetPath);
			}

			return AssetBundleLoader.Instance.Load<Texture2D>(assetPath);
		}
	}
}
