/*
 * Measures round-trip latency with periodic unreliable ping messages and drops the connection when
 * a reply is overdue. Update is called repeatedly by its owner; it sends a ping carrying its send
 * time every five seconds and checks the oldest unanswered one against a 15-second limit. Receive
 * matches each reply to the oldest pending send time and keeps a 30-sample moving average. It
 * reports that average and the drop count to the server at most once a minute. All times are
 * XTime.Milliseconds values.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Ping
    {
        /// <summary>
        /// All intervals are in milliseconds.
        /// </summary>
        private const long PingInterval = 5000;
        private const int PingHistory = 30;
        private const long PingReportInterval = 60000;
        private const long DisconnectThreshold = 15000;
        private float movingAverageSum = 0f;
        private long lastSent = 0L;
        private long lastReceived = 0L;
        private long lastReport = 0L;
        private long dropCount = 0L;
        /// <summary>
        /// Holds the send times of unanswered pings, oldest first.
        /// </summary>
        private List<long> sent = new List<long>();
        private List<int> movingAverage = new List<int>();

        public long LastReceivedPingResponse
        {
            get { return lastReceived; }
        }

        /// <summary>
        /// Clears the pending pings but keeps the average and lastReceived. Zeroing lastSent lets
        /// the next Update send at once.
        /// </summary>
        public void Reset()
        {
            sent.Clear();
            lastSent = 0;
        }

        public void Update()
        {
            if (ClientController.Instance.IsStandAlone || !ClientController.Instance.IsLoggedIn || ClientController.Instance.IsReconnecting)
            {
                return;
            }

            long time = XTime.Milliseconds;

            // For example, if the oldest ping was sent at 10000 and Update runs at 25001, the gap
            // of 15001 exceeds 15000 and the connection is dropped.
            if( sent.Count > 0 && (time - sent[0]) > DisconnectThreshold)
            {
                XDebug.LogWarning($"Ping response delay exceeded threshold. Sent:{sent[0]}; Now:{time}; Dropping connection to allow reconnect...");

                this.Reset();
                this.dropCount++;

                ClientController.Instance.DropConnection(0f);

                return;
            }

            if( (time - this.lastSent) > PingInterval)
            {
                this.lastSent = time;
                
                sent.Add(time);

                ClientController.Instance.SendUnreliable(new PingMessage_ClFe(time));
            }
        }

        public bool Receive(PingMessage_FeCl message)
        {
            if (!XDebug.Verify(message != null))
            {
                return false;
            }

            long time = XTime.Milliseconds;

            // lastReceived is updated even for unmatched replies.
            this.lastReceived = time;

            // A reply is accepted only when it echoes the oldest pending send time.
            if (sent.Count <= 0 || message.Time != sent[0])
            {
                XDebug.LogWarning("Received unmatched ping message with time delta:{0}ms", time - message.Time);
                return false;
            }

            int ping = (int)(time - sent[0]);

            sent.RemoveAt(0);

            // Evicts the oldest samples so the window holds at most 30, and keeps the sum in step
            // with the list.
            while(movingAverage.Count >= PingHistory)
            {
                movingAverageSum -= movingAverage[0];
                movingAverage.RemoveAt(0);
            }

            movingAverage.Add(ping);
            movingAverageSum += ping;

            // A report needs a full window and more than 60 seconds since the last report, so the
            // first one waits for 30 samples, roughly 150 seconds of pings.
            if( (time - lastReport) > PingReportInterval && movingAverage.Count >= PingHistory)
            {
                // For example, 30 samples summing to 1500 give an average of 50.
                float stat = movingAverageSum / movingAverage.Count;
                ClientController.LogToServer(LogLevel.Info, $"Average Ping={stat}");

                if (dropCount > 0)
                {
                    ClientController.LogToServer(LogLevel.Info, $"Connections dropped by client:{dropCount}");
                    dropCount = 0;
                }

                lastReport = time;
            }

            return true;
        }
    }
}
