using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// A one-time battle tip shown over the board under the BattleHint modal state; a click clears
    /// it and the hint is marked as seen.
    /// </summary>
    public class BattleHint : MonoBehaviour
    {
        public Text HintText;

        /// <summary>Tips the Awaken ability the first time a creature with it is summoned.</summary>
        public static bool Show(Creature creature)
        {
            return Hints.HasAbilityTooltip(creature, MTSingleton<CardAbilityDatabase>.Instance.Awaken) && Show(Hint.Awaken);
        }

        public static bool Show(Hint hint)
        {
            var hints = SceneSingleton<GameController>.Instance.Hints;
            if (!hints.Enabled || hints.IsSet(hint)) return false;
            var control = hints.LoadBattleHint();
            if (control == null) return false;
            UITextUtility.VerifySetText(control.HintText, Localization.Get("Hint" + hint));
            ModalStates.Instance.Set(ModalState.BattleHint, control, () => Destroy(control.gameObject));
            ModalStates.Instance.SetClickAction(ModalState.BattleHint, control, () => { ModalStates.Instance.Clear(ModalState.BattleHint, control); return true; });
            hints.Add(hint);
            return true;
        }
    }
}
