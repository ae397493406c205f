/*
 * Holds inspector settings for a proxied TutorialInfoBox. It copies the alignment, the text
 * localized from TextKey and the arrow direction onto the instance once, when the instance is
 * initialised.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class TutorialInfoBoxProxy : ProxyPrefabBase<TutorialInfoBox>
    {
        public TextAlignment Alignment = TextAlignment.Center;
        public string TextKey;
        public TutorialHintInfoArrow ArrowDir;

        protected override void InitializeInstance(GameObject proxyInstance)
        {
            base.InitializeInstance(proxyInstance);
            updateInstanceProps();
        }

        /// <summary>
        /// Private and called only from InitializeInstance, so editing the fields later doesn't
        /// reach the instance.
        /// </summary>
        private void updateInstanceProps()
        {
            if (IsInstantiated)
            {
                Instance.Alignment = Alignment;
                Instance.Text = Localization.Get(TextKey);
                Instance.SetActiveArrows(ArrowDir);
            }
        }
    }
}
