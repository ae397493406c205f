/*
 * Loads a portrait texture by GUID and sets it as _MainTex on the Art renderer through a material
 * property block, so the texture is set per renderer rather than on the shared material.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
	public class RewardsControllerPortrait : MonoBehaviour
	{
		public Renderer Art;

		public void SetPortrait(GUID portraitguid)
		{
			var texture = CardUtil.LoadTexture(portraitguid);
			if (XDebug.Verify(texture != null))
			{
				SetArtTexture(texture);
			}
		}

		public void SetArtTexture(Texture texture)
		{
			if (XDebug.Verify(Art != null))
			{
				var propertyBlock = TempObject.MaterialPropertyBlock;
				Art.GetPropertyBlock(propertyBlock);
				propertyBlock.SetTexture("_MainTex", texture);
				Art.SetPropertyBlock(propertyBlock);
			}
		}
	}
}
