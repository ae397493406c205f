namespace BrisaTec.Ccg {
	/// <summary>
	/// Widgets that are not direct children of the panel containers are to be epile-hovered in order
	/// for communication to work correctly.
	/// </summary>
	public enum EPanel {
		// All the bad result:
		None, //has no parent and should be BaseScreenModuleBasicPanel

		// Children of Screens (Intro/Login Screens are considered both)
		TopBar, //BaseBasicPanel

		/// <summary>
		/// Stored by position, so new panels belong before Last.
		/// </summary>
		Credits, // root screen panel
		Login, //BaseScreenModulePanel intro module
		LoginKnownUser, // sub-panel
		LoginOrContinueAsGuest,
		TermsOfServicePrivacyPolicy,
		Welcome, // PlayerProfileScriptComponent

		Main, // root screen panel

		PlayMenu,

		CollectionMenu,

		Story,
		Brawl,
		Puzzle,
		Gauntlet,
		Arena,

		Store, // StoreScriptComponent
		PortraitSelect, // PortraitSelectScriptComponen

		PlayerProfileMenu,

		// Sub-panels: BaseInventoryPanel or BasePlayerProfilePanel used as the base class
		PlayerProfileDetails, // root screen panel uses PlayerProfileDetailsPanel
		DeckSelect,

		Casual1v1,
		Casual2v2,
		Ranked,
		Trials,
		TourneySchedule,

		PlayerProfile, //DEPRECATED

		QuickLaunch, //used for drag n drop testing
		Announcements,

		RegisterPanel,
		RegisterInGamePanel,
		ResetPasswordPanel,
		AccountUnverifiedPanel,

		DailyMissions,

		Achievements,

		Community,
		PathsPowers,
		ChangeEmail,
		CancelModalPanel,
		LinkRegisterRhinoAccountPanel,
		LoginNotification,
		ClosedBetaAccessRequiredPanel,
		/// <summary>
		/// Last must stay final; it counts the panels above it.
		/// </summary>
		Last
	}
}
