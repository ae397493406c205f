/*
 * Keeps the client's player settings, profile, collection, decks and scene flow in step, either
 * against the local save or against the server. Most data methods branch on loadLocal() or
 * IsStandAlone. The local branch edits playerData and LocalPlayerSave and calls SaveLocal. The
 * server branch registers a response handler with RegisterMessageHandler, sends the returned id in
 * its message and finishes the work inside that handler. Deck retrieval is layered: the deck list
 * comes first through getDeckListAndDo, and single or missing decks are requested only after it.
 * Combat loading writes the game setup and replay options into the shared CombatSceneParameters
 * singleton before loading the combat scene, while the menu sub-scene to return to is kept on
 * sceneStack.
 */
namespace BrisaTec.Ccg {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using UnityEngine;
	using UnityEngine.SceneManagement;
	using BrisaTec.Util;


	public partial class ClientController : GlobalSingleton<ClientController> {

		#region Local Player Save

		/// <summary>
		/// Applies one option from a SetOptionMessage, reading message.Value as a flag or as a GUID
		/// depending on the option. It returns false only for a null message, an empty option name
		/// or a rejected cardback. An unknown option is logged but still returns true.
		/// </summary>
		bool handleSetOptionMessage(SetOptionMessage message) {
			if (!XDebug.Verify(
					message != null && !string.IsNullOrEmpty(message.Option))) {
				return false;
			}

			switch (message.Option) {

				case "qmode":
					// QModeEnabled is read again after the flag is set, so OnQModeEnableChanged is
					// raised only when the value really changes; for example, Value 1 while QMode
					// is already on raises nothing.
					var oldSetting = QModeEnabled;
					// Any nonzero Value turns QMode on, and 0 turns it off.
					playerData.SetFlag(
						PlayerDataStatusFlags.QMode,
						message.Value != 0);
					SaveLocal();
					if (oldSetting != QModeEnabled && OnQModeEnableChanged != null)
						OnQModeEnableChanged(this, EventArgs.Empty);
					break;

				case "favcard":
					// The value is reinterpreted as an unsigned 64-bit id. The favourite is kept
					// only when the card database returns data for that card; otherwise nothing
					// changes and true is still returned.
					var favoriteCard = new GUID((ulong)message.Value);
					if (XDebug.Verify(
						CardDatabase.Instance.GetCardData(favoriteCard, "") != null)) {
						FavoriteCard = favoriteCard;
						SaveLocal();
					}
					break;

				case "favcardbackmaterial":
					var cardbackBackground = new GUID((ulong)message.Value);
					// GUID.Invalid skips both checks and is stored directly. Any other id must
					// exist in the world database and be a Background cardback, or the method
					// returns false before saving.
					if (cardbackBackground != GUID.Invalid) {
						if (!XDebug.Verify(
								WorldDatabase.Instance.TryGetCardback(
									cardbackBackground, out var cardbackData),
								$"handleSetOptionMessage() {message.Option} - " +
								$"invalid cardback {cardbackBackground}.")) {
							return false;
						}
						if (!XDebug.Verify(
								cardbackData.Type == CardbackType.Background,
								$"handleSetOptionMessage() {message.Option} - " +
								$"invalid cardback type {cardbackBackground}.")) {
							return false;
						}
					}
					if (XDebug.Verify(PlayerData != null)) {
						PlayerData.FavoriteCardback.CardbackBackground = cardbackBackground;
						SaveLocal();
					}
					break;

				case "favcardbacktrim":
					var cardbackTrim = new GUID((ulong)message.Value);
					// Follows the same rule as the background case, except that the cardback must
					// be of the Trim type.
					if (cardbackTrim != GUID.Invalid) {
						if (!XDebug.Verify(
								WorldDatabase.Instance.TryGetCardback(
									cardbackTrim, out var trimCardbackData),
								$"handleSetOptionMessage() {message.Option} - " +
								$"invalid cardback {cardbackTrim}.")) {
							return false;
						}
						if (!XDebug.Verify(
								trimCardbackData.Type == CardbackType.Trim, 
								$"handleSetOptionMessage() {message.Option} - " +
								$"invalid cardback type {cardbackTrim}.")) {
							return false;
						}
					}
					if (XDebug.Verify(PlayerData != null)) {
						PlayerData.FavoriteCardback.CardbackTrim = cardbackTrim;
						SaveLocal();
					}
					break;

				default:
					XDebug.LogError($"handleSetOptionMessage() - unhandled option");
					break;
			}
			return true;
		}

