using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TalroLix.Tests
{
    /// <summary>
    /// The box answers each request with a FILE payload, which NetworkHelper hands to
    /// FileTransfer.onReceive: [length LE16][offset LE32][file size LE32][data].
    /// </summary>
    public class FileTransferTests
    {
        static byte[] Chunk(uint fileSize, uint offset, string data)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            return BitConverter.GetBytes((ushort)bytes.Length)
                .Concat(BitConverter.GetBytes(offset))
                .Concat(BitConverter.GetBytes(fileSize))
                .Concat(bytes).ToArray();
        }

        static string Request(Box box) => Encoding.ASCII.GetString(box.ReceivePayload());

        [Fact]
        public void DownloadAsksForEachChunkAndWritesTheFile()
        {
            using var box = new Box();
            string dir = Directory.CreateTempSubdirectory().FullName;
            string finished = null;
            FileTransfer.MethodOnDownloadFinished onFinished = (name, path) => finished = name;
            FileTransfer.onDownloadFinished += onFinished;
            try
            {
                FileTransfer.Download("shots/pic.jpg", dir);
                Assert.Equal("{\"cmd\":\"file\",\"param\":\"get\",\"value\":\"shots/pic.jpg\",\"value2\":\"0\"}", Request(box));

                FileTransfer.onReceive(Chunk(6, 0, "abc"));
                Assert.EndsWith("\"value2\":\"3\"}", Request(box));

                // A chunk at another offset than the one asked for is dropped.
                FileTransfer.onReceive(Chunk(6, 1, "xyz"));
                FileTransfer.onReceive(Chunk(6, 3, "def"));

                Assert.Equal("shots/pic.jpg", finished);
                Assert.Equal("abcdef", File.ReadAllText(Path.Combine(dir, "pic.jpg")));
            }
            finally
            {
                FileTransfer.onDownloadFinished -= onFinished;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AFileSizeOfZeroMeansNotFound()
        {
            using var box = new Box();
            bool failed = false;
            FileTransfer.MethodOnDownloadFailed onFailed = () => failed = true;
            FileTransfer.onDownloadFailed += onFailed;
            try
            {
                FileTransfer.Download("missing.jpg", Path.GetTempPath());
                Request(box);
                FileTransfer.onReceive(Chunk(0, 0, ""));

                Assert.True(failed);
                // The transfer has ended: its retry timer asks for nothing more.
                Assert.True(box.Silent(800));
            }
            finally
            {
                FileTransfer.onDownloadFailed -= onFailed;
            }
        }

        [Fact]
        public void AFileThatCannotBeWrittenEndsTheTransferAsFailed()
        {
            using var box = new Box();
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()); // never made
            bool failed = false;
            FileTransfer.MethodOnDownloadFailed onFailed = () => failed = true;
            FileTransfer.onDownloadFailed += onFailed;
            try
            {
                FileTransfer.Download("pic.jpg", dir);
                Request(box);
                FileTransfer.onReceive(Chunk(3, 0, "abc"));

                Assert.True(failed);
                Assert.True(box.Silent(800));
            }
            finally
            {
                FileTransfer.onDownloadFailed -= onFailed;
            }
        }
    }
}
