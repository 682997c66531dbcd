using OpenQA.Selenium.Appium;
using OpenQA.Selenium.Appium.Windows;
using System;
using System.Configuration;

namespace XV_Exploratory_Tests_NetFramework
{
    public class SetupSession
    {
        public static string logFileFolder = ConfigurationManager.AppSettings["logFileFolder"];
        public static WindowsDriver<WindowsElement> desktopSession;

        /// <summary>
        /// Opens a new session on the Windows Application Driver, which launches the VPN client
        /// under test; each call starts a fresh client.
        /// </summary>
        public static void Setup()
        {
            var appiumOptions = new AppiumOptions();
            appiumOptions.AddAdditionalCapability("app", ConfigurationManager.AppSettings["vpnClientApp"]);
            desktopSession = new WindowsDriver<WindowsElement>(new Uri(ConfigurationManager.AppSettings["windowsApplicationDriverUrl"]), appiumOptions);
        }
    }
}
