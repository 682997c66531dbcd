// Stand-in for the two IP-report websites that CheckIpAddress opens. It answers http on port 80
// and https on port 443, with the certificate that stubs/run makes for both names, with a page
// whose one element of class "ip-address" and id "ipv4" holds the caller's address as this end
// of the connection sees it. A change of route, when the VPN stand-in connects or disconnects,
// ends the connections made before it, as a VPN does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Stubs
{
    internal static class IpSites
    {
        private static readonly List<TcpClient> connections = new List<TcpClient>();

        public static void Start(string certificateFile)
        {
            var certificate = new X509Certificate2(certificateFile, "");
            Listen(80, null);
            Listen(443, certificate);
        }

        private static void Listen(int port, X509Certificate2 certificate)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var connection = listener.AcceptTcpClient();
                    lock (connections)
                    {
                        connections.Add(connection);
                    }
                    new Thread(() => Answer(connection, certificate)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static void EndConnections()
        {
            lock (connections)
            {
                connections.ForEach(connection => connection.Close());
            }
        }

        private static void Answer(TcpClient connection, X509Certificate2 certificate)
        {
            using (connection)
            {
                try
                {
                    Stream stream = connection.GetStream();
                    if (certificate != null)
                    {
                        var secureStream = new SslStream(stream);
                        secureStream.AuthenticateAsServer(certificate);
                        stream = secureStream;
                    }
                    var reader = new StreamReader(stream);
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    var address = ((IPEndPoint)connection.Client.RemoteEndPoint).Address;
                    var page = "<html><body><p>Your IP address is <span class=\"ip-address\" id=\"ipv4\">" + address + "</span></p></body></html>";
                    var answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(page) + "\r\nConnection: close\r\n\r\n" + page);
                    stream.Write(answer, 0, answer.Length);
                    stream.Flush();
                }
                catch (Exception)
                {
                    // A browser may open a connection that it never uses.
                }
            }
            lock (connections)
            {
                connections.Remove(connection);
            }
        }
    }
}
