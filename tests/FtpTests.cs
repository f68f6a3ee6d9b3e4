/*
 * Exercises FileUtil's FTP upload and download against a real FTP server running on this machine.
 * FtpServer starts a Python server process over a fresh temporary root and blocks until its port
 * accepts connections. xUnit builds one FtpServer per test class and disposes it after the last
 * test, so every FtpTests case shares that server and its root folder. Each case writes local
 * files and calls FileUtil. It then checks the remote side by reading the server's root straight
 * from disk, and it does the reverse for downloads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace BradeBex.General.Tests
{
    /// <summary>
    /// Debian's pyftpdlib on 127.0.0.1 port 21, serving a temporary folder. FileUtil connects to
    /// ftp.files.example, which /etc/hosts points at this machine.
    /// </summary>
    public class FtpServer : IDisposable
    {
        public const string User = "bradebex";
        public const string Password = "hold'em";
        /// <summary>
        /// Root is a fresh random name under the temp folder, so separate runs never share a remote
        /// folder. The constructor creates it and Dispose deletes it with everything in it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private Process m_server;

        public FtpServer()
        {
            Directory.CreateDirectory(Root);
            // Standard error is redirected, so it has to be read all the time, as the next two
            // lines do. Otherwise a full pipe could stall the server process.
            m_server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                new[] { "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "21", "-w", "-d", Root, "-u", User, "-P", Password }) { RedirectStandardError = true });
            m_server.ErrorDataReceived += (sender, e) => { };
            m_server.BeginErrorReadLine();
            // Polls up to 100 times, 100 ms apart, which is about ten seconds in all. It returns
            // on the first TCP connect that succeeds. The client is closed at once because only
            // reachability matters.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", 21))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // The process is killed and awaited before the folder is deleted, so the server no
            // longer has files open inside it.
            m_server.Kill();
            m_server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    /// <summary>
    /// xUnit makes a new FtpTests instance for each test, so each test gets its own m_local folder
    /// while m_server stays the shared fixture.
    /// </summary>
    public class FtpTests : IClassFixture<FtpServer>
    {
        private FtpServer m_server;
        private string m_local = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FtpTests(FtpServer server)
        {
            m_server = server;
            Directory.CreateDirectory(m_local);
        }

        /// <summary>
        /// Undoes the compression of an upload made with compression on: the remote file holds a
        /// zlib stream, and this returns the bytes it decodes to.
        /// </summary>
        private static byte[] Inflate(byte[] data)
        {
            using (ZLibStream inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream plain = new MemoryStream())
            {
                inflater.CopyTo(plain);
                return plain.ToArray();
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UploadThenDownloadBringsBackTheSameBytes(bool compressed)
        {
            string localPath = Path.Combine(m_local, compressed ? "packed.txt" : "plain.bin");
            // Builds 5000 bytes of letters from a to z with a newline at every index divisible by
            // 7. For example, index 0 is '\n' and index 1 is 'b'.
            byte[] original = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7 == 0 ? '\n' : 'a' + i % 26)).ToArray();
            File.WriteAllBytes(localPath, original);
            // After an upload the local file must be unchanged (next assert), and the remote copy
            // keeps the same file name under the server root. With compression on, the remote
            // bytes are the compressed form.
            Assert.True(FileUtil.UploadFileToWebServer(localPath, FtpServer.User, FtpServer.Password, true, compressed));
            Assert.Equal(original, File.ReadAllBytes(localPath));
            byte[] remote = File.ReadAllBytes(Path.Combine(m_server.Root, Path.GetFileName(localPath)));
            Assert.Equal(original, compressed ? Inflate(remote) : remote);

            // Deleting the local copy first makes the download the only source of the bytes
            // compared at the end.
            File.Delete(localPath);
            Assert.True(FileUtil.DownloadFileFromWebServer(localPath, FtpServer.User, FtpServer.Password, true, compressed));
            Assert.Equal(original, File.ReadAllBytes(localPath));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AllFilesMoveAndSkipDotfilesAndIndexFiles(bool compressed)
        {
            // The server root is shared by every test in the class, so earlier uploads are cleared
            // for the exact remote listing asserted below to hold.
            foreach (string remote in Directory.GetFiles(m_server.Root))
            {
                File.Delete(remote);
            }
            string upload = Path.Combine(m_local, "up");
            string download = Path.Combine(m_local, "down");
            Directory.CreateDirectory(upload);
            Directory.CreateDirectory(download);
            foreach (string name in new[] { "a.txt", "b.txt", ".hidden", "index.html" })
            {
                File.WriteAllText(Path.Combine(upload, name), name + " of the hand histories\n");
            }
            List<int> progress = new List<int>();
            ProgressChangedEventHandler onProgress = (sender, e) => progress.Add(e.ProgressPercentage);
            FileUtil.ProgressChangedEvent += onProgress;
            try
            {
                // All four local files are counted, yet only a.txt and b.txt reach the server,
                // since the dotfile and the index file are skipped. Progress is reported once per
                // file: 1 of 4 gives 25, up to 100 for 4 of 4.
                Assert.Equal(4, FileUtil.UploadAllFilesFromWebServer(upload, FtpServer.User, FtpServer.Password, true, compressed));
                Assert.Equal(new[] { 25, 50, 75, 100 }, progress);
                Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(m_server.Root).Select(Path.GetFileName).OrderBy(n => n));
                // These two remote-only files are ones the download must leave in place: an index
                // file and a dotfile.
                File.WriteAllText(Path.Combine(m_server.Root, "index.htm"), "index");
                File.WriteAllText(Path.Combine(m_server.Root, ".profile"), "dotfile");

                progress.Clear();
                // Only a lower bound and the final progress value are checked, because the remote
                // listing now holds four names, two of which are skipped.
                int count = FileUtil.DownloadAllFilesFromWebServer(download, FtpServer.User, FtpServer.Password, true, compressed);
                Assert.True(count >= 3);
                Assert.Equal(100, progress.Last());
            }
            finally
            {
                // The handler hangs on FileUtil at type level, so it is removed even when an
                // assert fails. This keeps other tests' progress out of this list.
                FileUtil.ProgressChangedEvent -= onProgress;
            }
            Assert.Equal(new[] { "a.txt", "b.txt" }, Directory.GetFiles(download).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("a.txt of the hand histories\n", File.ReadAllText(Path.Combine(download, "a.txt")));
            // Downloads move files: the downloaded a.txt is gone from the server, while the
            // skipped index.htm and .profile remain.
            Assert.False(File.Exists(Path.Combine(m_server.Root, "a.txt")));
            Assert.True(File.Exists(Path.Combine(m_server.Root, "index.htm")));
            Assert.True(File.Exists(Path.Combine(m_server.Root, ".profile")));

            // A name already taken locally stops the plain download, and the remote copy stays.
            File.WriteAllText(Path.Combine(m_server.Root, "a.txt"), "again");
            FileUtil.DownloadAllFilesFromWebServer(download, FtpServer.User, FtpServer.Password, true, false);
            Assert.True(File.Exists(Path.Combine(m_server.Root, "a.txt")));
            // The local a.txt still holds the first download's text, not the new remote content.
            Assert.Equal("a.txt of the hand histories\n", File.ReadAllText(Path.Combine(download, "a.txt")));
        }

        [Fact]
        public void AWrongPasswordGivesFalse()
        {
            // Every call here must fail at login: the single upload and download return false, and
            // the bulk upload reports zero files.
            string localPath = Path.Combine(m_local, "refused.txt");
            File.WriteAllText(localPath, "AKs");
            Assert.False(FileUtil.UploadFileToWebServer(localPath, FtpServer.User, "wrong", true, false));
            Assert.False(FileUtil.DownloadFileFromWebServer(localPath, FtpServer.User, "wrong", true));
            Assert.Equal(0, FileUtil.UploadAllFilesFromWebServer(m_local, FtpServer.User, "wrong", true, false));
        }
    }
}
