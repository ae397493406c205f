/*
 * Declares the message classes for the handshake, guest accounts, account linking, settings,
 * player data, surveys and story sequence actions. Each one subclasses NetMessage and hands its
 * EMSG type to the base constructor. Messages built with a token pass it to the base as well. A
 * reply usually reuses the request's EMSG type, as the hello, guest-account, browser-link,
 * player-data and profile pairs do. Messages without a token chain to their private constructor,
 * so the type is set before the fields are filled. Field values are stored as given, and no
 * message here checks or transforms them.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	using EMSG = BrisaTec.EMessage;

	/// <summary>
	/// MaxLen caps the readable size of this message; each message class sets its own limit.
	/// </summary>
	[Readable( MaxLen = 80 )]
	public class ClientHelloMessage : NetMessage
	{
		/// <summary>
		/// Filled only by the public constructor or by deserialization; nothing here checks its
		/// format.
		/// </summary>
		public string ClientVersion;

		/// <summary>
		/// Private parameterless constructors let the serializer create the message with its type
		/// set; public ones add the token.
		/// </summary>
		private ClientHelloMessage() : base( EMSG.Hello ) { }
		/// <summary>
		/// Both this message and GreetingsMessage use EMSG.Hello, so the type alone does not tell a
		/// client hello from a server greeting.
		/// </summary>
		public ClientHelloMessage( ulong token, string clientVersion ) : base( EMSG.Hello, token )
		{
			ClientVersion = clientVersion;
		}
	}

	[Readable( MaxLen = 150 )]
	public class GreetingsMessage : NetMessage
	{
		// Server welcomes client with identification.
		public string Name;
		public string Version;
		public string LoginAlert;
		/// <summary>
		/// Optional; may be left unset when there is no announcement.
		/// </summary>
		public TitleTextPair ServerAnnouncement;  // An optional message from the server admin.
		/// <summary>
		/// Stored exactly as passed; nothing here converts it to UTC or checks its Kind.
		/// </summary>
		public DateTime ServerTimeUtc;

		private GreetingsMessage() : base( EMSG.Hello ) { }
		/// <summary>
		/// Every field is assigned straight from its argument, so a null ServerAnnouncement is kept
		/// as null.
		/// </summary>
		public GreetingsMessage( ulong token, string name, string version, string loginAlert, TitleTextPair serverAnnouncement, DateTime serverTimeUtc ) : base( EMSG.Hello, token )
		{
			Name = name;
			Version = version;
			LoginAlert = loginAlert;
			ServerAnnouncement = serverAnnouncement;
			ServerTimeUtc = serverTimeUtc;
		}
	}

	/// <summary>
	/// The request has no fields of its own; the token is all it carries.
	/// </summary>
	[Readable( MaxLen = 50 )]
	public class CreateGuestAccountMessage_ClFe : NetMessage
	{
		private CreateGuestAccountMessage_ClFe() : base( EMSG.CreateGuestAccount ) { }
		public CreateGuestAccountMessage_ClFe( ulong token ) : base( EMSG.CreateGuestAccount, token ) { }
	}

	public class CreateGuestAccountResponseMessage_FeCl : NetMessage
	{
		public DBID AccountId;
		/// <summary>
		/// PasswordField marks values that must be kept out of readable output such as logs.
		/// </summary>
		[PasswordField]
		public string Password;
		private CreateGuestAccountResponseMessage_FeCl() : base( EMSG.CreateGuestAccount ) { }
		/// <summary>
		/// This message shares EMSG.CreateGuestAccount with the request and takes a token, the same
		/// arrangement PlayerDataMessage uses with GetPlayerDataMessage.
		/// </summary>
		public CreateGuestAccountResponseMessage_FeCl( ulong token, DBID accountId, string password ) : base( EMSG.CreateGuestAccount, token )
		{
			AccountId = accountId;
			Password = password;
		}
	}

	public class GuestAccountRegisterPendingMessage : NetMessage
	{
		public DBID AccountId;
		public string PendingEmail;
		public string PlayerName;
		[PasswordField]
		public string PasswordHash;

		/// <summary>
		/// Both constructors leave Token untouched. The public one chains here, so the type is set
		/// before the fields are assigned.
		/// </summary>
		private GuestAccountRegisterPendingMessage() : base( EMSG.GuestAccountRegisterPending ) { }
		/// <summary>
		/// Built without a token, so this is not a reply to a client request.
		/// </summary>
		public GuestAccountRegisterPendingMessage( DBID accountId, string pendingEmail, string playerName, string passwordHash )
			: this()
		{
			AccountId = accountId;
			PendingEmail = pendingEmail;
			PlayerName = playerName;
			PasswordHash = passwordHash;
		}
	}

	public class GuestAccountRegisteredMessage : NetMessage
	{
		public DBID AccountId;
		public string VerifiedEmail;

		private GuestAccountRegisteredMessage() : base( EMSG.GuestAccountRegistered ) { }
		/// <summary>
		/// Uses the same tokenless pattern as the pending message. It keeps AccountId, swaps
		/// PendingEmail for VerifiedEmail, and drops the name and hash.
		/// </summary>
		public GuestAccountRegisteredMessage( DBID accountId, string verifiedEmail )
			: this()
		{
			AccountId = accountId;
			VerifiedEmail = verifiedEmail;
		}
	}

	/// <summary>
	/// Larger limit to leave room for the provider code string.
	/// </summary>
	[Readable( MaxLen = 5000 )]
	public class LinkOAuthProvider_ClFe : NetMessage
	{
		public OAuthProvider OAuthProvider;
		public string OAuthCode;

		private LinkOAuthProvider_ClFe() : base( EMSG.LinkOAuthProvider ) { }
		/// <summary>
		/// The provider and code are copied as given; OAuthCode is not inspected here.
		/// </summary>
		public LinkOAuthProvider_ClFe( ulong token, OAuthProvider oauthProvider, string oauthCode ) : base( EMSG.LinkOAuthProvider, token )
		{
			OAuthProvider = oauthProvider;
			OAuthCode = oauthCode;
		}
	}

	[Readable( MaxLen = 500 )]
	public class LinkOAuthProviderBrowser_ClFe : NetMessage
	{
		private LinkOAuthProviderBrowser_ClFe() : base( EMSG.LinkOAuthProviderBrowser ) { }
		/// <summary>
		/// Only a token is sent. The reply carries LinkCode under the same
		/// EMSG.LinkOAuthProviderBrowser type.
		/// </summary>
		public LinkOAuthProviderBrowser_ClFe( ulong token ) : base( EMSG.LinkOAuthProviderBrowser, token ) { }
	}

	[Readable( MaxLen = 500 )]
	public class LinkRegisterRhinoAccount_ClFe : NetMessage
	{
		public string Email;
		[PasswordField]
		public string Password;

		private LinkRegisterRhinoAccount_ClFe() : base( EMSG.LinkRegisterRhinoAccount ) { }
		public LinkRegisterRhinoAccount_ClFe( ulong token, string email, string password ) : base( EMSG.LinkRegisterRhinoAccount, token )
		{
			Email = email;
			Password = password;
		}
	}

	[Readable( MaxLen = 5000 )]
	public class LinkOAuthProviderBrowserResponse_FeCl : NetMessage
	{
		/// <summary>
		/// The client presents this code to the browser flow; the Linked message later echoes it
		/// with the linked provider.
		/// </summary>
		public string LinkCode;

		private LinkOAuthProviderBrowserResponse_FeCl() : base( EMSG.LinkOAuthProviderBrowser ) { }
		public LinkOAuthProviderBrowserResponse_FeCl( ulong token, string linkCode ) : base( EMSG.LinkOAuthProviderBrowser, token )
		{
			LinkCode = linkCode;
		}
	}

	[Readable( MaxLen = 5000 )]
	public class LinkOAuthProviderBrowserLinked_FeCl : NetMessage
	{
		public DBID AccountId;
		public OAuthProvider OAuthProvider;
		public string LinkCode;

		private LinkOAuthProviderBrowserLinked_FeCl() : base( EMSG.LinkOAuthProviderBrowserLinked ) { }
		/// <summary>
		/// No token is set, and the EMSG type differs from the browser request's, so LinkCode is
		/// the only field tying this message back to the earlier reply.
		/// </summary>
		public LinkOAuthProviderBrowserLinked_FeCl( DBID accountId, OAuthProvider oauthProvider, string linkCode )
			: this()
		{
			AccountId = accountId;
			OAuthProvider = oauthProvider;
			LinkCode = linkCode;
		}
	}

	[Readable( MaxLen = 500 )]
	public class UnlinkOAuthProvider_FeCl : NetMessage
	{
		public DBID AccountId;
		public OAuthProvider OAuthProvider;

		private UnlinkOAuthProvider_FeCl() : base( EMSG.UnlinkOAuthProvider ) { }
		/// <summary>
		/// Tokenless like the Linked message; it names the account and the provider being removed.
		/// </summary>
		public UnlinkOAuthProvider_FeCl( DBID accountId, OAuthProvider oauthProvider )
			: this()
		{
			AccountId = accountId;
			OAuthProvider = oauthProvider;
		}
	}

	[Readable( MaxLen = 1000 )]
	public class ChangeEmailMessage_ClFe : NetMessage
	{
		public string Email;
		public string Locale;

		private ChangeEmailMessage_ClFe() : base( EMSG.ChangeEmail ) { }
		/// <summary>
		/// Email and Locale are stored as given; no validation happens in the message.
		/// </summary>
		public ChangeEmailMessage_ClFe( ulong token, string email, string locale ) : base( EMSG.ChangeEmail, token )
		{
			Email = email;
			Locale = locale;
		}
	}

	[Readable( MaxLen = 1000 )]
	public class LoginAsGuestMessage_ClFe : NetMessage
	{
		public DBID AccountId;
		[PasswordField]
		public string Password;
		/// <summary>
		/// A free-form string; no set of accepted values is checked here.
		/// </summary>
		public string GameBuildPlatform;

		private LoginAsGuestMessage_ClFe() : base( EMSG.LoginAsGuest ) { }
		public LoginAsGuestMessage_ClFe( ulong token, DBID accountId, string password, string gameBuildPlatform ) : base( EMSG.LoginAsGuest, token )
		{
			AccountId = accountId;
			Password = password;
			GameBuildPlatform = gameBuildPlatform;
		}
	}

	[Readable( MaxLen = 80 )]
	public class EmailValidation_ClFe : NetMessage
	{
		public string Locale;

		private EmailValidation_ClFe() : base( EMSG.EmailValidation ) { }
		public EmailValidation_ClFe( ulong token, string locale ) : base( EMSG.EmailValidation, token )
		{
			Locale = locale;
		}
	}

	public class ClosedBetaAccessRequiredMessage_FeCl : NetMessage
	{
		/// <summary>
		/// The only message in this file with a public parameterless constructor. It has no fields
		/// and no token, so its type alone carries its meaning.
		/// </summary>
		public ClosedBetaAccessRequiredMessage_FeCl() : base( EMSG.ClosedBetaAccessRequired ) { }
	}

	[Readable( MaxLen = 5000 )]
	public class GameSettingsMessage : NetMessage
	{
		public GameSettings GameSettings;

		private GameSettingsMessage() : base( EMSG.GameSettings ) { }
		/// <summary>
		/// The token-only form carries no settings, used as the request; the response form fills
		/// GameSettings.
		/// </summary>
		public GameSettingsMessage( ulong token ) : this() { this.Token = token; }
		/// <summary>
		/// Token is assigned after this() sets the type, instead of being passed to the base
		/// constructor.
		/// </summary>
		public GameSettingsMessage( ulong token, GameSettings gameSettings ) : this()
		{
			this.Token = token;
			GameSettings = gameSettings;
		}
	}

	[Readable( MaxLen = 5000 )]
	public class GameSettingsChangedMessage : NetMessage
	{
		/// <summary>
		/// Stays null when the token-only constructor is used. When set, the list is stored by
		/// reference, not copied.
		/// </summary>
		public List< SettingChanged > SettingChanged;

		private GameSettingsChangedMessage() : base( EMSG.GameSettingsChanged ) { }
		/// <summary>
		/// The token-only form sends no changes; SettingChanged is left unset.
		/// </summary>
		public GameSettingsChangedMessage( ulong token ) : this() { this.Token = token; }
		public GameSettingsChangedMessage( ulong token, List< SettingChanged > settingChanged ) : this()
		{
			this.Token = token;
			SettingChanged = settingChanged;
		}
	}

	[Readable( MaxLen = 50 )]
	public class GetPlayerDataMessage : NetMessage
	{
		private GetPlayerDataMessage() : base ( EMSG.GetPlayerData ) { }
		/// <summary>
		/// A request with only a token; PlayerDataMessage answers under the same EMSG.GetPlayerData
		/// type.
		/// </summary>
		public GetPlayerDataMessage( ulong token ) : base ( EMSG.GetPlayerData, token ) { }
	}

	public class PlayerDataMessage : NetMessage
	{
		public PlayerData Data;  // All the information a client learns about a player upon login.

		/// <summary>
		/// Request and reply share the GetPlayerData message type and are matched by token.
		/// </summary>
		private PlayerDataMessage() : base ( EMSG.GetPlayerData ) { }
		public PlayerDataMessage( ulong token, PlayerData data ) : base ( EMSG.GetPlayerData, token )
		{
			Data = data;
		}
	}

	[Readable( MaxLen = 80 )]
	public class GetPlayerProfile_ClFe : NetMessage
	{
		public DBID Account;

		private GetPlayerProfile_ClFe() : base( EMSG.GetPlayerProfile ) { }
		/// <summary>
		/// The argument accountId is stored in the field named Account.
		/// </summary>
		public GetPlayerProfile_ClFe( ulong token, DBID accountId ) : base( EMSG.GetPlayerProfile, token )
		{
			Account = accountId;
		}
	}

	public class GetPlayerProfile_FeCl : NetMessage
	{
		public PlayerProfileData Data;

		private GetPlayerProfile_FeCl() : base( EMSG.GetPlayerProfile ) { }
		/// <summary>
		/// The reply shares EMSG.GetPlayerProfile with the request and takes its token.
		/// </summary>
		public GetPlayerProfile_FeCl( ulong token, PlayerProfileData profile ) : base( EMSG.GetPlayerProfile, token )
		{
			Data = profile;
		}
	}

	[Readable( MaxLen = 80 )]
	public class GetMatchHistoryMessage_ClFe : NetMessage
	{
		public DBID Account;

		/// <summary>
		/// Match history requests carry no token, so replies are matched by Account.
		/// </summary>
		GetMatchHistoryMessage_ClFe() : base( EMSG.GetMatchHistory ) { }
		public GetMatchHistoryMessage_ClFe( DBID accountId ) : this()
		{
			Account = accountId;
		}
	}

	public class GetMatchHistoryMessage_FeCl : NetMessage
	{
		public DBID Account;
		public MatchHistory MatchHistory;

		/// <summary>
		/// With no access modifier this constructor is private, as are those of the tokenless
		/// messages below.
		/// </summary>
		GetMatchHistoryMessage_FeCl() : base( EMSG.GetMatchHistory ) { }
		public GetMatchHistoryMessage_FeCl( DBID accountId, MatchHistory matchHistory ) : this()
		{
			Account = accountId;
			MatchHistory = matchHistory;
		}
	}

	[Readable( MaxLen = 80 )]
	public class SetDifficultyMessage : NetMessage
	{
		public GameDifficulty Difficulty;

		/// <summary>
		/// Carries no token; Difficulty is the whole payload.
		/// </summary>
		SetDifficultyMessage() : base( EMSG.SetDifficulty ) { }
		public SetDifficultyMessage( GameDifficulty difficulty ) : this()
		{
			Difficulty = difficulty;
		}
	}

	[Readable( MaxLen = 120 )]
	public class SetOptionMessage : NetMessage
	{
		/// <summary>
		/// Option is a free-form name paired with a numeric value; its meaning is decided by the
		/// receiver.
		/// </summary>
		public string Option;
		public long Value;

		SetOptionMessage() : base( EMSG.SetOption ) { }
		/// <summary>
		/// The first of two public forms. This one leaves Token unset, while the next assigns it
		/// after this().
		/// </summary>
		public SetOptionMessage( string option, long value ) : this()
		{
			Option = option;
			Value = value;
		}
		public SetOptionMessage( ulong token, string option, long value ) : this()
		{
			this.Token = token;
			Option = option;
			Value = value;
		}
	}

	[Readable( MaxLen = 4096 )]
	public class SetUserSettingsMessage : NetMessage
	{
		public UserSettings Settings;

		SetUserSettingsMessage() : base( EMSG.SetUserSettings ) { }
		/// <summary>
		/// The UserSettings reference is stored as is; no copy is taken.
		/// </summary>
		public SetUserSettingsMessage( UserSettings settings ) : this()
		{
			Settings = settings;
		}
	}

	[Readable( MaxLen = 100 )]
	public class PlayerSurveyMessage : NetMessage
	{
		public PlayerSurvey PlayerSurvey;

		PlayerSurveyMessage() : base( EMSG.PlayerSurvey ) { }
		public PlayerSurveyMessage( PlayerSurvey playerSurvey ) : this()
		{
			PlayerSurvey = playerSurvey;
		}
	}

	[Readable( MaxLen = 200 )]
	public class PlayerSurveyIncrementalMessage : NetMessage
	{
		public string Stage;
		public string ResponseKey;

		PlayerSurveyIncrementalMessage() : base( EMSG.PlayerSurveyIncremental ) { }
		/// <summary>
		/// Both strings are sent as given and are not checked against any list here.
		/// </summary>
		public PlayerSurveyIncrementalMessage( string stage, string responseKey ) : this()
		{
			Stage = stage;
			ResponseKey = responseKey;
		}
	}

	[Readable( MaxLen = 200 )]
	public class StorySequenceActionMessage : NetMessage
	{
		public GUID MissionGuid;
		public StoryTriggerEvent StoryTriggerEvent;
		/// <summary>
		/// SequenceTime is the position within a sequence of length SequenceLength.
		/// </summary>
		public float SequenceTime;
		public float SequenceLength;
		public StorySequenceAction StorySequenceAction;

		StorySequenceActionMessage() : base( EMSG.StorySequenceAction ) { }
		/// <summary>
		/// All five values are copied directly; nothing checks that SequenceTime lies within 0 to
		/// SequenceLength.
		/// </summary>
		public StorySequenceActionMessage( GUID missionGuid, StoryTriggerEvent storyTriggerEvent, float sequenceTime, float sequenceLength, StorySequenceAction storySequenceAction ) : this()
		{
			MissionGuid = missionGuid;
			StoryTriggerEvent = storyTriggerEvent;
			SequenceTime = sequenceTime;
			SequenceLength = sequenceLength;
			StorySequenceAction = storySequenceAction;
		}
	}

	[Readable( MaxLen = 100 )]
	public class SetPlayerProfileDataMessage : NetMessage
	{
		public GUID Portrait;

		SetPlayerProfileDataMessage() : base( EMSG.SetPlayerProfileData ) { }
		/// <summary>
		/// Token is set through the inherited member after this(), the same way GameSettingsMessage
		/// does it.
		/// </summary>
		public SetPlayerProfileDataMessage( ulong token, GUID portrait ) : this()
		{
			Token = token;
			Portrait = portrait;
		}
	}
}
