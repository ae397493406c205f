/*
 * Connection and login side of the client controller. Init runs once to set up settings, persisted
 * login info and either stand-alone or server mode. ConnectAndLogin stores a LoginParameters
 * object, and DoConnectAndLogin then takes the next missing step: fetch the site config, open the
 * socket, send hello, run the login action. Per-state update methods drain incoming messages and
 * call tryConnect again whenever the socket closes, until the login timeout passes. The outcome
 * reaches the caller through connectAndLoginSuccess or connectAndLoginFail, and both clear
 * loginParams so each flow reports at most once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BrisaTec.Ccg
{
    public partial class ClientController : GlobalSingleton<ClientController>
    {
        /// <summary>
        /// Cancels any pending story reminder first, so at most one is ever scheduled. It then
        /// walks in-progress missions in dictionary order and schedules the first one that is not
        /// dev-only, not hidden and has a reminder key. If no mission qualifies, the old reminder
        /// stays cancelled and nothing replaces it.
        /// </summary>
        private void TryScheduleStoryNotification()
        {
            GlobalSingleton<LocalNotificationController>.Instance.CancelNotification(Globals.LocalNotificationStoryId); // cancel old notif

            if (HasMissionState)
            {
                foreach (GUID missionGuid in MissionState.InProgress.Keys)
                {
                    MissionData missionData = WorldDatabase.Instance.GetMission(missionGuid);
                    if (missionData != null)
                    {
                        bool isValidStep = (missionData.DevOnly == false) && (missionData.Hide == false) && !string.IsNullOrEmpty(missionData.ReminderNotification);
                        if (isValidStep)
                        {
                            // A key with no localized text skips this mission, and the loop moves
                            // on to the next one.
                            var reminderNotificationText = Localization.TryGet(missionData.ReminderNotification);
                            if (!string.IsNullOrEmpty(reminderNotificationText))
                            {
                                // Fires one hour after the call; a call at 14:00 UTC schedules the
                                // reminder for 15:00 UTC.
                                DateTime fireTimeUtc = DateTime.UtcNow + TimeSpan.FromHours(1.0);
                                const string triggerPrefabName = "default";
                                GlobalSingleton<LocalNotificationController>.Instance.SendNotification(Globals.LocalNotificationStoryId, fireTimeUtc, Localization.Get("GameTitle"), reminderNotificationText, NotificationImportance.High, null, false, false, true, "", null, triggerPrefabName);
                                return; // one story notif per invocation
                            }
                        }
                    }
                }
            }
        }

        private void StartTryCancelStoryNotificationCoroutine()
        {
            // The coroutine field is passed by reference so the helper can track the running
            // instance; TryCancelStoryNotification sets it back to null when done.
            this.SafeStartSingleCoroutine( ref TryCancelStoryNotificationCoroutine, TryCancelStoryNotification());
        }

        private IEnumerator TryCancelStoryNotification()
        {
            LocalNotificationController lnc;
            // Polls once per frame until the notification controller instance exists, so the
            // cancel still happens if this starts before that singleton is ready.
            while ((lnc = GlobalSingleton<LocalNotificationController>.Instance) == null)
            {
                yield return null;
            }

            lnc.CancelNotification(Globals.LocalNotificationStoryId);

            TryCancelStoryNotificationCoroutine = null;
        }

        /// <summary>
        /// Clears loginParams before disconnecting, so any login flow in progress loses its
        /// callbacks and tryConnect and DoConnectAndLogin return early. ForceDisconnect leaves the
        /// state at ConnectFailed and loads the main menu; auto-connect is then re-enabled.
        /// </summary>
        void rebootConnection(string reason)
        {
            XDebug.Log("Reboot connection: {0}", reason);
            loginParams = null;
            ForceDisconnect();
            AllowAutoConnect = true;
        }

#region Public

        public bool LoginOnDisk
        {
            // A missing key reads as 0, so the default is false. The flag chooses whether
            // SaveLoginInfo and loadLoginInfo use a settings file or PlayerPrefs.
            get { return PlayerPrefs.GetInt(LoginOnDiskKey) != 0; }
        }

        public bool IsMob
        {
            get { return false; }
        }

        void initializeStandAloneServers()
        {
        }

        /// <summary>
        /// Guarded by initialized, which is set only at the very end, so a second call returns
        /// immediately. GameSettingsHandleInternal must exist before the stand-alone branch and
        /// before ChatFilter, which reads GameSettingsHandle.
        /// </summary>
        public void Init(bool setStandAloneIfNotInitialized = false)
        {
            if (initialized)
            {
                return;
            }

            // Removing before adding keeps OnSceneLoaded subscribed exactly once.
            SceneManager.sceneLoaded -= this.OnSceneLoaded;
            SceneManager.sceneLoaded += this.OnSceneLoaded;

            GameSettingsHandleInternal = new GameSettingsHandleSimple(XDebug.LogInstance);
            GameSettingsHandle.OnGameSettingsChanged += OnGameSettingsChanged;

            DBID.Init(0);
            GameVersioning.Init();
            MTSingleton<CardDatabase>.Instantiate();
            ClientCrashReporter.Initialize();
            SStoreWeeklyChest = new SStoreWeeklyChest(new StoreWeeklyChestDataAccessor());
            PaymentHandler = GetComponentInChildren<PaymentHandler>();

            // With the flag set, state is cleared through onLogout and stand-alone is forced.
            // Otherwise stand-alone needs both AllowStandAlone and a saved pref of 1; a missing
            // pref reads as 0, which means server mode.
            if (setStandAloneIfNotInitialized)
            {
                onLogout();
                IsStandAlone = true;
            }
            else
            {
                IsStandAlone = AllowStandAlone && PlayerPrefs.GetInt("IsStandAlone", 0) == 1;
            }

            if (IsStandAlone)
            {
                // Stand-alone mode feeds a default GameSettings through the same handler used for
                // server settings messages.
                handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
                ConnectionState = ConnectionState.StandAlone;
            }
            else
            {
                GameSettingsHandleInternal.GameSettings = new GameSettings(); // can't assume we always have DBs that contain default GameSettings.
            }

            ChatFilter = new ChatFilter(GameSettingsHandle);

            configureServerAddressInitial();
            AllowAutoConnect = true;

            loadLoginInfo();
            StartTryCancelStoryNotificationCoroutine();

            this.SafeStartSingleCoroutine( ref matchMakingNotificationCoroutine, matchMakingNotificationUpdate());

            ApplicationResumeTime = XTime.Milliseconds;

            initialized = true;
        }

        void onLogout()
        {
            CancelMatchQueue();
            this.ConnectionState = ConnectionState.LoggedOut;
            isHelloResponseReceived = false;
            this.HasStartedStory001ImmediatelyOnLogin = false;
            if (GlobalSingleton<ClientSocialManager>.IsInstantiated)
            {
                GlobalSingleton<ClientSocialManager>.Instance.Clear();
            }

            ClearPlayerData();
        }

        /// <summary>
        /// Precedence runs from weakest to strongest: the built-in default, then the site config
        /// frontend address, then a value saved in PlayerPrefs. An address stored by
        /// SetServerAddress therefore wins over the site config.
        /// </summary>
        void configureServerAddressInitial()
        {
            ServerAddress = "frontend.server.example:5222";
            if (SiteConfig.ServerInstance != null)
            {
                ServerAddress = SiteConfig.ServerInstance.FrontendServerAddress;
            }
            ServerAddress = PlayerPrefs.GetString(ServerAddressKey, ServerAddress);
        }

#endregion

        public PlayerSaveData LocalPlayerSave
        {
            get { return localPlayerSave; }
            set { localPlayerSave = value; }
        }

        public void SetServerAddress(string serverAddress)
        {
            ServerAddress = serverAddress;
            // Persisting the address lets configureServerAddressInitial pick it up on the next
            // Init.
            PlayerPrefs.SetString(ServerAddressKey, ServerAddress);
        }

        public void SetLoginOnDisk(bool value)
        {
            PlayerPrefs.SetInt(LoginOnDiskKey, value ? 1 : 0);
        }

        /// <summary>
        /// Both branches write the same JSON with the same flags. Only the destination differs: the
        /// settings path plus LoginOnDiskFile, or the LoginInfoKey pref.
        /// </summary>
        public void SaveLoginInfo()
        {
            if (LoginOnDisk)
            {
                string path = FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile;
                FileSystem.WriteAllTextRobust( path, Json.Write(LoginInfo, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence));
                XDebug.Log("LoginOnDisk written to: {0}", path);
            }
            else
            {
                PlayerPrefs.SetString(LoginInfoKey, Json.Write(LoginInfo, Json.OptionFlags.WriteEnumsAsStrings | Json.OptionFlags.DoNotMask | Json.OptionFlags.WriteVersion | Json.OptionFlags.Persistence));
            }
        }
        
        public void ClearLoginInfo()
        {
            XDebug.Log("ClearLoginInfo");
            LoginInfo = new PersistedLoginInfo();
            PlayerPrefs.DeleteKey(LoginInfoKey);
        }

        public void ClearLoginInfoExceptEmail()
        {
            XDebug.Log($"ClearLoginInfoExceptEmail");
            // Keeps only the email, then saves, overwriting the stored record with that email-only
            // version.
            LoginInfo = new PersistedLoginInfo {Email = LoginInfo.Email};
            SaveLoginInfo();
        }

        /// <summary>
        /// Reads from the same place SaveLoginInfo writes to. Empty or missing data leaves
        /// LoginInfo and RememberMe untouched. A parse failure only logs a warning. A successful
        /// parse turns RememberMe on exactly when a token was stored.
        /// </summary>
        void loadLoginInfo()
        {
            string loginInfoJson = null;
            if (LoginOnDisk)
            {
                loginInfoJson = FileSystem.ReadAllText(FileSystem.GetExecutableSettingsPath() + LoginOnDiskFile);
            }
            else
            {
                loginInfoJson = PlayerPrefs.GetString(LoginInfoKey);
            }

            if (!string.IsNullOrEmpty(loginInfoJson))
            {
                string errorText;
                if (Json.Parse(loginInfoJson, out LoginInfo, out errorText, Json.OptionFlags.None))
                {
                    RememberMe = !string.IsNullOrEmpty(LoginInfo.Token);
                }
                else
                {
                    XDebug.LogWarning("Failed to load login info: {0}", errorText);
                }
            }
        }

        /// <summary>
        /// Acts only when the value actually changes. Entering stand-alone clears data, closes the
        /// socket, logs out and applies default settings. Leaving it only clears data and the flag,
        /// without starting a connection. The pref is written on every call, even when nothing
        /// changed.
        /// </summary>
        public void SetStandAlone(bool value)
        {
            if (value != IsStandAlone)
            {
                clearData();
                IsStandAlone = value;

                if (value)
                {
                    clientConnection.Close(true);
                    onLogout();
                    ConnectionState = ConnectionState.StandAlone;
                    handleGameSettingsMessage(new GameSettingsMessage(0, new GameSettings()));
                }
            }

            PlayerPrefs.SetInt("IsStandAlone", IsStandAlone ? 1 : 0);
        }

        public void OpenUrl(string url)
        {
            // Null or empty URLs are ignored; otherwise a missing scheme is added before opening.
            if (!string.IsNullOrEmpty(url))
            {
                url = url.PrefixWithHttpOrHttpsIfMissing();
                Application.OpenURL(url);
            }
        }

        /// <summary>
        /// A null argument fails the verify and is dropped. A fresh login clears player data, while
        /// a reconnect keeps it. Start is the reference point for the timeout check in tryConnect.
        /// Any earlier loginParams are replaced.
        /// </summary>
        public void ConnectAndLogin(LoginParameters data)
        {
            if (!XDebug.Verify(data != null))
            {
                return;
            }

            if (!data.Reconnect)
            {
                ClearPlayerData();
            }

            loginParams = data;
            loginParams.Start = XTime.Milliseconds;
            DoConnectAndLogin();
        }

        /// <summary>
        /// Re-entrant step function: each call performs the first step not yet done. It is called
        /// again once the site config arrives, and sendHello's handler moves on to
        /// performLoginAction.
        /// </summary>
        void DoConnectAndLogin()
        {
            if (loginParams == null)
            {
                return;
            }
            if ( SiteConfig.Instance == null )
            {
                phaseUpdate(LoginParameters.ELoginPhase.FetchingSiteConfig);
                
                GetSiteConfigRetry( DoConnectAndLoginReceivedSiteConfig );
            }
            else if (!IsConnected)
            {
                // A non-empty address in the parameters overrides and becomes the current
                // ServerAddress. Otherwise the parameters take the current address, so tryConnect
                // normally has one.
                if (!string.IsNullOrEmpty(loginParams.ServerAddress))
                {
                    ServerAddress = loginParams.ServerAddress;
                }
                else
                {
                    loginParams.ServerAddress = ServerAddress;
                }
                tryConnect();
            }
            else if ( !isHelloResponseReceived )
            {
                sendHello();
            }
            else 
            {
                performLoginAction();
            }
        }

        void DoConnectAndLoginReceivedSiteConfig(SiteConfig siteConfig, string error)
        {
            // A config error ends the login as ConnectFailed with that error key; success calls
            // DoConnectAndLogin again to move on to the next step.
            if (error != null)
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, error);
            }
            else 
            {
                DoConnectAndLogin();
            }
        }
        
        /// <summary>
        /// Reads the site config from the client settings' SiteConfigUrl and keeps it as
        /// SiteConfig.ServerInstance. The callback gets the config, or null and an error key.
        /// </summary>
        public void GetSiteConfig(Action<SiteConfig, string> callback)
        {
            StartCoroutine(getSiteConfig(callback));
        }

        IEnumerator getSiteConfig(Action<SiteConfig, string> callback)
        {
            // The using block disposes the request even after the early yield break. Network, HTTP
            // and parse errors all map to the single key "ConnectFailed", and the detailed text
            // goes only to the log. ServerInstance is left unchanged on failure.
            using (var request = UnityEngine.Networking.UnityWebRequest.Get(MTSingleton<ClientSettings>.Instance.SiteConfigUrl))
            {
                yield return request.SendWebRequest();
                SiteConfig siteConfig = null;
                string error = null;
                if (request.isNetworkError || request.isHttpError || !Json.Parse(request.downloadHandler.text, out siteConfig, out error))
                {
                    XDebug.LogWarning("GetSiteConfig failed: {0} {1}", request.error, error);
                    callback?.Invoke(null, "ConnectFailed");
                    yield break;
                }
                // Stored before the callback runs, so the callback already sees the new
                // ServerInstance.
                SiteConfig.ServerInstance = siteConfig;
                callback?.Invoke(siteConfig, null);
            }
        }

        /// <summary>
        /// Retries immediately with no delay. With the default of 3: failure with 3 retries with 2,
        /// failure with 2 retries with 1, and failure with 1 passes the error on, for three
        /// requests in total. Attempts of 1 or less make a single request.
        /// </summary>
        public void GetSiteConfigRetry(Action<SiteConfig, string> callback, int attempts = 3)
        {
            GetSiteConfig((siteConfig, error) =>
            {
                if (error != null && attempts > 1)
                {
                    GetSiteConfigRetry(callback, attempts - 1);
                }
                else
                {
                    callback?.Invoke(siteConfig, error);
                }
            });
        }

        /// <summary>
        /// Turning off auto-connect first stops automatic reconnection. Disconnect sets LoggedOut
        /// through onLogout, which is then overridden with None. loginParams is dropped without
        /// invoking OnFail.
        /// </summary>
        public void CancelConnectAndLogin()
        {
            AllowAutoConnect = false;
            Disconnect();
            ConnectionState = ConnectionState.None;
            loginParams = null;
        }

        /// <summary>
        /// Only a ConnectFailed state resets the hello flag, so the next attempt sends hello again.
        /// </summary>
        void connectAndLoginFail(ConnectionState state, string error)
        {
            XDebug.Log("connectAndLoginFail state:{0}; error: {1}", state, error);
            AllowAutoConnect = false;
            ConnectionState = state;
            if (state == ConnectionState.ConnectFailed)
            {
                isHelloResponseReceived = false;
            }

            if (loginParams != null)
            {
                phaseUpdate(LoginParameters.ELoginPhase.Failed);
                // loginParams and OnFail are cleared before the callback runs. That way OnFail
                // cannot fire twice, and a callback that starts a new login keeps its fresh
                // parameters.
                LoginParameters data = loginParams;
                loginParams = null;
                var flowAction = data.OnFail;
                data.OnFail = null;
                flowAction?.Invoke(data, error);
            }
        }

        /// <summary>
        /// Expects loginParams to be set, since it calls OnSuccess on it. Resets
        /// MatchQueueActivityFlags to 0 and re-enables auto-connect before notifying the caller.
        /// </summary>
        void connectAndLoginSuccess()
        {
            MatchQueueActivityFlags = 0;
            AllowAutoConnect = true;
            LoginParameters data = loginParams;
            loginParams = null;
            data.OnSuccess?.Invoke();
        }

        void phaseUpdate(LoginParameters.ELoginPhase phase)
        {
            // Does nothing when there is no login in progress or no phase callback.
            if (loginParams != null && loginParams.PhaseUpdate != null)
            {
                loginParams.PhaseUpdate(phase);
            }
        }

        /// <summary>
        /// Called for the first attempt and for every retry after the socket closes. Each call
        /// checks the overall timeout and increments Attempt. A reconnect keeps the existing
        /// reliable message buffer, while a fresh connect starts a new one.
        /// </summary>
        void tryConnect()
        {
            if (loginParams == null)
            {
                return;
            }

            // Example: with Start at 1000 ms and Timeout at 30000, any call at 31000 ms or later
            // fails with "Timeout" instead of reconnecting.
            if (XTime.Milliseconds - loginParams.Start >= loginParams.Timeout)
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "Timeout");
                return;
            }

            bool isReconnect = loginParams.LoginAction == LoginParameters.ELoginAction.Reconnect;
            ConnectionState = isReconnect ? ConnectionState.Reconnecting : ConnectionState.Connecting;
            isHelloResponseReceived = false;
            ping.Reset();
            if (!isReconnect)
            {
                netMessageReliableBuffer = new NetMessageReliableBuffer();
            }

            string serverAddress = loginParams.ServerAddress;
            if (!XDebug.Verify(serverAddress != null))
            {
                serverAddress = "frontend.server.example:5222";
            }
            XDebug.Log("Try {0} to:{1}   attempt:{2}", isReconnect ? "reconnect" : "connect", serverAddress, ++loginParams.Attempt);
            phaseUpdate(LoginParameters.ELoginPhase.Connecting);
            loginParams.LastConnectAttempt = XTime.Milliseconds;
            clientConnection.PreferredAddressFamily = getPreferredSocketAddressFamily();
            // Uses the configured timeout only when it is above 1000 ms. A setting of 5000 gives 5
            // s, while 1000 or 500 falls back to 10 s.
            clientConnection.ConnectTimeout = TimeSpan.FromMilliseconds( MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs > 1000L ? MTSingleton<ClientSettings>.Instance.ConnectTimeoutMs : 10_000L );
            string secureWebAddressFormat = "mythgardsecure://{0}/ws/";
            // Only BadURI fails at once. Every other result is resolved later when
            // updateConnecting polls the connection.
            if (clientConnection.Connect(Network.GetServerUrl(secureWebAddressFormat, serverAddress), ValidateServerCertificate) == ClientServerConnection.ConnectResult.BadURI)
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "BadURI");
            }
        }

        /// <summary>
        /// Polled while connecting. On success it remembers the address family that worked and
        /// sends hello. After a close it waits at least 250 ms past the last attempt before
        /// retrying. tryConnect re-checks the timeout, so retries stop once the timeout has passed.
        /// </summary>
        void updateConnecting()
        {
            if (!XDebug.Verify(loginParams != null))
            {
                return;
            }

            if (clientConnection.IsConnected)
            {
                savePreferredSocketAddressFamily();
                ConnectionState = ConnectionState.Connected;
                sendHello();
            }
            else if (clientConnection.IsClosed && XTime.Milliseconds > loginParams.LastConnectAttempt + 250L)
            {
                tryConnect();
            }
        }

        /// <summary>
        /// Remembers the family of the connection that worked; any other family deletes the key so
        /// the next connect has no preference.
        /// </summary>
        void savePreferredSocketAddressFamily()
        {
            switch (clientConnection.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv4");
                    break;
                case AddressFamily.InterNetworkV6:
                    PlayerPrefs.SetString("PreferredSocketAddressFamily", "ipv6");
                    break;
                default:
                    PlayerPrefs.DeleteKey("PreferredSocketAddressFamily");
                    break;
            }
        }

        AddressFamily? getPreferredSocketAddressFamily()
        {
            // A missing key reads as an empty string and maps to null, meaning no preferred
            // family.
            switch (PlayerPrefs.GetString("PreferredSocketAddressFamily"))
            {
                case "ipv4":
                    return AddressFamily.InterNetwork;
                case "ipv6":
                    return AddressFamily.InterNetworkV6;
                default:
                    return null;
            }
        }
        
        void sendHello()
        {
            // The handler is registered before sending, and its token travels in the hello so the
            // reply can be matched. A greetings reply marks hello as received, records the clock
            // offset and goes on to the login action; any other reply goes to error handling.
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
            {
                GreetingsMessage response;
                if ((response = untypedResponse as GreetingsMessage) != null)
                {
                    XDebug.Log("Received greetings message from server: {0}", response);
                    ConnectionState = ConnectionState.ReceivedHelloResponse;
                    isHelloResponseReceived = true;
                    // Server clock minus local clock: a server at 12:00:05 and a local clock at
                    // 12:00:00 give +5 s.
                    ServerTimeDelta = response.ServerTimeUtc - DateTime.UtcNow;
                    performLoginAction();
                }
                else
                {
                    handleConnectAndLoginError(untypedResponse);
                }
            });
            ConnectionState = ConnectionState.SendingHello;
            phaseUpdate(LoginParameters.ELoginPhase.VersionCheck);
            Send(new ClientHelloMessage(token, "0.15.3.18"));
            XDebug.Log("Sent client hello token: {0} version: {1}", token, "0.15.3.18");
        }

        void updateSendingHello()
        {
            NetMessage message;
            // Drains messages only while the state stays SendingHello. When a handler changes the
            // state, draining stops and the remaining messages are left for the next state's
            // update. Each message goes through its typed or default handler and then
            // handleMessage.
            while (ConnectionState == ConnectionState.SendingHello && (message = tryReceiveMessage()) != null)
            {
                switch (message.EMessage)
                {
                    case EMessage.Error:
                        handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
                        break;
                    case EMessage.Hello:
                        handleTypedMessage<GreetingsMessage>(message, handleGreetingsMessage);
                        break;
                    default:
                        defaultMessageHandler(message);
                        break;
                }
                handleMessage(message);
            }

            if (clientConnection.IsClosed)
            {
                handleDisconnectWhileConnecting();
            }
        }

        /// <summary>
        /// An ErrorMessage reports its own error text; any other reply type fails with
        /// "UnexpectedResponse".
        /// </summary>
        void handleConnectAndLoginError(NetMessage untypedResponse)
        {
            ErrorMessage response;
            if ((response = untypedResponse as ErrorMessage) != null)
            {
                handleErrorMessageWhileConnecting(response);
            }
            else
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "UnexpectedResponse");
            }
        }
        
        bool handleErrorMessageWhileConnecting(ErrorMessage message)
        {
            // A null message, as can come from a failed typed cast, is reported as "BadCast". The
            // method returns false in both branches.
            if (XDebug.Verify(message != null))
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, message.Error);
            }
            else
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "BadCast");
            }
            return false;
        }

        bool handleClosedBetaAccessRequiredMessage(ClosedBetaAccessRequiredMessage_FeCl message)
        {
            // Maps the message to the "ErrorClosedBetaAccessRequired" error key and ends the
            // login.
            connectAndLoginFail(ConnectionState.ConnectFailed, "ErrorClosedBetaAccessRequired");
            return false;
        }
        
        /// <summary>
        /// Runs after hello. It only sends the request for the chosen action and does not wait for
        /// a reply. None completes at once, and Reconnect sends nothing here. The platform name is
        /// sent with each login request.
        /// </summary>
        void performLoginAction()
        {
            if (!XDebug.Verify(loginParams != null))
            {
                return;
            }

            string gameBuildPlatform = Application.platform.ToString();
            
            switch (loginParams.LoginAction)
            {
                case LoginParameters.ELoginAction.None:
                    connectAndLoginSuccess();
                    break;
                case LoginParameters.ELoginAction.LoginWithPassword:
                    ConnectionState = ConnectionState.LoggingIn;
                    phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                    Send(new LoginWithPasswordMessage(loginParams.Email, loginParams.Password, RememberMe, gameBuildPlatform));
                    break;
                case LoginParameters.ELoginAction.LoginWithToken:
                    ConnectionState = ConnectionState.LoggingIn;
                    phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                    Send(new LoginWithTokenMessage(loginParams.AccountId, loginParams.Token, gameBuildPlatform));
                    break;
                case LoginParameters.ELoginAction.LoginWithOAuth:
                    ConnectionState = ConnectionState.LoggingIn;
                    phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                    Send(new LoginWithOAuth_ClFe(loginParams.OAuthProvider, loginParams.OAuthUserId, loginParams.Token, gameBuildPlatform));
                    break;
                case LoginParameters.ELoginAction.LoginAsGuest:
                    ConnectionState = ConnectionState.LoggingIn;
                    phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                    Send(new LoginAsGuestMessage_ClFe(0, loginParams.GuestAccount, loginParams.GuestPassword, gameBuildPlatform));
                    break;
                case LoginParameters.ELoginAction.CreateGuestAccount:
                    XDebug.Log("Creating a new guest account");
                    phaseUpdate(LoginParameters.ELoginPhase.CreatingGuestAccount);
                    // Registered before the create request so the token matches. A valid reply
                    // stores the new id and password in PlayerPrefs and logs in with them from
                    // inside this handler. An invalid id or empty password closes the connection
                    // and fails the login.
                    ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
                    {
                        CreateGuestAccountResponseMessage_FeCl response = untypedResponse as CreateGuestAccountResponseMessage_FeCl;
                        if (response != null)
                        {
                            XDebug.Log("Registered new account: {0}", response.AccountId);
                            if (!XDebug.Verify(response.AccountId != DBID.Invalid && !string.IsNullOrEmpty(response.Password)))
                            {
                                clientConnection.Close();
                                connectAndLoginFail(ConnectionState.ConnectFailed, "FailedToCreateGuestAccount");
                                return;
                            }

                            PlayerPrefs.SetString("GuestAccountId", response.AccountId.ToString());
                            PlayerPrefs.SetString("GuestAccountPassword", response.Password.ToString());

                            ConnectionState = ConnectionState.LoggingIn;
                            phaseUpdate(LoginParameters.ELoginPhase.Authenticating);
                            XDebug.Log("Logging in as guest: {0}", response.AccountId);
                            loginParams.GuestAccount = response.AccountId;
                            loginParams.GuestPassword = response.Password;
                            Send(new LoginAsGuestMessage_ClFe(0, loginParams.GuestAccount, loginParams.GuestPassword, gameBuildPlatform));
                        }
                        else
                        {
                            handleConnectAndLoginError(untypedResponse);
                        }
                    });
                    XDebug.Log("Creating a new guest account");
                    Send(new CreateGuestAccountMessage_ClFe(token));
                    break;
                case LoginParameters.ELoginAction.Reconnect:
                    break;
                default:
                    XDebug.LogWarning("Unhandled login action: {0}", loginParams.LoginAction);
                    break;
            }
        }

        /// <summary>
        /// After connectAndLoginFail has set ConnectFailed, a closed socket no longer triggers a
        /// retry. tryConnect also returns early when loginParams is null.
        /// </summary>
        void handleDisconnectWhileConnecting()
        {
            if ( ConnectionState != ConnectionState.ConnectFailed )
            {
                tryConnect();
            }
        }

        void updateRecievedHelloResponse()
        {
            NetMessage message;
            // Same draining rule as updateSendingHello. CreateGuestAccount messages skip
            // defaultMessageHandler but still reach handleMessage.
            while (ConnectionState == ConnectionState.ReceivedHelloResponse && (message = tryReceiveMessage()) != null)
            {
                switch (message.EMessage)
                {
                    case EMessage.Error:
                        handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
                        break;
                    case EMessage.CreateGuestAccount:
                        break;
                    default:
                        defaultMessageHandler(message);
                        break;
                }
                handleMessage(message);
            }

            if (clientConnection.IsClosed)
            {
                handleDisconnectWhileConnecting();
            }
        }

        void updateConnected()
        {
            NetMessage message;
            // Same draining rule: only Error has a typed handler here, and every message still
            // reaches handleMessage.
            while (ConnectionState == ConnectionState.Connected && (message = tryReceiveMessage()) != null)
            {
                switch (message.EMessage)
                {
                    case EMessage.Error:
                        handleTypedMessage<ErrorMessage>(message, handleErrorMessageWhileConnecting);
                        break;
                    default:
                        defaultMessageHandler(message);
                        break;
                }
                handleMessage(message);
            }

            if (clientConnection.IsClosed)
            {
                handleDisconnectWhileConnecting();
            }
        }

        public static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Accepts the certificate only when the TLS layer reports no policy errors.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// Sets ConnectFailed rather than LoggedOut and does not run onLogout, so player data is
        /// kept. It notifies OnDisconnect listeners and then loads the main menu.
        /// </summary>
        public void ForceDisconnect()
        {
            XDebug.Log("ForceDisconnect()");
            clientConnection.Close(true);
            ConnectionState = ConnectionState.ConnectFailed;

            if (OnDisconnect != null)
            {
                OnDisconnect();
            }

            LoadMainMenu();
        }

        /// <summary>
        /// Closes the socket without changing ConnectionState. The next connect is held back until
        /// the delay has passed: 2.5 gives now plus 2.5 s, and the default 0 allows it at once.
        /// </summary>
        public void DropConnection(float reconnectDelaySecs = 0)
        {
            XDebug.Log("DropConnection()");
            ClientServerConnection.DebugDelayConnectUntilTime = DateTime.UtcNow + TimeSpan.FromSeconds(reconnectDelaySecs);
            clientConnection.Close(true);
        }
        
        public void Disconnect()
        {
            XDebug.Log("Disconnect()");
            // The logout message is sent before the close so it can still go out; it is skipped
            // when not logged in.
            if (IsConnected && IsLoggedIn)
            {
                Send(new LogoutMessage());
            }

            clientConnection.Close(true);
            onLogout();
            isHelloResponseReceived = false;
        }

        /// <summary>
        /// Only valid during the two-factor step. A wrong state or a closed socket fails the whole
        /// login with an error key instead of sending the code.
        /// </summary>
        public void SendTwoFactorCode(int code)
        {
            if (ConnectionState != ConnectionState.LoggingInTFA)
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "InvalidState");
                return;
            }

            if (!clientConnection.IsConnected)
            {
                connectAndLoginFail(ConnectionState.ConnectFailed, "LostConnection");
                return;
            }

            Send(new LoginWithTwoFactorMessage(code));
        }
        

        /// <summary>
        /// The callback gets null on success and the error text on an ErrorMessage; any other reply
        /// type invokes nothing. The current language is sent with the request.
        /// </summary>
        public void ResendAccountVerificationEmail(System.Action<string> callback)
        {
            ulong token = RegisterMessageHandler(this, (untypedResponse, callbackContext) =>
            {
                if (untypedResponse is SuccessMessage)
                {
                    callback(null);
                }
                else if (untypedResponse is ErrorMessage response)
                {
                    callback(response.Error);
                }
            });
            Send(new EmailValidation_ClFe(token, Localization.Instance.language));
        }
    }
}