		#endregion Local Player Save

		/// <summary>
		/// Locally, the survey is written to both the in-memory player data and the save. Online,
		/// only the in-memory copy changes, and the server is told without any response handler.
		/// </summary>
		public void SetPlayerSurvey(PlayerSurvey playerSurvey) {
			if (loadLocal()) {
				playerData.PlayerSurvey =
					LocalPlayerSave.PlayerSurvey = playerSurvey;
				SaveLocal();
			}
			else {
				if (XDebug.Verify(playerData != null)) {
					playerData.PlayerSurvey = playerSurvey;
				}
				Send(new PlayerSurveyMessage(playerSurvey));
			}
		}

		public void SendIntroSurveyResponse(
			WelcomeStage welcomeStage,
			string responseKey) {
			// Sends one answer per welcome stage, with the enum name as the stage text;
			// stand-alone mode sends nothing.
			if (!IsStandAlone) {
				Send(new PlayerSurveyIncrementalMessage(
					stage: welcomeStage.ToString(),
					responseKey: responseKey));
			}
		}

		public void LogStorySequence(
			GUID missionGuid,
			StoryTriggerEvent storyTriggerEvent,
			float sequenceTime,
			float sequenceLength,
			StorySequenceAction storySequenceAction) {
			// Only live games of a connected client are logged, so replays and stand-alone play
			// send nothing.
			if (!IsStandAlone &&
				GameController.IsGameValid &&
				GameController.Instance.IsLive) {
				var message = new StorySequenceActionMessage(
					missionGuid: missionGuid,
					storyTriggerEvent: storyTriggerEvent,
					sequenceTime: sequenceTime,
					sequenceLength: sequenceLength,
					storySequenceAction: storySequenceAction);
				Send(message);
			}
		}

		public bool ChangePlayerProfile(GUID portrait, Action<NetMessage> callback = null) {
			// The portrait must be valid and known to the world database, and the client must not
			// be IsMob; either failure returns false before anything changes.
			if (!XDebug.Verify(
				portrait != GUID.Invalid &&
				WorldDatabase.Instance.GetPlayerPortrait(portrait) != null)) {
				return false;
			}

			if (!XDebug.Verify(!IsMob)) {
				return false;
			}

			if (loadLocal()) {
				playerData.Portrait =
					LocalPlayerSave.portrait = portrait;
				SaveLocal();
				if (callback != null) {
					// The callback gets a reply built locally with id 0, so callers can handle
					// local and server replies the same way.
					callback(new SetPlayerProfileDataMessage(0UL, portrait));
				}
			}
			else {
				// On this path, true only means the request was sent; the result arrives later
				// through callback.
				var messageId = RegisterMessageHandler(
					this,
					(response, callbackContext) => {
						if (callback != null) {
							callback(response);
						}
					});
				Send(new SetPlayerProfileDataMessage(messageId, portrait));
			}
			return true;
		}

		public bool ChangePlayerName(string name, Action<NetMessage> callback) {
			// Locally, the name applies at once. Online, PlayerData.Name changes only when the
			// server answers with a SuccessMessage, and any other reply is just passed on to
			// callback. Both paths run onPlayerDataReset after the name changes.
			if (loadLocal()) {
				LocalPlayerSave.name = name;
				setPlayerName(name);
				SaveLocal();
				onPlayerDataReset();
				if (callback != null) {
					callback(new SuccessMessage(0UL));
				}
			}
			else {
				var messageId = RegisterMessageHandler(
					this,
					(response, callbackContext) => {
						if (response is SuccessMessage) {
							PlayerData.Name = name;
							onPlayerDataReset();
						}
						if (callback != null) {
							callback(response);
						}
					});
				Send(new ChangePlayerNameMessage(messageId, name));
			}
			return true;
		}

