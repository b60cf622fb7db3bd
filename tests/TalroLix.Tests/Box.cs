using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

// The program's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroLix.Tests
{
    /// <summary>
    /// A UDP socket on 127.0.0.1 plays the streaming box. The program is set to direct mode with
    /// the box's address, and NetworkHelper sends to it as to a connected device.
    /// </summary>
    sealed class Box : IDisposable
    {
        public readonly UdpClient Socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly Network Network = new Network();

        public int Port => ((IPEndPoint)Socket.Client.LocalEndPoint).Port;

        public Box()
        {
            Status.ConnectionType = 1;
            Status.ConnectionAddr = "127.0.0.1:" + Port;
            try
            {
                Network.Init();
            }
            catch (PlatformNotSupportedException)
            {
                // UDPClient.Init ends with a socket option only Windows has; its socket is open
                // by then, and sending works.
            }
            Network.udpClient.Start();
            NetworkHelper.network = Network;
            NetworkHelper.currentDevice = new Device { Host = "127.0.0.1", Port = Port };
        }

        /// <summary>A whole datagram: the 12-byte header, then the payload.</summary>
        public byte[] Receive(UdpClient socket = null)
        {
            socket ??= Socket;
            socket.Client.ReceiveTimeout = 3000;
            var from = new IPEndPoint(IPAddress.Any, 0);
            return socket.Receive(ref from);
        }

        public byte[] ReceivePayload() => Receive()[12..];

        public bool Silent(int ms = 300)
        {
            Socket.Client.ReceiveTimeout = ms;
            var from = new IPEndPoint(IPAddress.Any, 0);
            try { Socket.Receive(ref from); return false; }
            catch (SocketException) { return true; }
        }

        public void Dispose()
        {
            NetworkHelper.currentDevice = null;
            NetworkHelper.network = null;
            Network.End();
            Socket.Dispose();
        }

        /// <summary>Runs a private static method of the program, as its own caller does.</summary>
        public static object Call(Type type, string name, params object[] args)
        {
            return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
    }
}
