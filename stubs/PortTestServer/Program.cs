/*
 * Stand-in for the outside server that answers the collector's outbound port test. Arguments are
 * entries like "80/TCP 443/TCP 53/UDP"; each is bound on 127.0.0.1 and answers "ack": a TCP
 * connection gets "ack" and is closed, a UDP datagram gets "ack" sent back to its sender. It
 * prints "listening on PORT/PROTOCOL" for each port it holds (port 0 prints the port it got),
 * reports a port it cannot bind on standard error and keeps the others, and runs until killed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace PortTestServer
{
    public static class Program
    {
        private static readonly byte[] Ack = Encoding.ASCII.GetBytes("ack");

        public static async Task<int> Main(string[] args)
        {
            List<Task> servers = new List<Task>();
            foreach (string entry in args)
            {
                string[] parts = entry.Split('/');
                int port;
                string protocol = parts.Length == 2 ? parts[1].ToUpperInvariant() : "";
                if (!int.TryParse(parts[0], out port) || (protocol != "TCP" && protocol != "UDP"))
                {
                    Console.Error.WriteLine("not a PORT/TCP or PORT/UDP entry: " + entry);
                    continue;
                }
                try
                {
                    if (protocol == "TCP")
                    {
                        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                        listener.Start();
                        port = ((IPEndPoint)listener.LocalEndpoint).Port;
                        servers.Add(ServeTcp(listener));
                    }
                    else
                    {
                        UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                        port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                        servers.Add(ServeUdp(udp));
                    }
                    Console.WriteLine("listening on " + port + "/" + protocol);
                }
                catch (SocketException ex)
                {
                    Console.Error.WriteLine("cannot listen on " + entry + ": " + ex.Message);
                }
            }
            if (servers.Count == 0)
            {
                Console.Error.WriteLine("usage: PortTestServer PORT/TCP|PORT/UDP ... (no port could be opened)");
                return 1;
            }
            await Task.WhenAll(servers);
            return 0;
        }

        private static async Task ServeTcp(TcpListener listener)
        {
            while (true)
            {
                Socket client = await listener.AcceptSocketAsync();
                _ = AnswerTcp(client);
            }
        }

        private static async Task AnswerTcp(Socket client)
        {
            try
            {
                await client.SendAsync(Ack, SocketFlags.None);
            }
            catch (SocketException)
            {
                // the client went away first
            }
            finally
            {
                client.Close();
            }
        }

        private static async Task ServeUdp(UdpClient udp)
        {
            while (true)
            {
                try
                {
                    UdpReceiveResult datagram = await udp.ReceiveAsync();
                    await udp.SendAsync(Ack, Ack.Length, datagram.RemoteEndPoint);
                }
                catch (SocketException)
                {
                    // An ICMP "port unreachable" for an earlier answer surfaces here; keep serving.
                }
            }
        }
    }
}
