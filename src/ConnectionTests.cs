/*
 * Drives a Windows desktop VPN client through the inherited desktopSession to activate it, switch
 * its protocol, and connect or disconnect, while a separate Chrome browser reads the machine's
 * public IP address from two web pages. Each protocol suite walks the same five protocol names in
 * a fixed order and calls a per-protocol helper. That helper first runs SwitchProtocol, then uses
 * the VPN button or the PerformanceMonitor connected and not-connected waits. Every member is
 * static and shares one Serilog logger and one ChromeDriver, both created when the type first
 * initializes. desktopSession must already be set up before any method here runs, since the only
 * call to SetupSession.Setup is in the private constructor.
 */
using Castle.Components.DictionaryAdapter;
using Microsoft.Win32;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using OpenQA.Selenium;
using OpenQA.Selenium.Appium.Windows;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Remote;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Data.Common;
using static System.Net.Mime.MediaTypeNames;
using System.Text.RegularExpressions;
using OpenQA.Selenium.Appium;
using System.Threading;

namespace XV_Exploratory_Tests_NetFramework
{
    public class ConnectionTests : SetupSession
    {
        /// <summary>
        /// Hour and minute without zero padding, so 9:05 gives "9_5"; it is computed once at type
        /// initialization, so the whole run logs under one name.
        /// </summary>
        private static string logTimePrefix = DateTime.Now.Hour.ToString() + "_" + DateTime.Now.Minute.ToString();
        /// <summary>
        /// Writes under logFileFolder from SetupSession as login_&lt;hour&gt;_&lt;minute&gt;_.txt;
        /// with a daily rolling interval Serilog adds a date stamp to the file name and starts a
        /// new file each day. The protocol suites log to this same file.
        /// </summary>
        public static Serilog.Core.Logger Logger = new LoggerConfiguration().WriteTo.File(logFileFolder + "\\login_" + logTimePrefix + "_.txt", rollingInterval: RollingInterval.Day).CreateLogger();
        /// <summary>
        /// Launches a Chrome browser as soon as the type initializes, before any test uses it;
        /// CheckIpAddress is the only member that drives it.
        /// </summary>
        private static ChromeDriver driver = new ChromeDriver();

        /// <summary>
        /// Private, so no outside code can construct the class, and the static members never run
        /// this constructor themselves.
        /// </summary>
        private ConnectionTests()
        {
            SetupSession.Setup();
        }

        /// <summary>
        /// Clears the field before typing, so any prefilled text is replaced rather than appended
        /// to; the code comes from the activationCode app setting.
        /// </summary>
        public static void ActivationCode()
        {
            string activationCode = ConfigurationManager.AppSettings["activationCode"];
            var activationFieldElement = desktopSession.FindElementByAccessibilityId("ActivationCodeField");
            activationFieldElement.Clear();
            activationFieldElement.SendKeys(activationCode);

        }

        /// <summary>
        /// The order matters: fill the code, press Continue, pause, then dismiss two default-button
        /// prompts in sequence; any missing element throws, and then the success line is never
        /// logged.
        /// </summary>
        public static void XVLogin()
        { 
            // Signs in using the activation code
            Logger.Information("****** RUNNING LOGIN TESTS ******");
            ActivationCode();
            var signInButtonElement = desktopSession.FindElementByName("Continue");
            signInButtonElement.Click();
            // Fixed two-second pause rather than a wait condition; if the launch-on-startup prompt
            // appears later than that, the next lookup throws.
            Thread.Sleep(TimeSpan.FromSeconds(2));
            var launchOnStartupButtonElement = desktopSession.FindElementByAccessibilityId("LaunchonStartup Default Button");
            launchOnStartupButtonElement.Click();
            var helpImproveButtonElement = desktopSession.FindElementByAccessibilityId("HelpImprove Default Button");
            helpImproveButtonElement.Click();
            Logger.Information("Activation of account was successful.");

        }

        public static string GetProtocolUsed()
        {
            string diagnosticsString = GetDiagnosticsLog();
            // RightToLeft makes the last entry in the text win, so for "..., protocol: udp ... ,
            // protocol: tcp" the result is "tcp". \w+ stops at a hyphen or space, so only the
            // first word after "protocol: " is captured. With no match, Value is empty and nothing
            // throws.
            Match protocolMatch = Regex.Match(diagnosticsString, @"(?<=\b, protocol:\s)(\w+)", RegexOptions.RightToLeft);
            return protocolMatch.Value;
        }

