/*
 * A patch highlights panel. It opens the patch notes web page from a button and fills its
 * background with the card framing art named by BackgroundFraming. The background is rebuilt on
 * Start and on every enable, but only when the framing name differs from the one last applied. A
 * per-panel material copy carries the art's offset and scale, and that copy is destroyed when
 * replaced and when the panel is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
    public class PatchHighlights : XPanel {

        public string BackgroundFraming;
        public RawImage Background;
        public ProxyButton OpenFullPatchNotesLink;

        private Material BackgroundMaterialInstance;

        private string _backgroundFraming;

        protected override void Start() {
            base.Start();
            UpdateBackground();
            ProxyButton.VerifySetOpenUrl(OpenFullPatchNotesLink, () => SiteConfig.Instance.GetWebsiteUrl(GlobalSingleton<ClientController>.Instance.GameSettings.PatchHighlightUrl));
        }

        protected override void OnDestroy() {
            GameObjectUtil.SafeDestroyMaterial(ref BackgroundMaterialInstance);
            base.OnDestroy();
        }

        protected override void OnEnable() {
            base.OnEnable();
            UpdateBackground();
        }

        private void UpdateBackground() {
            // Until AssetBundleLoader exists, the update is retried on the next frame, as many
            // times as needed.
            if (!GlobalSingleton<AssetBundleLoader>.IsInstantiated) {
                // ReSharper disable once TailRecursiveCall - This isn't tail recursive, because it calls it from a different context later
                DoNextFrame(UpdateBackground);
                return;
            }
            // The name is recorded before lookup, so an unknown framing name is not retried until
            // BackgroundFraming changes.
            if (_backgroundFraming != BackgroundFraming) {
                _backgroundFraming = BackgroundFraming;
                var framingGuid = ArtDatabase.Instance.GetFramingGuidFromName(this.BackgroundFraming);
                if (framingGuid.IsValid) {
                    GameObjectUtil.SafeDestroyMaterial(ref BackgroundMaterialInstance);
                    Texture2D texture2D = CardUtil.LoadTexture(framingGuid, ArtTextureQuality.Default);
                    if (texture2D != null) {
                        Background.texture = texture2D;
                        // The material is copied so that offset and scale changes do not touch the
                        // shared material.
                        BackgroundMaterialInstance = Instantiate(Background.material);
                        ArtDatabase.Instance.SetMaterialOffsetScale(BackgroundMaterialInstance, texture2D, framingGuid, GlobalSingleton<GameDatabase>.Instance.uiData.CardArtInverseAspectRatio);
                        Background.material = BackgroundMaterialInstance;
                    }
                    else {
                        // Without a texture the material is cleared, while the previous texture
                        // stays assigned.
                        Background.material = null;
                    }
                }
            }
        }
    }
}
