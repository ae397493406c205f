/*
 * Holds the game's audio configuration and the sound references used by the deck editor, gameplay,
 * pack opening, rewards and menus as one global AudioData instance, whose default comes from an
 * "AudioData" prefab loaded through the asset bundle loader. In Awake, once the base singleton
 * setup succeeds, it caches the MusicController on the same GameObject, initializes the Caldavo
 * setup from CaldavoAudioConfiguration, and then refreshes a CaldavoAudioListener if one is
 * already in the scene. The sound fields are plain serialized references with no logic here.
 */
namespace BrisaTec.Ccg
{
	using UnityEngine;
	using BrisaTec.Util;

	public class AudioData : GlobalSingleton<AudioData>
	{
		[Tooltip("Time to fade out music on scene change, etc")]
		public float MusicFadeOutTime = 1.0f;

		/// <summary>
		/// Read once in Awake and handed to Caldavo.MSetup.Initialize, so it has to be assigned on
		/// the prefab before the instance awakes.
		/// </summary>
		public Caldavo.MConfig CaldavoAudioConfiguration;

		#region Data

		[Header("Deck Editor")]
		public Caldavo.MSound DeckEditorAddCard;
		public Caldavo.MSound DeckEditorRemoveCard;

		[Header("Gameplay")]
		public Caldavo.MSound GameplayMatchstartDecksDown;
		public Caldavo.MSound GameplayCombatSceneAmbient;

		public Caldavo.MSound GameplayButtonHover;
		public Caldavo.MSound GameplayButtonClick;

		public Caldavo.MSound GameplayCardDraw;
		public Caldavo.MSound GameplayCardToHand;
		public Caldavo.MSound GameplayCardToGraveyard;
		public Caldavo.MSound GameplayCardSelectOn;
		public Caldavo.MSound GameplayCardSelectOff;
		public Caldavo.MSound GameplayCardShift;
		public Caldavo.MSound GameplayCardSnap;
		public Caldavo.MSound GameplayCardUnsnap;
		public Caldavo.MSound GameplayCardHoverOn;
		public Caldavo.MSound GameplayCardHoverOff;
		[Tooltip("Card moving to presentation target, e.g. above the deck when two stage casting or after a single " +
			" stage spell cast. Also, when presenting a card being burned.")]
		public Caldavo.MSound GameplayCardToPlayTarget;
		public Caldavo.MSound GameplayCardZoom;
		public Caldavo.MSound GameplayCardUnzoom;

		public Caldavo.MSound GameplayUnitSelectOn;
		public Caldavo.MSound GameplayUnitAttackHoverOn;

		public Caldavo.MSound GameplayError;

		public Caldavo.MSound GameplayCardWheelOpen;
		public Caldavo.MSound GameplayCardWheelClose;

		public Caldavo.MSound GameplayTargetHover;
		public Caldavo.MSound GameplayCancelTargeting;

		public Caldavo.MSound GameplayConcede;

		[Header("Pack Opening")]
		public Caldavo.MSound PackOpeningClickPack;
		public Caldavo.MSound PackOpeningDropPack;
		public Caldavo.MSound PackOpeningDragHoverStart;
		public Caldavo.MSound PackOpeningDragHoverLoop;
		public Caldavo.MSound PackOpeningOpenPack;
		public Caldavo.MSound PackOpeningDealCard;
		public Caldavo.MSound PackOpeningCardThreatenRevealLoop;
		public Caldavo.MSound PackOpeningCardFlipCommon;
		public Caldavo.MSound PackOpeningCardFlipUncommon;
		public Caldavo.MSound PackOpeningCardFlipRare;
		public Caldavo.MSound PackOpeningCardFlipMythic;

		[Header("Rewards")]
		public Caldavo.MSound RewardsText;


		[Header("UI")]
		public Caldavo.MSound UiHomeScreenLoad;
		public Caldavo.MSound UiHomeScreenAmbient;
		[Tooltip("Movement of the Next Mission message box in the main menu.")]
		public Caldavo.MSound UiNextMissionMove;
		public Caldavo.MSound UiBack;
		public Caldavo.MSound UiOptionsClose;
		public Caldavo.MSound UiPanelTransition;
		public Caldavo.MSound UiPanelTransitionMinor;
		public Caldavo.MSound UiNotificationLow;
		public Caldavo.MSound UiNotificationHigh;

		/// <summary>
		/// Set only in Awake, from a MusicController on this same GameObject; it stays null until
		/// Awake has run.
		/// </summary>
		public MusicController MusicController { get; private set; }

		#endregion

		public override bool Awake()
		{
			// When the base setup returns false, nothing below runs: no MusicController lookup, no
			// audio initialization and no listener refresh, and false is passed up to the caller.
			if (base.Awake() == false)
				return false;

			MusicController = GetComponent<MusicController>();
			// A MusicController component is expected on the same GameObject as this AudioData.
			XDebug.Verify(MusicController != null);

			// This has to happen before the listener lookup below, or the refresh would see the
			// setup from before initialization.
			Caldavo.MSetup.Initialize(CaldavoAudioConfiguration);

			// Let an existing listener pick up the freshly initialized audio setup.
			CaldavoAudioListener listener = FindObjectOfType<CaldavoAudioListener>();
			if (listener != null)
				listener.UpdateMoonListener();

			return true;
		}

		// Loads the AudioData prefab to use as the default instance.
		public static new GlobalSingleton<AudioData>.CreationParams GetCreationParams()
		{
			// If the prefab fails to load, audioDataGo is null, the Unity object check below
			// yields null, and DefaultPrefab is left null while AutoInstantiate stays true.
			GameObject audioDataGo = GlobalSingleton<AssetBundleLoader>.GetOrCreateInstance().Load<GameObject>("AudioData");
			AudioData audioData = audioDataGo ? audioDataGo.GetComponent<AudioData>() : null;

			return new GlobalSingleton<AudioData>.CreationParams
			{
				AutoInstantiate = true,
				DefaultPrefab = audioData
			};
		}
	}
}
