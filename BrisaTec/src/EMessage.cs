using System;

namespace BrisaTec {
	/// <summary>
	/// Members without explicit values are numbered by position, so inserting, removing or
	/// reordering entries changes the numbers both client and server must agree on.
	/// </summary>
	public enum EMessage {
		// Standard client/server messages
		Error,
		Success,
		HealthCheck,
		Hello,
		Disconnect,
		Reconnect,
		ReconnectOther,

		// New login scheme messages
		CreateAccount,
		CreateGuestAccount,
		ChangeEmail,
		LoginAsGuest,
		LoginWithPassword,
		LoginWithToken,
		LoginWithOAuth,
		LoginWithTwoFactor,
		LoginWithReconnectToken,
		LoginResponse,
		LoginFromOtherDevice,
		LoginNotification,
		Logout,
		ForcedLogout,
		ClosedBetaAccessRequired,
		LinkOAuthProvider,          // must be in a logged-in connection
		LinkOAuthProviderBrowser,   // must be in a logged-in connection
		LinkOAuthProviderBrowserLinked, // must be in a logged-in connection
		LinkRegisterRhinoAccount,   // must be in a logged-in connection
		UnlinkOAuthProvider,        // must be in a logged-in connection
		LockAccount,                // must be in a logged-in connection
		UnlockAccount,              // must be in a logged-in connection

		// In-game client/server messages
		GameSettings,
		GameSettingsChanged,
		SetDifficulty,
		SetOption,
		SetUserSettings,
		PlayerSurvey,
		PlayerSurveyIncremental,
		StorySequenceAction,
		ResetSaveState,

		// Player related client/server messages
		GetPlayerData,
		SetPlayerProfileData,
		SetPlayerFlag,
		GetPlayerProfile,
		GetMatchHistory,
		ChangePlayerName,
		SetHint,
		GetGold,

		// Collection and inventory client/server messages
		GetInventory,
		GetDeckList,
		GetCollection,
		GetDeck,
		GetAllDecks,
		GetTwitchToken,
		SetTwitchToken,

		// Deck Management and Crafting related client/server messages
		SaveDeck,
		DeleteDeck,
		SetEquippedDeck,
		ClearDeckRecord,
		ClearNewCards, // deprecated, do not use
		UnmakeCard,
		MakeCard,
		AutoUnmake,

		// Store related client/server messages
		BuyStoreItem,
		BuyStoreItemWithGold,
		BuyStoreItemWithMythril,

		// Card code related client/server messages
		RedeemCode,
		RedeemCodeFulfilled,
		GetRedemptionCodeGroup,

		// Pack and chest related client/server messages
		OpenPack,
		OpenWeeklyChest,

		// Firebase Cloud Messaging token and Server to Client Announcements
		FirebaseMessagingToken,
		ServerAnnouncement,

		// Ranked, and other match related messages
		GetRanked,
		JoinRanked,

		// Replay related client/server messages
		Replay,

		// Unsorted
		SetIsSignedUpForMobileNotifications,

		// In-Progress game lookup
		InProgressGameLookup,

		// Broadcasting
		BroadcastGameAction,
		BroadcastGameEvent,
		GoodGame,
		EndBroadcast,

		// Schema
		GetTypeSchema,

		// Ping
		Ping,

		// PersistentState messages
		SeqAck,
		PropertyChange,
		GetPersistenceData,
		SetPersistenceData,
		PersistenceModifyData,
		PersistenceData,

		PersistenceCreateAccount,
		PersistenceGetAccountByEmail,
		PersistenceGetAccountById,
		PersistenceGetAccountByPlayerName,
		PersistenceGetAccountIdByOAuthUserId,
		PersistencePingAccount,
		PersistenceAddLoginToken,
		PersistenceRevokeLoginToken,
		PersistenceRevokeAccountTokens,
		PersistenceLinkGoogleAccount,
		PersistenceLinkFacebookAccount,
		PersistenceLinkTwitchAccount,
		PersistenceLinkRegisterRhinoAccount,
		PersistenceUnlinkOAuthAccount,
		PersistenceUpdateTwitchAccount,
		PersistenceModifyAccount,
		PersistenceVerifyEmail,
		PersistenceSetPassword,
		PersistenceSetPasswordResetToken,
		PersistenceRegisterGuestAccount,
		PersistenceGoldIncrement,
		PersistenceGenerateSingleLoginToken,
		PersistenceTryConsumeSingleLoginToken,
		PersistenceClearSingleLoginToken,
		PersistenceSetSecurityStamp,
		PersistenceGetDataLocked,
		PersistenceBanAccount,