		/// <summary>
		/// Locally, the collection comes straight from playerData.
		/// </summary>
		public void RetrieveCollection(Action<CardList> onRetrieveCollection = null) {
			if (loadLocal()) {
				if (onRetrieveCollection != null) {
					onRetrieveCollection(playerData.Collection);
				}
			}
			else if (XDebug.Verify(IsLoggedIn)) {
				// The collection is requested only when HasCollection is false. The handler
				// ignores the response object and reads Collection. When neither branch applies,
				// the callback receives null.
				if (!HasCollection) {
					var messageId = RegisterMessageHandler(
						this,
						(untypedResponse, callbackContext) => {
							if (onRetrieveCollection != null) {
								onRetrieveCollection(Collection);
							}
						});
					Send(new GetCollectionMessage(messageId));
				}
				else if (onRetrieveCollection != null) {
					onRetrieveCollection(Collection);
				}
			}
			else if (onRetrieveCollection != null) {
				onRetrieveCollection(null);
			}
		}

		/// <summary>
		/// Runs action at once when the deck list is already held, or else after any reply to
		/// GetDeckListMessage. It returns false without running action when the client is not
		/// logged in or action is null. The reply's content is not checked, so callers test
		/// HasDecklist inside action.
		/// </summary>
		bool getDeckListAndDo(Action action) {
			if (!XDebug.Verify(IsLoggedIn && action != null)) {
				return false;
			}

			if (HasDecklist) {
				action();
			}
			else {
				var messageId = RegisterMessageHandler(
					this,
					(response, callbackContext) => {
						action();
					});
				Send(new GetDeckListMessage(messageId));
			}
			return true;
		}

		/// <summary>
		/// The empty body means a true result from getDeckListAndDo leaves the callback to its
		/// action; only a false result falls through to the null callback.
		/// </summary>
		public void RetrieveDecklist(Action<DeckList> onRetrieveDecklist = null) {
			if (loadLocal()) {
				if (onRetrieveDecklist != null) {
					onRetrieveDecklist(playerData.DeckList);
				}
			}
			else if (getDeckListAndDo(
				() => {
					if (onRetrieveDecklist != null) {
						onRetrieveDecklist(playerData.DeckList);
					}
				})) {
			}
			else if (onRetrieveDecklist != null) {
				onRetrieveDecklist(null);
			}
		}

		/// <summary>
		/// Revalidates each deck in the list against the current collection, player modifiers,
		/// IsMob and game settings. A missing list or deck array stops it before the loop.
		/// </summary>
		void validateDecks() {
			if (!XDebug.Verify(
					playerData.DeckList != null &&
					playerData.DeckList.Decks != null)) {
				return;
			}

			foreach (var deck in playerData.DeckList.Decks) {
				deck.Validate(playerData.Collection, playerData.PlayerModifiers, IsMob, GameSettings);
			}
		}

		/// <summary>
		/// Expects the deck list to be present. A deck already in RetrievedDecks answers true at
		/// once. Otherwise the deck is requested, and whether it is now in RetrievedDecks is
		/// reported once any reply arrives.
		/// </summary>
		void retrieveDeckHasDecklist(DBID deckId, Action<bool> onRetrieveDeck = null) {
			if (HasDeck(deckId)) {
				if (onRetrieveDeck != null) {
					onRetrieveDeck(true);
				}
			}
			else if (XDebug.Verify(IsLoggedIn)) {
				var messageId = RegisterMessageHandler(
					this,
					(msg, issuetime) => {
						if (onRetrieveDeck != null) {
							onRetrieveDeck(HasDeck(deckId));
						}
					});
				Send(new GetDeckMessage(messageId, deckId));
			}
			else if (onRetrieveDeck != null) {
				onRetrieveDeck(false);
			}
		}

		public void RetrieveDeck(DBID deckId, Action<bool> onRetrieveDeck = null) {
			// DBID.Invalid is rejected with a false callback before any loading.
			if (!XDebug.Verify (deckId != DBID.Invalid)) {
				if (onRetrieveDeck != null) {
					onRetrieveDeck(false);
				}
				return;
			}

			if (loadLocal()) {
				if (onRetrieveDeck != null) {
					onRetrieveDeck(HasDeck(deckId));
				}
			}
			else getDeckListAndDo(
					() => {
						// The deck list is fetched first so that HasDeck can be judged. If
						// getDeckListAndDo refuses, this action does not run and onRetrieveDeck is
						// not called.
						if (XDebug.Verify(HasDecklist)) {
							retrieveDeckHasDecklist(deckId, onRetrieveDeck);
						}
						else if (onRetrieveDeck != null) {
							onRetrieveDeck(false);
						}
					});
		}

