// Stand-in for the Appium .NET client's Windows driver (OpenQA.Selenium.Appium and
// OpenQA.Selenium.Appium.Windows), which is not served for Selenium 3.141. It holds only the
// members that the program calls and sends them as real commands to the driver URL.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using OpenQA.Selenium.Remote;

namespace OpenQA.Selenium.Appium
{
    public class AppiumOptions : DriverOptions
    {
        private readonly Dictionary<string, object> capabilities = new Dictionary<string, object>();

        public override void AddAdditionalCapability(string capabilityName, object capabilityValue)
        {
            capabilities[capabilityName] = capabilityValue;
        }

        public override ICapabilities ToCapabilities()
        {
            return new DesiredCapabilities(capabilities);
        }
    }
}

namespace OpenQA.Selenium.Appium.Windows
{
    public class WindowsDriver<W> : RemoteWebDriver where W : IWebElement
    {
        public WindowsDriver(Uri remoteAddress, DriverOptions options) : base(remoteAddress, options)
        {
            ElementFactory = new WindowsElementFactory(this);
        }

        public W FindElementByAccessibilityId(string selector)
        {
            return (W)FindElement("accessibility id", selector);
        }

        public ReadOnlyCollection<W> FindElementsByAccessibilityId(string selector)
        {
            return FindElements("accessibility id", selector).Cast<W>().ToList().AsReadOnly();
        }

        public new W FindElementByName(string name)
        {
            return (W)FindElement("name", name);
        }
    }

    public class WindowsElement : RemoteWebElement
    {
        public WindowsElement(RemoteWebDriver parentDriver, string id) : base(parentDriver, id)
        {
        }

        public WindowsElement FindElementByAccessibilityId(string selector)
        {
            return (WindowsElement)FindElement("accessibility id", selector);
        }
    }

    internal class WindowsElementFactory : RemoteWebElementFactory
    {
        public WindowsElementFactory(RemoteWebDriver parentDriver) : base(parentDriver)
        {
        }

        public override RemoteWebElement CreateElement(Dictionary<string, object> elementDictionary)
        {
            object elementId;
            if (!elementDictionary.TryGetValue(RemoteWebElement.ElementReferencePropertyName, out elementId))
            {
                elementId = elementDictionary[RemoteWebElement.LegacyElementReferencePropertyName];
            }

            return new WindowsElement(ParentDriver, elementId.ToString());
        }
    }
}
