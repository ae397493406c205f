/*
 * Snapshots the visible game board about once a second and posts it to a Twitch extension PubSub
 * endpoint. The board is sent as screen-space hotspots with tooltips, as gzipped, base64-encoded
 * JSON. DoUpdate waits for player data, a valid logged-in account and streaming being enabled,
 * then gets a Twitch id and access token from the game server and refreshes the token shortly
 * before it expires. In combat it builds entities for paths, path icons, powers, revealed hand
 * cards, modifiers, graveyard, library and lanes; on the main menu it sends only the scene kind.
 * Reset clears the cached account and token when the account changes or Twitch is relinked, and
 * TryStartUpdate starts the loop again after it stops itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// One hotspot in viewport units, where (0,0) is the bottom-left and (1,1) the top-right of the
	/// screen; x and y are its center, and width and height are fractions of the screen.
	/// </summary>
	class TwitchOverlayEntity
	{
		public TwitchOverlayHotspotType type;
		public IID iid;
		public GUID guid;
		public float x;
		public float y;
		public float width;
		public float height;
		public List<TwitchOverlayTooltip> tooltips;
		public List<TwitchOverlayContainedEntity> subentities;

		TwitchOverlayEntity() {}
		public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, float x, float y, float width, float height)
		{
			this.type = type;
			this.iid = iid;
			this.guid = guid;
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
		/// <summary>
		/// Viewport z is the distance from the camera, so this overload drops depth and keeps only
		/// the 2D rectangle.
		/// </summary>
		public TwitchOverlayEntity(TwitchOverlayHotspotType type, IID iid, GUID guid, Vector3 pos, Vector3 size)
			:	this(type, iid, guid, pos.x, pos.y, size.x, size.y) {}

		/// <summary>
		/// The list field is passed by ref so that it is created on first use; an entity with no
		/// tooltips keeps it null.
		/// </summary>
		public void AddTooltip(string title, string description, params string[] values)
		{
			XList.GetAndCreateIfNull(ref tooltips).Add(new TwitchOverlayTooltip(title, description, values));
		}
	}

	class TwitchPubSubMessage
	{
		public string message;
		public TwitchPubSubMessageTarget[] targets;
		public string content_type = "application/json";

		public TwitchPubSubMessage(string message, params TwitchPubSubMessageTarget[] targets)
		{
			this.message = message;
			this.targets = targets;
		}
	}

	public class TwitchOverlayController
		: GlobalSingleton<TwitchOverlayController>
	{
		/// <summary>
		/// Every wait in the loop uses this one-second period, so it also sets the publish rate.
		/// </summary>
		static TimeSpan UpdateRate = TimeSpan.FromSeconds(1);
		/// <summary>
		/// A refresh is requested once fewer than two minutes of token lifetime remain.
		/// </summary>
		static TimeSpan AccessTokenExpiryRefreshWindow = TimeSpan.FromMinutes(2);
		/// <summary>
		/// Once a refresh request is sent, no new one goes out for 30 seconds unless its reply
		/// arrives first.
		/// </summary>
		static TimeSpan RefreshTwitchTokenTimeout = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Sent in the wrapper beside the compressed payload, outside the gzip.
		/// </summary>
		readonly int Version = 2;
		const string PlayerPrefsKeyEnableTwitchStreaming = "EnableTwitchStreaming";

		public bool IsStreamingEnabled
		{
			// Defaults to 1, so streaming is on until the player turns it off.
			get { return (PlayerPrefs.GetInt(TwitchOverlayController.PlayerPrefsKeyEnableTwitchStreaming, 1) != 0); }
			set
			{
				PlayerPrefs.SetInt(TwitchOverlayController.PlayerPrefsKeyEnableTwitchStreaming, value ? 1 : 0);
				// Only enabling acts at once; disabling is seen by the loop on its next pass that
				// gets past the account and login checks.
				if (value)
				{
					TryStartUpdate();
				}
			}
		}
		public bool DebugTrace = false;

		/// <summary>
		/// Non-null while the loop runs; the loop sets it back to null before it exits, so
		/// TryStartUpdate can start a fresh one.
		/// </summary>
		Coroutine DoUpdateCoroutine = null;
		/// <summary>
		/// Stops a second initial token request from being sent while the first is still pending;
		/// Reset clears it.
		/// </summary>
		bool requestedTwitchData = false;
		/// <summary>
		/// DateTime.MinValue means no refresh is in flight, so the timeout check always passes.
		/// </summary>
		DateTime requestedTwitchTokenRefreshTimestamp = DateTime.MinValue;
		TwitchData TwitchData = null;
		DBID AccountId = DBID.Invalid;

		void Start()
		{
			TryStartUpdate();
			// Relinking Twitch clears the cached token, and each player-data message tries to
			// restart a stopped loop.
			ClientController.Instance.MessageHandler.Register(EMessage.LinkOAuthProviderBrowserLinked, onOAuthLinked);
			ClientController.Instance.MessageHandler.Register(EMessage.GetPlayerData, onGetPlayerData);
		}

		void onOAuthLinked(NetMessage untypedMessage)
		{
			var msg = untypedMessage as LinkOAuthProviderBrowserLinked_FeCl;
			if (msg != null)
			{
				if (msg.OAuthProvider == OAuthProvider.Twitch)
				{
					// Reset only clears state: a running loop then asks for a new token, while a
					// stopped loop waits for the next TryStartUpdate.
					Reset();
				}
			}
		}

		void onGetPlayerData(NetMessage untypedMessage)
		{
			TryStartUpdate();
		}

		void TryStartUpdate()
		{
			if (DoUpdateCoroutine == null)
			{
				// The handle is written back through ref into DoUpdateCoroutine, which the null
				// check above depends on.
				MonoBehaviourUtil.SafeStartCoroutine(this, ref DoUpdateCoroutine, DoUpdate());
			}
		}

		void Reset()
		{
			AccountId = DBID.Invalid;
			TwitchData = null;
			requestedTwitchData = false;
		}

		IEnumerator DoUpdate()
		{
			for (;;)
			{
				var playerData = ClientController.Instance.PlayerData;
				if (playerData == null)
				{
					XDebug.LogWarning("Null player data");
					yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
					continue;
				}

				// Reset must run before the new id is stored, because Reset itself sets AccountId
				// to invalid.
				if (AccountId != playerData.AccountId)
				{
					Reset();
					AccountId = playerData.AccountId;
				}

				if (!AccountId.IsValid)
				{
					yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
					continue;
				}

				// This check comes before the streaming check, so a logged-out client keeps
				// polling instead of stopping.
				if (ClientController.Instance.ConnectionState != ConnectionState.LoggedIn)
				{
					yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
					continue;
				}

				if (!IsStreamingEnabled)
				{
					Log("Stopping TwitchOverlayController.DoUpdate because streaming is disabled.");
					// The handle is cleared before yield break so that a later TryStartUpdate can
					// start the loop again.
					DoUpdateCoroutine = null;
					yield break;
				}

				if (TwitchData == null)
				{
					if (!requestedTwitchData)
					{
						// The reply arrives later; the loop sees TwitchData on a following pass.
						// If the reply is of another type, requestedTwitchData stays true and no
						// request is sent again until Reset.
						var cbkey = ClientController.Instance.RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
						{
							var response = untypedResponse as TwitchTokenGetResponse_FeCl;
							if (response != null)
							{
								// Expiry is a duration, so it is added to the time the reply is
								// received.
								TwitchData = new TwitchData(response.Id, null, null, null, response.AccessToken, DateTime.UtcNow + response.Expiry, null);
							}
							else
							{
								XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
							}
						});
						requestedTwitchData = true;
						ClientController.Instance.Send(new TwitchTokenGet_ClFe(cbkey));
					}

					yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
					continue;
				}

				// An empty id in the server's reply means the account has no linked Twitch, and
				// publishing stops for good until a restart.
				if (String.IsNullOrEmpty(TwitchData.Id))
				{
					Log($"Stopping TwitchOverlayController.DoUpdate account {AccountId} is not linked to twitch");
					DoUpdateCoroutine = null;
					yield break;
				}

				// Example: with 100 seconds of token lifetime left, the first condition holds (100
				// < 120). With no refresh pending, the second holds too, so a request is sent.
				if (DateTime.UtcNow > TwitchData.AccessTokenExpiry - AccessTokenExpiryRefreshWindow
					&& DateTime.UtcNow > requestedTwitchTokenRefreshTimestamp + RefreshTwitchTokenTimeout)
				{
					var cbkey = ClientController.Instance.RegisterMessageHandler(this, delegate (NetMessage untypedResponse, ResponseTable.CallbackContext callbackContext)
					{
						var response = untypedResponse as TwitchTokenGetResponse_FeCl;
						if (response != null)
						{
							XDebug.Verify(TwitchData.Id == response.Id);
							TwitchData.AccessToken = response.AccessToken;
							TwitchData.AccessTokenExpiry = DateTime.UtcNow + response.Expiry;
						}
						else
						{
							XDebug.LogWarning("Unhandled response: {0}", untypedResponse);
						}
						// Clearing the timestamp lets another refresh go out at once if the new
						// expiry still falls inside the window.
						requestedTwitchTokenRefreshTimestamp = DateTime.MinValue;
					});

					ClientController.Instance.Send(new TwitchTokenGet_ClFe(cbkey));
					requestedTwitchTokenRefreshTimestamp = DateTime.UtcNow;
				}

				TwitchOverlayGameState gameState = null;
				Scene activeScene = SceneManager.GetActiveScene();
				// A GameController in the scene marks combat; otherwise only the main menu,
				// matched by name, sends anything, and every other scene just waits.
				if (SceneSingleton<GameController>.IsInstantiated)
				{
					var camera = Camera.main;
					gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.Combat);
					gameState.entities = new List<TwitchOverlayEntity>();
					// One scratch array takes the corners for each hotspot in turn; each entity is
					// computed before the next overwrite.
					var pathCorners = new Vector3[4];
					var frontPlayer = SceneSingleton<GameController>.Instance.FrontPlayer;
					foreach (var player in SceneSingleton<GameController>.Instance.Players)
					{
						var path = player.Path;
						if (path != null && path.HasCard && path.GetGetWorldCorners(pathCorners, camera))
						{
							addRectCardEntity(gameState, pathCorners, path, camera);
						}

						// The path icon gets its own hotspot but carries the path's card, so that
						// card appears twice.
						var pathIcon = player?.Portrait?.pathIcon;
						if (pathIcon != null && path != null)
						{
							var pathIconRect = pathIcon.PointerHitRect;
							// Verify returns its condition, so a missing hit rect skips this
							// hotspot instead of throwing.
							if(XDebug.Verify(pathIconRect != null))
							{
								pathIconRect.GetWorldCorners(pathCorners);
								addRectCardEntity(gameState, pathCorners, path, camera);
							}
						}

						var power = player.Power;
						if (power != null && power.HasCard)
						{
							var powerPointerHitRect = power.PointerHitRect;
							if(XDebug.Verify(powerPointerHitRect != null))
							{
								powerPointerHitRect.GetWorldCorners(pathCorners);
								addRectCardEntity(gameState, pathCorners, power, camera);
								
							}
						}

						for (int i = 0; i < player.Hand.transform.childCount; ++i)
						{
							Transform child = player.Hand.transform.GetChild(i);
							Card card;
							var placeholder = child.gameObject.GetComponent<Placeholder>();
							if (placeholder != null)
							{
								// A hand slot can hold a placeholder wrapping the card; the cast
								// leaves card null if the wrapped object is not a Card.
								card = placeholder.card as Card;
							}
							else
							{
								card = child.gameObject.GetComponent<Card>();
							}
							// Only hands the front player may see into, and only cards revealed to
							// that player, become hotspots.
							if (frontPlayer.CanSeeHiddenInfoFrom(player.Index)
								&& card != null
								&& card.IsRevealed(frontPlayer))
							{
								// The child index i matches the hand slot, so this gives the
								// card's laid-out position, rotation and scale.
								player.Hand.GetPositionInHand(i, out var pos, out var rot, out var sca, false, true);
								Vector3 rectPos = camera.WorldToViewportPoint(pos);
								var size = card.Collider.size;
								var cardSize = GetCardSize(pos, rot, sca, size, camera);
								var entity = new TwitchOverlayEntity(TwitchOverlayHotspotType.Card, card.Iid, card.CardGuid, rectPos, cardSize);
								entity.tooltips = GetTooltips(card.CardData, card.Energy);
								gameState.entities.Add(entity);
							}
						}
						foreach (var playerModifier in player.PlayerModifiers)
						{
							if (playerModifier != null && playerModifier.HasCard)
							{
								var pointerHitRect = playerModifier.PointerHitRect;
								if(XDebug.Verify(pointerHitRect != null))
								{
									pointerHitRect.GetWorldCorners(pathCorners);
									addRectCardEntity(gameState, pathCorners, playerModifier, camera);
								}
							}
						}

						// The graveyard and library are each one hotspot; their cards go into
						// subentities with tooltips but no geometry.
						if (player.Graveyard.CardCount > 0)
						{
							var pointerHitRect = player.Graveyard.PointerHitRect;
							if (XDebug.Verify(pointerHitRect != null))
							{
								pointerHitRect.GetWorldCorners(pathCorners);
								var entity = addRectEntity(gameState, pathCorners, player.Graveyard, TwitchOverlayHotspotType.Boneyard, camera);
								entity.subentities = new List<TwitchOverlayContainedEntity>();
								addContainedCards(entity.subentities, player.Graveyard.Cards);
							}
						}

						// The library lists only cards whose identity is known, and is skipped
						// when none are.
						if (player.Library.KnownCount > 0)
						{
							var pointerHitRect = player.Library.PointerHitRect;
							if (XDebug.Verify(pointerHitRect != null))
							{
								pointerHitRect.GetWorldCorners(pathCorners);
								var entity = addRectEntity(gameState, pathCorners, player.Library, TwitchOverlayHotspotType.Deck, camera);
								entity.subentities = new List<TwitchOverlayContainedEntity>();
								addContainedCards(entity.subentities, player.Library.KnownCards);
							}
						}
					}

					foreach (var team in SceneSingleton<GameController>.Instance.Teams)
					{
						for (var i = 0; i < team.Lanes.Count; ++i)
						{
							var lane = team.Lanes.Get(i);
							if (XDebug.Verify(lane != null))
							{
								var ph = lane.PointerHitRect;
								if (XDebug.Verify(ph != null))
								{
									ph.GetWorldCorners(pathCorners);
									Creature laneCreature   = team.Lanes.GetCreature(i);
									LaneEnchantment laneEnchantment = team.Lanes.GetEnchantment(i);
									bool showCreature       = laneCreature != null && laneCreature.HasCard;
									bool showEnchantment    = laneEnchantment != null && laneEnchantment.HasCard;

									// With corners ordered bottom-left, top-left, top-right,
									// bottom-right, the midpoints of edges 0–1 and 2–3 split the
									// lane. The creature gets the top half and the enchantment the
									// bottom half.
									if (showCreature && showEnchantment)
									{
										var creatureCorners     = new Vector3[]
										{
											(pathCorners[0] + pathCorners[1])/2,
											pathCorners[1],
											pathCorners[2],
											(pathCorners[2] + pathCorners[3])/2

										};
										var enchantmentCorners  = new Vector3[]
										{
											pathCorners[0],
											(pathCorners[0] + pathCorners[1])/2,
											(pathCorners[2] + pathCorners[3])/2,
											pathCorners[3]

										};

										//  Add rect card entities
										addRectCardEntity(gameState, creatureCorners, laneCreature, camera);
										addRectCardEntity(gameState, enchantmentCorners, laneEnchantment, camera);
									}
									else if (showCreature)
									{
										addRectCardEntity(gameState, pathCorners, laneCreature, camera);
									}
									else if (showEnchantment)
									{
										addRectCardEntity(gameState, pathCorners, laneEnchantment, camera);
									}
								}
							}
						}
					}
				}
				else if (XString.EqualsIgnoreCase("MainMenu2", activeScene.name))
				{
					gameState = new TwitchOverlayGameState(TwitchOverlayGameStateScene.MainMenu);
				}
				if (gameState != null)
				{
					var settings = ClientController.Instance.GameSettings;
					var twitchUrl = settings.TwitchOverlayPubSubUrlBase;
					// The Twitch id picks the channel in the URL path.
					var url = HttpUtil.JoinPath(twitchUrl, $"extensions/message/{TwitchData.Id}");

					var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);

					var gameDataJson = Json.Write(gameState, Json.OptionFlags.WriteEnumsAsStrings);
					MemoryStream ms = new MemoryStream();
					// leaveOpen is true so that the memory stream can still be read after
					// disposing the gzip stream, which flushes the last compressed bytes.
					using (GZipStream gZipStream = new GZipStream(ms, CompressionMode.Compress, true))
					{
						Byte[] jsonBytes = Encoding.UTF8.GetBytes(gameDataJson);
						gZipStream.Write(jsonBytes, 0, jsonBytes.Length);
					}
					// GetBuffer can be longer than the data written, so only ms.Length bytes are
					// encoded.
					string compressedGameDataJson = Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);

					// The payload is nested JSON: the wrapper is serialized to a string and
					// becomes the message field of the outer body.
					TwitchPubSubMessage twitchMessage = new TwitchPubSubMessage(Json.Write(new TwitchOverlayGameStateWrapper(Version, compressedGameDataJson)), new []
					{
						TwitchPubSubMessageTarget.broadcast
					});
					var requestBodyStr = Json.Write(twitchMessage, Json.OptionFlags.WriteEnumsAsStrings);
					Log("Http " + request.method + " " + request.url + " body: " + requestBodyStr);

					var requestBody = Encoding.UTF8.GetBytes(requestBodyStr);
					// The handlers are disposed only after the request has finished, because the
					// yields happen inside these using blocks.
					using (var uploadHandler = new UploadHandlerRaw(requestBody))
					using (var downloadHandler = new DownloadHandlerBuffer())
					{
						uploadHandler.contentType = "application/json";
						request.uploadHandler = uploadHandler;
						request.downloadHandler = downloadHandler;

						var accessToken = TwitchData.AccessToken;
						request.SetRequestHeader("Content-Type", "application/json");
						request.SetRequestHeader("Client-Id", settings.TwitchOverlayOAuthClientId);
						request.SetRequestHeader("Authorization", $"Bearer {accessToken}");
						request.chunkedTransfer = false;

						var requestSendOperation = request.SendWebRequest();
						// The fixed wait comes first, so each publishing pass takes at least one
						// second; if the send has already finished, the next yield returns at
						// once.
						yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
						yield return requestSendOperation;

						// A network error means no HTTP response came back; an HTTP error has a
						// status and body, which are logged.
						if (request.isNetworkError)
						{
							LogPublishError("Failed to http " + request.method + " to " + request.url + " body: " + requestBodyStr + ": Network error");
						}
						else
						{
							var responseBodyStr = downloadHandler.text;
							if (request.isHttpError)
							{
								LogPublishError($"Failed to http {request.method} to {request.url} body: {requestBodyStr}, status: {request.responseCode} response body: {responseBodyStr}");
							}
							else
							{
								Log($"Successfully http {request.method} to {request.url} body: {requestBodyStr}, status: {request.responseCode} response body: {responseBodyStr}");
							}
						}
					}
				}
				else
				{
					// With no game state to send, the loop still waits the full period before its
					// next pass.
					yield return new WaitForSecondsRealtime((float)UpdateRate.TotalSeconds);
				}
			}
		}

		/// <summary>
		/// Returns null when carddata is null or nothing produces a tooltip. An energy of -1
		/// suppresses the energy tooltip.
		/// </summary>
		List<TwitchOverlayTooltip> GetTooltips(CardData carddata, int energy)
		{
			List<TwitchOverlayTooltip> result = null;
			if (carddata != null)
			{
				if (carddata.HasEnergy && energy >= 0)
				{
					XList.GetAndCreateIfNull(ref result).Add(new TwitchOverlayTooltip("Energy", "EnergyTooltip"));
				}

				// Shared across keywords and abilities, so each ability guid gives at most one
				// tooltip per card.
				var createdGuids = new HashSet<GUID>();

				CardEffectFlagSet cardEffectFlagSet = carddata.EffectFlags;
				foreach (CardEffect.KeywordData d in CardEffect.KeywordList)
				{
					// A keyword is matched by the flags of its first effect, and keywords with no
					// flags are never shown.
					CardEffectFlagSet kFlag = d.data.effects[0].Effect.Flags;
					if (kFlag == CardEffectFlagSet.None)
						continue;

					if((cardEffectFlagSet & kFlag).HasAnyFlags)
					{
						string[] values = null;
						CardEffect.EffectCache kCache = d.data.effects[0].Effect.CacheIndex;
						if (kCache != CardEffect.EffectCache.None)
						{
							int value = carddata.GetEffectCacheValue(kCache);
							// A cached value of 0 is treated as having no value, so the tooltip
							// gets no parameters.
							if (value != 0)
							{
								values = new string[]{ value.ToString() };
							}
						}

						createTooltip(ref result, createdGuids, CardTooltipCollection.CreateDummyAbility(d.data, values));
					}
				}

				foreach (SCardAbility ability in carddata.Abilities)
				{
					if (ability.IsAlive)
					{
						createTooltip(ref result, createdGuids, ability);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Marks the guid before adding, then adds the awaken tooltip and any listed tooltip
		/// additions, each guarded against repeats.
		/// </summary>
		void createTooltip(ref List<TwitchOverlayTooltip> result, HashSet<GUID> createdGuids, SCardAbility ability)
		{
			if (!createdGuids.Contains(ability.Data.guid))
			{
				createdGuids.Add(ability.Data.guid);
				createAndAddAbilityTooltip(ref result, ability);

				if (ability.Data.IsAwaken)
				{
					var awakenAbility = MTSingleton<CardAbilityDatabase>.Instance.Awaken;
					if(XDebug.Verify(awakenAbility != null))
					{
						createdGuids.Add(awakenAbility.guid);
						createAndAddAbilityTooltip(ref result, CardTooltipCollection.CreateDummyAbility(awakenAbility, null));
					}
				}

				if (ability.Data.tooltipAdditionGuids != null)
				{
					foreach (CardAbilityData.TooltipAdditionGuid tooltipAdditionGuid in ability.Data.tooltipAdditionGuids)
					{
						if (!createdGuids.Contains(tooltipAdditionGuid.Guid))
						{
							createdGuids.Add(tooltipAdditionGuid.Guid);

							// A missing addition only logs a warning, and its guid stays marked,
							// so it is not looked up again for this card.
							if (MTSingleton<CardAbilityDatabase>.Instance.byguid.TryGetValue(tooltipAdditionGuid.Guid, out CardAbilityData vdata))
							{
								createAndAddAbilityTooltip(ref result, CardTooltipCollection.CreateDummyAbility(vdata, tooltipAdditionGuid.Values));
							}
							else
							{
								XDebug.LogWarning("In {0} [{1}], failed to find tooltipAddition guid {2}", ability.Data.name, ability.Data.guid, tooltipAdditionGuid.Guid);
							}
						}
					}
				}
			}
		}

		void createAndAddAbilityTooltip(ref List<TwitchOverlayTooltip> result, SCardAbility ability)
		{
			// An ability with no tooltip text adds nothing, though the caller has already marked
			// its guid.
			if (String.IsNullOrEmpty(ability.Data.tooltip))
			{
				return;
			}

			string[] tooltipValues = null;

			if (ability.Values != null && ability.Values.Length > 0)
			{
				SActivationContext activationContext = new SActivationContext();
				tooltipValues = new string[ability.Values.Length];
				for (int i = 0; i < ability.Values.Length; i++)
				{
					try
					{
						// Each value gets its own slot; one that fails to evaluate becomes an
						// empty string, so later values keep their positions.
						tooltipValues[i] = ability.Values[i].EvaluateLong(ref activationContext).ToString();
					}
					catch (Exception)
					{
						tooltipValues[i] = String.Empty;
					}
				}
			}

			XList.GetAndCreateIfNull(ref result).Add(new TwitchOverlayTooltip(ability.Data.name, ability.Data.tooltip, tooltipValues));
		}

		/// <summary>
		/// Rotates the four corners of a size-by-size rectangle centred on pos and projects them.
		/// Width is the mean x of the right corners minus that of the left corners; height is found
		/// the same way on y. Example: right corners at 0.55 and left at 0.45 give
		/// (0.55+0.55−0.45−0.45)/2 = 0.1.
		/// </summary>
		Vector2 GetCardSize(Vector3 pos, Quaternion rot, Vector3 sca, Vector3 size, Camera camera)
		{
			var ext = size * 0.5f;
			var world = new[]
			{
				camera.WorldToViewportPoint(pos + rot * new Vector3(+ext.x, +ext.y)),
				camera.WorldToViewportPoint(pos + rot * new Vector3(+ext.x, -ext.y)),
				camera.WorldToViewportPoint(pos + rot * new Vector3(-ext.x, +ext.y)),
				camera.WorldToViewportPoint(pos + rot * new Vector3(-ext.x, -ext.y))
			};
			var w = (world[0].x + world[1].x - (world[2].x + world[3].x)) * 0.5f;
			var h = (world[0].y + world[2].y - (world[1].y + world[3].y)) * 0.5f;
			return new Vector2(w, h);
		}

		Vector2 GetRectWorldPosToViewport(Vector3[] corners, Camera camera)
		{
			// The center is the average of the four corners, taken in world space and then
			// projected.
			var pos = (corners[0] + corners[1] + corners[2] + corners[3]) * 0.25f;
			return camera.WorldToViewportPoint(pos);
		}

		Vector2 GetRectWorldSizeToViewport(Vector3[] corners, Camera camera)
		{
			var world = new[]
			{
				camera.WorldToViewportPoint(corners[0]),
				camera.WorldToViewportPoint(corners[1]),
				camera.WorldToViewportPoint(corners[2]),
				camera.WorldToViewportPoint(corners[3])
			};
			// Averages the bottom and top edge widths, and the left and right edge heights.
			// Example: x values 0.2, 0.2, 0.4, 0.4 give (0.4−0.2 + 0.4−0.2)/2 = 0.2.
			var w = (world[3].x - world[0].x + (world[2].x - world[1].x)) * 0.5f;
			var h = (world[1].y - world[0].y + (world[2].y - world[3].y)) * 0.5f;
			return new Vector2(w, h);
		}

		TwitchOverlayEntity addRectCardEntity(TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, Camera camera)
		{
			return addRectEntity(gs, corners, entity, TwitchOverlayHotspotType.Card, camera);
		}

		TwitchOverlayEntity addRectEntity(TwitchOverlayGameState gs, Vector3[] corners, IEntity entity, TwitchOverlayHotspotType type, Camera camera)
		{
			Vector2 rectPosition = GetRectWorldPosToViewport(corners, camera);
			Vector2 rectSize = GetRectWorldSizeToViewport(corners, camera);
			var teoEntity = new TwitchOverlayEntity(type, entity.Iid, entity.CardGuid, rectPosition, rectSize);
			// Energy comes from the live card first, then from its card data, and is -1 when
			// neither exists.
			int energy = entity?.Card?.Energy ?? entity?.CardData?.Energy ?? -1;
			teoEntity.tooltips = GetTooltips(entity.CardData, energy);
			gs.entities.Add(teoEntity);
			return teoEntity;
		}

		void addContainedCards(List<TwitchOverlayContainedEntity> container, IEnumerable<Card> containedCards)
		{
			foreach (var card in containedCards)
			{
				var subentity = new TwitchOverlayContainedEntity(card.Iid, card.CardGuid);
				subentity.tooltips = GetTooltips(card.CardData, card.Energy);
				container.Add(subentity);
			}
		}

		/// <summary>
		/// Only the first publish failure is a warning; later ones are plain logs, and the flag is
		/// never cleared.
		/// </summary>
		bool hasLoggedPublishError = false;
		void LogPublishError(string message)
		{
			if (!hasLoggedPublishError)
			{
				hasLoggedPublishError = true;
				LogWarning(message);
			}
			else
			{
				XDebug.Log(message);
			}
		}

		void Log(string message)
		{
			// Routine trace, including full request and response bodies, is logged only when
			// DebugTrace is set.
			if (DebugTrace)
			{
				XDebug.Log(message);
			}
		}

		void LogWarning(string message)
		{
			XDebug.LogWarning(message);
		}
	}
}
