using System;
using System.Windows.Forms;

namespace XV_Exploratory_Tests_NetFramework
{
    internal static class Program
    {
        /// <summary>
        /// Signs in to the VPN client, runs the protocol suites in turn, then opens the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            SetupSession.Setup();
            ConnectionTests.XVLogin();
            ConnectionTests.ProtocolTests();
            ConnectionTests.ProtocolTestsVPNConnected();
            ConnectionTests.ProtocolTestsConnectAndCancel();
            ConnectionTests.ProtocolTestsConnectAndReconnect();
            ConnectionTests.ProtocolTestsConnectReconnectAndCancel();
            ConnectionTests.ProtocolTestsRapidFireConnectAndDisconnect();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
