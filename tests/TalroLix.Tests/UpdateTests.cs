using System;
using System.IO;
using Xunit;

namespace TalroLix.Tests
{
    public class UpdateTests
    {
        static bool IsInsideFolder(string baseDir, string path) => (bool)Box.Call(typeof(Update), "IsInsideFolder", baseDir, path);

        [Fact]
        public void UpdateFilesMustStayInsideTheProgramFolder()
        {
            string app = Path.Combine(Path.GetTempPath(), "app");

            Assert.True(IsInsideFolder(app, Path.Combine(app, "voice", "power_good.wav")));
            Assert.False(IsInsideFolder(app, Path.Combine(app, "..", "evil.exe")));
            // A sibling folder whose name starts with the program folder's is outside.
            Assert.False(IsInsideFolder(app, Path.Combine(app + "2", "evil.exe")));
        }

        [Fact]
        public void BackupsOfReplacedFilesAreDeleted()
        {
            string bak = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TalroLix.exe.bak");
            string other = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "keep.txt");
            File.WriteAllText(bak, "old");
            File.WriteAllText(other, "keep");

            Update.DeleteBaks();

            Assert.False(File.Exists(bak));
            Assert.True(File.Exists(other));
            File.Delete(other);
        }
    }
}
