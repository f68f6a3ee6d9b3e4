/*
 * Checks DeckOld's static win-rate and equity tables against HandRanking, against fixed
 * expectations and against small hand-written inputs. ByNameOrderer sorts each class's test cases
 * by method name, so the Embedded tests that read the shipped tables run before the Recompiled
 * ones that compile new tables into DeckOld's statics. One of those also overwrites text files in
 * the source resource folder. UsePokerDir points the PokerDir variable at a fresh temp folder, and
 * each test that calls it clears the variable and deletes the folder in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace BradeBex.General.Tests
{
    /// <summary>
    /// Runs a class's tests in the order of their names.
    /// </summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Ordinal comparison keeps the order independent of culture. Cases of one theory share a
        /// name, and OrderBy is stable, so those cases keep the order xUnit hands in.
        /// </summary>
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// DeckOld keeps its tables in statics, and the Recompiled tests change them: the Embedded
    /// tests run first. The collection also keeps PokerDir to one test at a time.
    /// </summary>
    [Collection("Process state")]
    [TestCaseOrderer("BradeBex.General.Tests.ByNameOrderer", "BradeBex.General.Tests")]
    public class DeckOldTableTests
    {
        private static HandRanking Ranking
        {
            get { return HandRankingManager.Instance.CurrentHandRanking; }
        }

        internal static string UsePokerDir()
        {
            // Each call gets a fresh random folder under the temp path. PokerDir points at a poker
            // subfolder inside it, which this method does not create, and callers delete the
            // returned folder.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("PokerDir", Path.Combine(folder, "poker"));
            return folder;
        }

        [Fact]
        public void EmbeddedWinRatesAnswerEveryLookup()
        {
            // Rank N means the top N hands of the ranking. So AA facing all 169 should win 83 to
            // 87 percent, and AKs facing only the first, AA, 10 to 14 percent.
            Assert.InRange(DeckOld.GetWinRate("AA", 169), 0.83, 0.87);
            Assert.InRange(DeckOld.GetWinRate("AKs", 1), 0.10, 0.14);
            // The two shares of a heads-up lookup sum to 1.
            Assert.Equal(1.0, DeckOld.GetWinRate("KQs", 40, 0) + DeckOld.GetWinRate("KQs", 40, 1), 9);
            double[] shares = new double[3];
            // Three-way lookups take the player last in DeckOld and first in HandRanking, which
            // has an extra argument between the two ranks. DeckOld's (AKs, 12, 50, 6, 3) pairs
            // with HandRanking's (AKs, 12, 6, 50, 3), and a plain DeckOld call matches 0 in that
            // slot.
            for (int player = 0; player < 3; player++)
            {
                shares[player] = DeckOld.GetWinRate("AKs", 12, 50, player);
                // The same file read by HandRanking gives the same answer.
                Assert.Equal(Ranking.GetWinRate(player, "AKs", 12, 0, 50), shares[player], 9);
                Assert.Equal(Ranking.GetWinRate(player, "AKs", 12, 6, 50, 3), DeckOld.GetWinRate("AKs", 12, 50, 6, 3, player), 9);
                Assert.Equal(Ranking.GetWinRate(player, "AKs", 40, 20, 0), DeckOld.GetWinRate("AKs", 40, 0, 20, player), 9);
            }
            // The three shares of one deal add to 1, checked to three places.
            Assert.Equal(1.0, shares.Sum(), 3);
            // Swapping the opponents' ranks swaps their shares: player 1 against 12 then 50 equals
            // player 2 against 50 then 12.
            Assert.Equal(shares[1], DeckOld.GetWinRate("AKs", 50, 12, 2), 9);
            // With the first opponent at rank 0, a three-way lookup falls back to heads-up: player
            // 2 facing 12 gets what player 1 gets heads-up against 12.
            Assert.Equal(DeckOld.GetWinRate("AKs", 12, 1), DeckOld.GetWinRate("AKs", 0, 12, 2), 9);
            // An absent or empty opponent never wins.
            Assert.Equal(0.0, DeckOld.GetWinRate("AKs", 12, 0, 2));
            Assert.Equal(0.0, DeckOld.GetWinRate("AKs", 0, 12, 0, 5, 1));

            // Range against range: the top 10 against the top 80 wins 55 to 75 percent for player
            // 0, and the two shares sum to 1. Swapping the ranges gives player 0 the complement.
            double tight = DeckOld.GetWinRate(10, 80, 0);
            Assert.InRange(tight, 0.55, 0.75);
            Assert.Equal(1.0, tight + DeckOld.GetWinRate(10, 80, 1), 9);
            Assert.Equal(1.0 - tight, DeckOld.GetWinRate(80, 10, 0), 9);
            // A range of 0 hands wins nothing.
            Assert.Equal(0.0, DeckOld.GetWinRate(0, 10, 0));
            // The range overloads reorder too: DeckOld's (30, 80, 10) matches HandRanking's (30,
            // 10, 80), with its second rank moving after the third.
            Assert.Equal(Ranking.GetWinRate(0, 30, 10, 80), DeckOld.GetWinRate(30, 80, 10, 0), 9);
            Assert.Equal(Ranking.GetWinRate(0, 30, 10, 80, 40), DeckOld.GetWinRate(30, 80, 10, 40, 0), 9);

            int row, col;
            // HandIndexesToRowCol agrees with GetWinRateArrayRow and GetWinRateArrayColumn.
            // Indexes 2 and 5 give row 2 and column 3, and indexes 20 and 22 give row 6 and column
            // 22.
            Assert.True(DeckOld.HandIndexesToRowCol(2, 5, out row, out col));
            Assert.Equal(new[] { 2, 3 }, new[] { row, col });
            DeckOld.HandIndexesToRowCol(20, 22, out row, out col);
            Assert.Equal(new[] { 6, 22 }, new[] { row, col });
            Assert.Equal(new[] { 2, 6 }, new[] { DeckOld.GetWinRateArrayRow(2), DeckOld.GetWinRateArrayRow(20) });
            Assert.Equal(new[] { 3, 22 }, new[] { DeckOld.GetWinRateArrayColumn(5, 2), DeckOld.GetWinRateArrayColumn(20, 22) });
        }

        /// <summary>
        /// Each pair keeps the two opponent ranks equal or close. All three players' AA shares must
        /// match HandRanking, with AA winning 50 to 90 percent.
        /// </summary>
        [Theory]
        [InlineData(100, 100)]
        [InlineData(100, 105)]
        [InlineData(12, 12)]
        [InlineData(45, 50)]
        public void EmbeddedWinRatesBetweenTheSameTwoSamples(int rank1, int rank2)
        {
            for (int player = 0; player < 3; player++)
            {
                Assert.Equal(Ranking.GetWinRate(player, "AA", rank1, 0, rank2), DeckOld.GetWinRate("AA", rank1, rank2, player), 9);
            }
            Assert.InRange(DeckOld.GetWinRate("AA", rank1, rank2, 0), 0.5, 0.9);
        }

        [Fact]
        public void EmbeddedEquityGridAnswersThreeWayAndHeadsUp()
        {
            // GetWinRateOld reads the equity grid with ranges as fractions of the deal, 0.1
            // meaning the top 10 percent. GetWinRateNew takes the two concrete cards and must
            // agree.
            double[] shares = new double[3];
            for (int player = 0; player < 3; player++)
            {
                shares[player] = DeckOld.GetWinRateOld("AA", 0.1, 0.2, player);
                Assert.Equal(shares[player], DeckOld.GetWinRateNew("Ah,Ad", 0.1, 0.2, player), 9);
            }
            // The player on the tighter 0.1 range beats the one on 0.2, and swapping the two
            // ranges swaps those players' shares.
            Assert.InRange(shares[0], 0.55, 0.80);
            Assert.Equal(1.0, shares.Sum(), 3);
            Assert.True(shares[1] > shares[2]);
            Assert.Equal(shares[1], DeckOld.GetWinRateOld("AA", 0.2, 0.1, 2), 9);
            // Between grid points the share lies between its neighbours.
            double between = DeckOld.GetWinRateOld("AA", 0.12, 0.2, 0);
            Assert.InRange(between, Math.Min(shares[0], DeckOld.GetWinRateOld("AA", 0.13, 0.2, 0)), Math.Max(shares[0], DeckOld.GetWinRateOld("AA", 0.13, 0.2, 0)));
            // The three-argument form is heads-up, and its two shares sum to 1.
            double headsUp = DeckOld.GetWinRateOld("AA", 0.1, 0);
            Assert.InRange(headsUp, 0.80, 0.90);
            Assert.Equal(1.0, headsUp + DeckOld.GetWinRateOld("AA", 0.1, 1), 3);
            Assert.InRange(DeckOld.GetWinRateOld("72", 1.0, 1.0, 0), 0.15, 0.30);
            // An empty hand gives 0.
            Assert.Equal(0.0, DeckOld.GetWinRateOld("", 0.1, 0.2, 0));

            // Reloading the embedded grid leaves the value exactly as it was.
            DeckOld.InitializeEquityTable();
            Assert.Equal(shares[0], DeckOld.GetWinRateOld("AA", 0.1, 0.2, 0));
            string fileName = Path.GetTempFileName();
            DeckOld.DumpEquityTable(fileName);
            string[] lines = File.ReadAllLines(fileName);
            File.Delete(fileName);
            // 169 hands times 171 cells is one triangle of width 18 per hand (18 * 19 / 2 = 171).
            // AA comes first, so its line for 10 and 20 is cell 119, which CellIndex gives for row
            // 8, column 11: 8 * 18 - 8 * 7 / 2 + 3. Shares print as percentages with two decimals.
            Assert.Equal(169 * 171, lines.Length);
            Assert.Equal(string.Format(" AA, 10, 20,{0,4:F2},{1,4:F2}", 100 * shares[0], 100 * shares[1]), lines[8 * 18 - 28 + 3]);
        }

        [Fact]
        public void EquityTextCheckListsBadLines()
        {
            string input = Path.GetTempFileName();
            string errors = Path.GetTempFileName();
            // Only the first line is well formed. A zero first share, a missing share, a
            // non-numeric range and an extra field each copy the whole line into the error file,
            // in input order.
            File.WriteAllLines(input, new[] { "AA,10,20,60.00,20.00", "AA,10,20,0.00,20.00", "AA,10,20,60.00", "AA,x,20,60.00,20.00", "AA,10,20,60.00,20.00,1" });
            DeckOld.ValidateEquityTextFile(input, errors);
            Assert.Equal(new[] { "AA,10,20,0.00,20.00", "AA,10,20,60.00", "AA,x,20,60.00,20.00", "AA,10,20,60.00,20.00,1" }, File.ReadAllLines(errors));
            File.Delete(input);
            File.Delete(errors);
        }

        [Fact]
        public void SimulationBatchFilesAndChecks()
        {
            string folder = UsePokerDir();
            try
            {
                string batchFile = Path.Combine(folder, "sims.bat");
                // DoAllHands.bat is called first for 0 1, then for 1 1 after the first 169 lines,
                // and last for 169 169, 520 lines in all.
                DeckOld.WriteHandSimsBatchFile(batchFile);
                string[] lines = File.ReadAllLines(batchFile);
                Assert.Equal(169 + 26 * 27 / 2, lines.Length);
                Assert.Equal(new[] { "call DoAllHands.bat 0 1", "call DoAllHands.bat 1 1", "call DoAllHands.bat 169 169" }, new[] { lines[0], lines[169], lines[lines.Length - 1] });
                DeckOld.WriteRangeVersusRangeBatchFile(batchFile);
                lines = File.ReadAllLines(batchFile);
                // There is one AutoIt line per unordered pair of distinct ranks, from 1 2 to 168
                // 169, which makes 169 * 168 / 2 lines.
                Assert.Equal(169 * 168 / 2, lines.Length);
                Assert.Equal(new[] { "AutoIt3 HandSims.au3 xx 1 2", "AutoIt3 HandSims.au3 xx 168 169" }, new[] { lines[0], lines[lines.Length - 1] });
                // WriteWinRateTest writes its file relative to the source folder rather than into
                // the temp folder. It holds 10000 lines, each a hand followed by four numbers.
                DeckOld.WriteWinRateTest();
                lines = File.ReadAllLines(FileUtil.SourceFolder + "..\\..\\HandSims\\WinRateTest.bat");
                Assert.Equal(10000, lines.Length);
                Assert.All(lines, line => Assert.Matches(@"^AutoIt3 HandSims\.au3 \S+ +\d+ +\d+ +\d+ +\d+$", line));

                string sims = Path.Combine(folder, "sims.txt");
                string output = Path.Combine(folder, "sorted.txt");
                File.WriteAllLines(sims, new[] { "KQ,10,0,45.00", "AK,20,0,58.00", "AK,10,0,61.00", "AKs,10,0,60.00", "AK,10,5,40.00", "KQs,10,0,47.00" });
                // Sorting groups lines by hand, AK before AKs, then by the second and third
                // fields.
                DeckOld.SortHandSims(sims, output);
                Assert.Equal(new[] { "AK,10,0,61.00", "AK,10,5,40.00", "AK,20,0,58.00", "AKs,10,0,60.00", "KQ,10,0,45.00", "KQs,10,0,47.00" }, File.ReadAllLines(output));
                File.WriteAllLines(sims, new[] { "AK,10,0,61.00", "AKs,10,0,60.00", "KQ,10,0,45.00", "KQs,10,0,47.00" });
                // ValidateHandSims lists each suited hand whose rate falls below its offsuit form
                // at the same ranges, as AKs at 60 does against AK at 61, with rates shown without
                // decimals. KQs above KQ is not listed.
                DeckOld.ValidateHandSims(sims, output);
                Assert.Equal(new[] { "AK,10,0,61 - AKs,10,0,60" }, File.ReadAllLines(output));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PokerDir", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecompiledEquityTableReplacesTheGrid()
        {
            string folder = UsePokerDir();
            try
            {
                string input = Path.Combine(folder, "equity.txt");
                string output = Path.Combine(folder, "equity.dat");
                string outputV1 = Path.Combine(folder, "equityV1.dat");
                // Compiling loads these two lines into DeckOld's statics at once, so the lookups
                // below read the new grid. Both compilers must write the same bytes.
                File.WriteAllLines(input, new[] { "AA,20,10,55.50,22.25", "72, 0,100,25.00,0.00" });
                DeckOld.CompileEquityTable(input, output);
                DeckOld.CompileEquityTableV1(input, outputV1);
                Assert.Equal(0.555, DeckOld.GetWinRateOld("AA", 0.1, 0.2, 0), 4);
                Assert.Equal(0.2225, DeckOld.GetWinRateOld("AA", 0.1, 0.2, 1), 4);
                // 0.75 is 1 - 0.25 - 0.00, the share left after the two stored ones.
                Assert.Equal(0.75, DeckOld.GetWinRateOld("72", 1.0, 1), 4);
                byte[] data = File.ReadAllBytes(output);
                // The file is 8 leading bytes, then two ushorts per cell. Cell 119 holds AA's
                // first share truncated to a fraction of 65535, as
                // CompressedTriangleArray.SetValue stores it.
                Assert.Equal(8 + 169 * 171 * 4, data.Length);
                Assert.Equal(File.ReadAllBytes(outputV1), data);
                Assert.Equal((ushort)(65535 * 0.555), BitConverter.ToUInt16(data, 8 + (8 * 18 - 28 + 3) * 4));

                // A range outside the grid stops the compile before anything is written.
                File.WriteAllLines(input, new[] { "AA,7,20,50.00,25.00" });
                DeckOld.CompileEquityTable(input, Path.Combine(folder, "bad.dat"));
                Assert.False(File.Exists(Path.Combine(folder, "bad.dat")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PokerDir", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void RecompiledHandSimsReplaceTheWinRates()
        {
            string folder = UsePokerDir();
            try
            {
                // This is the source tree's resource folder, so the test overwrites the text files
                // there and CompileHandSims writes WinRates.dat beside them.
                string resource = FileUtil.SourceFolder + "resource\\";
                File.WriteAllLines(resource + "HandVsRangeVsRange.txt", new[] { "AKs,5,0,61.00,39.00", "", "AKs,11,16,40.00,35.00", "AKs,0,7,57.00,43.00", "AKs,40,0,0.00,100.00" });
                File.WriteAllLines(resource + "RangeVsRange.txt", new[] { "xx,3,10,70.00,30.00" });
                DeckOld.CompileHandSims();
                // The blank line is skipped. A line whose first rank is 0 serves heads-up lookups
                // against the second rank, so AKs against 7 reads 0.57.
                Assert.Equal(0.61, DeckOld.GetWinRate("AKs", 5), 4);
                Assert.Equal(0.57, DeckOld.GetWinRate("AKs", 7), 4);
                // The third player's share comes from the two stored ones: 1 - 0.40 - 0.35 = 0.25.
                // Equal ranges give 0.5 even with no line for them.
                Assert.Equal(0.25, DeckOld.GetWinRate("AKs", 11, 16, 2), 4);
                Assert.Equal(0.70, DeckOld.GetWinRate(3, 10, 0), 4);
                Assert.Equal(0.5, DeckOld.GetWinRate(7, 7, 0), 4);

                // The file, saved although a rate is zero, reads back through HandRanking.
                HandRanking reread = new HandRanking(HandRankingManager.HandRankingKey.DeckWinRates, File.ReadAllBytes(resource + "WinRates.dat"));
                Assert.Equal(0.61, reread.GetWinRate(0, "AKs", 5), 4);
                // Read back through HandRanking, player 0 of range 10 against range 3 gets 0.30,
                // the complement of the stored 0.70.
                Assert.Equal(0.35, reread.GetWinRate(1, "AKs", 11, 0, 16), 4);
                Assert.Equal(0.30, reread.GetWinRate(0, 10, 0, 3), 4);

                string testFile = Path.Combine(folder, "test.txt");
                File.WriteAllLines(testFile, new[] { "AKs,5,0,61.00,39.00", "AKs,0,7,0.00,60.00", "AKs,11,16,40.00,35.00", "AKs,5,0,,39.00" });
                // TestWinRates prints its statistics, so the console is captured and restored
                // before the checks.
                StringWriter console = new StringWriter();
                TextWriter stdout = Console.Out;
                Console.SetOut(console);
                DeckOld.TestWinRates(testFile);
                Console.SetOut(stdout);
                // The 0,7 line is the one expected to differ most, by 0.03, and it is echoed in
                // brackets after the maximum.
                Match match = Regex.Match(console.ToString(), @"avg diff=([^,]+), max diff=([^ ]+) \((.*)\)");
                Assert.True(match.Success, console.ToString());
                Assert.Equal(0.01, double.Parse(match.Groups[1].Value), 3);
                Assert.Equal(0.03, double.Parse(match.Groups[2].Value), 3);
                Assert.Equal("AKs,0,7,0.00,60.00", match.Groups[3].Value);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PokerDir", null);
                Directory.Delete(folder, true);
            }
        }
    }
}
