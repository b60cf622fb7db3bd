using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace TalroLix.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void DiscoveryInDirectModeGoesToTheBoxAddress()
        {
            using var box = new Box();

            box.Network.SendDiscovery();
            box.Network.SendDiscovery();
            byte[] first = box.Receive();
            byte[] second = box.Receive();

            Assert.Equal(13, first.Length);
            Assert.Equal((byte)'R', first[0]);
            Assert.Equal((byte)Network.PacketType.DATA, first[1]);
            Assert.Equal(1, BitConverter.ToUInt16(first, 2));
            Assert.Equal(1u, BitConverter.ToUInt32(first, 8));
            Assert.Equal(0, first[12]);
            Assert.Equal(BitConverter.ToUInt32(first, 4) + 1, BitConverter.ToUInt32(second, 4));
        }

        [Fact]
        public void DirectAddressWithABadPortFallsBackToTheDiscoveryPort()
        {
            using var box = new Box();
            using var discoveryPort = new UdpClient(new IPEndPoint(IPAddress.Loopback, Network.DEFAULT_DISCOVERY_PORT));

            Status.ConnectionAddr = "127.0.0.1:abc";
            box.Network.SendDiscovery();
            Assert.Equal(13, box.Receive(discoveryPort).Length);
        }

        [Fact]
        public void CommandsReachTheBoxAsPacked()
        {
            using var box = new Box();

            NetworkHelper.SendBinaryCommand(5, 0, -2, 32767, 1);
            Assert.Equal(new byte[] { 5, 0, 0xFE, 0xFF, 0xFF, 0x7F, 1, 0 }, box.ReceivePayload());

            NetworkHelper.SendBinaryCommand4(5, 30, 1, 2, 3, -1);
            Assert.Equal(new byte[] { 5, 30, 1, 0, 2, 0, 3, 0, 0xFF, 0xFF }, box.ReceivePayload());

            NetworkHelper.SendString("{\"cmd\":\"reboot\"}");
            Assert.Equal("{\"cmd\":\"reboot\"}", Encoding.ASCII.GetString(box.ReceivePayload()));
        }

        [Fact]
        public void KeepAliveAndPreviewRequestsCarryTheirPayloadTypes()
        {
            using var box = new Box();

            Status.telemetryonly = false;
            Box.Call(typeof(NetworkHelper), "SendAlive", 0);
            Assert.Equal(new byte[] { (byte)PacketParser.PacketPayloadType.PACKET_CLIENT_ALIVE, 0 }, box.ReceivePayload());

            // Telemetry only asks the box to keep its media off this link.
            Status.telemetryonly = true;
            Box.Call(typeof(NetworkHelper), "SendAlive", 0);
            Status.telemetryonly = false;
            Assert.Equal(new byte[] { 2, 1 }, box.ReceivePayload());

            // Devices found but not connected are asked for a preview picture.
            box.Network.devices.Add(new Device { Host = "127.0.0.1", Port = box.Port });
            Box.Call(typeof(NetworkHelper), "previewTimer_Tick", null, EventArgs.Empty);
            Assert.Equal(new byte[] { (byte)PacketParser.PacketPayloadType.PACKET_PREVIEW_REQUEST }, box.ReceivePayload());
        }
    }
}
