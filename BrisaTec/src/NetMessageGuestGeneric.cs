/*
 * Request and reply messages for errors, success, health checks, logging, logout and the login
 * paths. Each class has a parameterless constructor that fixes its EMessage kind. The public
 * constructors either chain to it with this() and then fill the payload fields, or pass a token
 * straight to the base constructor. Credential fields carry the PasswordField attribute, and
 * several classes carry Readable with a MaxLen.
 */
using BrisaTec;
using BrisaTec.Ccg;

namespace BrisaTec
{
    public class ErrorMessage : NetMessage
    {
        public string Error;

        /// <summary>
        /// Uses the token-less base constructor, which is why the public constructor below assigns
        /// Token itself.
        /// </summary>
        protected ErrorMessage() : base(EMessage.Error) { }

        public ErrorMessage(ulong token, string error) : this()
        {
            this.Token = token;
            this.Error = error;
        }
    }

    public class SuccessMessage : NetMessage
    {
        SuccessMessage() : base(EMessage.Success) { }

        /// <summary>
        /// The token goes straight to the base constructor.
        /// </summary>
        public SuccessMessage(ulong token) : base(EMessage.Success, token)
        { }
    }

    public class HealthCheckMessage : NetMessage
    {
        HealthCheckMessage() : base(EMessage.HealthCheck) { }

        public HealthCheckMessage(ulong token)
            : base(EMessage.HealthCheck, token)
        { }
    }

    [Readable(MaxLen = 32000)]
    public class LogMessage : NetMessage
    {
        public string Text;

        protected LogMessage() : base(EMessage.Log) { }

        public LogMessage(string text) : this()
        {
            this.Text = text;
        }
    }

    [Readable(MaxLen = 2000)]
    public class LoginWithPasswordMessage : NetMessage
    {
        public string Email;
        [PasswordField]
        public byte[] Password;
        public bool RememberMe;
        public string GameBuildPlatform;

        LoginWithPasswordMessage() : base(EMessage.LoginWithPassword) { }

        public LoginWithPasswordMessage(string email, byte[] password, bool rememberme, string gameBuildPlatform) : this()
        {
            Email = email;
            Password = password;
            RememberMe = rememberme;
            GameBuildPlatform = gameBuildPlatform;
        }
    }

    [Readable(MaxLen = 2000)]
    public class LoginWithTokenMessage : NetMessage
    {
        public DBID AccountId;
        [PasswordField]
        public string LoginToken;
        public string GameBuildPlatform;

        LoginWithTokenMessage() : base(EMessage.LoginWithToken) { }

        public LoginWithTokenMessage(DBID accountId, string token, string gameBuildPlatform) : this()
        {
            AccountId = accountId;
            LoginToken = token;
            GameBuildPlatform = gameBuildPlatform;
        }
    }

    [Readable(MaxLen = 2000)]
    public class LoginWithOAuth_ClFe : NetMessage
    {
        public string UserId;
        [PasswordField]
        public string UserIdToken;
        public Ccg.OAuthProvider OAuthProvider;
        public string GameBuildPlatform;

        LoginWithOAuth_ClFe() : base(EMessage.LoginWithOAuth) { }

        public LoginWithOAuth_ClFe(Ccg.OAuthProvider oauthProvider, string userId, string userIdToken,
            string gameBuildPlatform) : this()
        {
            OAuthProvider = oauthProvider;
            UserId = userId;
            UserIdToken = userIdToken;
            GameBuildPlatform = gameBuildPlatform;
        }
    }

    [Readable(MaxLen = 80)]
    public class LoginWithTwoFactorMessage : NetMessage
    {
        /// <summary>
        /// Stored as int, so leading zeros are lost: a code entered as 012345 arrives as 12345.
        /// </summary>
        public int TwoFactorCode;

        LoginWithTwoFactorMessage() : base(EMessage.LoginWithTwoFactor)
        {
        }

        public LoginWithTwoFactorMessage(int code) : this()
        {
            TwoFactorCode = code;
        }
    }

