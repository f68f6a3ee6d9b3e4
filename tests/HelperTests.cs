/*
 * Unit checks for the smaller helpers. They cover ContinuousValueTable interpolation in one and
 * two dimensions, Crypto round trips, and WebConnection posting to a local HTTP listener that
 * answers in the same encryption. They also cover FileUtil's line-by-line file comparison, its
 * zlib file compression, and the folder paths it builds from the PokerDir environment variable.
 * The folder test sits in its own xUnit collection because it changes a process-wide variable.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BradeBex.General.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ContinuousValueTableInterpolatesInOneDimension()
        {
            // Between samples the value is linear, so 0.5 gives 5 and 2.0 gives 20. Outside the
            // samples it clamps to the end values, so -1 gives 0 and 9 gives 30.
            ContinuousValueTable table = new ContinuousValueTable(new[] { 0.0, 1.0, 3.0 }, new[] { 0.0, 10.0, 30.0 });
            Assert.Equal(new[] { 0.0, 5.0, 10.0, 20.0, 30.0, 30.0 },
                new[] { table.GetValue(-1.0), table.GetValue(0.5), table.GetValue(1.0), table.GetValue(2.0), table.GetValue(3.0), table.GetValue(9.0) });
        }

        [Fact]
        public void ContinuousValueTableInterpolatesInTwoDimensions()
        {
            // Rows follow the first axis and columns the second. At (0.5, 1.0) the midpoint along
            // y gives 1 on row 0 and 11 on row 1, and halfway along x gives 6. At (1.5, 2.0) the
            // y=2 column holds 12 and 30, whose midpoint is 21. Points past either corner clamp to
            // that corner.
            ContinuousValueTable table = new ContinuousValueTable(new[] { 0.0, 1.0, 2.0 }, new[] { 0.0, 2.0 },
                new double[,] { { 0.0, 2.0 }, { 10.0, 12.0 }, { 20.0, 30.0 } });
            Assert.Equal(10.0, table.GetValue(1.0, 0.0), 9);
            Assert.Equal(6.0, table.GetValue(0.5, 1.0), 9);
            Assert.Equal(21.0, table.GetValue(1.5, 2.0), 9);
            Assert.Equal(30.0, table.GetValue(5.0, 5.0), 9);
            Assert.Equal(0.0, table.GetValue(-1.0, -1.0), 9);
        }

        [Fact]
        public void CryptoRoundTrip()
        {
            string text = "user=bradebex&hand=AKs&rank=20";
            string encrypted = Crypto.Encrypt(text);
            Assert.NotEqual(text, encrypted);
            // The plain text must not appear inside the encrypted form, and non-ASCII characters
            // must also survive the round trip.
            Assert.DoesNotContain("AKs", encrypted);
            Assert.Equal(text, Crypto.Decrypt(encrypted));
            Assert.Equal("Straße €5", Crypto.Decrypt(Crypto.Encrypt("Straße €5")));
        }

        [Fact]
        public void PostWebRequestSendsEncryptedAndReadsTheDecryptedAnswer()
        {
            // Binding to port 0 lets the operating system pick a free port. The probe is stopped
            // at once so HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = string.Format("http://127.0.0.1:{0}/cmd/", port);
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add(prefix);
                server.Start();
                Task serving = Task.Run(() =>
                {
                    // Serves exactly one request. The encrypted argument sits in the URL path
                    // after /cmd/, percent-escaped, with each slash written as [slash], so it is
                    // unescaped and mapped back before decrypting. The reply is the encrypted
                    // "received ..." text.
                    HttpListenerContext context = server.GetContext();
                    string data = Uri.UnescapeDataString(context.Request.RawUrl.Substring("/cmd/".Length)).Replace("[slash]", "/");
                    byte[] reply = Encoding.ASCII.GetBytes(Crypto.Encrypt("received " + Crypto.Decrypt(data)));
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                    context.Response.Close();
                });
                // A request whose encrypted text holds a slash.
                string args = "hand=AKs&rank=";
                // Tries ranks from 1 upward until the encrypted arguments contain a slash, so the
                // [slash] mapping is actually exercised.
                for (int rank = 1; !Crypto.Encrypt(args).Contains("/"); rank++)
                {
                    args = "hand=AKs&rank=" + rank;
                }
                // PostWebRequest must encrypt on the way out and decrypt the answer. Wait
                // afterwards surfaces any exception thrown inside the server task.
                Assert.Equal("received " + args, WebConnection.PostWebRequest(prefix, args));
                serving.Wait();
            }
        }

        [Fact]
        public void FilesAreEqualFindsTheFirstDifferingLine()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string a = Path.Combine(folder, "a"), b = Path.Combine(folder, "b");
            int line = -1;
            File.WriteAllText(a, "one\ntwo\nthree\n");
            File.WriteAllText(b, "one\r\ntwo\r\nthree");
            // Different line endings and a missing final newline do not count as differences, and
            // equal files set line to 0.
            Assert.True(FileUtil.FilesAreEqual(a, b, ref line));
            Assert.Equal(0, line);
            File.WriteAllText(b, "one\ntwo!\nthree\n");
            // The reported line is 1-based: the second line differs, so line is 2.
            Assert.False(FileUtil.FilesAreEqual(a, b, ref line));
            Assert.Equal(2, line);
            File.WriteAllText(b, "one\ntwo\n");
            // A file that ends early is unequal. Both the overload without a line number and the
            // reader overload report this, and line reads 2 afterwards.
            Assert.False(FileUtil.FilesAreEqual(a, b));
            using (StreamReader reader1 = new StreamReader(a), reader2 = new StreamReader(b))
            {
                Assert.False(FileUtil.SteamsAreEqual(reader1, reader2, ref line));
            }
            Assert.Equal(2, line);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CompressFileWritesZlibThatDecompressesBack()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string plain = Path.Combine(folder, "plain.txt"), packed = Path.Combine(folder, "packed.z"), back = Path.Combine(folder, "back.txt");
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < 2000; i++)
            {
                // 2000 short lines built from only 169 distinct values must compress to under a
                // tenth of the text size.
                text.AppendLine(string.Format("AKs,{0},0,67.00,33.00", i % 169));
            }
            File.WriteAllText(plain, text.ToString());
            FileUtil.CompressFile(plain, packed);
            byte[] compressed = File.ReadAllBytes(packed);
            Assert.True(compressed.Length * 10 < new FileInfo(plain).Length);
            // Checks the zlib header: the first byte is 0x78, and the first two bytes read as a
            // big-endian number form a multiple of 31, as the zlib format requires.
            Assert.Equal(0x78, compressed[0]);
            Assert.Equal(0, ((compressed[0] << 8) + compressed[1]) % 31);
            FileUtil.DecompressFile(packed, back);
            Assert.Equal(File.ReadAllBytes(plain), File.ReadAllBytes(back));
            // An empty file still gives a whole zlib stream, as zlib.compress(b'') does.
            File.WriteAllText(plain, string.Empty);
            FileUtil.CompressFile(plain, packed);
            Assert.Equal(new byte[] { 0x78, 0x9C, 0x03, 0x00, 0x00, 0x00, 0x00, 0x01 }, File.ReadAllBytes(packed));
            FileUtil.DecompressFile(packed, back);
            Assert.Empty(File.ReadAllBytes(back));
            Directory.Delete(folder, true);
        }
    }

    /// <summary>
    /// Sharing the "Process state" collection means xUnit runs this one after the other with the
    /// rest of that collection, never alongside them, while it changes PokerDir.
    /// </summary>
    [Collection("Process state")]
    public class FolderTests
    {
        [Fact]
        public void FoldersFollowPokerDirAndAreCreatedWhereTheCodeSays()
        {
            // With PokerDir unset, the poker folder falls back to a fixed default path.
            Environment.SetEnvironmentVariable("PokerDir", null);
            Assert.Equal(@"c:\devuser\poker\", FileUtil.PokerFolder);
            // UsePokerDir hands back a folder. From then on, every path must sit under that
            // folder's "poker" subfolder, written with backslash separators.
            string folder = DeckOldTableTests.UsePokerDir();
            try
            {
                string poker = Path.Combine(folder, "poker") + "\\";
                Assert.Equal(poker, FileUtil.PokerFolder);
                Assert.Equal(Path.Combine(poker, "Tools"), FileUtil.ToolsFolder);
                Assert.Equal(poker + "BradeBex\\", FileUtil.BradeBexFolder);
                Assert.Equal(poker + "BradeBex\\src\\", FileUtil.SourceFolder);
                Assert.EndsWith("\\In The Money\\", FileUtil.DataFolder);
                Assert.True(Directory.Exists(FileUtil.DataFolder));
                // Each read of NextTempFileName yields a new name, and the digits after "TempFile"
                // (8 characters) go up by one.
                string first = FileUtil.NextTempFileName;
                string second = FileUtil.NextTempFileName;
                Assert.StartsWith(Path.Combine(FileUtil.DataFolder, "TempFile"), first);
                Assert.Equal(int.Parse(first.Substring(first.LastIndexOf("TempFile") + 8)) + 1, int.Parse(second.Substring(second.LastIndexOf("TempFile") + 8)));
                Assert.Equal(Path.Combine(FileUtil.DataFolder, "Options", "Tools.xml"), FileUtil.GetOptionsFilePath("Tools"));
                Assert.True(Directory.Exists(Path.Combine(FileUtil.DataFolder, "Options")));
                // Reading these folder properties is expected to create the folders.
                foreach (string created in new[] { FileUtil.AppStateFolder, FileUtil.NewGameHandHistoryDataFolder, FileUtil.HandHistoryEditorDataFolder,
                    FileUtil.QuizHandHistoryDataFolder, FileUtil.ATPHandHistoryFolder, FileUtil.ATPDatabaseFolder })
                {
                    Assert.True(Directory.Exists(created), created);
                }
                Assert.Equal(Path.Combine(FileUtil.HandHistoryEditorDataFolder, "HandHistory.txt"), FileUtil.HandHistoryEditorFile);
                Assert.StartsWith(poker, FileUtil.ATPDatabaseFolder);
            }
            finally
            {
                // The variable is cleared and the folder removed even if an assert fails, so later
                // tests see the default again.
                Environment.SetEnvironmentVariable("PokerDir", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
