using TalroLix.Restreaming;
using Xunit;

namespace TalroLix.Tests
{
    public class RestreamingTests
    {
        [Fact]
        public void RawH264ClientListSkipsEmptyEntriesAndABadEntryKeepsTheLastGoodCount()
        {
            RawH264.ParseClientsList("127.0.0.1:5000,,localhost:6000");
            Assert.Equal(2, RawH264.ClientsListCount);
            Assert.Equal("localhost", RawH264.ClientsList[1].Host);
            Assert.Equal(6000, RawH264.ClientsList[1].Port);

            RawH264.ParseClientsList("127.0.0.1:7000,nohost");
            Assert.Equal(2, RawH264.ClientsListCount);
        }

        [Theory]
        [InlineData("1280x720", 1280, 720)]
        [InlineData(null, 640, 400)]
        [InlineData("1920", 1920, 400)]
        public void VirtualWebcamSizeComesFromTheResolutionSetting(string resolution, int width, int height)
        {
            VirtualCamHelper.Resolution = resolution;
            Assert.Equal(width, VirtualCamHelper.GetWidth());
            Assert.Equal(height, VirtualCamHelper.GetHeight());
        }
    }
}