    public class LoginResponseMessage : NetMessage
    {
        public string Result;
        [PasswordField]
        public string ValidationToken;
        public DBID Id;
        public string Name;
        public GUID Portrait;
        public ulong ReconnectToken;
        public long Expiry;

        LoginResponseMessage() : base(EMessage.LoginResponse)
        {
        }

        /// <summary>
        /// Result-only reply: Id and Portrait hold their Invalid values, the strings are null and
        /// ReconnectToken and Expiry are 0, so a receiver can test Id.IsValid.
        /// </summary>
        public LoginResponseMessage(ulong token, string result) : base(EMessage.LoginResponse, token)
        {
            Result = result;
            ValidationToken = null;
            Id = DBID.Invalid;
            Name = null;
            Portrait = GUID.Invalid;
            ReconnectToken = 0;
            Expiry = 0;
        }

        public LoginResponseMessage(ulong token, string result, string validationToken, DBID accountId, string name, GUID portrait, ulong reconnectToken, long expiry) : base(EMessage.LoginResponse, token)
        {
            Result = result;
            ValidationToken = validationToken;
            Id = accountId;
            Name = name;
            Portrait = portrait;
            ReconnectToken = reconnectToken;
            Expiry = expiry;
        }
    }

    [Readable(MaxLen = 200)]
    public class LoginWithReconnectTokenMessage : NetMessage
    {
        public DBID Id;
        public ulong ReconnectToken;
        public DBID GameId;
        public int Move;
        public uint Checksum;
        public ulong AckSeq;

        LoginWithReconnectTokenMessage() : base(EMessage.LoginWithReconnectToken) { }

        /// <summary>
        /// Id takes the accountId argument and ReconnectToken the token argument; the other fields
        /// copy their arguments unchanged.
        /// </summary>
        public LoginWithReconnectTokenMessage(DBID accountId, ulong token, DBID gameId, int move, uint checksum, ulong ackSeq) : this()
        {
            Id = accountId;
            ReconnectToken = token;
            GameId = gameId;
            Move = move;
            Checksum = checksum;
            AckSeq = ackSeq;
        }
    }

    public class ReconnectResponseMessage : NetMessage
    {
        public string Status;
        public ulong ReconnectToken;
        public ulong AckSeq;
        public int Turn;
        public GameRecord GameRecord;
        public GameAuxInfo GameAuxInfo;
        public PlayerGameAuxInfo PlayerGameAuxInfo;

        /// <summary>
        /// Uses the same LoginWithReconnectToken kind as the request above, so EMessage alone does
        /// not tell request from reply; Token is not set by any constructor here.
        /// </summary>
        ReconnectResponseMessage() : base(EMessage.LoginWithReconnectToken) { }

        /// <summary>
        /// Status-only reply: ReconnectToken, AckSeq and Turn stay 0 and the three game objects
        /// stay null.
        /// </summary>
        public ReconnectResponseMessage(string status) : this()
        {
            Status = status;
        }

        public ReconnectResponseMessage(string status, ulong token, ulong ackSeq, int turn, GameRecord gameRecord, GameAuxInfo gameAuxInfo, PlayerGameAuxInfo playerGameAuxInfo) : this()
        {
            Status = status;
            ReconnectToken = token;
            AckSeq = ackSeq;
            Turn = turn;
            GameRecord = gameRecord;
            GameAuxInfo = gameAuxInfo;
            PlayerGameAuxInfo = playerGameAuxInfo;
        }
    }

    [Readable(MaxLen = 50)]
    public class LogoutMessage : NetMessage
    {
        /// <summary>
        /// Carries no fields beyond the inherited Token.
        /// </summary>
        public LogoutMessage() : base(EMessage.Logout) { }
    }

    public class ForcedLogout : NetMessage
    {
        public string Error;

        protected ForcedLogout() : base(EMessage.ForcedLogout) { }

        /// <summary>
        /// No token parameter, so Token stays 0.
        /// </summary>
        public ForcedLogout(string error)
            : this()
        {
            Error = error;
        }

    }
}
