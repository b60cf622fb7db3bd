using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalroLix.Tests
{
    /// <summary>
    /// Runs the built restarter under Mono, as it runs beside the viewer.
    /// </summary>
    public class RestarterTests
    {
        public static string RepoDir()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "TalroLix.sln")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static string BinDir()
        {
#if DEBUG
            return Path.Combine(RepoDir(), "bin", "Debug");
#else
            return Path.Combine(RepoDir(), "bin", "Release");
#endif
        }

        static string Run(string arg, int timeoutMs)
        {
            var info = new ProcessStartInfo("mono", "JalvarexViewerRestarter.exe " + arg)
            {
                WorkingDirectory = BinDir(),
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using var p = Process.Start(info);
            var output = p.StandardOutput.ReadToEndAsync();
            Assert.True(p.WaitForExit(timeoutMs), "restarter did not end");
            return output.Result;
        }

        [Theory]
        [InlineData("", "Param not set")]
        [InlineData("abc", "Wrong param")]
        [InlineData("-5", "Wrong param")]
        public void RejectsAMissingOrBadPid(string arg, string message)
        {
            Assert.Equal(message, Run(arg, 10000).Trim());
        }

        [Fact]
        public void WaitsForTheViewerToEndThenStartsItAgain()
        {
            using var viewer = Process.Start("sleep", "2");
            var watch = Stopwatch.StartNew();

            string output = Run(viewer.Id.ToString(), 20000);

            Assert.True(viewer.HasExited);
            Assert.True(watch.ElapsedMilliseconds >= 1500);
            Assert.Contains("Restarting TalroLix...", output);
            // Printed once TalroLix.exe, built beside the restarter, has been started.
            Assert.Contains("Good luck!", output);
        }
    }
}
