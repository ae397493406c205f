/*
 * Turns a card's raw highlight flags into the highlights that are actually shown. Start maps each
 * assigned Highlight to every flag it serves, so one object can stand for several mutually
 * exclusive flags. Each flag change and each EnableHighlights change recomputes a visible set,
 * made of one exclusive flag picked by priority plus Selected, and hands each Highlight the part
 * of that set it owns. Until Start runs the map is empty, so earlier flag changes are only stored
 * and become visible at Start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class HighlightSelector : MonoBehaviour
    {
        [Header("Stackable Highlights (Not Shareable)")]
        public Highlight SelectedHighlight;
        
        [Header("Mutually Exclusive Highlights (They CAN reference same highlight object.)")]
        public Highlight ActionableHighlight;
        public Highlight BurningHighlight;
        public Highlight CastingHighlight;
        public Highlight TargetableHighlight;
        public Highlight TargetedHighlight;

        /// <summary>
        /// Keyed by Highlight object, with the value being the OR of every flag that object was
        /// assigned to; for example, one object in both ActionableHighlight and CastingHighlight
        /// maps to Actionable | Casting.
        /// </summary>
        private readonly Dictionary<Highlight, HighlightStyleFlags> highlightFlagsMap = new Dictionary<Highlight, HighlightStyleFlags>();
        private bool enableHighlights = true;
        
        public HighlightStyleFlags HighlightStyleFlags { get; private set; }

        public bool EnableHighlights
        {
            get { return enableHighlights; }
            set
            {
                // Turning this off keeps HighlightStyleFlags but passes None to every highlight,
                // so the same highlights come back when it is turned on again.
                enableHighlights = value;
                UpdateVisibleHighlights();
            }
        }

        public void EnableFlags(HighlightStyleFlags styleFlags, bool enableOrDisable = true)
        {
            // Example: from Actionable, EnableFlags(Selected) gives Actionable | Selected, and
            // EnableFlags(Actionable, false) then leaves Selected.
            if (enableOrDisable)
            {
                SetFlags(HighlightStyleFlags | styleFlags);
            }
            else
            {
                SetFlags(HighlightStyleFlags & ~styleFlags);
            }
        }

        public void SetFlags(HighlightStyleFlags newStyleFlags)
        {
            // An unchanged value skips the refresh, so repeated calls with the same flags never
            // touch the highlights.
            if (HighlightStyleFlags != newStyleFlags)
            {
                HighlightStyleFlags = newStyleFlags;
                UpdateVisibleHighlights();
            }
        }

        public void ClearFlags()
        {
            SetFlags(HighlightStyleFlags.None);
        }

        public void Start()
        {
            RebuildHighlightFlagsMap();
            UpdateVisibleHighlights();
        }

        private void RebuildHighlightFlagsMap()
        {
            AddToHighlightFlagsMap(ActionableHighlight, HighlightStyleFlags.Actionable);
            AddToHighlightFlagsMap(BurningHighlight, HighlightStyleFlags.Burning);
            AddToHighlightFlagsMap(CastingHighlight, HighlightStyleFlags.Casting);
            AddToHighlightFlagsMap(SelectedHighlight, HighlightStyleFlags.Selected);
            AddToHighlightFlagsMap(TargetableHighlight, HighlightStyleFlags.Targetable);
            AddToHighlightFlagsMap(TargetedHighlight, HighlightStyleFlags.Targeted);
        }

        private void AddToHighlightFlagsMap(Highlight highlight, HighlightStyleFlags addHighlightFlag)
        {
            // Unassigned slots are skipped, so they never enter the map or get updated.
            if (highlight == null) return;
            
            var highlightFlags = HighlightStyleFlags.None;
            // TryGetValue leaves None for a new object, and the OR merges flags when one object
            // fills several slots.
            highlightFlagsMap.TryGetValue(highlight, out highlightFlags);
            highlightFlagsMap[highlight] = highlightFlags | addHighlightFlag;
        }

        private void UpdateVisibleHighlights()
        {
            var finalHighlights = HighlightStyleFlags.None;
            // The exclusive flags are ranked Burning, Targeted, Targetable, Casting, Actionable,
            // and Selected is added on top unless Targeted is set. Example: Selected | Targeted |
            // Actionable shows only Targeted, while Selected | Casting shows Casting | Selected.
            if (enableHighlights)
            {
                // Mutually exclusive flags. Only display one.
                if ((HighlightStyleFlags & HighlightStyleFlags.Burning) != 0)
                {
                    finalHighlights |= HighlightStyleFlags.Burning;
                }
                else if ((HighlightStyleFlags & HighlightStyleFlags.Targeted) != 0)
                {
                    finalHighlights |= HighlightStyleFlags.Targeted;
                }
                else if ((HighlightStyleFlags & HighlightStyleFlags.Targetable) != 0)
                {
                    finalHighlights |= HighlightStyleFlags.Targetable;
                }
                else if ((HighlightStyleFlags & HighlightStyleFlags.Casting) != 0)
                {
                    finalHighlights |= HighlightStyleFlags.Casting;
                }
                else if ((HighlightStyleFlags & HighlightStyleFlags.Actionable) != 0)
                {
                    finalHighlights |= HighlightStyleFlags.Actionable;
                }

                // Boolean style flags can stack so their flags potentially all get enabled below.
                if ((HighlightStyleFlags & HighlightStyleFlags.Selected) != 0 && (HighlightStyleFlags & HighlightStyleFlags.Targeted) == 0)
                {
                    finalHighlights |= HighlightStyleFlags.Selected;
                }
            }

            // Every mapped highlight is updated, including those with nothing visible, so they
            // receive None and turn off.
            foreach (var pair in highlightFlagsMap)
            {
                UpdateHighlight(pair.Key, pair.Value, finalHighlights);
            }
        }

        private static void UpdateHighlight(Highlight highlight, HighlightStyleFlags highlightFlags, HighlightStyleFlags visibleFlags)
        {
            if (highlight == null) return;
            // Each object sees only its own flags that are visible; for example, an object mapped
            // to Actionable | Casting gets Casting when the visible set is Casting | Selected.
            var finalFlags = highlightFlags & visibleFlags;
            highlight.SetVisibleStyleFlag(finalFlags);
        }
    }
}
