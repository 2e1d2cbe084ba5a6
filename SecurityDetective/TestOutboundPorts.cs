/*
 * The outbound port test: a few PortCheckThreads take the "port/protocol" entries one at a time
 * through GetNextPort, ask DataCollection.externalServer on each port and report back through
 * UpdateStatus. A port counts as open when the server answers with the expected reply. GetData
 * runs the whole test and AddXml writes the results under an "outboundPorts" element.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Utility;

namespace SecurityDetective
{
    public static class TestOutboundPorts
    {
        /// <summary>
        /// Common outbound ports, each written "port/protocol".
        /// </summary>
        public static List<string> ports = new List<string> { "21/TCP", "25/TCP", "80/TCP", "110/TCP", "443/TCP", "53/UDP", "123/UDP" };
        private const int threadCount = 4;
        /// <summary>
        /// How long one check waits to connect or for the reply.
        /// </summary>
        private const int timeoutMs = 3000;
        private static int nextPort = 0;
        private static List<string[]> results = new List<string[]>();
        private static Log log;
        private static object lockObject = new object();

        public static void GetData()
        {
            log = new Log(DataCollection.workdir, "outboundPorts", "log");
            log.Open();
            WriteToLog("Start of Log");
            WriteToLog("Server: " + DataCollection.externalServer);
            lock (lockObject)
            {
                nextPort = 0;
                results.Clear();
            }

            List<PortCheckThread> threads = new List<PortCheckThread>();
            for (int i = 0; i < threadCount; i++)
            {
                PortCheckThread pct = new PortCheckThread(i);
                pct.mtThread = new Thread(pct.StartThread);
                pct.mtThread.IsBackground = true;
                pct.mtThread.Start();
                threads.Add(pct);
            }
            // A cancelled thread signals once its current check ends; the cancel flag is checked
            // between waits so that a cancel does not wait for that check.
            foreach (PortCheckThread pct in threads)
            {
                while (!pct.DoneEvent.WaitOne(250) && !DataCollection.cancelCollection) { }
            }

            WriteToLog("End of Log");
            log.Close();
        }

        /// <summary>
        /// Hands out the next entry, or "" when none are left.
        /// </summary>
        public static void GetNextPort(ref string port)
        {
            lock (lockObject)
            {
                port = nextPort < ports.Count ? ports[nextPort++] : "";
            }
        }

        public static void WriteToLog(string msg)
        {
            log.Write(msg);
        }

        /// <summary>
        /// Connects and reads what the server sends first.
        /// </summary>
        public static bool CheckTcpPort(string server, int port, string expected)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    if (!client.ConnectAsync(server, port).Wait(timeoutMs)) return false;
                    NetworkStream stream = client.GetStream();
                    stream.ReadTimeout = timeoutMs;
                    byte[] buffer = new byte[256];
                    int count = stream.Read(buffer, 0, buffer.Length);
                    return Encoding.ASCII.GetString(buffer, 0, count).Trim() == expected;
                }
            }
            catch (Exception ex)
            {
                WriteToLog("TCP " + port + ": " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Sends one datagram and waits for the reply.
        /// </summary>
        public static bool CheckUdpPort(string server, int port, string expected)
        {
            try
            {
                using (UdpClient client = new UdpClient())
                {
                    client.Client.ReceiveTimeout = timeoutMs;
                    client.Connect(server, port);
                    byte[] request = Encoding.ASCII.GetBytes("port test");
                    client.Send(request, request.Length);
                    System.Net.IPEndPoint from = null;
                    byte[] reply = client.Receive(ref from);
                    return Encoding.ASCII.GetString(reply).Trim() == expected;
                }
            }
            catch (Exception ex)
            {
                WriteToLog("UDP " + port + ": " + ex.Message);
            }
            return false;
        }

        public static void UpdateStatus(int port, string protocol, bool success)
        {
            lock (lockObject)
            {
                results.Add(new string[] { port.ToString(), protocol, success.ToString() });
            }
        }

        public static void AddXml(ref XmlDocument xmlDoc, XmlElement parentNode)
        {
            XmlElement portsNode = xmlDoc.CreateElement("outboundPorts");
            parentNode.AppendChild(portsNode);
            lock (lockObject)
            {
                foreach (string[] result in results)
                {
                    XmlElement portNode = xmlDoc.CreateElement("port");
                    portNode.SetAttribute("number", result[0]);
                    portNode.SetAttribute("protocol", result[1]);
                    portNode.AppendChild(xmlDoc.CreateTextNode(result[2]));
                    portsNode.AppendChild(portNode);
                }
            }
        }
    }
}
