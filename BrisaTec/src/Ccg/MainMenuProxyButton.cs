/*
 * A ProxyButton for main menu items that drives the art, highlight art and border colors of its
 * proxied Instance, and pushes selection, cue and lock flags to that instance's animator. setup
 * finds the graphics by name under the instance's "Anchor" child or "Anchor/Mask"; it runs at
 * Start and whenever the proxy instance is refreshed. Art comes from a direct texture or from a
 * GUID loaded at update time. Each graphic gets its own material copy, which this component
 * creates, replaces and destroys. Nothing is drawn until Start has run and an instance exists;
 * setters called earlier only store their values.
 */
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class MainMenuProxyButton : ProxyButton
    {
        public Color InactiveGlowColor = Color.white;
        public Color ActiveGlowColor = Color.white;
        public Color InactiveBorderColor = Color.white;
        public Color ActiveBorderColor = Color.white;
        
        public Material ArtMaterial = null;
        /// <summary>
        /// The graphics' own materials, captured on the first art update and used as the template
        /// for each new copy unless ArtMaterial overrides them.
        /// </summary>
        private Material ArtMaterialOriginal = null;
        private Material DisabledArtMaterialOriginal = null;
        private Material HighlightArtMaterialOriginal = null;
        
        public Texture2D ArtTexture = null;
        /// <summary>
        /// When valid, the GUID takes priority over ArtTexture: updateArt loads the texture from it
        /// and uses the aspect ratio to set the material's offset and scale.
        /// </summary>
        private GUID ArtGuid = GUID.Invalid;
        private float ArtAspectRatio = 1f;
        
        public Texture2D HighlightArtTexture;
        private GUID HighlightArtGuid = GUID.Invalid;
        private float HighlightArtAspectRatio = 1f;
        
        /// <summary>
        /// Material copies owned by this component; each art update destroys the old copy before
        /// making a new one, and OnDestroy releases the last ones.
        /// </summary>
        private Material ArtMaterialInstance = null;
        private Material DisabledArtMaterialInstance = null;
        private Material HighlightArtMaterialInstance = null;

        /// <summary>
        /// Animator parameter IDs, hashed once and shared by all buttons.
        /// </summary>
        private static readonly int AnimatorBoolActive = Animator.StringToHash("Active");
        private static readonly int AnimatorBoolEnableCue = Animator.StringToHash("EnableCue");
        private static readonly int AnimatorBoolLocked = Animator.StringToHash("Locked");
        
        /// <summary>
        /// Set at Start; updateArt does nothing before then, so art assigned earlier is applied in
        /// Start.
        /// </summary>
        private bool initialized = false;
        /// <summary>
        /// These flags are mirrored here so they can be replayed to the animator when the instance
        /// was inactive at the time they were set.
        /// </summary>
        private bool forceSelected = false;
        private bool locked = false;
        private bool enableCue = false;

        private Graphic ArtDisabled;
        private Graphic Art;
        private Graphic ArtHighlight;
        private Graphic BorderGlow;
        private Graphic BorderGlowHover;
        private Graphic Border;
        
        public T FindAnchorChild<T>(string childName)
            where T : MonoBehaviour
        {
            // Children may sit directly under "Anchor" or one level deeper under "Anchor/Mask";
            // the direct child is tried first.
            var anchor = Instance.transform.Find("Anchor");          
            if (!XDebug.Verify(anchor != null))
            {
                return null;          
            }
            var anchorChild = anchor.Find(childName);
            if (anchorChild == null)
            {
                var mask = anchor.Find("Mask");
                if (mask != null)
                {
                    anchorChild = mask.Find(childName);
                }
            }

            if (XDebug.Verify(anchorChild != null))
            {
                return anchorChild.GetComponent<T>();
            }

            return null;
        }

        static int sliceMaskedImage_BackTexID = Shader.PropertyToID("_BackTex");
        
        private void setup()
        {
            if (!IsInstantiated)
            {
                return;
            }

            // Without an Anchor, the cached graphics keep their previous values.
            if (!XDebug.Verify(Instance.transform.Find("Anchor") != null))
            {
                return;     
            }
            
            ArtDisabled = this.FindAnchorChild<Graphic>("ArtDisabled");
            Art = this.FindAnchorChild<Graphic>("Art");
            ArtHighlight = this.FindAnchorChild<Graphic>("ArtHighlight");
            BorderGlow = this.FindAnchorChild<Graphic>("BorderGlow");
            BorderGlowHover = this.FindAnchorChild<Graphic>("BorderGlowHover");
            Border = this.FindAnchorChild<Graphic>("Border");
        }
        
        private void Start()
        {
            initialized = true;
            // setup must run before updateArt, which reads the graphics that setup caches.
            setup();
            updateArt();
        }
        
        protected override void OnEnable()
        {
            base.OnEnable();

            // The setters skip the animator while the instance is not active and enabled, so the
            // stored flags are applied again here.
            if (Instance != null)
            {
                Instance.animator.SetBool(AnimatorBoolActive, forceSelected);
                Instance.animator.SetBool(AnimatorBoolEnableCue, enableCue);
                Instance.animator.SetBool(AnimatorBoolLocked, locked);
            }
        }

        private void OnDestroy()
        {
            MonoBehaviourUtil.SafeDestroyObject(ref ArtMaterialInstance);
            MonoBehaviourUtil.SafeDestroyObject(ref DisabledArtMaterialInstance);
            MonoBehaviourUtil.SafeDestroyObject(ref HighlightArtMaterialInstance);
        }
        
        public override void RefreshProxyInstance()
        {
            base.RefreshProxyInstance();
            setup();
            updateArt();
        }
        
        public bool IsForceSelected
        {
            get
            {
                return forceSelected;
            }
        }
        
        public void SetButtonForceSelected(bool value)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.animator.SetBool(AnimatorBoolActive, value);
            }
            forceSelected = value;
            updateArt();
        }

        public void SetCueEnabled(bool value)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.animator.SetBool(AnimatorBoolEnableCue, value);
            }
            enableCue = value;
        }
        
        public void SetLocked(bool value)
        {
            if (IsInstantiated && Instance.isActiveAndEnabled)
            {
                Instance.animator.SetBool(AnimatorBoolLocked, value);
            }
            locked = value;
        }
        
        public void SetArtTexture(Texture2D artTexture)
        {
            ArtTexture = artTexture;
            updateArt();
        }

        public void SetHighlightArtTexture(Texture2D highlightTexture)
        {
            HighlightArtTexture = highlightTexture;
            updateArt();
        }
        
        public void SetArtTexture(GUID artGuid, float aspectRatio)
        {
            ArtGuid = artGuid;
            ArtAspectRatio = aspectRatio;
            updateArt();
        }

        public void SetHighlightArtTexture(GUID artGuid, float aspectRatio)
        {
            HighlightArtGuid = artGuid;
            HighlightArtAspectRatio = aspectRatio;
            updateArt();
        }

        public void UpdateItem(string label, Texture2D artTexture, Texture2D highlightTexture, string tooltip2 = "", Color tooltip2Color = default, int tooltipFontSize = 14)
        {
            if (string.IsNullOrEmpty(tooltip2))
            {
                Text = Localization.Get(label);
            }
            else
            {
                // For example, label "Play", tooltip2 "New", size 18 and red give the localized
                // label, a line break, then "<size=18><color=#FF0000>New</color></size>"; only the
                // label is localized.
                Text = string.Format("{0}\n<size={1}><color=#{2}>{3}</color></size>", Localization.Get(label), tooltipFontSize, ColorUtility.ToHtmlStringRGB(tooltip2Color), tooltip2);
            }
            // Null textures leave the existing art untouched.
            if (artTexture != null)
            {
                SetArtTexture(artTexture);
            }
            if (highlightTexture != null)
            {
                SetHighlightArtTexture(highlightTexture);
            }
        }

        /// <summary>
        /// The override material is also used for the disabled and highlight graphics on the next
        /// update.
        /// </summary>
        public void SetArtMaterial(Material artMaterial,GUID artGuid, float aspectRatio)
        {
            ArtMaterial = artMaterial;
            ArtGuid = artGuid;
            ArtAspectRatio = aspectRatio;
            updateArt();
        }
        
        private static void updateArt(Graphic graphic, Material materialOverride, ref Material materialOriginal, ref Material materialInstance, Texture2D texture, GUID guid, float aspectRatio)
        {
            if (graphic is SliceMaskedImage)
            {
                var sliceMaskedImage = graphic as SliceMaskedImage;
                // Captured only once: after the first update the graphic holds this component's
                // copy, which is destroyed below, so reading it again would copy a destroyed
                // material.
                if (materialOriginal == null)
                {
                    materialOriginal = sliceMaskedImage.material;
                }

                MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);

                materialInstance = Instantiate(materialOverride != null ? materialOverride : materialOriginal);

                // A valid GUID lets ArtDatabase set the _BackTex texture together with its offset
                // and scale from the aspect ratio; otherwise only the texture is set.
                if (guid != GUID.Invalid)
                {
                    ArtDatabase.Instance.SetMaterialTextureOffsetScale(sliceMaskedImage_BackTexID, materialInstance, texture, guid, aspectRatio);
                }
                else
                {
                    materialInstance.SetTexture(sliceMaskedImage_BackTexID, texture);
                }

                sliceMaskedImage.material = materialInstance;
            }
            else if (graphic is RawImage)
            {
                var rawImage = graphic as RawImage;
                if (materialOriginal == null)
                {
                    materialOriginal = rawImage.material;
                }

                MonoBehaviourUtil.SafeDestroyObject(ref materialInstance);
                materialInstance = Instantiate( materialOverride != null ? materialOverride : materialOriginal);
                if (guid != GUID.Invalid)
                {
                    ArtDatabase.Instance.SetMaterialOffsetScale(materialInstance, texture, guid, aspectRatio);
                }
                materialInstance.mainTexture = texture;
                rawImage.texture = texture;
                rawImage.material = materialInstance;
            }

        }
        
        private void updateArt()
        {
            if (!IsInstantiated || !initialized)
            {
                return;
            }
            
            if (XDebug.Verify(Art != null))
            {
                var artTex = ArtTexture;

                if (ArtGuid != GUID.Invalid)
                {
                    // The texture is loaded again on every update rather than stored in
                    // ArtTexture.
                    artTex = CardUtil.LoadTexture(ArtGuid, ArtTextureQuality.Default);
                }

                updateArt(Art, ArtMaterial, ref ArtMaterialOriginal, ref ArtMaterialInstance, artTex, ArtGuid, ArtAspectRatio);

                if (XDebug.Verify(ArtDisabled != null))
                {
                    // The disabled art reuses the main art texture and override material, but
                    // keeps its own original and copy.
                    updateArt(ArtDisabled, ArtMaterial, ref DisabledArtMaterialOriginal, ref DisabledArtMaterialInstance, artTex, ArtGuid, ArtAspectRatio);
                }
            }

            // Highlight art is optional here, unlike the other graphics, which are verified.
            if (ArtHighlight != null)
            {
                var artHighlightTex = HighlightArtTexture;
                if (HighlightArtGuid != GUID.Invalid)
                {
                    artHighlightTex = CardUtil.LoadTexture(HighlightArtGuid, ArtTextureQuality.Default);
                }
                
                updateArt(ArtHighlight, ArtMaterial, ref HighlightArtMaterialOriginal, ref HighlightArtMaterialInstance, artHighlightTex, HighlightArtGuid, HighlightArtAspectRatio);
            }
            
            if (XDebug.Verify(BorderGlow != null))
            {
                // Both glow graphics share one color pair, and the border uses its own.
                BorderGlow.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
            }

            if (XDebug.Verify(BorderGlowHover != null))
            {
                BorderGlowHover.color = forceSelected ? ActiveGlowColor : InactiveGlowColor;
            }

            if (XDebug.Verify(Border != null))
            {
                Border.color = forceSelected ? ActiveBorderColor : InactiveBorderColor;              
            }
        }
    }
}
