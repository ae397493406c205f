/*
 * Declares two enums: result codes for signing in with Google, held at fixed numbers, and the
 * OAuth providers.
 */
using UnityEngine;

namespace BrisaTec.Ccg {
public enum LoginWithGoogleResultErrorCode {
    // google detailed error codes, don't change these
    Success = 0,
    CcgInternalError = 12601,
    InternalError = 8,
    SignInCancelled = 12501,
    SignInCurrentlyInProgress = 12502,
    SignInFailed = 12500,
    NetworkError = 7,
    Timeout = 15,
    /// <summary>
    /// Negative, unlike every other code here.
    /// </summary>
    NotSupported = -1,
}

public enum OAuthProvider {
    None = 0,
    Rhino = 1,
    Google = 2,
    Facebook = 3,
    Twitch = 4,
}
}