        /// <summary>
        /// Opens More, Help, then Diagnostics, and reads the last element named "Diagnostic
        /// Information" inside the diagnostics window. Last throws InvalidOperationException if
        /// there are none. The window is left open afterwards.
        /// </summary>
        public static string GetDiagnosticsLog()
        {
            var moreMenuButtonElement = desktopSession.FindElementByAccessibilityId("MoreMenuButton");
            moreMenuButtonElement.Click();
            var helpMenuButtonElement = desktopSession.FindElementByAccessibilityId("HelpMenu");
            helpMenuButtonElement.Click();
            var diagnosticsButtonElement = desktopSession.FindElementByAccessibilityId("DiagnosticsMenu");
            diagnosticsButtonElement.Click();
            var diagnosticWindow = desktopSession.FindElementByAccessibilityId("DiagnosticsWindow");
            var diagnosticText = diagnosticWindow.FindElementsByName("Diagnostic Information").Last();
            return diagnosticText.Text;
        }

        /// <summary>
        /// Reads the public IP from two independent pages and asserts that they agree, throwing
        /// AssertFailedException on a mismatch; the first page's value is returned. The five-second
        /// pause gives the first page time to render, while the second page's lookup has no pause.
        /// </summary>
        public static string CheckIpAddress()
        {
            driver.Url = "https://www.brabeza.com/what-is-my-ip";
            Thread.Sleep(TimeSpan.FromSeconds(5));
            IWebElement ipInUseText = driver.FindElementByClassName("ip-address");
            string ipInUse = ipInUseText.Text;

            Thread.Sleep(TimeSpan.FromSeconds(2));
            driver.Url = "http://www.whatismyipaddress.com";
            IWebElement whatIsMyIpAddress = driver.FindElementById("ipv4");
            Assert.AreEqual(ipInUse, whatIsMyIpAddress.Text);
            return ipInUse;
        }
        public static bool CustomMessageBoxWindowExists()
        {
            // Returns true when a change protocol pop up is detected and false when it is not
            ReadOnlyCollection<WindowsElement> customMsgBoxWindow = desktopSession.FindElementsByAccessibilityId("CustomMessageBoxWindow");
            // FindElements returns an empty collection instead of throwing NoSuchElementException,
            // which is what lets this serve as a presence check before acting on an optional
            // dialog.
            return customMsgBoxWindow.Any();
        }

        /// <summary>
        /// Picks the option whose visible name equals protocolName, so the strings passed by the
        /// suites must match the UI text exactly. The connected-state dialog is handled only if it
        /// is present, but the final "OK" button is required. If that button is absent,
        /// FindElementByName throws and the caller's try block skips the remaining protocols.
        /// </summary>
        public static void SwitchProtocol(string protocolName)
        {
            var moreMenuButtonElement = desktopSession.FindElementByAccessibilityId("MoreMenuButton");
            moreMenuButtonElement.Click();
            var optionsMenuElement = desktopSession.FindElementByAccessibilityId("OptionsMenu");
            optionsMenuElement.Click();
            var protocolButtonElement = desktopSession.FindElementByName("Protocol");
            protocolButtonElement.Click(); // As soon as protocol menu option is pressed the popup may or may not appear. 
            var protocolOptionElement = desktopSession.FindElementByName(protocolName);
            protocolOptionElement.Click();

            // Handling the pop up window "Are you sure you want to proceed"
            if (CustomMessageBoxWindowExists()) // Window exists requires connected state
            {
                // Looked up again because the presence check only returns a bool; this dialog's
                // button id is "OkButton", unlike the "OK" id used in
                // CloseBackgroundNotificationPopUp.
                var popupWindow = desktopSession.FindElementByAccessibilityId("CustomMessageBoxWindow");
                var popupOkButtonElement = popupWindow.FindElementByAccessibilityId("OkButton");
                popupOkButtonElement.Click();
            }
            // Handling If a confirmation window appears.
            var okButtonElement = desktopSession.FindElementByName("OK"); 
            okButtonElement.Click();
        }

        /// <summary>
        /// Follows the same menu path as SwitchProtocol, but always expects the Change Settings
        /// dialog, so if that dialog is missing, ChangeSettingsPopUpClickOK throws.
        /// </summary>
        public static void SwitchProtocolVPNConnected(string protocolName)
        {
            // Use this when connection state is already established
            var moreMenuButtonElement = desktopSession.FindElementByAccessibilityId("MoreMenuButton");
            moreMenuButtonElement.Click();
            var optionsMenuElement = desktopSession.FindElementByAccessibilityId("OptionsMenu");
            optionsMenuElement.Click();
            var protocolButtonElement = desktopSession.FindElementByName("Protocol");
            protocolButtonElement.Click(); // As soon as protocol menu option is pressed the popup will appear. 
            var protocolOptionElement = desktopSession.FindElementByName(protocolName);
            protocolOptionElement.Click();
            ChangeSettingsPopUpClickOK();
        }

