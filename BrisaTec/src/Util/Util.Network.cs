using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace BrisaTec.Util{
    public static class Network
    {
        public static void CancelWithBackgroundContinuations(this CancellationTokenSource cancellationTokenSource)
        {
            // cancelling via the source with ensure any "callbacks" (blocked continuations upon ".Result") are running on the background thread
            var cancelTask = Task.Run(() => { cancellationTokenSource.Cancel(); });

            // we must wait here because we need the conversation to be fully cancelled in order to teardown without resource conflicts
            Task.WaitAny(cancelTask);
        }
        
        /// <summary>
        /// Gets the server url from a server address
        /// </summary>
        /// <param name="format"></param>
        /// <param name="serverAddress"></param>
        /// <returns></returns>
        public static string GetServerUrl(string format, string serverAddress)
        {
            // A null address logs through Verify and yields null rather than throwing.
            if (!XDebug.Verify(serverAddress != null))
            {
                return null;
            }

            var schemeEndIdx = serverAddress.IndexOf("://");
            if (schemeEndIdx > 0)
            {
                format = "{0}/ws/";
                var hostAndPath = serverAddress.Substring(schemeEndIdx + "://".Length);
                if (hostAndPath.Contains("/"))
                {
                    format = "{0}";
                }
                XDebug.Log("GetServerUrl serverAddress: {0}, format: {1}, schemeEndIdx: {2}, hostAndPath: {3}", serverAddress, format, schemeEndIdx, hostAndPath);
            }
            XDebug.Log("GetServerUrl serverAddress: {0}, format: {1}, schemeEndIdx: {2}", serverAddress, format, schemeEndIdx);
            return string.Format(format, serverAddress);
        }

        public static IPAddress GetLocalIpv4()
        {
            var networkIntf = NetworkInterface.GetAllNetworkInterfaces();

            foreach (var networkInterface in networkIntf)
            {
                var ipProperties = networkInterface.GetIPProperties();
                // Only interfaces that are up and have a default gateway count, which skips
                // loopback and unconnected adapters.
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    ipProperties.GatewayAddresses.Count != 0)
                {
                    foreach (UnicastIPAddressInformation item in
                             ipProperties.UnicastAddresses)
                    {
                        if (item.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            // Returns the first IPv4 address found; order follows the interface
                            // enumeration.
                            return item.Address;
                        }
                    }
                }
            }

            // IPAddress.None is returned when no match is found, so callers must test for it
            // rather than for null.
            return IPAddress.None;
        }
    }
}
