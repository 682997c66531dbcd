using System;
using System.Diagnostics;
using System.Threading;

namespace XV_Exploratory_Tests_NetFramework
{
    public class PerformanceMonitor : SetupSession
    {
        public static void GetToConnectedVPNState(int timeOutInSeconds)
        {
            GetToVPNState("Connected", timeOutInSeconds);
        }

        public static void GetToNotConnectedVPNState(int timeOutInSeconds)
        {
            GetToVPNState("Not Connected", timeOutInSeconds);
        }

        /// <summary>
        /// Clicks the VPN button when the client is not in the state asked for (a click connects,
        /// cancels a connection in progress or disconnects), then waits up to the timeout for that
        /// state and logs how long it took.
        /// </summary>
        private static void GetToVPNState(string vpnState, int timeOutInSeconds)
        {
            var stopwatch = Stopwatch.StartNew();
            if (GetConnectionStatus() != vpnState)
            {
                desktopSession.FindElementByAccessibilityId("VpnButton").Click();
            }
            while (GetConnectionStatus() != vpnState)
            {
                if (stopwatch.Elapsed.TotalSeconds > timeOutInSeconds)
                {
                    throw new TimeoutException("VPN did not reach the " + vpnState + " state within " + timeOutInSeconds + " seconds.");
                }
                Thread.Sleep(TimeSpan.FromMilliseconds(100));
            }
            ConnectionTests.Logger.Information("VPN reached the " + vpnState + " state in " + stopwatch.Elapsed.TotalSeconds.ToString("0.0") + " seconds.");
        }

        private static string GetConnectionStatus()
        {
            return desktopSession.FindElementByAccessibilityId("ConnectionStatus").Text;
        }
    }
}
