/*
 * Checks hand-range arithmetic in the shipped HandRanking, DeckUtil and DeckOld, which must agree
 * with one another. This covers searching the 13×13 grid of starting hands with an evaluator, and
 * converting between rank, cumulative range, combo count and hand text. It also covers range
 * shorthand strings, ranges with known cards removed, loading a ranking from hand and sample
 * files, and DeckOld's built-in win-rate grids. Ranges are fractions of the 1326 two-card combos,
 * taken in the ranking's hand order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace BradeBex.General.Tests
{
    public class RangeTests
    {
        /// <summary>
        /// Gives the ranking that HandRankingManager's singleton currently serves.
        /// </summary>
        private static HandRanking Ranking
        {
            get { return HandRankingManager.Instance.CurrentHandRanking; }
        }

        /// <summary>
        /// Passes the hands ranked 30 or better in the shipped ranking.
        /// </summary>
        private static double TopThirty(string hand)
        {
            // Returns 1.0 for hands ranked 1 to 30 and -1.0 for the rest, so the searches below
            // must find exactly the top 30.
            return (30 >= Ranking.ToHandRank(DeckUtil.NormalizeHand(hand))) ? 1.0 : -1.0;
        }

        [Fact]
        public void EvaluatorSearchesFindTheRangeThatPasses()
        {
            bool[,] mask = new bool[13, 13];
            double range = DeckUtil.ComputeExactHandRange(ref mask, TopThirty);
            double topThirty = Ranking.ToHandRange(30);
            Assert.Equal(topThirty, range, 12);
            Assert.Equal(topThirty, DeckUtil.HandRangeFromMask(mask), 12);
            for (int i = 0; i < 13; i++)
            {
                for (int j = 0; j < 13; j++)
                {
                    // A cell above the diagonal (i < j) is the suited hand of ranks i and j. A
                    // cell on or below it is the pair or offsuit hand, written with the smaller
                    // index first.
                    string hand = (i < j) ? string.Format("{0}{1}s", DeckUtil.RANKS[i], DeckUtil.RANKS[j])
                        : string.Format("{0}{1}", DeckUtil.RANKS[Math.Min(i, j)], DeckUtil.RANKS[Math.Max(i, j)]);
                    Assert.Equal(30 >= Ranking.ToHandRank(hand), mask[i, j]);
                }
            }
            // DeckOld's search must yield the same mask, the same range and the same approximate
            // rank.
            bool[,] oldMask = new bool[13, 13];
            DeckOld.ComputeExactHandRange(ref oldMask, TopThirty);
            Assert.Equal(mask, oldMask);
            Assert.Equal(topThirty, DeckOld.HandRangeFromMask(oldMask), 12);
            Assert.Equal(topThirty, DeckOld.ComputeHandRange(TopThirty), 12);
            Assert.Equal(30, DeckUtil.ComputeApproximateHandRank(TopThirty));
            // The cells come out at the evaluator's ±1: the suited cell for index pair 0 and 10
            // passes, and the offsuit one fails.
            double[,] diffs = new double[13, 13];
            DeckUtil.ComputeHandRangeDiffs(ref diffs, TopThirty);
            Assert.Equal(1.0, diffs[0, 10]);
            Assert.Equal(-1.0, diffs[10, 0]);
        }

        [Fact]
        public void EvaluatorSearchesAtTheAllPassAndNonePassEnds()
        {
            bool[,] mask = new bool[13, 13];
            // An evaluator that passes everything gives range 1.0 and rank 169. One that passes
            // nothing gives 0.0 and rank 0, with the same mask reused for both.
            Assert.Equal(1.0, DeckUtil.ComputeExactHandRange(ref mask, hand => 1.0));
            Assert.Equal(1.0, DeckUtil.HandRangeFromMask(mask), 12);
            Assert.Equal(169, DeckUtil.ComputeApproximateHandRank(hand => 1.0));
            Assert.Equal(1.0, DeckOld.ComputeHandRange(hand => 1.0));
            DeckOld.ComputeExactHandRange(ref mask, hand => 1.0);
            Assert.Equal(1.0, DeckOld.HandRangeFromMask(mask), 12);

            Assert.Equal(0.0, DeckUtil.ComputeExactHandRange(ref mask, hand => -1.0));
            Assert.Equal(0.0, DeckUtil.HandRangeFromMask(mask));
            Assert.Equal(0, DeckUtil.ComputeApproximateHandRank(hand => -1.0));
            Assert.Equal(0.0, DeckOld.ComputeHandRange(hand => -1.0));
            DeckOld.ComputeExactHandRange(ref mask, hand => -1.0);
            Assert.Equal(0.0, DeckOld.HandRangeFromMask(mask));
        }

        [Fact]
        public void RangeRankAndCountConversionsFollowTheHandOrder()
        {
            // count adds up each hand's combos in rank order, so count / 1326 is the cumulative
            // range at that rank. For example, after AA, KK and AKs it is 16, giving about 0.0121.
            int count = 0;
            for (int rank = 1; rank <= 169; rank++)
            {
                string hand = Ranking.Hands[rank - 1];
                count += DeckUtil.GetHandCount(hand);
                double range = count / 1326.0;
                Assert.Equal(rank, Ranking.ToHandRank(hand));
                Assert.Equal(rank, DeckOld.ToHandRank(hand));
                Assert.Equal(range, Ranking.ToHandRange(hand), 9);
                Assert.Equal(range, DeckOld.ToHandRange(hand), 9);
                Assert.Equal(range, Ranking.ToHandRange(rank), 12);
                Assert.Equal(range, DeckOld.ToHandRange(rank), 12);
                Assert.Equal(hand, Ranking.ToHandString(rank));
                Assert.Equal(hand, DeckOld.ToHandString(rank));
                // A range just below a hand's cumulative value still maps to that hand.
                Assert.Equal(hand, DeckOld.ToHandString(range - 0.00001));
                Assert.Equal(hand, DeckOld.ToHandString(DeckOld.ToHandRange(rank)));
            }
            // A range maps to the first hand whose cumulative range passes it: 0.0121 is past AKs.
            Assert.Equal(new[] { 22, 3 }, new[] { Ranking.ToHandCount(0.0121), Ranking.ToHandRank(0.0121) });
            Assert.Equal(new[] { 22, 3 }, new[] { DeckOld.ToHandCount(0.0121), DeckOld.ToHandRank(0.0121) });
            Assert.Equal(new[] { 1326, 169 }, new[] { Ranking.ToHandCount(1.0), Ranking.ToHandRank(1.0) });
            Assert.Equal(new[] { 1326, 169 }, new[] { DeckOld.ToHandCount(1.0), DeckOld.ToHandRank(1.0) });
            // Rank 12 lies between the sampled ranks at indexes 9 and 10. Rank 11 gives index 9
            // for both.
            Assert.Equal(new[] { 9, 10 }, new[] { Ranking.HandRankToMinSampleIndex(12), Ranking.HandRankToMaxSampleIndex(12) });
            Assert.Equal(new[] { 9, 9 }, new[] { Ranking.HandRankToMinSampleIndex(11), Ranking.HandRankToMaxSampleIndex(11) });

            string fileName = Path.GetTempFileName();
            // The dump writes one line per hand, and the third line, index 2, is AKs with 16
            // combos.
            DeckOld.DumpHandRanks(fileName);
            string[] lines = File.ReadAllLines(fileName);
            File.Delete(fileName);
            Assert.Equal(169, lines.Length);
            Assert.Equal("  2, AKs, range=0.0121, hc=  16, hands=KK+,AKs+", lines[2]);
        }

        [Theory]
        [InlineData(0.004, "No hands")]
        [InlineData(0.0121, "KK+,AKs+")]
        [InlineData(0.05, "TT+,AQ+")]
        [InlineData(1.0, "All hands")]
        public void RangeShorthand(double range, string expected)
        {
            Assert.Equal(expected, Ranking.ToString(range));
            Assert.Equal(expected, DeckOld.ToString(range));
        }

        [Fact]
        public void RangesOfTheTopNHandsHoldTheNthHand()
        {
            // J9 is rank 77 and 98s rank 84; a range well short of J9 leaves it out.
            Assert.Contains(",J9+", Ranking.ToString(Ranking.ToHandRange(77)));
            Assert.Contains(",J9+", DeckOld.ToString(DeckOld.ToHandRange(77)));
            Assert.Contains(",98s+", DeckOld.ToString(DeckOld.ToHandRange(84)));
            // A range just under rank 77's cumulative value prints the same as rank 76's.
            Assert.Equal(DeckOld.ToString(DeckOld.ToHandRange(76)), DeckOld.ToString(DeckOld.ToHandRange(77) - 0.001));
            Assert.Equal(Ranking.ToString(Ranking.ToHandRange(76)), Ranking.ToString(Ranking.ToHandRange(77) - 0.001));
            // The full range maps to the last hand, 32.
            Assert.Equal("32", DeckOld.ToHandString(1.0));
        }

        /// <summary>
        /// Combos of a hand class that use neither known card.
        /// </summary>
        private static int CombosLeft(string hand, string known1, string known2)
        {
            // All 16 suit pairs are enumerated. Pairs keep only suit1 < suit2 (6 combos), a
            // three-letter suited hand only equal suits (4), and an offsuit hand only different
            // suits (12). Any combo using a known card is dropped.
            int count = 0;
            foreach (char suit1 in "cdhs")
            {
                foreach (char suit2 in "cdhs")
                {
                    string card1 = hand[0].ToString() + suit1, card2 = hand[1].ToString() + suit2;
                    bool fits = (hand[0] == hand[1]) ? suit1 < suit2 : (3 == hand.Length) == (suit1 == suit2);
                    if (fits && card1 != known1 && card1 != known2 && card2 != known1 && card2 != known2)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        [Theory]
        [InlineData("KQs", "Kh", "Qh")]
        [InlineData("KQ", "Kh", "Qd")]
        [InlineData("77", "7h", "7d")]
        public void HoldRangeOfTheTopNHandsMatchesACountOfTheHoldingsLeft(string known, string card1, string card2)
        {
            // Dividing by 1225, the two-card combos of the 50 unseen cards, the hold range at each
            // rank must equal the combos left among all hands up to that rank.
            int combos = 0;
            for (int rank = 1; rank <= 169; rank++)
            {
                combos += CombosLeft(Ranking.Hands[rank - 1], card1, card2);
                Assert.Equal(combos / 1225.0, Ranking.ComputeHoldRange(known, Ranking.ToHandRange(rank)), 12);
                Assert.Equal(combos / 1225.0, DeckOld.ComputeHoldRange(known, DeckOld.ToHandRange(rank)), 12);
            }
        }

        /// <summary>
        /// Holding AA leaves 1 AA, 6 KK and 2 AKs combos. AKs leaves 3, 3 and 3. Offsuit KA leaves
        /// 3, 3 and 2. 72 blocks none of them, so 6 + 6 + 4.
        /// </summary>
        [Theory]
        [InlineData("AA", 9)]
        [InlineData("AKs", 9)]
        [InlineData("KA", 8)]
        [InlineData("72", 6 + 6 + 4)]
        public void HoldRangeLeavesOutCombosThatNeedAKnownCard(string known, int combos)
        {
            // AA, KK and AKs fill the 0.0121 range.
            Assert.Equal(combos / 1225.0, Ranking.ComputeHoldRange(known, 0.0121), 12);
            Assert.Equal(combos / 1225.0, DeckOld.ComputeHoldRange(known, 0.0121), 12);
            // An empty range holds nothing and the full range holds everything, whatever cards are
            // known.
            Assert.Equal(0.0, Ranking.ComputeHoldRange(known, 0.0));
            Assert.Equal(1.0, DeckOld.ComputeHoldRange(known, 1.0));
        }

        [Fact]
        public void RankingFromHandsAndSampledRanksFiles()
        {
            string handsFile = Path.GetTempFileName();
            string samplesFile = Path.GetTempFileName();
            // Both loaders stop at the first blank line, so QQ and 5 are never read. "AKo" comes
            // back as "AK", and the sample "x" is skipped.
            File.WriteAllText(handsFile, "AA\nKK\nAKo\nAKs\n\nQQ\n");
            File.WriteAllText(samplesFile, "1\nx\n3\n169\n\n5\n");
            Assert.Equal(new List<string> { "AA", "KK", "AK", "AKs" }, HandRanking.LoadHands(handsFile));
            Assert.Equal(new List<int> { 1, 3, 169 }, HandRanking.LoadSampledHandRankings(samplesFile));
            HandRanking ranking = new HandRanking(handsFile, samplesFile);
            File.Delete(handsFile);
            File.Delete(samplesFile);
            Assert.Equal(new List<string> { "AA", "KK", "AK", "AKs" }, ranking.Hands);
            Assert.Equal(4, ranking.ToHandRank("AKs"));
            // Rank 2 falls between samples 1 and 3 (indexes 0 and 1), and rank 100 between samples
            // 3 and 169 (indexes 1 and 2).
            Assert.Equal(new[] { 0, 1 }, new[] { ranking.HandRankToMinSampleIndex(2), ranking.HandRankToMaxSampleIndex(2) });
            Assert.Equal(new[] { 1, 2 }, new[] { ranking.HandRankToMinSampleIndex(100), ranking.HandRankToMaxSampleIndex(100) });
        }

        [Fact]
        public void HeadsUpRangeAgainstRangeFromTheBuiltInGrid()
        {
            Assert.Equal(0.584, DeckOld.GetWinRateOld(0.05, 0.1), 9);
            // The reversed matchup gives 1 minus the share, and equal ranges split evenly.
            Assert.Equal(1.0 - 0.584, DeckOld.GetWinRateOld(0.1, 0.05), 9);
            Assert.Equal(0.5, DeckOld.GetWinRateOld(0.2, 0.2), 9);
            // Midway between 0.1 and 0.15 against 0.2: between 0.577 and 0.533.
            Assert.Equal(0.555, DeckOld.GetWinRateOld(0.125, 0.2), 9);
            // Ranges outside the grid give the same answer as its ends: 0.001 acts like 0.01 and
            // 2.0 like 1.0.
            Assert.Equal(DeckOld.GetWinRateOld(0.01, 1.0), DeckOld.GetWinRateOld(0.001, 2.0), 9);
            Assert.Equal(0.838, DeckOld.GetWinRateOld(0.001, 2.0), 9);
        }

        [Fact]
        public void ThreeWayRangeAgainstRangesFromTheBuiltInTables()
        {
            Assert.Equal(0.44, DeckOld.GetWinRateOld(0.05, 0.1, 0.25), 9);
            // Swapping the two opponents leaves the hero's share unchanged.
            Assert.Equal(0.44, DeckOld.GetWinRateOld(0.05, 0.25, 0.1), 9);
            // Hero midway between the 0.05 and 0.1 tables: 0.44 and 0.37.
            Assert.Equal(0.405, DeckOld.GetWinRateOld(0.075, 0.1, 0.25), 9);
            // Opponents midway between grid points on the 0.05 table.
            Assert.Equal((0.41 + 0.44) / 2, DeckOld.GetWinRateOld(0.05, 0.1, 0.175), 9);
            // Both far ends give 0.33, an even three-way split.
            Assert.Equal(0.33, DeckOld.GetWinRateOld(0.01, 0.01, 0.01), 9);
            Assert.Equal(0.33, DeckOld.GetWinRateOld(2.0, 2.0, 2.0), 9);
        }
    }
}