		PersistenceSessionData,

		PersistenceSetIsEmailMarketingMessage,
		PersistenceSetHasBetaAccess,

		/// <summary>
		/// Pins this member to 118; the members after it count on from 119, whatever is added or
		/// removed above.
		/// </summary>
		GuestAccountRegisterPending = 118,
		GuestAccountRegistered,
		GetAccountCount,
		LoadAllPlayerNameIdPairs,

		// Login With Two Factor Enabled
		TwoFactorWithEmail, // Client sends this when log in. Server needs to send an email with valid token.
		TwoFactorWithText, // Client sends this when log in. Server needs to send a text message with valid token.
		TwoFactorSent, // Server-response once client is logged in and sends messages to activate 2 factor device.
		EmailValidation,
		PasswordResetEmail,
		MarketingEmail,


		// Payment Processing Messages
		PaymentConfig,
		PaymentMetricsEvent,
		BuyStoreItemWithTestPayment,
		BuyStoreItemWithXsolla,
		BuyStoreItemWithSteam,
		TestPurchaseRequest,
		XsollaTokenRequest,
		SteamInitiatePurchase,
		SteamFinalizePurchase,
		UnityIapCheckPurchase,
		UnityIapProcessPurchase,
		AddRealMoneyTxn,
		GetUnfulfilledExternalTxns,
		FulfillExternalTxn,
		GetPaymentHistory,
		RefundPurchase,
		ReconcilePayments,

		// Server Notification Broadcast
		NotificationBroadcast,
		BroadcastResult,

		// Game client/server messages
		StartSinglePlayerGame,
		StartGauntletGame,
		StartMultiPlayerGame,
		StartSinglePlayerDemoGame,
		StartMultiPlayerDemoGame,

		RegisterGame,
		ResumeGame,
		EnterGame,
		GameAction,
		GameError,
		GameResult,
		ExitGame,
		GameEnd,
		GameEvent,
		GameEndTurnPlayerUpdate,

		EnterMatchmakingQueue,
		EnterMatchmakingQueueDemo,
		CancelMatchmakingQueue,
		MatchmakingQueueUpdate,
		MatchmakingQueueUpdatePreferences,
		MatchOnDeck,
		MatchOnDeckUpdate,
		RemovePlayer,
		RemoveGame,
		MatchQueueActivityUpdate,

		DraftPick,


		GauntletGetState,
		GauntletAction,


		ArenaGetState,
		ArenaAction,


		CrucibleGetState,
		CrucibleStart,
		CrucibleStartMatch,
		CrucibleEventRewardGold,
		CrucibleEventRewardChest,
		CrucibleNodeComplete,

		// TOURNAMENTS,
		TourneySchedule,
		TourneySetup,
		TourneySignup,
		TourneyConnect,
		TourneyLoad,

		DailyMissionsAdded,
		DailyMissionsRemoved,
		DailyMissionReroll,
		DailyMissionReset,
		DailyMissionGenerateNext,
		DailyMissionClaim,
		DailyMissionProgressIncrement,
		DailyMissionProgressUpdate,

		AchievementProgressIncrement,
		AchievementProgressUpdate,
		AchievementRewardClaim,

		LevelUpRewardClaim,
		MaatRewardClaim,

		//Social Stuff
		SocialAdd,
		SocialAction,
		SocialNotify,
		SocialLink,
		SocialFindPlayer,
		SocialChallengeUpdate,

		QueueChallengeGame,

		//settings messages
		SettingsGet,
		SettingsGetSchema,
		SettingsSet,
		SettingsRegisterListener,
		SettingsUnregisterListener,
		SettingsChanged,


		// SERVICE REGISTRY
		ServiceRegistryRegister,
		ServiceRegistryUnregister,
		ServiceRegistryListenChanges,
		ServiceRegistryUnlistenChanges,

		ServiceRegistryRegistered,
		ServiceRegistryUnregistered,

		//Logging
		Log,
	}
}