		void getAllDecksHasDecklist(Action<bool> onRetrieveDecks = null) {
			// Both early checks return, so the request below is sent only when logged in and some
			// decks are still missing, and the callback runs once.
			if (!XDebug.Verify(IsLoggedIn)) {
				if (onRetrieveDecks != null) {
					onRetrieveDecks(false);
				}
				return;
			}

			if (HasAllDecks) {
				if (onRetrieveDecks != null) {
					onRetrieveDecks(true);
				}
				return;
			}

			// Known lists the ids already in RetrievedDecks; for example, with decks A, B and C
			// and only A retrieved, Known holds A. The reply counts as success when all decks are
			// now held or the reply is an AllDecksDataMessage.
			var message = new GetAllDecksMessage(
				RegisterMessageHandler(
					this,
					(msg, issuetime) => {
						if (onRetrieveDecks != null) {
							var adminMsg = msg as AllDecksDataMessage;
							onRetrieveDecks(HasAllDecks || adminMsg != null);
						}
					}));
			foreach (var dbid in playerData.RetrievedDecks) {
				message.Known.Add(dbid);
			}
			Send(message);
		}

		/// <summary>
		/// The online path chains getDeckListAndDo and then getAllDecksHasDecklist, so the list
		/// exists before missing decks are worked out.
		/// </summary>
		public void RetrieveAllDecks(Action<bool> onRetrieveDecks = null) {
			if (loadLocal()) {
				if (onRetrieveDecks != null) {
					onRetrieveDecks(HasAllDecks);
				}
			}
			else {
				getDeckListAndDo(
					() => {
						if (!XDebug.Verify(HasDecklist)) {
							if (onRetrieveDecks != null) {
								onRetrieveDecks(false);
							}
						}
						else {
							getAllDecksHasDecklist(onRetrieveDecks);
						}
					});
			}
		}

		/// <summary>
		/// An id with no matching digest in DeckDigests counts as usable. A found digest decides
		/// through IsEquippable.
		/// </summary>
		public bool IsDeckUsable(DBID deckId) {
			if (!XDebug.Verify(HasDecklist)) {
				return false;
			}

			var deck = DeckDigests.Find(ii => ii.Dbid == deckId);
			return deck == null || deck.IsEquippable;
		}

		public bool IsEquippedDeckUsable {
			get {
				// False when EquippedDigest is null.
				var deck = EquippedDigest;
				return deck != null && deck.IsEquippable;
			}
		}

		/// <summary>
		/// Checks the deck list's entries, whereas HasDeck checks whether the full deck has been
		/// retrieved into RetrievedDecks.
		/// </summary>
		public bool HasDigest(DBID deckId) {
			return DeckList != null && DeckList.FindIndex(deckId) >= 0;
		}

		public bool HasDeck(DBID deckId) {
			return playerData.RetrievedDecks.Contains(deckId);
		}

		/// <summary>
		/// True only when every deck in the list is in RetrievedDecks. An empty deck array yields
		/// true; a missing list or array yields false.
		/// </summary>
		public bool HasAllDecks {
			get {
				if (playerData.DeckList == null ||
					playerData.DeckList.Decks == null) {
					return false;
				}

				foreach (var deck in playerData.DeckList.Decks) {
					if (!playerData.RetrievedDecks.Contains(deck.Dbid)) {
						return false;
					}
				}

				return true;
			}
		}

		public void RetrievePlayerModifiers() {
			if (loadLocal()) {
				return;
			}
			else {
				XDebug.LogError($"RetrievePlayerModifiers: NYI");
			}
		}

		/// <summary>
		/// Online, the deck is only built in memory, with DBID.Invalid, the current time and
		/// default modifiers; SaveDeck is what sends it to the server.
		/// </summary>
		public Deck CreateDeck(string name) {
			if (IsStandAlone) {
				return LocalPlayerSave.CreateDeck(name);
			}
			else {
				var deck = new Deck(
					DBID.Invalid,
					name,
					Globals.NewDeckArt,
					default(DeckCardback),
					0,
					XTime.Seconds,
					0,
					DeckFlags.None,
					GUID.Invalid,
					GUID.Invalid,
					0,
					null);
				deck.CheckDefaultEquippedPlayerModifiers();
				return deck;
			}
		}

