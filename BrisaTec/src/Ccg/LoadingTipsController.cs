/*
 * Rotates localized loading tips on screen while showing is on. Two Text/LerpToggleBase pairs act
 * as a double buffer: each cycle the "current" and "off" references swap, the new current pair
 * gets the next tip and is switched on, and the other pair is switched off. ShowLoadingTips
 * prepares LoadingTipsPicker and starts one looping coroutine. HideLoadingTips stops that loop and
 * switches both toggles off. isShowing turns repeated Show or Hide calls into no-ops.
 */
using System.Collections;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class LoadingTipsController : MonoBehaviour 
    {
        public Text LoadingTipText0 = null;
        public Text LoadingTipText1 = null;
        public LerpToggleBase LoadingTipLerpToggle0 = null;
        public LerpToggleBase LoadingTipLerpToggle1 = null;
        /// <summary>
        /// Working references that are swapped each cycle so the shown pair alternates; Awake seeds
        /// them from the public pair 0 and pair 1 fields.
        /// </summary>
        private Text LoadingTipTextCurrent = null;
        private Text LoadingTipTextOff = null;
        private LerpToggleBase LoadingTipLerpToggleCurrent = null;
        private LerpToggleBase LoadingTipLerpToggleOff = null;
        private Coroutine ShowLoadingTipsCoroutine = null;
        private bool isShowing = false;

        public bool IsShowing
        {
            get
            {
                return isShowing;
            }
        }

        private void Awake()
        {
            // Pair 0 starts as current, but the loop swaps before writing, so the first tip
            // appears on pair 1, the second on pair 0, and so on.
            LoadingTipTextCurrent = LoadingTipText0;
            LoadingTipTextOff = LoadingTipText1;
            LoadingTipLerpToggleCurrent = LoadingTipLerpToggle0;
            LoadingTipLerpToggleOff = LoadingTipLerpToggle1;
        }

        public void ShowLoadingTips()
        {
            if (isShowing)
            {
                return;
            }

            // The picker is initialized with an activation context built from a dummy game and the
            // local player's data before the loop starts picking.
            var sGame = new SGame(GameSetup.CreateDummy());
            var activationContext = new SActivationContext(sGame,
                new PlayerDataSEntityAdapter(GlobalSingleton<ClientController>.Instance.PlayerData),
                null);

            LoadingTipsPicker.Instance.Initialize(ref activationContext);
            MonoBehaviourUtil.SafeStartSingleCoroutine(this, ref ShowLoadingTipsCoroutine, doShowLoadingTips());
            isShowing = true;
        }

        public void HideLoadingTips()
        { 
            if (!isShowing)
            {
                return;
            }

            // Stopping the loop first keeps it from switching a toggle back on after both are
            // turned off below.
            MonoBehaviourUtil.SafeStopCoroutine(this, ref ShowLoadingTipsCoroutine);
            if (LoadingTipLerpToggle0 != null)
            {
                LoadingTipLerpToggle0.IsOn = false;
            }
            if (LoadingTipLerpToggle1)
            {
                LoadingTipLerpToggle1.IsOn = false;
            }
            isShowing = false;
        }

        private IEnumerator doShowLoadingTips()
        {
            for (;;)
            {
                // A null pick leaves the shown tip as it is, but the loop still waits the full
                // interval before trying again.
                var loadingTipData = LoadingTipsPicker.Instance.Pick();
                if (loadingTipData != null)
                {
                    if (XDebug.Verify(LoadingTipTextCurrent != null))
                    {
                        if (XDebug.Verify(LoadingTipTextOff != null))
                        {
                            if (XDebug.Verify(LoadingTipLerpToggleCurrent != null))
                            {
                                if (XDebug.Verify(LoadingTipLerpToggleOff != null))
                                {
                                    // Swap first, then fill: the previously shown pair becomes
                                    // "off" and is switched off, while the other pair takes the
                                    // new text and switches on.
                                    Algorithm.Swap<Text>(ref LoadingTipTextCurrent, ref LoadingTipTextOff);
                                    Algorithm.Swap<LerpToggleBase>(ref LoadingTipLerpToggleCurrent, ref LoadingTipLerpToggleOff);

                                    LoadingTipTextCurrent.text = Localization.Get(loadingTipData.StringKey);
                                    LoadingTipLerpToggleCurrent.IsOn = true;
                                    LoadingTipLerpToggleOff.IsOn = false;
                                }
                            }
                        }
                    }
                }
                // The interval is read from the game database on every iteration rather than once
                // when the loop starts.
                yield return new WaitForSeconds(GlobalSingleton<GameDatabase>.Instance.uiData.LoadingTipDisplaySeconds);
            }
        }
    }
}
