/*
 * Band panel that holds the community panel and the social log panel, showing both when it is
 * shown and hiding the community panel when it is hidden. The parameters passed to
 * InstantiateAndShow are stored on the single instance, handed to the community panel on the next
 * Show, and then dropped.
 */
using UnityEngine;
using BrisaTec.Util;
using D = BrisaTec.Util.XDebug;

namespace BrisaTec.Ccg
{
    public class CommunityBandPanel : XBandPanel<CommunityBandPanel>
    {
        public Transform Container;
        public Transform SocialLogContainer;
        public CommunityPanel CommunityPanelPrefab;
        public SocialLogPanel SocialLogPrefab;

        /// <summary>
        /// Only the last value set is kept. Anything that isn't a CommunityPanelParams is stored as
        /// null.
        /// </summary>
        CommunityPanelParams panelParams;

        public static bool InstantiateAndShow(CommunityBandPanel prefab, Transform parent, object panelParams, bool pushed, bool immediate = false)
        {
            if (instance != null)
            {
                // An existing instance gets the new parameters before the show request. A new one
                // can only receive them after it has been created successfully.
                instance.panelParams = panelParams as CommunityPanelParams;
                return InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate);
            }
            else
            {
                if (InstantiateAndShow(EPanel.Community, prefab, parent, pushed, immediate))
                {
                    instance.panelParams = panelParams as CommunityPanelParams;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            if (D.Verify(Container != null && CommunityPanelPrefab != null))
            {
                CommunityPanel.Show(CommunityPanelPrefab, Container, panelParams);
                // Cleared after use, so a later Show without new parameters passes null instead of
                // repeating old ones.
                panelParams = null;
            }

            if (D.Verify(SocialLogContainer != null && SocialLogPrefab != null))
            {
                SocialLogPanel.Show(SocialLogPrefab, SocialLogContainer);
            }
        }

        public override void Hide(bool immediate = false)
        {
            base.Hide(immediate);

            // Only the community panel is hidden here, and only if it was ever created.
            if (D.Verify(Container != null) && CommunityPanel.IsInstantiated)
            {
                CommunityPanel.Instance.Hide(immediate);
            }
        }
    }
}
