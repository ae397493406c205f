namespace BrisaTec.Ccg {
	/// <summary>
	/// The login states LoggingIn, LoggingInTFA and LoggingInReconnect follow
	/// ReceivedHelloResponse.
	/// </summary>
	public enum ConnectionState {
		None,
		Connecting,
		Reconnecting,
		ConnectFailed,
		Connected,
		SendingHello,
		ReceivedHelloResponse,
		LoggingIn,
		LoggingInTFA, // Logging in with Two Factor Authentication
		LoggingInReconnect,
		LoggedIn,
		LoggedOut,
		StandAlone,
	}
}
