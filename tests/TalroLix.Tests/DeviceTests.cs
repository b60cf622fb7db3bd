using System.IO;
using Xunit;

namespace TalroLix.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void EveryKnownAppTypeHasItsPictureInTheProgram()
        {
            string cams = Path.Combine(RestarterTests.RepoDir(), "002_TalroLix", "src", "Resources", "cams");
            for (int type = 0; type < 64; type++)
            {
                string file = Device.GetImageFilename(type);
                if (file != null)
                    Assert.True(File.Exists(Path.Combine(cams, file)), file);
            }
        }
    }
}