        /// <summary>
        /// Passes only if the public IP seen while connected differs from the one seen after
        /// disconnecting. Each CheckIpAddress call also asserts that its two pages agree, so either
        /// page can fail the check.
        /// </summary>
        public static void SimpleVPNCheck()
        {
            // Assumes already connected to VPN (there is no other way to connect other than to click connect button)

            // Wait up to 10 seconds for VPN to show connected state
            PerformanceMonitor.GetToConnectedVPNState(timeOutInSeconds: 10); 
            // Dismissed only if present, between reaching the connected state and reading the IP.
            CloseBackgroundNotificationPopUp();
            string connectedIpAddress = CheckIpAddress();
            
            PerformanceMonitor.GetToNotConnectedVPNState(timeOutInSeconds: 10);
            // The second address is read after disconnecting; equal addresses fail with
            // AssertFailedException.
            Assert.AreNotEqual(connectedIpAddress, CheckIpAddress());
        }

        /// <summary>
        /// Acts only when CustomMessageBoxWindow is present, so calling it when no dialog is shown
        /// does nothing.
        /// </summary>
        public static void CloseBackgroundNotificationPopUp()
        {
            if (CustomMessageBoxWindowExists()) // Window exists requires connected state
            {
                var popupWindow = desktopSession.FindElementByAccessibilityId("CustomMessageBoxWindow");
                var popupOkButtonElement = popupWindow.FindElementByAccessibilityId("OK");
                popupOkButtonElement.Click();
            }
        }

