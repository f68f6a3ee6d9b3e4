/*
 * Checks HandRanking's win-rate tables. Text rows from the hand simulator are loaded over the
 * embedded binary tables and read back for a hand or a rank against one or two opponent ranks. The
 * checks also cover swapped or empty ranges, interpolation between sampled ranks, and weighting
 * when top hands are excluded. Tables are saved to a binary file and reloaded through the
 * constructor to confirm nothing changes. Finally, the shipped ranking must give plausible values
 * whose shares add to one.
 */
using System.IO;
using Xunit;

namespace BradeBex.General.Tests
{
    public class HandRankingTests
    {
        /// <summary>
        /// Reads the manifest resource WinRates.dat from HandRanking's assembly into a byte array.
        /// The constructor takes this form, and it also takes the bytes of a file written by
        /// SaveWinRates.
        /// </summary>
        internal static byte[] EmbeddedWinRates()
        {
            using (Stream stream = typeof(HandRanking).Assembly.GetManifestResourceStream("WinRates.dat"))
            using (MemoryStream bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        /// <summary>
        /// Rows as the hand simulator writes them, loaded over the shipped tables.
        /// </summary>
        private static HandRanking LoadSimulationText()
        {
            string fileName = Path.GetTempFileName();
            // Rows starting with a hand give that hand against one or two opponent ranks; rows
            // starting with "xx" give rank against rank. Percentage shares follow the ranks. The
            // malformed last line is included, and loading must pass over it without failing.
            File.WriteAllLines(fileName, new[] {
                "AKs,5,0,60.00,40.00",
                "AKs,2,0,50.00,50.00",
                "AKs,11,16,40.00,35.00",
                "AKs,13,16,30.00,30.00",
                "xx,3,10,70.00,30.00",
                "xx,1,0,2,0,3,0,50.00,30.00,20.00",
                "xx,2,0,4,0,3,0,40.00,35.00,25.00",
                "AKs,40,0,0.00,100.00",
                "xx,20,10,40.00,60.00",
                "AKs,20,14,35.00,25.00",
                "xx,12,0,1,0,11,0,20.00,30.00,50.00",
                "not a row",
            });
            HandRanking ranking = new HandRanking(HandRankingManager.HandRankingKey.DeckWinRates, EmbeddedWinRates());
            ranking.LoadWinRates(fileName);
            File.Delete(fileName);
            return ranking;
        }

        private static void AssertSimulationText(HandRanking ranking)
        {
            // Reads back the "AKs,5,0" row: player 0 holding AKs gets 0.60, and player 1 holding
            // the top 5 ranks gets 0.40.
            Assert.Equal(0.60, ranking.GetWinRate(0, "AKs", 5), 4);
            Assert.Equal(0.40, ranking.GetWinRate(1, "AKs", 5), 4);
            Assert.Equal(0.40, ranking.GetWinRate(0, "AKs", 11, 0, 16), 4);
            Assert.Equal(0.35, ranking.GetWinRate(1, "AKs", 11, 0, 16), 4);
            // The row "AKs,11,16,40.00,35.00" names only two shares, so the third player gets the
            // remaining 25.
            Assert.Equal(0.25, ranking.GetWinRate(2, "AKs", 11, 0, 16), 4);
            // The opponents given the other way round keep their shares.
            Assert.Equal(0.35, ranking.GetWinRate(2, "AKs", 16, 0, 11), 4);
            // Rank 12 lies midway between the samples 11 and 13.
            Assert.Equal(0.35, ranking.GetWinRate(0, "AKs", 12, 0, 16), 4);
            // Swapping which player holds rank 3 and which holds rank 10 swaps the shares of the
            // "xx,3,10" row: 0.70 becomes 0.30.
            Assert.Equal(0.70, ranking.GetWinRate(0, 3, 0, 10), 4);
            Assert.Equal(0.30, ranking.GetWinRate(0, 10, 0, 3), 4);
            Assert.Equal(0.50, ranking.GetWinRate(0, 1, 0, 2, 0, 3), 4);
            Assert.Equal(0.30, ranking.GetWinRate(1, 1, 0, 2, 0, 3), 4);
            Assert.Equal(0.20, ranking.GetWinRate(2, 1, 0, 2, 0, 3), 4);
            // Rank 3 against ranks 1 and 2 finds the "1,2,3" row and returns rank 3's share of
            // 0.20 to player 0.
            Assert.Equal(0.20, ranking.GetWinRate(0, 3, 0, 1, 0, 2), 4);
        }

        [Fact]
        public void SimulationTextFillsEachTable()
        {
            HandRanking ranking = LoadSimulationText();
            AssertSimulationText(ranking);
            // A row whose last two ranks are out of order is put in order, the shares moving with them.
            Assert.Equal(0.25, ranking.GetWinRate(1, 2, 0, 3, 0, 4), 4);
            Assert.Equal(0.35, ranking.GetWinRate(2, 2, 0, 3, 0, 4), 4);
            // Excluding the top 2 hands weighs the two heads-up rates by their combos: 34 and 12.
            Assert.Equal((0.60 * 34 - 0.50 * 12) / 22, ranking.GetWinRate(0, "AKs", 5, 2), 4);
            // Three equal ranks with no matching row split evenly into thirds. A rank-0 hero
            // against rank 5 gets 0, and rank 5 against a rank-0 opponent gets 1. The exclusion
            // case above works out to (20.4 − 6.0) / 22, about 0.6545.
            Assert.Equal(1.0 / 3.0, ranking.GetWinRate(1, 4, 0, 4, 0, 4), 9);
            Assert.Equal(0.0, ranking.GetWinRate(0, 0, 0, 5));
            Assert.Equal(1.0, ranking.GetWinRate(0, 5, 0, 0));
            // Rows whose first two ranks are out of order: the shares stay with their players.
            Assert.Equal(0.60, ranking.GetWinRate(0, 10, 0, 20), 4);
            Assert.Equal(0.35, ranking.GetWinRate(0, "AKs", 14, 0, 20), 4);
            Assert.Equal(0.40, ranking.GetWinRate(1, "AKs", 14, 0, 20), 4);
            Assert.Equal(0.50, ranking.GetWinRate(1, 1, 0, 11, 0, 11), 4);
            // An empty or absent range never wins, and the others play as if it were not there.
            Assert.Equal(0.0, ranking.GetWinRate(1, "AKs", 0, 5, 20));
            Assert.Equal(ranking.GetWinRate(0, "AKs", 20), ranking.GetWinRate(0, "AKs", 0, 5, 20), 9);
            Assert.Equal(0.0, ranking.GetWinRate(1, "AKs", 0, 0, 20, 5));
            Assert.Equal(ranking.GetWinRate(1, "AKs", 20, 5), ranking.GetWinRate(2, "AKs", 0, 0, 20, 5), 9);
            Assert.Equal(0.0, ranking.GetWinRate(2, "AKs", 20, 0, 0));
            // With player 0 empty, players 1 and 2 play the "xx,20,10" row heads-up, and the
            // rank-10 player gets its 0.60. With two empty ranges the last player wins outright.
            Assert.Equal(0.60, ranking.GetWinRate(1, 0, 0, 10, 0, 20), 4);
            Assert.Equal(1.0, ranking.GetWinRate(2, 0, 0, 0, 0, 20));
        }

        [Fact]
        public void SavedWinRatesReadBackTheSame()
        {
            // The saved file is fed straight back to the constructor, so both load paths must
            // agree on every value AssertSimulationText checks.
            HandRanking ranking = LoadSimulationText();
            string fileName = Path.GetTempFileName();
            ranking.SaveWinRates(fileName);
            HandRanking reread = new HandRanking(HandRankingManager.HandRankingKey.DeckWinRates, File.ReadAllBytes(fileName));
            File.Delete(fileName);
            AssertSimulationText(reread);
            // The save's check only prints a zero rate, even past the 26 sampled ranks.
            Assert.Equal(0.0, reread.GetWinRate(0, "AKs", 40));
            // A hand the text never named must compare equal before and after the round trip.
            Assert.Equal(ranking.GetWinRate(0, "QQ", 40, 0, 100), reread.GetWinRate(0, "QQ", 40, 0, 100));
        }

        [Fact]
        public void ShippedRankingAnswersWithSimulatedWinRates()
        {
            // Values from the shipped tables are checked only against bands and sums, not exact
            // numbers.
            HandRanking ranking = HandRankingManager.Instance.CurrentHandRanking;
            Assert.InRange(ranking.GetWinRate(0, "AA", 169), 0.83, 0.87);
            Assert.InRange(ranking.GetWinRate(0, "AKs", 1), 0.10, 0.14);
            Assert.InRange(ranking.GetWinRate(0, "32", 169), 0.28, 0.34);
            double tight = ranking.GetWinRate(0, 10, 0, 80);
            Assert.InRange(tight, 0.55, 0.75);
            // The heads-up shares of both players add to 1. The three-way shares below add to 1 to
            // three places and fall as the range widens from 5 to 30 to 100.
            Assert.Equal(1.0, tight + ranking.GetWinRate(1, 10, 0, 80), 9);
            double[] shares = new double[3];
            double[] handShares = new double[3];
            for (int player = 0; player < 3; player++)
            {
                shares[player] = ranking.GetWinRate(player, 5, 0, 30, 0, 100);
                handShares[player] = ranking.GetWinRate(player, "AKs", 12, 0, 50);
            }
            Assert.Equal(1.0, shares[0] + shares[1] + shares[2], 3);
            Assert.True(shares[0] > shares[1] && shares[1] > shares[2]);
            Assert.Equal(1.0, handShares[0] + handShares[1] + handShares[2], 3);
            Assert.InRange(handShares[0], 0.30, 0.45);
        }
    }
}
