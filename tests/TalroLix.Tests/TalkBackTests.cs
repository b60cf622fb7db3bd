using Xunit;

namespace TalroLix.Tests
{
    public class TalkBackTests
    {
        [Fact]
        public void MicrophonePacketGoesToTheBoxOverUdpUnderATypeNoCameraCommandUses()
        {
            using var box = new Box();
            NetworkHelper.audioTcpClient = new MediaTcpClient(); // not connected: UDP is used

            // As the microphone's socket hands on each RTP packet of the capture process.
            Box.Call(typeof(Microphone), "UdpClient_onReceive", new byte[] { 0x80, 0x6F, 1 }, "127.0.0.1", 0);
            NetworkHelper.audioTcpClient = null;

            // 5, 2 would be the optical zoom every camera panel sends.
            Assert.Equal(new byte[] { 5, 0xFF, 0x80, 0x6F, 1 }, box.ReceivePayload());
        }
    }
}
