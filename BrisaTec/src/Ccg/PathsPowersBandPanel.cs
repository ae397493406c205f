/*
 * Fills two scroll views with relic cards when the band panel is shown, one for paths and one for
 * powers. Each view gets the GUIDs of cards that are neither hidden nor default relics, in the
 * order the card database lists them. Each view also gets the player's unlocked relics, or null
 * when the player has no relics.
 */
using System.Collections.Generic;
using UnityEngine;

using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class PathsPowersBandPanel : XBandPanel<PathsPowersBandPanel>
    {
        public RelicScrollView PathsScroll;
        public RelicScrollView PowersScroll;

        /// <summary>
        /// Overrides Start only to call the base class.
        /// </summary>
        protected override void Start()
        {
            base.Start();
        }

        public override void Show(bool immediate = false, object param = null)
        {
            base.Show(immediate, param);

            List<GUID> paths = new List<GUID>();
            foreach (CardData card in MTSingleton<CardDatabase>.Instance.Relics.Paths)
            {
                if (!card.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid))
                {
                    paths.Add(card.guid);
                }
            }

            if (XDebug.Verify(PathsScroll != null))
            {
                PathsScroll.Init(paths, ClientController.Instance.HasRelics ? ClientController.Instance.UnlockedRelics : null);
            }

            List<GUID> powers = new List<GUID>();
            foreach (CardData card in MTSingleton<CardDatabase>.Instance.Relics.Powers)
            {
                if (!card.Hide && !MTSingleton<CardDatabase>.Instance.Relics.IsDefaultRelic(card.guid))
                {
                    powers.Add(card.guid);
                }
            }

            if (XDebug.Verify(PowersScroll != null))
            {
                PowersScroll.Init(powers, ClientController.Instance.HasRelics ? ClientController.Instance.UnlockedRelics : null);
            }
        }
    }
}
