/*
 * Defines the Google sign-in result type and a component whose Authorize and Login both answer the
 * callback straight away with a not-supported result, while Logout just invokes its callback.
 * HandleCallback turns a JSON string into a LoginWithGoogleResult. An Error field becomes an error
 * result with an optional numeric status; otherwise the Id and IdToken strings are required and
 * ServerAuthCode is optional. GetValueOrErrorResult does the typed lookups and returns null to
 * mean success, so each step can stop at the first failure.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Holds either an error (ErrorCode plus Error text) or a success carrying the ID token and
    /// server code. Which constructor runs decides which fields are set.
    /// </summary>
    public class LoginWithGoogleResult
    {
        public string GoogleIdToken;
        public string Code;

        public LoginWithGoogleResultErrorCode ErrorCode;
        public string Error;

        /// <summary>
        /// Derives Error from the code, so Success gives null text and any other code gives
        /// "Internal Error".
        /// </summary>
        public LoginWithGoogleResult(LoginWithGoogleResultErrorCode code)
            : this(code, ErrorCodeToMessage(code))
        {
        }

        public LoginWithGoogleResult(LoginWithGoogleResultErrorCode code, string error)
        {
            this.ErrorCode = code;
            this.Error = error;
        }

        /// <summary>
        /// Success constructor: ErrorCode keeps the enum's default value and Error stays null.
        /// </summary>
        public LoginWithGoogleResult(string googleIdToken, string code)
        {
            this.GoogleIdToken = googleIdToken;
            this.Code = code;
        }

        private static string ErrorCodeToMessage(LoginWithGoogleResultErrorCode code)
        {
            switch (code)
            {
            case LoginWithGoogleResultErrorCode.Success:
                return null;
            default:
                // Every code other than Success lands here, including NotSupported, so building a
                // result this way logs a warning each time.
                XDebug.LogWarning("Unhandled error code: {0}", code);
                return "Internal Error";
            }
        }
    }

    public class LoginWithGoogleClientTrusted : MonoBehaviour
    {
        private const string fullClassName = "com.tornezo.mythgardandroid.login.google.GoogleLoginController";

        private const string CodeVerifierChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-._~";

        private const int CodeVerifierLength = 128;

        /// <summary>
        /// Looked up through ClientController.Instance on every access, so it follows the current
        /// game settings.
        /// </summary>
        private string OAuthServerClientId => ClientController.Instance.GameSettings.LoginWithGoogleServerClientOAuthId;

        /// <summary>
        /// Always null.
        /// </summary>
        private string OAuthGameClientId => null;

        public void Authorize(Action<LoginWithGoogleResult> callback)
        {
            LoginInternal("Authorize", callback);
        }

        public void Login(Action<LoginWithGoogleResult> callback)
        {
            LoginInternal("Login", callback);
        }

        /// <summary>
        /// Invokes the callback synchronously; a null callback is ignored.
        /// </summary>
        public void Logout(Action callback)
        {
            if (callback != null)
            {
                callback();
            }
        }

        /// <summary>
        /// Authorize and Login both end here, answering the callback synchronously with a
        /// NotSupported result; with a null callback nothing happens.
        /// </summary>
        private void LoginInternal(string javaMethodName, Action<LoginWithGoogleResult> callback)
        {
            if (callback != null)
            {
                callback(new LoginWithGoogleResult(LoginWithGoogleResultErrorCode.NotSupported));
            }
        }

        private void HandleCallback(string jsonResultStr, Action<LoginWithGoogleResult> callback)
        {
            XDebug.Log("LoginWithGoogleCallback: {0}", jsonResultStr);

            LoginWithGoogleResult result;
            string error;

            // Parse the result from json, if we have one
            Dictionary<string, object> jsonResult;
            // A parse failure falls to the else branch and becomes a CcgInternalError whose
            // message includes the parser's error text.
            if (BrisaTec.Util.Json.Parse(jsonResultStr, out jsonResult, out error))
            {
                object jsonResultError;

                // See if the json result has an "Error" field, and assume it will also have a "StatusCode" field
                if (jsonResult.TryGetValue("Error", out jsonResultError))
                {
                    string strError = jsonResultError.ToString();

                    var code = LoginWithGoogleResultErrorCode.CcgInternalError;

                    object jsonResultStatusCode;
                    // Only a boxed int passes this check, so a missing StatusCode, or one parsed
                    // as another numeric type, keeps CcgInternalError.
                    if (jsonResult.TryGetValue("StatusCode", out jsonResultStatusCode) && jsonResultStatusCode is int)
                    {
                        // The int is cast straight to the enum, so a value with no named member is
                        // kept as it is.
                        code = (LoginWithGoogleResultErrorCode)jsonResultStatusCode;
                    }

                    result = new LoginWithGoogleResult(code, strError);
                }
                else
                {
                    // Get a couple fields that are expected to be there and create the result from them or an error
                    string googleId = null, googleIdToken = null, serverAuthCode = null;

                    // T is inferred as string from the out variables, so a non-string or null
                    // value under a key fails. Each lookup returns null on success, so the nested
                    // ifs stop at the first missing or mistyped field and keep its error result.
                    result = GetValueOrErrorResult(jsonResult, "Id", out googleId);
                    if (result == null)
                    {
                        result = GetValueOrErrorResult(jsonResult, "IdToken", out googleIdToken);
                        if (result == null)
                        {
                            // Either ServerAuthCode may not be there or the code server never fetched it
                            GetValueOrErrorResult(jsonResult, "ServerAuthCode", out serverAuthCode);

                            // googleId is only checked for presence and type; it is not stored in
                            // the result.
                            result = new LoginWithGoogleResult(googleIdToken, serverAuthCode);
                        }
                    }
                }
            }
            else
            {
                string errorMsg = string.Format("Failed to parse json result: {0}", error);
                XDebug.LogWarning(errorMsg);
                result = new LoginWithGoogleResult(LoginWithGoogleResultErrorCode.CcgInternalError, errorMsg);
            }

            // The callback runs synchronously and is skipped when null.
            if (callback != null)
            {
                callback(result);
            }
        }

        /// <summary>
        /// Sets value and returns null when the key holds a T; otherwise value stays default(T) and
        /// an error result describes why. A stored null fails the is-check and reports an empty
        /// type. Example: "Id": 42 read as string gives "Failed to convert key: Id value: 42 type:
        /// ... to System.String".
        /// </summary>
        static LoginWithGoogleResult GetValueOrErrorResult<T>(IDictionary<string, object> dict, string key, out T value)
        {
            value = default(T);
            object objValue;

            if (dict.TryGetValue(key, out objValue))
            {
                // Convert the object into the return type. If the cast fails we will return an error result.
                if (objValue is T)
                {
                    value = (T)objValue;
                    return null; // null result represents success
                }
                else
                {
                    Type objValueType = null;
                    if (objValue != null)
                    {
                        objValueType = objValue.GetType();
                    }
                    return new LoginWithGoogleResult(LoginWithGoogleResultErrorCode.CcgInternalError, string.Format("Failed to convert key: {0} value: {1} type: {2} to {3}", key, objValue, objValueType, typeof(T)));
                }
            }
            else
            {
                return new LoginWithGoogleResult(LoginWithGoogleResultErrorCode.CcgInternalError, string.Format("Failed to find key: {0}", key));
            }
        }
    }
}