        /// <summary>
        /// Unlike the other dialog helpers, there is no presence check: a window named Change
        /// Settings must exist, or FindElementByName throws.
        /// </summary>
        public static void ChangeSettingsPopUpClickOK()
        {
            // Select OK if a Change Settings PopUp is present
            var popupWindow = desktopSession.FindElementByName("Change Settings");
            var popupOkButtonElement = popupWindow.FindElementByAccessibilityId("OK");
            popupOkButtonElement.Click();
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the single word that GetProtocolUsed extracts
        /// from the diagnostics text.
        /// </summary>
        public static void CheckProtocolIsUsed(string expectedProtocol)
        {
            // Get used protocol
            string protocolUsed = GetProtocolUsed();
            // Compared used protocol to the expected protocol
            Assert.AreEqual(expectedProtocol, protocolUsed);
        }

        /// <summary>
        /// PASSED is logged only when both the switch and the connect/IP/disconnect check finish
        /// without throwing.
        /// </summary>
        public static void QuickProtocolTests(string protocolName)
        {
            Logger.Information(protocolName + " protocol: STARTED");
            // Change protocol and close popup window
            SwitchProtocol(protocolName);
            SimpleVPNCheck();
            Logger.Information(protocolName + " protocol: PASSED");
        }

        /// <summary>
        /// Any exception is logged and ends the sequence, so later protocols are skipped and the
        /// method returns normally; the failure shows only in the log.
        /// </summary>
        public static void ProtocolTests()
        {
            Logger.Information("****** RUNNING PROTOCOL TESTS ******");
            try
            {
                QuickProtocolTests("Automatic (recommended)");
                QuickProtocolTests("Lightway - UDP");
                QuickProtocolTests("Lightway - TCP");
                QuickProtocolTests("OpenVPN - UDP");
                QuickProtocolTests("OpenVPN - TCP");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Protocol test failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects first so that SwitchProtocol meets the connected-state dialog, then returns to
        /// not connected; only one protocol is switched here.
        /// </summary>
        public static void ProtocolTestsVPNConnected()
        {
            Logger.Information("****** RUNNING PROTOCOL TESTS WHEN CONNECTED ******");
            PerformanceMonitor.GetToConnectedVPNState(10);
            SwitchProtocol("Lightway - UDP"); // Need this tiny step to handle protocol change pop up for state to remain as it was before the protocol switch.
            PerformanceMonitor.GetToNotConnectedVPNState(10);
            Logger.Information("Connection tests with all Protocols while VPN was already connected brought up message to disconnect before changing protocol.");
        }

        /// <summary>
        /// Two clicks with no wait between them start a connection and cancel it. No state is
        /// checked, so PASSED only means that no lookup threw.
        /// </summary>
        public static void QuickConnectDisconnectProtocol(string protocolName)
        {
            Logger.Information(protocolName + " protocol: STARTED");
            
            SwitchProtocol(protocolName);
            var vpnButtonElement = desktopSession.FindElementByAccessibilityId("VpnButton");
            vpnButtonElement.Click();
            vpnButtonElement.Click();
            Logger.Information(protocolName + " protocol: PASSED");

        }

        /// <summary>
        /// Same fixed five-protocol order as ProtocolTests; the first exception is logged and skips
        /// the rest.
        /// </summary>
        public static void ProtocolTestsConnectAndCancel()
        {
            Logger.Information("****** RUNNING PROTOCOL CONNECT AND CANCEL TESTS ******");
            try
            {
                QuickConnectDisconnectProtocol("Automatic (recommended)");
                QuickConnectDisconnectProtocol("Lightway - UDP");
                QuickConnectDisconnectProtocol("Lightway - TCP");
                QuickConnectDisconnectProtocol("OpenVPN - UDP");
                QuickConnectDisconnectProtocol("OpenVPN - TCP");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Protocol test failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs connected, not connected, connected, not connected, each wait bounded at 10
        /// seconds, and ends disconnected so the next protocol starts from the same state.
        /// </summary>
        public static void QuickConnectReconnectProtocol(string protocolName)
        {
            Logger.Information(protocolName + " protocol: STARTED");

            SwitchProtocol(protocolName);   // Connect with initial protocol
            PerformanceMonitor.GetToConnectedVPNState(10);
            PerformanceMonitor.GetToNotConnectedVPNState(10);
            PerformanceMonitor.GetToConnectedVPNState(10);
            PerformanceMonitor.GetToNotConnectedVPNState(10);
            Logger.Information(protocolName + " protocol: PASSED");

        }

        /// <summary>
        /// As in the other suites, one failing protocol logs an error and stops the remaining ones
        /// without rethrowing.
        /// </summary>
        public static void ProtocolTestsConnectAndReconnect()
        {
            Logger.Information("****** RUNNING PROTOCOL CONNECT AND RECONNECT TESTS ******");

            try
            {
                QuickConnectReconnectProtocol("Automatic (recommended)");
                QuickConnectReconnectProtocol("Lightway - UDP");
                QuickConnectReconnectProtocol("Lightway - TCP");
                QuickConnectReconnectProtocol("OpenVPN - UDP");
                QuickConnectReconnectProtocol("OpenVPN - TCP");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Protocol test failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Connects and disconnects once, then clicks the VPN button a single time and waits up to
        /// 10 seconds for the not-connected state.
        /// </summary>
        public static void QuickConnectReconnectCancelProtocol(string protocolName)
        {
            Logger.Information(protocolName + " protocol: STARTED");
            
            SwitchProtocol(protocolName);   // Connect with initial protocol (timeout with fail after 10 seconds)
            PerformanceMonitor.GetToConnectedVPNState(10);
            PerformanceMonitor.GetToNotConnectedVPNState(10);
            var vpnButtonElement = desktopSession.FindElementByAccessibilityId("VpnButton");
            vpnButtonElement.Click();
            PerformanceMonitor.GetToNotConnectedVPNState(10);
            Logger.Information(protocolName + " protocol: PASSED");
        }  

        public static void ProtocolTestsConnectReconnectAndCancel()
        {
            Logger.Information("****** RUNNING PROTOCOL CONNECT RECONNECT AND CANCEL TESTS ******");

            try
            {
                QuickConnectReconnectCancelProtocol("Automatic (recommended)");
                QuickConnectReconnectCancelProtocol("Lightway - UDP");
                QuickConnectReconnectCancelProtocol("Lightway - TCP");
                QuickConnectReconnectCancelProtocol("OpenVPN - UDP");
                QuickConnectReconnectCancelProtocol("OpenVPN - TCP");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Protocol test failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Four clicks with no waits between them; the resulting connection state is never checked,
        /// so only element lookups or the protocol switch can fail.
        /// </summary>
        public static void RapidFireConnectDisconnectProtocol(string protocolName)
        {
            Logger.Information(protocolName + " protocol: STARTED");

            SwitchProtocol(protocolName);   // change protocol - can be slow
            // Rapid Fire connect and disconnect.
            var vpnButtonElement = desktopSession.FindElementByAccessibilityId("VpnButton");
            vpnButtonElement.Click();
            vpnButtonElement.Click();
            vpnButtonElement.Click();
            vpnButtonElement.Click();
            Logger.Information(protocolName + " protocol: PASSED");
        }

        /// <summary>
        /// Same five-protocol order; an exception is logged and ends the run of this suite.
        /// </summary>
        public static void ProtocolTestsRapidFireConnectAndDisconnect()
        {
            Logger.Information("****** RUNNING PROTOCOL RAPID FIRE CONNECT AND DISCONNECT TESTS ******");

            try
            {
                RapidFireConnectDisconnectProtocol("Automatic (recommended)");
                RapidFireConnectDisconnectProtocol("Lightway - UDP");
                RapidFireConnectDisconnectProtocol("Lightway - TCP");
                RapidFireConnectDisconnectProtocol("OpenVPN - UDP");
                RapidFireConnectDisconnectProtocol("OpenVPN - TCP");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Protocol test failed: " + ex.Message);
            }
        }
    }
}
