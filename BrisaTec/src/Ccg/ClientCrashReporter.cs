/*
 * Captures Unity log messages and uploads errors, exceptions and warnings to a report server as
 * form-encoded POST requests. Awake subscribes OnLogMessageReceived to
 * Application.logMessageReceived, and OnDestroy unsubscribes it. Each entry passes per-instance
 * caps and a blacklist, and errors get extra stack traces. EnqueueClientErrorRecord then queues
 * the entry. A single coroutine, DoSend, drains the queue one request at a time and clears
 * SendCoroutine when it ends, so the next enqueue starts a new sender. Host, environment and
 * username come from the setters and are read when records are built or sent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BrisaTec.Util;
using UnityEngine;
using UnityEngine.Networking;

namespace BrisaTec.Ccg
{
    public class ClientCrashReporter : GlobalSingleton<ClientCrashReporter>
    {
        /// <summary>
        /// Pending records are capped at this count, and records arriving while the queue is full
        /// are dropped.
        /// </summary>
        private const int MessageQueueMax = 1000;
        /// <summary>
        /// The counters are only ever incremented, so after 3 errors or exceptions and 10 warnings,
        /// later ones of that kind are ignored for the life of the instance.
        /// </summary>
        private const int ReportWarningLimit = 10;
        private const int ReportErrorLimit = 3;

        /// <summary>
        /// Works as a FIFO queue: records are appended at the end and DoSend removes them from the
        /// front.
        /// </summary>
        private readonly List<ClientErrorRecord> MessageQueue = new List<ClientErrorRecord>();
        private string username = null;
        private string errorReportHost = "https://reports.example";
        private const string UrlPath = "/ClientError/";
        private int reportedErrorCount = 0;
        private int reportedWarningCount = 0;
        /// <summary>
        /// Null means no sender is running; DoSend's finally block sets it back to null.
        /// </summary>
        private Coroutine SendCoroutine = null;
        private string environment = "";
        private static readonly string[] MessageBlackList = new[] { "Something in FMOD hasn't been implemented when it should be! contact support!" };

        public void SetErrorReportHost(string value)
        {
            errorReportHost = value;

            if (!string.IsNullOrEmpty(errorReportHost))
            {
                if (!errorReportHost.Contains("://"))
                {
                    errorReportHost = "https://" + errorReportHost;
                }

                if (errorReportHost.EndsWith("/"))
                {
                    errorReportHost = errorReportHost.Substring(0, errorReportHost.Length - 1);
                }
            }
        }

        public void SetEnvironment(string value)
        {
            environment = value;
        }

        public void SetUsername(string value)
        {
            username = value;
        }

        /// <summary>
        /// Creates the reporter from its prefab only when no instance exists yet, and the new
        /// instance's Awake registers the log handler.
        /// </summary>
        public static void Initialize()
        {
            if (!IsInstantiated)
            {
                Instantiate(GameDatabase.Instance.prefabs.ClientCrashReporter);
            }
        }

        /// <summary>
        /// The log handler is registered only when base.Awake succeeds; on false the method returns
        /// before subscribing.
        /// </summary>
        public override bool Awake()
        {
            if (!base.Awake())
            {
                return false;
            }

            Application.logMessageReceived += OnLogMessageReceived;


            return true;
        }

        public override void OnDestroy()
        {
            Application.logMessageReceived -= OnLogMessageReceived;

            base.OnDestroy();
        }

        private void OnLogMessageReceivedThreaded(string message, string stackTrace, LogType type)
        {
            // do nothing
        }

        private void OnLogMessageReceived(string message, string stackTrace, LogType type)
        {
            try
            {
                // Messages starting with "+ClientCrashReporter" are the reporter's own
                // diagnostics, and skipping them stops that logging from being reported back
                // through this handler.
                if (string.IsNullOrEmpty(message) || message.StartsWith("+ClientCrashReporter"))
                {
                    return;
                }

                // The quota is counted before the blacklist check, so blacklisted messages still
                // use it up. Log types other than Error, Exception and Warning return at the else
                // branch.
                if (type == LogType.Error || type == LogType.Exception)
                {
                    if (reportedErrorCount >= ReportErrorLimit)
                    {
                        return;
                    }
                    else
                    {
                        reportedErrorCount++;
                    }
                }
                else if (type == LogType.Warning)
                {
                    if (reportedWarningCount >= ReportWarningLimit)
                    {
                        return;
                    }
                    else
                    {
                        reportedWarningCount++;
                    }
                }
                else
                {
                    return;
                }

                foreach (var blacklistLogMessage in MessageBlackList)
                {
                    if (message.Contains(blacklistLogMessage))
                    {
                        return;
                    }
                }

                string stackTraceArg = string.Empty;
                string stackTraceSys = string.Empty;

                // Only errors and exceptions get extra traces. The managed trace and Unity's trace
                // are captured here, each in its own try, so a failure in one still keeps the
                // other and the record is still queued.
                if (type == LogType.Error || type == LogType.Exception)
                {
                    try
                    {
                        stackTraceArg = new System.Diagnostics.StackTrace().ToString();
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed System.Diagnostics.StackTrace {0}", e);
                    }

                    try
                    {
                        stackTraceSys = StackTraceUtility.ExtractStackTrace();
                    }
                    catch (System.Exception e)
                    {
                        XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived - Failed UnityEngine.StackTraceUtility.ExtractStackTrace {0}", e);
                    }

                    // When Unity's own trace has fewer than three line breaks, the extra traces
                    // are also written to the local log.
                    if (!string.IsNullOrEmpty(stackTrace) && stackTrace.Count(ch => ch == '\n') < 3)
                    {
                        XDebug.Log("+ClientCrashReporter Message:{0} StackTraceEx:\n{1}\n{2}", message, stackTraceArg ?? "", stackTraceSys ?? "");
                    }
                }

                EnqueueClientErrorRecord(message, stackTraceArg, stackTraceSys, stackTrace, type);
            }
            catch (System.Exception ex)
            {
                // Any failure is logged with the reporter prefix, which the filter above skips,
                // instead of escaping the log callback.
                XDebug.LogError("+ClientCrashReporter.OnLogMessageReceived({0}, {1}, {2}) - Unhandled exception: {3}", message ?? "", stackTrace ?? "", type, ex);
            }
        }

        private void EnqueueClientErrorRecord(string message, string stackTraceArg, string stackTraceSys, string stackTraceUnity, LogType logType)
        {
            // No record is built in the editor or in debug builds, but the quota counters have
            // already been incremented by then.
            if (Application.isEditor || Debug.isDebugBuild)
            {
                return;
            }

            // The version, branch and revision values are fixed, and environment and username are
            // taken as they are at the time of the log.
            var error = new ClientErrorRecord(DateTime.UtcNow, "0.15.3.18", "v15.3", 13514, environment, username, message, stackTraceArg, stackTraceSys, stackTraceUnity, logType.ToString());

            // A full queue drops the new record, but a sender is still started below if none is
            // running.
            if (MessageQueue.Count < MessageQueueMax)
            {
                MessageQueue.Add(error);
            }

            // Only one sender runs at a time; a sender that is already running picks this record
            // up from the queue.
            if (SendCoroutine == null)
            {
                this.SafeStartCoroutine(ref SendCoroutine, DoSend());
            }
        }

        private IEnumerator DoSend()
        {
            try
            {
                // The URI is built once per run, so a host change takes effect on the next run.
                string uri = errorReportHost + UrlPath;
                while (MessageQueue.Count > 0)
                {
                    var error = MessageQueue[0];
                    // The record is removed before it is sent, so a failed upload is not retried.
                    MessageQueue.RemoveAt(0);

                    var form = new StringBuilder();
                    HttpUtil.AppendFormKeyValue(form, "ClientTimestamp", error.ClientTimestamp.ToString("o"));
                    HttpUtil.AppendFormKeyValue(form, "Version", error.Version);
                    HttpUtil.AppendFormKeyValue(form, "Branch", error.Branch);
                    HttpUtil.AppendFormKeyValue(form, "Revision", error.Revision.ToString());
                    HttpUtil.AppendFormKeyValue(form, "Environment", error.Environment);
                    HttpUtil.AppendFormKeyValue(form, "Username", error.Username);
                    HttpUtil.AppendFormKeyValue(form, "LogType", error.LogType);
                    HttpUtil.AppendFormKeyValue(form, "Message", error.Message);
                    HttpUtil.AppendFormKeyValue(form, "StackTraceArg", error.StackTraceArg);
                    HttpUtil.AppendFormKeyValue(form, "StackTraceSys", error.StackTraceSys);
                    HttpUtil.AppendFormKeyValue(form, "StackTraceUnity", error.StackTraceUnity);

                    // The form is sent as a UTF-8 body with an explicit url-encoded content type
                    // on the upload handler.
                    var webRequest = new UnityWebRequest(uri);
                    webRequest.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(form.ToString()));
                    webRequest.uploadHandler.contentType = "application/x-www-form-urlencoded"; // override
                    webRequest.downloadHandler = new DownloadHandlerBuffer();
                    webRequest.method = "POST";

                    // Yields until this request completes, so at most one upload is in flight.
                    yield return webRequest.SendWebRequest();

                    // Only network errors are logged as failures; HTTP error statuses take the
                    // else branch, which logs responseCode and the response text.
                    if (webRequest.isNetworkError)
                    {
                        XDebug.Log("+ClientCrashReporter - Failed to upload error: {0} to {1}", webRequest.error, uri);
                    }
                    else
                    {
                        XDebug.Log("+ClientCrashReporter - Uploaded error StatusCode: {0}; response: {1}; error: {2}",
                            webRequest.responseCode, webRequest.downloadHandler.text, error.Message);
                    }
                }
            }
            finally
            {
                // Clearing the handle whenever the iterator exits lets the next
                // EnqueueClientErrorRecord start a fresh sender.
                SendCoroutine = null;
            }
        }
    }
}
