// Stand-in for the VPN desktop client under test and the Windows Application Driver that drives
// it. It answers the driver URL in the JSON wire protocol dialect that the Windows Application
// Driver speaks, over a model of the client built from what ConnectionTests looks up: sign-in,
// onboarding, the VPN button and its connection state, the menus, the diagnostics and the
// protocol options. Each new session starts a fresh client at its sign-in screen. While it is
// connected, this machine's traffic to 127.0.0.1, the IP sites' address, leaves from the VPN's
// address, 127.0.0.2, so the sites see the address change.
// Usage: mono Server.exe DRIVER_URL CERTIFICATE_PFX (the second for the IP sites' stand-in).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    internal class Element
    {
        public string[] AccessibilityIds;
        public string Name;
        public Element Parent;
        public Func<bool> Shown;
        public Action Click;
        public string Value;
        public Func<string> Text;
    }

    internal class VpnClient
    {
        private static readonly Dictionary<string, string> ProtocolIds = new Dictionary<string, string>
        {
            { "Automatic (recommended)", "LightwayUdp" },
            { "Lightway - UDP", "LightwayUdp" },
            { "Lightway - TCP", "LightwayTcp" },
            { "OpenVPN - UDP", "OpenVpnUdp" },
            { "OpenVPN - TCP", "OpenVpnTcp" },
        };

        public readonly List<Element> Elements = new List<Element>();
        private readonly StringBuilder diagnostics = new StringBuilder();
        private int onboardingStep;
        private string status = "Not Connected";
        private DateTime connectingSince;
        private string protocol = "Automatic (recommended)";
        private string promptProtocol;
        private bool moreMenuOpen, helpMenuOpen, diagnosticsOpen, optionsOpen, protocolListOpen;

        public VpnClient()
        {
            var activationCodeField = Add("ActivationCodeField", "Activation code", null, () => onboardingStep == 0);
            Add(null, "Continue", null, () => onboardingStep == 0, () => onboardingStep = string.IsNullOrEmpty(activationCodeField.Value) ? 0 : 1);
            Add("LaunchonStartup Default Button", "Yes", null, () => onboardingStep == 1, () => onboardingStep = 2);
            Add("HelpImprove Default Button", "No", null, () => onboardingStep == 2, () => onboardingStep = 3);
            Func<bool> mainScreen = () => onboardingStep == 3;
            Add("VpnButton", "Connect", null, mainScreen, ClickVpnButton);
            Add("ConnectionStatus", null, null, mainScreen).Text = () => Status;
            Add("MoreMenuButton", "More", null, mainScreen, () => moreMenuOpen = true);
            Add("HelpMenu", "Help", null, () => moreMenuOpen, () => helpMenuOpen = true);
            Add("DiagnosticsMenu", "Diagnostics", null, () => helpMenuOpen, () => diagnosticsOpen = true);
            Add("OptionsMenu", "Options", null, () => moreMenuOpen, () => optionsOpen = true);
            var diagnosticsWindow = Add("DiagnosticsWindow", "Diagnostics", null, () => diagnosticsOpen);
            Add(null, "Diagnostic Information", diagnosticsWindow);
            Add(null, "Diagnostic Information", diagnosticsWindow).Text = () => diagnostics.ToString();
            Add(null, "Protocol", null, () => optionsOpen, () => protocolListOpen = true);
            foreach (var protocolName in ProtocolIds.Keys)
            {
                Add(null, protocolName, null, () => protocolListOpen, () => ChooseProtocol(protocolName));
            }
            var prompt = Add("CustomMessageBoxWindow", "Change Settings", null, () => promptProtocol != null);
            Add("OkButton|OK", "OK", prompt, null, () =>
            {
                Disconnect();
                protocol = promptProtocol;
                promptProtocol = null;
            });
            Add(null, "OK", null, () => optionsOpen, () => moreMenuOpen = helpMenuOpen = optionsOpen = protocolListOpen = false);
        }

        /// <summary>
        /// A connection started by the VPN button is made two seconds later.
        /// </summary>
        private string Status
        {
            get
            {
                if (status == "Connecting" && DateTime.Now - connectingSince >= TimeSpan.FromSeconds(2))
                {
                    status = "Connected";
                    Route("127.0.0.2");
                    diagnostics.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " Connected, protocol: " + ProtocolIds[protocol]);
                }
                return status;
            }
        }

        private Element Add(string accessibilityIds, string name, Element parent, Func<bool> shown = null, Action click = null)
        {
            var element = new Element { AccessibilityIds = accessibilityIds?.Split('|') ?? new string[0], Name = name, Parent = parent, Shown = shown ?? (() => true), Click = click };
            element.Text = () => element.Value ?? element.Name;
            Elements.Add(element);
            return element;
        }

        private void ClickVpnButton()
        {
            if (Status == "Not Connected")
            {
                status = "Connecting";
                connectingSince = DateTime.Now;
            }
            else
            {
                Disconnect();
            }
        }

        /// <summary>
        /// Ends a connection, or cancels one in progress.
        /// </summary>
        private void Disconnect()
        {
            if (Status == "Connected")
            {
                diagnostics.AppendLine(DateTime.Now.ToString("HH:mm:ss") + " Disconnected");
                Route("127.0.0.1");
            }
            status = "Not Connected";
        }

        private static void Route(string source)
        {
            Process.Start(new ProcessStartInfo("ip", "route replace local 127.0.0.1 dev lo table local src " + source) { UseShellExecute = false }).WaitForExit();
            IpSites.EndConnections();
        }

        /// <summary>
        /// A protocol chosen while connected waits for the Change Settings prompt to be confirmed.
        /// </summary>
        private void ChooseProtocol(string protocolName)
        {
            if (Status == "Connected")
            {
                promptProtocol = protocolName;
            }
            else
            {
                protocol = protocolName;
            }
        }

        private bool IsShown(Element element)
        {
            return element.Shown() && (element.Parent == null || IsShown(element.Parent));
        }

        private static bool IsInside(Element element, Element scope)
        {
            return scope == null || element.Parent != null && (element.Parent == scope || IsInside(element.Parent, scope));
        }

        /// <summary>
        /// Only the name and accessibility id strategies match anything here. Other strategies,
        /// such as xpath or class name, which the Windows Application Driver supports, find
        /// nothing.
        /// </summary>
        public List<int> Find(Element scope, string strategy, string value)
        {
            return Enumerable.Range(0, Elements.Count).Where(index =>
            {
                var element = Elements[index];
                bool matches = strategy == "name" ? element.Name == value : strategy == "accessibility id" && element.AccessibilityIds.Contains(value);
                return matches && IsInside(element, scope) && IsShown(element);
            }).ToList();
        }

        private static void Main(string[] args)
        {
            IpSites.Start(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
            listener.Start();
            var json = new JavaScriptSerializer();
            var client = new VpnClient();
            string sessionId = "";
            while (true)
            {
                // The session id in the path is never checked, so a request naming an ended or
                // unknown session still acts on the current client. The Windows Application Driver
                // answers such a request with an invalid session error.
                var context = listener.GetContext();
                // session, session/ID, session/ID/element(s) or session/ID/element/ELEMENT/COMMAND
                var path = context.Request.Url.AbsolutePath.Trim('/').Split('/');
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                var parameters = body == "" ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(body);
                var element = path.Length == 5 ? client.Elements[int.Parse(path[3])] : null;
                int result = 0;
                object value = null;
                switch (path.Length == 1 ? "session" : path.Length == 2 ? "delete" : path.Last())
                {
                    case "session":
                        client.Disconnect();
                        client = new VpnClient();
                        sessionId = Guid.NewGuid().ToString();
                        value = new Dictionary<string, object> { { "platformName", "Windows" } };
                        break;
                    // Ending a session does nothing here, and the client keeps its state until the
                    // next new session. The Windows Application Driver closes the application when
                    // its session is deleted.
                    case "delete":
                        break;
                    case "element":
                    case "elements":
                        var found = client.Find(element, (string)parameters["using"], (string)parameters["value"]).Select(index => new Dictionary<string, string> { { "ELEMENT", index.ToString() } }).ToList();
                        if (path.Last() == "elements")
                        {
                            value = found;
                        }
                        else if (found.Count > 0)
                        {
                            value = found[0];
                        }
                        else
                        {
                            result = 7;
                            value = new Dictionary<string, string> { { "message", "An element could not be located using the given search parameters." } };
                        }
                        break;
                    case "click":
                        element.Click?.Invoke();
                        break;
                    case "clear":
                        element.Value = "";
                        break;
                    case "value":
                        element.Value += string.Concat(((IEnumerable)parameters["value"]).Cast<object>());
                        break;
                    case "text":
                        value = element.Text();
                        break;
                    // Commands that the Windows Application Driver carries out, such as
                    // screenshots or window commands, are answered here as unknown with status 9.
                    default:
                        result = 9;
                        value = new Dictionary<string, string> { { "message", "Unknown command." } };
                        break;
                }
                var answer = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "sessionId", sessionId }, { "status", result }, { "value", value } }));
                context.Response.StatusCode = result == 0 ? 200 : 404;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
