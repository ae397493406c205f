/*
 * Unity UI behaviour for the main menu scene, holding inspector references to the camera, panels,
 * per-player setup controls and an input dialog. UI events call its public handlers. The four
 * per-player name handlers all forward to one shared handler with a zero-based player index. The
 * load button asks the global ClientController to load the main menu, and the quit button exits
 * the application.
 */
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class MainMenuSceneUi : MonoBehaviour
    {
        // Scene references
        public Camera myCamera;
        public GameObject gameSetupPanel;
        public GameObject editorPanel;

        // User focus
        public Dropdown playerDropdownField;
        public Dropdown deckDropdownField;
        public Button collectionButton;

        // Settings
        public InputField rngSeedField;

        public InputFieldDialog inputDialog;

        /// <summary>
        /// Serializable so the Inspector can show and save one group of setup controls per player
        /// seat.
        /// </summary>
        [Serializable]
        public class PlayerSetupUi
        {
            public Dropdown nameDropdown;
            public Dropdown deckDropdown;
            public Dropdown handSizeDropdown;
            public InputField HandSizeMax;
            public InputField lifeField;
            public InputField initiativeField;
            public InputField TurnTimeField;
            public Toggle aiToggle;
        }

        /// <summary>
        /// Four entries, one per seat, matching the four name handlers that pass indexes 0 to 3.
        /// </summary>
        public PlayerSetupUi[] playerSetup = new PlayerSetupUi[4];

        private string editPlayerOrMobName;

        [Serializable]
        public class PlayerList
        {
            public List<string> names = new List<string>();
        }

        PlayerList playerList = new PlayerList();

        private const string NewPlayerKey = "New Player";

        public void OnValueChangedGameSetupTab(bool value)
        {
        }

        public void OnValueChangedClickEditorTab(bool value)
        {
        }

        public void OnPlayerNamesSelectOption()
        {
        }

        /// <summary>
        /// Shared target of the per-seat name handlers; playerIndex is zero-based and valueIndex is
        /// the chosen dropdown option.
        /// </summary>
        private void onPlayerSetupName(int playerIndex, int valueIndex)
        {
        }

        /// <summary>
        /// A dropdown's value-changed event passes only the selected index, so each seat needs its
        /// own handler to supply its fixed player index.
        /// </summary>
        public void OnPlayerSetupPlayer1Name(int value)
        {
            onPlayerSetupName(0, value);
        }

        public void OnPlayerSetupPlayer2Name(int value)
        {
            onPlayerSetupName(1, value);
        }

        public void OnPlayerSetupPlayer3Name(int value)
        {
            onPlayerSetupName(2, value);
        }

        public void OnPlayerSetupPlayer4Name(int value)
        {
            onPlayerSetupName(3, value);
        }

        public void OnDeckSelectOption()
        {
        }

        public void OnClickSinglePlayerButton()
        {
        }

        public void OnClickDeckEditorButton()
        {
        }

        public void OnClickCardCollectionButton()
        {
        }

        public void OnClickDraftButton()
        {
        }

        public void OnClickLoadMainMenu()
        {
            // Scene loading goes through the global ClientController rather than this menu.
            GlobalSingleton<ClientController>.Instance.LoadMainMenu();
        }

        public void OnClickQuitButton()
        {
            // Application.Quit has no effect while running inside the Unity editor.
            Application.Quit();
        }
    }
}