		public bool CopyDeck(int index, string name) {
			if (IsStandAlone) {
				// Stand-alone success means LocalPlayerSave.CopyDeck returned a non-negative
				// index.
				return LocalPlayerSave.CopyDeck(index, name) >= 0;
			}
			else {
				XDebug.LogError($"CopyDeck: NYI");
			}

			return false;
		}

		/// <summary>
		/// Stand-alone validates against UnlockedRelics, stamps LastModified and adds the deck to
		/// RetrievedDecks so that HasDeck and HasAllDecks count it. Online, LastEditedDeck is set
		/// only from a SaveDeck reply with a valid id, but onComplete runs for any reply.
		/// </summary>
		public void SaveDeck(Deck deck, Action onComplete = null) {
			if (IsStandAlone) {
				deck.Validate(Collection, UnlockedRelics, IsMob, GameSettings);
				deck.LastModified = XTime.Seconds;
				LocalPlayerSave.SaveDeck(deck);
				SaveLocal(saveMob: true);
				playerData.RetrievedDecks.Add(deck.Dbid);
				if (onComplete != null) {
					onComplete();
				}
			}
			else if (XDebug.Verify(deck != null)) {
				var messageId = RegisterMessageHandler(
					this,
					(untypedMessage, callbackContext) => {
						if (untypedMessage != null &&
							untypedMessage.EMessage == EMessage.SaveDeck) {
							var saveMessage = untypedMessage as
								SaveDeckMessage_FeCl;
							if (XDebug.Verify(
								saveMessage != null &&
								saveMessage.DeckId != DBID.Invalid)) {
								LastEditedDeck = saveMessage.DeckId;
							}
						}
						if (onComplete != null) {
							onComplete();
						}
					});
				Send(new SaveDeckMessage_ClFe(messageId, deck));
			}
		}

		public void SaveLocal(bool saveMob = false, bool triggerUpdate = true) {
		}

		public bool DeleteDeck(DBID deckId) {
			if (IsStandAlone) {
				LocalPlayerSave.DeleteDeck(deckId);
			}
			else if (XDebug.Verify(deckId != DBID.Invalid)) {
				// The deck is removed from the local list right after the request is sent, without
				// waiting for a reply.
				Send(new DeleteDeckMessage(deckId));
				
				if (this.PlayerData.DeckList != null) {
					this.PlayerData.DeckList.Remove(deckId);
				}
			}
			return true;
		}

