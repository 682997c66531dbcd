/*
 * Each test gets its own signed-in client from the constructor, because xUnit builds a new
 * instance of the class for every test. The tests then drive ConnectionTests and
 * PerformanceMonitor against that client. They check results through the status text on screen,
 * the protocol that CheckProtocolIsUsed accepts, and the text that a suite adds to the newest log
 * file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using Xunit;
using Assert = Xunit.Assert;

namespace XV_Exploratory_Tests_NetFramework.Tests
{
    /// <summary>
    /// Runs against the stand-ins that stubs/run starts; the tests share one driver and one
    /// Chrome, so they stay in one class and run one at a time.
    /// </summary>
    public class ConnectionTestsTests
    {
        /// <summary>
        /// Runs before every test. Setup opens a new driver session, and the stub server answers
        /// that by disconnecting its old client and building a new one at the sign-in screen, so
        /// XVLogin always starts from onboarding step 0.
        /// </summary>
        public ConnectionTestsTests()
        {
            SetupSession.Setup();
            ConnectionTests.XVLogin();
        }

        private static string GetConnectionStatus()
        {
            return SetupSession.desktopSession.FindElementByAccessibilityId("ConnectionStatus").Text;
        }

        private static string ReadLog()
        {
            // Picks the newest file whose name starts with login_, ordered by last write time;
            // Last throws if the folder holds no such file.
            var logFile = new DirectoryInfo(SetupSession.logFileFolder).GetFiles("login_*").OrderBy(file => file.LastWriteTime).Last();
            // FileShare.ReadWrite lets the open succeed while another handle still has the log
            // open for writing.
            using (var reader = new StreamReader(new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void XVLoginReachesTheMainScreen()
        {
            Assert.NotNull(SetupSession.desktopSession.FindElementByAccessibilityId("VpnButton"));
        }

        [Fact]
        public void CheckIpAddressPassesWhenBothSitesAgree()
        {
            ConnectionTests.CheckIpAddress();
        }

        [Fact]
        public void CheckProtocolIsUsedReadsTheNewestConnection()
        {
            ConnectionTests.SwitchProtocol("OpenVPN - UDP");
            PerformanceMonitor.GetToConnectedVPNState(10);
            ConnectionTests.CheckProtocolIsUsed("OpenVpnUdp");
            // A protocol other than the one used fails with MSTest's AssertFailedException, not an
            // xUnit exception, which is why both test namespaces are imported.
            Assert.Throws<AssertFailedException>(() => ConnectionTests.CheckProtocolIsUsed("LightwayUdp"));
        }

        [Fact]
        public void SwitchProtocolVPNConnectedDisconnectsAndTakesTheProtocol()
        {
            PerformanceMonitor.GetToConnectedVPNState(10);
            ConnectionTests.SwitchProtocolVPNConnected("Lightway - TCP");
            // In the stub, confirming the Change Settings prompt disconnects first, so the status
            // must read Not Connected before the new protocol is used.
            Assert.Equal("Not Connected", GetConnectionStatus());
            PerformanceMonitor.GetToConnectedVPNState(10);
            ConnectionTests.CheckProtocolIsUsed("LightwayTcp");
        }

        [Theory]
        [InlineData(nameof(ConnectionTests.ProtocolTests), 5)]
        [InlineData(nameof(ConnectionTests.ProtocolTestsVPNConnected), 0)]
        [InlineData(nameof(ConnectionTests.ProtocolTestsConnectAndCancel), 5)]
        [InlineData(nameof(ConnectionTests.ProtocolTestsConnectAndReconnect), 5)]
        [InlineData(nameof(ConnectionTests.ProtocolTestsConnectReconnectAndCancel), 5)]
        [InlineData(nameof(ConnectionTests.ProtocolTestsRapidFireConnectAndDisconnect), 5)]
        public void SuitePassesEachProtocolAndEndsNotConnected(string suite, int protocolCount)
        {
            string logBefore = ReadLog();
            typeof(ConnectionTests).GetMethod(suite).Invoke(null, null);
            // This relies on the log only growing by appends: if the log was 1200 characters
            // before and 1500 after, only the last 300 are checked.
            string suiteLog = ReadLog().Substring(logBefore.Length);
            // The stub's protocol list has five entries, hence 5. ProtocolTestsVPNConnected is
            // expected to log no such line.
            Assert.Equal(protocolCount, Regex.Matches(suiteLog, "protocol: PASSED").Count);
            // The check is ordinal and case-sensitive, so "Failed" would not be caught.
            Assert.DoesNotContain("failed", suiteLog);
            Assert.Equal("Not Connected", GetConnectionStatus());
        }

        [Fact]
        public void RapidFireConnectDisconnectProtocolSwitchesToTheProtocolGiven()
        {
            ConnectionTests.RapidFireConnectDisconnectProtocol("OpenVPN - TCP");
            PerformanceMonitor.GetToConnectedVPNState(10);
            ConnectionTests.CheckProtocolIsUsed("OpenVpnTcp");
        }

        [Fact]
        public void PerformanceMonitorTimesOutAndCancelsAConnectionInProgress()
        {
            // The stub takes two seconds to connect, so a one-second wait throws while the status
            // still reads Connecting.
            Assert.Throws<TimeoutException>(() => PerformanceMonitor.GetToConnectedVPNState(1));
            Assert.Equal("Connecting", GetConnectionStatus());
            // Status is Connecting rather than Not Connected, so the button click goes to
            // Disconnect, which cancels the connection without touching the route.
            PerformanceMonitor.GetToNotConnectedVPNState(1);
            Assert.Equal("Not Connected", GetConnectionStatus());
        }
    }
}