		public bool SetEquippedDeck(DBID deckId) {
			// DBID.Invalid is refused before either path.
			if (deckId == DBID.Invalid) {
				return false;
			}

			if (IsStandAlone) {
				if (XDebug.Verify(LocalPlayerSave != null)) {
					var result = LocalPlayerSave.SetEquippedDeck(deckId);
					playerData.DeckList.Equipped = deckId;
					SaveLocal();
					LastEditedDeck = deckId;
					return result;
				}
			}
			else {
				if (XDebug.Verify(
						playerData.DeckList != null && 
						playerData.DeckList.Decks != null)) {
					if (deckId == DBID.Invalid ||
						playerData.DeckList.HasDeck(deckId)) {
						// The equip is applied locally before the server message. A deck not yet
						// retrieved is then fetched with GetDeckMessage; otherwise the equipped
						// deck is written to disk at once.
						playerData.DeckList.Equipped = deckId;
						LastEditedDeck = deckId;
						Send(new SetEquippedDeckMessage(0, deckId));
						if (!playerData.RetrievedDecks.Contains(deckId)) {
							XDebug.Log(
								"SetEquippedDeckIndex(): " +
								"Send GetDeckMessage({0}).",
								deckId);
							Send(new GetDeckMessage(deckId));
						}
						else {
							// The server should know about the deck-set-change, 
							// so, update the client immediately.
							WriteDeckToDisk(playerData.DeckList.EquippedDeck);
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Needs a deck with a valid id. Stand-alone clears Record and saves it. Online, onComplete
		/// receives the id from a ClearDeckRecordMessage reply, or DBID.Invalid for any other
		/// reply.
		/// </summary>
		public void ClearDeckRecord(Deck deck, Action<DBID> onComplete = null) {
			if (!XDebug.Verify(deck != null && deck.Dbid != DBID.Invalid)) {
				return;
			}

			if (IsStandAlone) {
				deck.Record = null;
				LocalPlayerSave.SaveDeck(deck);
				SaveLocal(saveMob: true);
				if (onComplete != null) {
					onComplete(deck.Dbid);
				}
			}
			else {
				var messageId = RegisterMessageHandler(
					this,
					(untypedMessage, callbackContext) => {
						var deckId = DBID.Invalid;
						if (untypedMessage != null &&
							untypedMessage.EMessage == EMessage.ClearDeckRecord) {
							var typedResponse = untypedMessage as ClearDeckRecordMessage;
							if (XDebug.Verify(
									typedResponse != null)) {
								deckId = typedResponse.DeckId;
							}
						}
						if (onComplete != null) {
							onComplete(deckId);
						}
					});
				Send(new ClearDeckRecordMessage(messageId, deck.Dbid));
			}
		}

		public bool RetrieveGauntletState(Action callback) {
			if (!XDebug.Verify(callback != null)) {
				return false;
			}

			if (loadLocal()) {
				// Locally, the callback is deferred to the end of the frame instead of running
				// inside this call, much like the online path, which completes on a later reply.
				MonoBehaviourUtil.DoAtEndOfFrame(this, () => callback());
				return true;
			}
			else if (XDebug.Verify(IsLoggedIn)) {
				// The gauntlet state is stored before callback runs; a reply of another type skips
				// the callback.
				var messageId = RegisterMessageHandler(
					this,
					(untypedResponse, callbackContext) => {
						var response =
							untypedResponse as GetGauntletState_FeCl;
						if (XDebug.Verify(response != null)) {
							playerData.GauntletState = response.GauntletState;
							callback();
						}
					});
				Send(new GetGauntletState_ClFe(messageId));
			}

			return false;
		}

		public bool RetrieveArenaState(Action callback) {
			if (!XDebug.Verify(callback != null)) {
				return false;
			}

			// There is no local branch, so this always asks the server. The arena state is stored
			// before callback, and a reply of another type skips the callback.
			var messageId = RegisterMessageHandler(
				this,
				(untypedResponse, callbackContext) => {
					var response =
						untypedResponse as GetArenaState_FeCl;
					if (XDebug.Verify(response != null)) {
						playerData.ArenaState = response.ArenaState;
						callback();
					}
				});
			Send(new GetArenaState_ClFe(messageId));

			return false;
		}

		#region Scene Management

		public void ClearSceneStack() {
			// Callbacks are cleared first, then every stacked scene is popped.
			clearCallbacks();
			while (!sceneStack.IsEmpty()) {
				sceneStack.Pop();
			}
		}

		public void ResetPanelStack() {
			PanelStack.Clear();
		}

		/// <summary>
		/// An active state for this actor is only unsuppressed. Otherwise the state is set with a
		/// close action that pops the panel immediately through MainMenu2 when it exists, or else
		/// runs closeAction.
		/// </summary>
		public static void SetModalStateForPanel(
			EPanel panel,
			ModalState modalState,
			MonoBehaviour actor,
			bool pushed,
			Action closeAction = null) {
			if (ModalStates.Instance.IsActive(modalState, actor)) {
				ModalStates.Instance.Unsuppress(modalState, actor);
			}
			else {
				ModalStates.Instance.Set(
					modalState,
					actor,
					() => {
						if (MainMenu2.IsInstantiated) {
							MainMenu2.Instance.PopPanel(
								panel,
								immediate: true);
						}
						else {
							if (closeAction != null) {
								closeAction();
							}
						}
					});
			}
		}

		public static void ClearOrSuppressModalStateForPanel(
			ModalState modalState,
			MonoBehaviour actor,
			bool popped) {
			// Pairs with SetModalStateForPanel: a popped panel clears its state, while a panel
			// that was not popped stays suppressed and can be unsuppressed later.
			if (popped) {
				ModalStates.Instance.Clear(modalState, actor);
			}
			else {
				ModalStates.Instance.Suppress(modalState, actor);
			}
		}

		public void ResetMenuState() {
			ModalStates.Instance.HardReset();
			ResetPanelStack();
		}

		public void LoadMainMenu() {
			// The game id, modal states and panels are reset, and the scene stack is emptied,
			// before LoadLastScene picks the scene.
			ClearGameId();
			ResetMenuState();
			ClearSceneStack();
			LoadLastScene();
		}

		public bool IsCurrentScene(string scene) {
			// The comparison ignores case, so "combat" matches "Combat".
			return string.Compare(SceneManager.GetActiveScene().name, scene, true) == 0;
		}

		public void LoadScene(string scene) {
			// IsSceneChanging stays true until OnSceneLoaded runs. When a full-screen overlay
			// exists, the load waits for its fade-out to finish.
			IsSceneChanging = true;
			if (FullScreenOverlay.IsInstantiated) {
				FullScreenOverlay.Instance.FadeOutScene(
					() => {
						loadSceneAfterFadeOut(scene);
					});
			}
			else {
				loadSceneAfterFadeOut(scene);
			}
		}

		void loadSceneAfterFadeOut(string scene) {
			// The target scene is removed from sceneStack, and BeforeSceneLoad fires before the
			// menu state is reset. The name is then mapped to an asset-bundle scene path; an empty
			// path loads nothing.
			clearCallbacks();
			sceneStack.Remove(scene);
			BeforeSceneLoad?.Invoke(this, new SceneLoadArgs(scene));
			ResetMenuState();
			var scenePath = AssetBundleLoader.Instance.GetSceneAssetPathForScene(scene);
			if (XDebug.Verify(!string.IsNullOrEmpty(scenePath))) {
				SceneManager.LoadScene(scenePath);
			}

		}

		public void LoadLastScene() {
			// A null node from Pop sends the player to MainMenu2 with currentScene set to null.
			var sceneNode = sceneStack.Pop();
			if (sceneNode != null) {
				currentScene = sceneNode;
				LoadScene(sceneNode.Scene);
			}
			else {
				currentScene = null;
				LoadScene("MainMenu2");
			}
		}

		bool loadCombatScene(
			string subscene,
			object sceneval,
			SGame sgame,
			GameHistory history,
			DBID pov,
			ReplayType replayType = ReplayType.Live,
			ReplaySpeed replaySpeed = ReplaySpeed.Original,
			int targetGameActionIndex = -1,
			int replayToTurn = -1,
			bool ignoreChecksums = false) {
			// With an SGame, the game id and every replay option go into the shared
			// CombatSceneParameters; without one, the setup already stored there is used. The
			// player index is clamped, so a getPlayerIndex result of -1 gives 0.
			var combatSceneParameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			if (sgame != null && sgame.GameSetup != null) {
				SetGameId(sgame.GameSetup.id, replayType);
				combatSceneParameters.SGame = sgame;
				combatSceneParameters.History = history;
				combatSceneParameters.ReplayType = replayType;
				combatSceneParameters.ReplaySpeed = replaySpeed;
				combatSceneParameters.TargetGameActionIndex = targetGameActionIndex;
				combatSceneParameters.ReplayToTurn = replayToTurn;
				combatSceneParameters.IgnoreChecksums = ignoreChecksums;
				combatSceneParameters.GameSetup = sgame.GameSetup;
				combatSceneParameters.PlayerIndex = System.Math.Max(0, getPlayerIndex(sgame.GameSetup, pov));
			}

			var setup = GetGameSetup();
			if (!XDebug.Verify(setup != null)) {
				return false;
			}

			// cleanup if is one of our games
			if (InMatchQueue) {
				if (MatchOnDeckGameId.IsValid && MatchOnDeckGameId == setup.id) {
					ClearMatchMakingData();
				}
				else if (!GameSetup.IsSinglePlayerFromMatchType(setup.MatchType) && replayType == ReplayType.Live) {
					CancelMatchQueue();

					// Just to be safe
					if (GetActiveChallengeState(out var challenge, out var challenger, MatchType.None)) {
						if (challenge != null) {
							ClientSocialManager.Instance.CancelChallenge(challenge.MatchGroupId);
						}
						if (challenger != null && challenger.Accepted) {
							ClientSocialManager.Instance.DeclineChallenge(challenger.Other.AccountId);
						}
					}
				}
			}

			// The menu sub-scene and its value are stored under MainMenu2 before combat loads, so
			// sceneStack keeps them for the return from combat.
			sceneStack.SetSubscene("MainMenu2", subscene, sceneval);
			LoadCombatScene();

			return true;
		}

		bool loadCombatScene(GameSetup gameSetup, string subscene, object sceneval, int playerIndex) {
			// Stores the setup with a clamped player index, then loads it live through
			// LoadCombatScene.
			SetGameSetup(gameSetup, playerIndex: System.Math.Max(0, playerIndex));
			return LoadCombatScene(subscene, sceneval);
		}

		/// <summary>
		/// Without a game state the setup already set through SetGameSetup is played live.
		/// </summary>
		public bool LoadCombatScene(string subscene, object sceneval = null, SGame sgame = null, GameHistory history = null) {
			var setup = GetGameSetup();
			// The game id is set as live here only when no game state is given; with a state,
			// loadCombatScene sets it. AccountId is used as the point of view.
			if (sgame == null && setup != null) {
				SetGameId(setup.id, ReplayType.Live);
			}
			return loadCombatScene(subscene, sceneval, sgame, history, AccountId);
		}

		public bool LoadCombatSceneReplay(string subscene, object sceneval, SGame sgame, GameHistory history, DBID pov, ReplayType replayType, ReplaySpeed replaySpeed, int targetGameActionIndex, int replayToTurn, bool fromClientReplayMessage) {
			// Forwards to loadCombatScene with ignoreChecksums left at its default of false.
			return loadCombatScene(subscene, sceneval, sgame, history, pov, replayType, replaySpeed, targetGameActionIndex, replayToTurn);
		}

		/// <summary>
		/// Reloads combat from the given state, keeping the menu sub-scene to return to.
		/// </summary>
		public void ReloadCombatScene(ReplayType replayType, SGame sgame, GameHistory history, DBID pov, int targetGameActionIndex = -1) {
			// Unlike loadCombatScene, this skips the match-queue cleanup and sceneStack changes,
			// forces Short replay speed and no turn limit, and leaves IgnoreChecksums as it was.
			var combatSceneParameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			SetGameId(sgame.GameSetup.id, replayType);
			combatSceneParameters.SGame = sgame;
			combatSceneParameters.History = history;
			combatSceneParameters.ReplayType = replayType;
			combatSceneParameters.ReplaySpeed = ReplaySpeed.Short;
			combatSceneParameters.TargetGameActionIndex = targetGameActionIndex;
			combatSceneParameters.ReplayToTurn = -1;
			combatSceneParameters.GameSetup = sgame.GameSetup;
			combatSceneParameters.PlayerIndex = System.Math.Max(0, getPlayerIndex(sgame.GameSetup, pov));
			LoadCombatScene();
		}

		public void LoadCombatScene() {
			// Only a live ReplayType sets gameState to InGame; replays leave gameState unchanged.
			if (ReplayType == ReplayType.Live) {
				gameState = GameState.InGame;
			}
			LoadScene("combat");
		}

		public GameSetup GetGameSetup() {
			// Returns null instead of creating the singleton, so reading the setup never creates
			// CombatSceneParameters.
			return GlobalSingleton<CombatSceneParameters>.IsInstantiated ? GlobalSingleton<CombatSceneParameters>.Instance.GameSetup : null;
		}

		public void SetGameSetup(GameSetup gameSetup, int replayLength = -1, int playerIndex = 0) {
			// Clears any game state, history and replay type so the setup plays live. replayLength
			// is stored as TargetGameActionIndex and defaults to -1.
			var combatSceneParameters = GlobalSingleton<CombatSceneParameters>.GetOrCreateInstance();
			combatSceneParameters.SGame = null;
			combatSceneParameters.History = null;
			combatSceneParameters.ReplayType = ReplayType.Live;
			combatSceneParameters.TargetGameActionIndex = replayLength;
			combatSceneParameters.GameSetup = gameSetup;
			combatSceneParameters.PlayerIndex = playerIndex;
		}

		/// <summary>
		/// Leaves the finished or abandoned game; the server is told when it was a live one.
		/// </summary>
		public void EndCombat() {
			SendExitGame();
			// gameState goes back to Idle after the exit is sent.
			gameState = GameState.Idle;
		}

		void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
			IsSceneChanging = false;
			// On the next frame, AfterSceneStarted is copied and cleared before it is invoked, so
			// each handler runs once and a handler added during the call waits for the next load.
			this.DoNextFrame(() => {
				var afterSceneStarted = AfterSceneStarted;
				AfterSceneStarted = null;
				afterSceneStarted?.Invoke(this, EventArgs.Empty);
			});
		}

		public void ShowCardCollection() {
			CardCollectionUi.ShowCardCollection(Collection);
		}

		public void ShowEditor(EditorSettings settings) {
			DeckEditorUi.ShowDeckEditor(settings);
		}

		#endregion Scene Management
	}
}
